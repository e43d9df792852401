/*
 * Holds the two names of a device for a rename popup: the modules name and the display name. Both
 * are copied from the device when the dialog is built, and each raises a change notification when
 * set.
 */
using CommonLib.Dialogs;
using Model.Helper;
using Rg.Plugins.Popup.Pages;

namespace RalriRa.ViewModels.Dialogs
{
    public class ChangeDeviceNameDialogViewModel : BaseDialogViewModel
    {
        #region Properties

        private string _displayName;
        public string DisplayName
        {
            get => _displayName;
            set
            {
                _displayName = value;
                NotifyPropertyChanged();
            }
        }

        private string _xmlName;
        public string XmlName
        {
            get => _xmlName;
            set
            {
                _xmlName = value;
                NotifyPropertyChanged();
            }
        }

        #endregion


        #region Constructor

        public ChangeDeviceNameDialogViewModel(PopupPage page, bool closeWhenBackgroundIsClicked, Device device) : base(page, closeWhenBackgroundIsClicked)
        {
            // The device is read without a null check, so a device must always be passed.
            XmlName = device.ModulesName;
            DisplayName = device.DisplayName;
        }

        #endregion
    }
}
