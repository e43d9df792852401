/*
 * Code-behind for a Xamarin.Forms list cell (ViewCell); the constructor loads its compiled XAML
 * layout through InitializeComponent.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalriRa.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TextNavigationItemView : ViewCell
    {
        public TextNavigationItemView()
        {
            InitializeComponent();
        }
    }
}
