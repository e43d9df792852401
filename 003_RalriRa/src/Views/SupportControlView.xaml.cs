/*
 * Code-behind for a support page that hides the back button, shows the navigation bar, and selects
 * and scrolls its list to any item raised by the view model's ScrollToItem event.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalriRa.CustomListView;
using RalriRa.ViewModels;
using RalriRa.ViewModels.ViewModelItems;

namespace RalriRa.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SupportControlView : ContentPage
	{
		public SupportControlView ()
        {
            InitializeComponent ();

            NavigationPage.SetHasBackButton(this, false);
            NavigationPage.SetHasNavigationBar(this, true);

            // The context is only set once InitializeComponent has run; without a
            // SupportControlViewModel, nothing subscribes and the list never auto-scrolls.
            var vm = BindingContext as SupportControlViewModel;
            if (vm == null)
                return;

            vm.ScrollToItem += ViewModelOnScrollToItem;
        }

        private void ViewModelOnScrollToItem(object sender, ControlViewModelItemBase controlViewModelItemBase)
        {
            SupportListView.SelectedItem = controlViewModelItemBase;
            SupportListView.ScrollToItem(controlViewModelItemBase);
        }
    }
}
