/*
 * Code-behind for a Xamarin.Forms view cell whose XAML layout is compiled at build time.
 */
using RalriRa.Helper;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RalriRa.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TableViewItemViewCell : ViewCell
    {
        public TableViewItemViewCell()
        {
            // Builds the XAML-declared content; without this call the cell shows nothing.
            this.InitializeComponent();
        }
    }
}
