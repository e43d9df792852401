/*
 * Page that clears each tapped row's selection in its navigation list and scrolls that list to put
 * the subgroup its view model reports at the top.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using RalriRa.ViewModels;
using RalriRa.ViewModels.Interfaces;

namespace RalriRa.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NavigationView : ContentPage
    {
        public NavigationView()
        {
            InitializeComponent();

            // Clearing SelectedItem drops the row highlight after each tap.
            NavigationListView.ItemTapped += (sender, e) =>
            {
                if (e.Item == null)
                {
                    return;
                }
                ((ListView)sender).SelectedItem = null;
            };

            // Only a view model already set by InitializeComponent gets subscribed.
            if(BindingContext is NavigationViewModel vm)             
            {
                vm.SelectedSubGroupChanged += ViewModelOnSelectedSubGroupChanged;
            }
        }

        void ViewModelOnSelectedSubGroupChanged(object o, INavigationViewModelItem navigationViewModelItem)
        {
            // Scrolling is dispatched to the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                NavigationListView.ScrollTo(navigationViewModelItem, ScrollToPosition.Start, animated: false);
            });
        }
    }
}
