/*
 * Xamarin.Forms list cell whose content comes from its paired XAML markup.
 */
using RalriRa.Colors;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalriRa.Templates
{
    public partial class ToggleNavigationItemView : ViewCell
    {
        public ToggleNavigationItemView ()
        {
            // Builds the XAML-defined children; without this call the cell renders empty.
            InitializeComponent ();
        }
    }
}
