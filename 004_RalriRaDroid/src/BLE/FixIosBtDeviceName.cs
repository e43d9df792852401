using Model.Helper;
using Plugin.BLE.Abstractions.Contracts;

namespace RalriRa.Droid.BLE
{
    /// <summary>
    /// Android reports the advertised name as it is, so there is nothing to fix.
    /// </summary>
    public class FixIosBtDeviceName : IFixIosBtDeviceName
    {
        public bool IsDeviceNameWrong(IDevice device)
        {
            return false;
        }
    }
}
