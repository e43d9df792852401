/*
 * Start page that keeps the navigation bar visible but shows no back button.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalriRa.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WelcomeView : ContentPage
    {
        public WelcomeView()
        {
            InitializeComponent();

            // Both are attached properties, read by whichever NavigationPage hosts this page.
            NavigationPage.SetHasBackButton(this, false);
            NavigationPage.SetHasNavigationBar(this, true);
        }
    }
}
