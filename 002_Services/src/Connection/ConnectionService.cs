/*
 * Hands each call to the Bluetooth LE or TCP/IP link, as chosen by a setting kept across app runs
 * and read again on every use. Both links' text and state events are passed on through this
 * service's own events. Write wraps each PDU into the frame its link needs, using the Modbus
 * service. Switching links stops control on the old link before the new choice is saved and
 * announced.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommonLib.Helper;
using CommonLib.Helper.NinjectHelper;
using Model.Helper;
using Plugin.BLE.Abstractions.Contracts;
using Services.Base;
using Services.Base.Enums;
using Services.Base.Interfaces;
using Services.BluetoothLE.Interfaces;
using Services.Connection.Interfaces;
using Services.Modbus.Interfaces;
using Services.Navigation.Interfaces;
using Services.TcpIp.Interfaces;
using Xamarin.Forms;
using Device = Model.Helper.Device;

namespace Services.Connection
{
    /// <summary>
    /// Hands every call to the link in use, Bluetooth LE or TCP/IP. The choice is kept across app
    /// runs; each Modbus PDU is wrapped into the frame its link needs.
    /// </summary>
    public class ConnectionService : ServiceBase, IConnectionService
    {
        private const string IsTcpIpKey = "IsTcpIp";
        private const string LogFileName = "logfile.txt";

        private readonly IBluetoothService _bluetoothService;
        private readonly ITcpIpService _tcpIpService;
        private readonly IModbusService _modbusService;

        public event EventHandler IsTcpIpChanged;
        public event EventHandler TextReceived;
        public event ConnectionServiceStateChangedHandler ConnectionServiceStateChanged;

        public ConnectionService()
        {
            _bluetoothService = NinjectHelper.Get<IBluetoothService>();
            _tcpIpService = NinjectHelper.Get<ITcpIpService>();
            _modbusService = NinjectHelper.Get<IModbusService>();

            // The Bluetooth link logs its steps only once it has a list to log into.
            _bluetoothService.ConnectionLogFileText = new List<string>();

            // Both links stay subscribed for the service's whole lifetime, so listeners get events
            // from either link, not only the one in use.
            foreach (var link in new ISubConnectionService[] { _bluetoothService, _tcpIpService })
            {
                link.TextReceived += (sender, args) => TextReceived?.Invoke(sender, args);
                link.ConnectionServiceStateChanged += state => ConnectionServiceStateChanged?.Invoke(state);
            }

            AttachEvents();
        }

        /// <summary>
        /// A missing key or a value that is not a bool reads as false, so Bluetooth LE is the
        /// default link.
        /// </summary>
        public bool IsTcpIp => SettingsHelper.GetProperty(IsTcpIpKey) as bool? == true;

        public bool IsConnectionOn => Link.IsConnectionOn;

        public List<IDevice> DiscoveredDevices => _bluetoothService.DiscoveredDevices;

        public List<string> LogFileText => _bluetoothService.ConnectionLogFileText;

        /// <summary>
        /// Because the setting is read again each time, a SetTcpIp call takes effect on the next
        /// call without rebuilding anything.
        /// </summary>
        private ISubConnectionService Link => IsTcpIp ? (ISubConnectionService)_tcpIpService : _bluetoothService;

        public Task<bool> Write(Device device, byte[] data)
        {
            // For example, a 5-byte read PDU becomes 8 bytes over RTU (address, PDU, two CRC
            // bytes) or 12 bytes over TCP (7-byte MBAP header, then the PDU). Both builders also
            // clear any partial reply the Modbus service still holds.
            var adu = IsTcpIp ? _modbusService.CreateAduByPduForTcp(data) : _modbusService.CreateAduByPduForRtu(data);
            return Link.Write(device, adu);
        }

        public bool IsDevicePaired(Device device)
        {
            return Link.IsDevicePaired(device);
        }

        public Task PairDevice(Device device)
        {
            return Link.PairDevice(device);
        }

        public void AttachEvents()
        {
            _bluetoothService.AttachEvents();
            _tcpIpService.AttachEvents();
        }

        public void DetachEvents()
        {
            _bluetoothService.DetachEvents();
            _tcpIpService.DetachEvents();
        }

        public void EnableConnection()
        {
            Link.EnableConnection();
        }

        public async Task<bool> ConnectToDevice(Device device)
        {
            // The link is chosen at call time, so a switch made while the await is pending still
            // reports failure by the new setting.
            var connected = await Link.ConnectToDevice(device);
            // The TCP/IP link reports no failure of its own, unlike the Bluetooth link after its
            // retries.
            if (!connected && IsTcpIp)
            {
                ConnectionServiceStateChanged?.Invoke(ConnectionServiceStates.FailedToConnect);
            }

            return connected;
        }

        public async Task Disconnect(Device device)
        {
            await Link.StopControl(device);
            // The Bluetooth log list is saved whichever link is in use. Nothing is saved if the
            // platform provides no file helper.
            DependencyService.Get<IFileHelper>()?.SaveLines(LogFileName, LogFileText);
        }

        public void Reset()
        {
            // A new polling run starts without the rest of a reply to an earlier request.
            _modbusService.OnResume();
        }

        public Task ScanForDevices()
        {
            return _bluetoothService.ScanForDevices();
        }

        public void EnableLocation()
        {
            _bluetoothService.EnableLocation();
        }

        /// <summary>
        /// The method is async void, so callers get control back before the switch is done.
        /// </summary>
        public async void SetTcpIp(Device device, bool isTcpIp)
        {
            // Asking for the link already in use stops nothing and raises no event.
            if (isTcpIp == IsTcpIp)
            {
                return;
            }

            // Link still resolves to the old link here, because the new choice is written only
            // afterwards.
            await Link.StopControl(device);
            SettingsHelper.SetProperty(IsTcpIpKey, isTcpIp);
            IsTcpIpChanged?.Invoke(this, EventArgs.Empty);
            // The shown page offers the other link's devices and add button.
            NinjectHelper.Get<INavigationService>()?.ActiveDetailPageViewModel?.UpdateProperties();
        }
    }
}
