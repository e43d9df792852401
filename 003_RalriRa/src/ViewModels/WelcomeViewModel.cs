/*
 * Drives the start page listing saved devices and, in Bluetooth mode, nearby devices that aren't
 * saved yet; behavior switches on the connection service's TCP/IP flag. Init resolves the
 * services, turns the connection on if it is off, and subscribes to mode, connection-state and
 * device-list events that re-announce the lists. DisposeViewModel removes these subscriptions.
 * Devices and DiscoveredDevices build fresh row objects on every read, so each notification
 * recreates all rows. The new-device command either opens an IP entry dialog or starts a Bluetooth
 * scan, and selecting a row connects to that device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Localization.Resources;
using Model.Enums;
using Model.Helper;
using Plugin.BLE.Abstractions.Contracts;
using Rg.Plugins.Popup.Extensions;
using CommonLib.Base.ViewModels;
using CommonLib.Helper.NinjectHelper;
using Services.Connection.Interfaces;
using Services.Base.Enums;
using Services.Devices.Interfaces;
using Services.Modules.Interfaces;
using Services.Navigation.Interfaces;
using RalriRa.Templates;
using RalriRa.ViewModels.Dialogs;
using RalriRa.ViewModels.ViewModelItems;
using Xamarin.Forms;
using Device = Model.Helper.Device;


namespace RalriRa.ViewModels
{
    public class WelcomeViewModel : ViewModelBase
    {
        #region Members
        private IConnectionService _connectionService;
        private IDeviceService _deviceService;
        private INavigationService _navigationService;
        private bool _isRefreshing;

        #endregion

        #region Properties

        public ICommand NewDeviceCommand { get; private set; }

        public bool IsRefreshing
        {
            get { return _isRefreshing; }
            set
            {
                _isRefreshing = value;
                NotifyPropertyChanged(nameof(IsRefreshing));
            }
        }
        #endregion

        #region Ctor
        public WelcomeViewModel()
        {
            Init();
        }
        #endregion

        #region Eigene Methoden

        public bool IsTcpIpInactive
        {
            get { return !_connectionService.IsTcpIp; }
        }

        /// <summary>
        /// Returns 3 in TCP/IP mode and 1 in Bluetooth mode; the double negative of IsTcpIpInactive
        /// inverts back to IsTcpIp.
        /// </summary>
        public int RowSpan
        {
            get
            {
                if (!IsTcpIpInactive)
                {
                    return 3;
                }

                return 1;
            }
        }

        private void Init()
        {
            _connectionService = NinjectHelper.Get<IConnectionService>();
            _navigationService = NinjectHelper.Get<INavigationService>();
            _deviceService = NinjectHelper.Get<IDeviceService>();

            // The command is fixed by the mode at this point. After a mode switch only
            // UpdateProperties rebuilds it, because the mode event handler refreshes just the
            // saved list.
            NewDeviceCommand = _connectionService.IsTcpIp ? new Command(AddTcpIpDevice) : new Command(Search);

            Title = Resources.ChangeRoom;
            IsActivityRunning = false;
            if (!_connectionService.IsConnectionOn)
            {
                _connectionService.EnableConnection();
            }

            InitDevicesLists();

            AttachEvents();
        }

        private void AttachEvents()
        {
            _connectionService.IsTcpIpChanged += ConnectionServiceOnIsTcpIpChanged;
            _connectionService.ConnectionServiceStateChanged += ConnectionServiceOnConnectionServiceStateChanged;
            _deviceService.ListsUpdated += DeviceServiceOnListsUpdated;
        }

        /// <summary>
        /// Both lists are re-announced, since a list update can move a device from the nearby list
        /// into the saved list.
        /// </summary>
        private void DeviceServiceOnListsUpdated(object sender, EventArgs eventArgs)
        {
            DetachListEvents();
            InitDevicesLists();
            NotifyPropertyChanged(() => Devices);
            NotifyPropertyChanged(() => DiscoveredDevices);
        }

        /// <summary>
        /// Each discovered device refreshes the nearby list, so devices appear while the scan runs.
        /// </summary>
        private void ConnectionServiceOnConnectionServiceStateChanged(ConnectionServiceStates connectionServiceState)
        {
            if (connectionServiceState == ConnectionServiceStates.DeviceDiscovered)
            {
                NotifyPropertyChanged(() => DiscoveredDevices);
            }
        }

        private void InitDevicesLists()
        {
            NotifyPropertyChanged(() => Devices);
        }

        /// <summary>
        /// Only the saved list reacts here; the icon, row span and command change through
        /// UpdateProperties.
        /// </summary>
        private void ConnectionServiceOnIsTcpIpChanged(object sender, EventArgs eventArgs)
        {
            NotifyPropertyChanged(() => Devices);
        }

        private async void AddTcpIpDevice()
        {
            var addDeviceViewModel = new AddTcpIpDeviceDialogViewModel(new AddTcpIpDeviceDialog(), false);

            if (await addDeviceViewModel.Show())
            {
                var ipIsValid = true;

                var numbers = addDeviceViewModel.IpString.Split('.');
                if (numbers.Length == 4)
                {
                    foreach (var number in numbers)
                    {
                        int result;
                        if (int.TryParse(number, out result))
                        {
                            if (result < 0 || result > 255)
                            {
                                ipIsValid = false;
                                break;
                            }
                        }
                        else
                        {
                            ipIsValid = false;
                            break;
                        }
                    }
                }
                else
                {
                    ipIsValid = false;
                }

                if (ipIsValid)
                {
                    // The IP text serves as both the display name and the identifier of the new
                    // device.
                    var device = new Device(addDeviceViewModel.IpString, addDeviceViewModel.IpString, DeviceType.TcpIp,
                        null, null,
                        null);
                    await _deviceService.AddDevice(device);
                }
                else
                {
                    await _navigationService.ActiveDetailPage.DisplayAlert(Resources.Warning, Resources.NoIp, Resources.OK);
                }
            }
        }

        private async void Search()
        {
            // Scanning is for Bluetooth only; this guard covers a stale command left from before a
            // mode switch.
            if (_connectionService.IsTcpIp)
            {
                return;
            }


            // IsRefreshing stays true for the length of the scan, and the active device is reset
            // before scanning starts.
            IsRefreshing = true;
            _deviceService.ResetActiveDevice();
            await _connectionService.ScanForDevices();
            IsRefreshing = false;
        }

        private DeviceViewModelItem _selectedDeviceItem;
        public DeviceViewModelItem SelectedDeviceItem
        {
            get { return _selectedDeviceItem; }
            set
            {
                _selectedDeviceItem = value;
                // Choosing a saved row connects immediately; assigning null connects nothing.
                _selectedDeviceItem?.Connect?.Execute(null);
            }
        }

        private DeviceViewModelItem _selectedDiscoveredDeviceItem;
        public DeviceViewModelItem SelectedDiscoveredDeviceItem
        {
            get { return _selectedDiscoveredDeviceItem; }
            set
            {
                _selectedDiscoveredDeviceItem = value;
                // Connects on a thread-pool task, off the UI thread. The task reads the field when
                // it runs, so a newer selection made before then is the one connected.
                new Task(() => { _selectedDiscoveredDeviceItem?.Connect?.Execute(null); }).Start();
            }
        }

        public List<DeviceViewModelItem> Devices
        {
            get
            {
                if (!_connectionService.IsTcpIp)
                {
                    // The saved list depends on the mode, and new rows are built on each read.
                    return _deviceService?.BluetoothDevices.Select(x => new DeviceViewModelItem(x, _deviceService)).ToList();
                }

                return _deviceService?.TcpIpDevices.Select(x => new DeviceViewModelItem(x, _deviceService)).ToList();
            }
        }

        public List<DeviceViewModelItem> DiscoveredDevices
        {
            get
            {
                if (_connectionService.IsTcpIp)
                {
                    return new List<DeviceViewModelItem>();
                }

                // Keeps discovered devices whose Id string matches no saved Bluetooth identifier
                // and whose name is non-empty, starts with character code 1 and contains character
                // code 2.
                return _connectionService.DiscoveredDevices.Where(x =>
                        _deviceService.BluetoothDevices.All(y => y.Identifier != x.Id.ToString()) &&
                        !string.IsNullOrEmpty(x.Name) && x.Name[0] == 1 &&
                        x.Name.Contains(Convert.ToChar(2).ToString())).ToList()
                    .Select(x => new DeviceViewModelItem(
                        new Device(x.Name, x.Id.ToString(), DeviceType.Bluetooth, null, null,
                            x), _deviceService)).ToList();
            }
        }

        public FileImageSource ImageSource => _connectionService.IsTcpIp
            ? (FileImageSource) "w_Plus.png"
            : "w_Suchen.png";

        public override void DisposeViewModel()
        {
            DetachEvents();
        }

        private void DetachEvents()
        {
            _connectionService.IsTcpIpChanged -= ConnectionServiceOnIsTcpIpChanged;
            _connectionService.ConnectionServiceStateChanged -= ConnectionServiceOnConnectionServiceStateChanged;
            _deviceService.ListsUpdated -= DeviceServiceOnListsUpdated;
            DetachListEvents();
        }

        private void DetachListEvents()
        {
        }

        /// <summary>
        /// Raises the mode-dependent properties and rebuilds the new-device command, so callers run
        /// it after the TCP/IP mode changes.
        /// </summary>
        public override void UpdateProperties()
        {
            NotifyPropertyChanged(() => IsTcpIpInactive);
            NotifyPropertyChanged(() => RowSpan);

            NewDeviceCommand = _connectionService.IsTcpIp ? new Command(AddTcpIpDevice) : new Command(Search);
            NotifyPropertyChanged(() => NewDeviceCommand);

            NotifyPropertyChanged(() => ImageSource);
        }
        #endregion
    }
}
