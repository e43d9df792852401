using Rg.Plugins.Popup.Pages;
using Xamarin.Forms.Xaml;

namespace RalriRa.Templates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangeDeviceNameDialog : PopupPage
    {
        /// <summary>
        /// The dialog's view model binds itself as BindingContext.
        /// </summary>
        public ChangeDeviceNameDialog()
        {
            InitializeComponent();
        }
    }
}
