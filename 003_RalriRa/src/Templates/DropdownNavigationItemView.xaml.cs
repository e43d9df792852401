/*
 * Code-behind for a ViewCell list row whose layout is compiled from XAML at build time.
 */
using RalriRa.Colors;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace RalriRa.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DropdownNavigationItemView : ViewCell
    {
        public DropdownNavigationItemView()
        {
            // Builds the child views declared in the XAML.
            InitializeComponent();
        }
    }
}
