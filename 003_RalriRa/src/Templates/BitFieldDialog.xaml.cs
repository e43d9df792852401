/*
 * Code-behind for a popup page whose content comes from compiled XAML.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace RalriRa.Templates {
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class BitFieldDialog : PopupPage
{
    public BitFieldDialog()
    {
        // Loads the XAML-declared controls; without this call the popup shows nothing.
        InitializeComponent();
    }
}
}
