/*
 * Connects to devices over TCP/IP through a platform ITcpIpHelper obtained from Xamarin's
 * DependencyService. Received data from the helper is passed on as TextReceived with this service
 * as sender. ConnectToDevice and StopControl raise ConnectionServiceStateChanged with Initialized
 * and Disconnected. The active device and its name come from the device service, resolved through
 * NinjectHelper on each read.
 */
using CommonLib.EventArguments;
using CommonLib.Helper;
using CommonLib.Helper.NinjectHelper;
using Model.Helper;
using Services.Connection.Interfaces;
using Services.Devices.Interfaces;
using Services.TcpIp.Interfaces;
using System.Threading.Tasks;
using Localization.Resources;
using Services.Base.Enums;
using Xamarin.Forms;
using Device = Model.Helper.Device;

namespace Services.TcpIp
{
    public class TcpIpService : ITcpIpService
    {
        private readonly ITcpIpHelper _tcpIpHelper;
        public event System.EventHandler TextReceived;
        public event ConnectionServiceStateChangedHandler ConnectionServiceStateChanged;

        /// <summary>
        /// False when there is no device service or no active device.
        /// </summary>
        public bool IsDeviceNameKnown => DeviceName != null;

        public bool IsConnectionOn => _tcpIpHelper.IsConnectionOn;

        public string DeviceName => ActiveDevice?.DeviceName;

        /// <summary>
        /// Reports false instead of throwing when no helper was found.
        /// </summary>
        public bool IsConnected => _tcpIpHelper?.IsConnected ?? false;

        public Device ActiveDevice => NinjectHelper.Get<IDeviceService>()?.ActiveDevice;

        private int _port = 502;

        public TcpIpService()
        {
            _tcpIpHelper = DependencyService.Get<ITcpIpHelper>();
            // The helper stays subscribed for the service's lifetime; AttachEvents and
            // DetachEvents do not touch it.
            _tcpIpHelper.DataReceived += TcpIpHelperOnDataReceived;
        }
        
        /// <summary>
        /// Any exception from sending is turned into a false result.
        /// </summary>
        public async Task<bool> Write(Device device, byte[] data)
        {
            await Task.Delay(1);
            
            try
            {
                _tcpIpHelper.SendMessage(data);
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
        
        private void TcpIpHelperOnDataReceived(EventArgBytes byteArgs)
        {
            TextReceived?.Invoke(this, byteArgs);
        }

        public void AttachEvents()
        {
        }

        public void DetachEvents()
        {
        }

        public bool IsDevicePaired(Device device)
        {
            return true;
        }

        public Task PairDevice(Device device)
        {
            return null;
        }

        public void EnableConnection()
        {
            // Shows the alert without awaiting it, so this returns before it is dismissed.
            Application.Current.MainPage.DisplayAlert(Resources.Warning, Resources.EnableWlan, Resources.OK);
        }

        public async Task<bool> ConnectToDevice(Device device)
        {
            await Task.Delay(1);
            // The device keeps a reference to the shared helper before the link is started.
            device.TcpIpHelper = _tcpIpHelper;
            _tcpIpHelper.Run(device?.Identifier, _port);
            // Initialized is raised right after Run; the result is IsConnected as it stands at
            // that moment.
            ConnectionServiceStateChanged?.Invoke(ConnectionServiceStates.Initialized);
            return IsConnected;
        }

        public async Task StopControl(Device device)
        {
            await Task.Delay(1);
            // A call for no device, such as the start's support-mode setting, closes no link.
            if (device != null)
            {
                _tcpIpHelper.StopClient();
            }

            // The Disconnected state is raised whether or not a device was given.
            ConnectionServiceStateChanged?.Invoke(ConnectionServiceStates.Disconnected);
        }

        public void EnableLocation()
        {
        }
    }
}
