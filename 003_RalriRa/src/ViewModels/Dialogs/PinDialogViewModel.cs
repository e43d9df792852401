/*
 * Keeps a PIN of up to four digits for a device popup and filters typed text. Pin exposes the
 * numeric value and gives 0 when the text is empty or not a number.
 */
using CommonLib.Dialogs;
using Model.Helper;
using Rg.Plugins.Popup.Pages;

namespace RalriRa.ViewModels.Dialogs
{
    public class PinDialogViewModel : BaseDialogViewModel
    {
        #region Fields 

        private string _pin;

        #endregion

        #region Properties

        public string PinString
        {
            get => _pin;
            set
            {
                // Text longer than four characters is rejected before parsing, and no notification
                // is raised for it.
                if (value?.Length > 4)
                {
                    return;
                }

                // Text that does not parse is dropped, but the notification still fires. The view
                // then shows the last accepted PIN again.
                if (int.TryParse(value, out _) || string.IsNullOrEmpty(value))
                {
                    _pin = value;
                }

                NotifyPropertyChanged();
            }
        }

        public int Pin
        {
            get
            {
                if (int.TryParse(PinString, out var pin))
                {
                    return pin;
                }
                return 0;
            }
        }

        #endregion

        #region Constructor

        public PinDialogViewModel(PopupPage page, bool closeWhenBackgroundIsClicked, Device device) : base(page, closeWhenBackgroundIsClicked)
        {
            // A device PIN of int.MaxValue leaves the field empty.
            if (device.Pin == int.MaxValue)
            {
                PinString = null;
            }
            else
            {
                _pin = device.Pin.ToString();

                // The PIN is left-padded with zeros, so 7 shows as "0007".
                while (_pin.Length < 4)
                {
                    _pin = _pin.Insert(0, "0");
                }

                NotifyPropertyChanged(() => PinString);
            }
        }
        #endregion
    }
}
