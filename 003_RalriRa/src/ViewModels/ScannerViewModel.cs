/*
 * Sets the page title from a localized resource string and turns the activity indicator off;
 * disposing releases nothing.
 */
using CommonLib.Base.ViewModels;
using Plugin.BLE.Abstractions;

namespace RalriRa.ViewModels
{
    public class ScannerViewModel : ViewModelBase
    {
        public ScannerViewModel()
        {
            Title = Localization.Resources.Resources.HotelName;
            IsActivityRunning = false;
        }

        public override void DisposeViewModel()
        {
        }
    }
}
