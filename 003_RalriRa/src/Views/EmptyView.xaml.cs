/*
 * Code-behind for a page that loads its XAML and, inside a NavigationPage, shows the navigation
 * bar and back button.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalriRa.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EmptyView : ContentPage
    {
        public EmptyView()
        {
            InitializeComponent();

            NavigationPage.SetHasBackButton(this, true);
            NavigationPage.SetHasNavigationBar(this, true);
        }
    }
}
