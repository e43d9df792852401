/*
 * Backs a popup for entering a TCP/IP address. The text is stored trimmed, each change raises a
 * notification, and the view is offered a telephone keyboard.
 */
using System.Windows.Input;
using CommonLib.Dialogs;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace RalriRa.ViewModels.Dialogs
{
    public class AddTcpIpDeviceDialogViewModel :BaseDialogViewModel
    {
        private string _ipString;

        public Keyboard KeyboardMode => Keyboard.Telephone;
        public string IpString
        {
            get => _ipString;
            set
            {
                _ipString = value.Trim();
                NotifyPropertyChanged();
            }
        }
        public AddTcpIpDeviceDialogViewModel(PopupPage page, bool closeWhenBackgroundIsClicked) : base(page, closeWhenBackgroundIsClicked)
        {
        }
    }
}
