/*
 * Code-behind for a page that loads its XAML layout and, inside a NavigationPage, shows the
 * navigation bar with a back button.
 */
using RalriRa.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalriRa.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ControlView : ContentPage
    {
        public ControlView()
        {
            InitializeComponent();

            NavigationPage.SetHasBackButton(this, true);
            NavigationPage.SetHasNavigationBar(this, true);
        }
    }
}
