/*
 * Drives one Bluetooth LE link through Plugin.BLE: scanning, connecting by stored identifier or by
 * name after a scan, setting up read and write characteristics, writing bytes and disconnecting.
 * ConnectToDevice leads through PrivateConnect or PrivateScanAndConnectToDevice into InitDevice.
 * When PrivateConnect fails, OnDeviceNotAbleToConnect disconnects and calls it again until
 * _retryCount passes 2 or the 12 s timer has set _stopReconnect. The adapter event handlers read
 * _deviceState, _retryCount and _ignoreConnectionLost to hold back disconnect reports, and they
 * receive events only after AttachEvents.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommonLib;
using CommonLib.Enums;
using CommonLib.EventArguments;
using CommonLib.Helper.NinjectHelper;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using Services.Base;
using Services.Base.Enums;
using Services.Base.Interfaces;
using Services.BluetoothLE.Interfaces;
using Services.Connection.Interfaces;
using Services.Devices.Interfaces;
using Device = Model.Helper.Device;
using Xamarin.Forms;

namespace Services.BluetoothLE
{
    public class BluetoothService : ServiceBase, IBluetoothService
    {
        /// <summary>
        /// One-shot timer with the 12000 ms Interval, started by PrivateConnect. When it elapses it
        /// sets _stopReconnect, which ends retrying at the next failure but does not cancel a
        /// connect in progress.
        /// </summary>
        private readonly IAdvancedTimer _timerShort;
        private readonly IBluetoothLE _bluetooth = CrossBluetoothLE.Current;

        private readonly IAdapter _adapter;
        private readonly IBluetoothHelper _bluetoothHelper;
        private IDeviceService _deviceService;

        private readonly Guid _characteristicWriteUuid = new Guid("0000FF02-0000-1000-8000-00805F9B34FB");
        private readonly Guid _characteristicReadUuid = new Guid("0000FF01-0000-1000-8000-00805F9B34FB");

        /// <summary>
        /// InitDevice fetches both characteristics under this service, and IsDevicePaired uses it
        /// to filter the system's paired devices.
        /// </summary>
        private readonly Guid _serviceUuid = new Guid("000000FF-0000-1000-8000-00805F9B34FB");

        private const int Interval = 12000;

        public event ConnectionServiceStateChangedHandler ConnectionServiceStateChanged;
        public event EventHandler TextReceived;

        /// <summary>
        /// ConnectToDevice resets this to 0 and it is raised before each retry.
        /// OnDeviceNotAbleToConnect gives up once it exceeds 2, so PrivateConnect runs at most four
        /// times per ConnectToDevice.
        /// </summary>
        private int _retryCount;

        /// <summary>
        /// Connecting while PrivateConnect works, Connected once InitDevice has set up the
        /// characteristics, and Disconnected from StopControl. The disconnect and connection-lost
        /// handlers read it to stay silent during early attempts.
        /// </summary>
        private BluetoothDeviceState _deviceState;

        private bool _stopReconnect;

        /// <summary>
        /// Holds the MTU granted by the Android request in InitDevice. It is 0 before that, and Mtu
        /// ignores it on iOS.
        /// </summary>
        private int _mtu;

        /// <summary>
        /// Resolves the platform helpers through DependencyService and prepares the one-shot timer;
        /// adapter and radio events are handled only after AttachEvents.
        /// </summary>
        [SuppressMessage("ReSharper", "PossibleNullReferenceException")]
        public BluetoothService()
        {
            _bluetoothHelper = DependencyService.Get<IBluetoothHelper>();

            _adapter = _bluetooth.Adapter;
            _adapter.ScanTimeout = 20000;

            _timerShort = DependencyService.Get<IAdvancedTimerHelper>().GetTimer();
            _timerShort.TimerElapsed += TimerOnTimerElapsed;
            _timerShort.Init(Interval, false);
        }

        public List<string> ConnectionLogFileText { get; set; }

        /// <summary>
        /// Only flags the end of retrying; an attempt already awaiting the adapter is not
        /// interrupted.
        /// </summary>
        private void TimerOnTimerElapsed(object sender, EventArgs e)
        {
            AddToLogFile("Timer ellapsed");
            _timerShort.Stop();
            _stopReconnect = true;
        }

        public bool IsConnectionOn => _bluetoothHelper.IsBluetoothEnabled;

        public int Mtu => Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS ? 128 : _mtu; // On IOS, max MTU always is 128

        public List<IDevice> DiscoveredDevices => _adapter.DiscoveredDevices.ToList();

        /// <summary>
        /// Each call adds another subscription, so calling it twice without DetachEvents reports
        /// every event twice.
        /// </summary>
        public void AttachEvents()
        {
            if (_adapter != null)
            {
                _adapter.DeviceDiscovered += OnDeviceDiscovered;
                _adapter.DeviceConnectionLost += OnConnectionLost;
                _adapter.DeviceConnected += OnDeviceConnected;
                _adapter.ScanTimeoutElapsed += AdapterOnScanTimeoutElapsed;
                _adapter.DeviceDisconnected += OnDeviceDisconnected;
            }

            if (_bluetooth != null)
            {
                _bluetooth.StateChanged += OnBluetoothStateChanged;
            }
        }


        public void DetachEvents()
        {
            if (_adapter != null)
            {
                _adapter.DeviceDiscovered -= OnDeviceDiscovered;
                _adapter.DeviceConnectionLost -= OnConnectionLost;
                _adapter.DeviceDisconnected -= OnDeviceDisconnected;
                _adapter.DeviceConnected -= OnDeviceConnected;
                _adapter.ScanTimeoutElapsed -= AdapterOnScanTimeoutElapsed;
            }

            if (_bluetooth != null)
            {
                _bluetooth.StateChanged -= OnBluetoothStateChanged;
            }
        }

        public void EnableConnection()
        {
            _bluetoothHelper.EnableBluetooth();
        }

        private void OnBluetoothStateChanged(object sender, BluetoothStateChangedArgs e)
        {
            if (e.NewState == BluetoothState.On)
            {
                ConnectionServiceStateChanged?.Invoke(ConnectionServiceStates.ConnectionOn);
            }

            if (e.NewState == BluetoothState.Off)
            {
                ConnectionServiceStateChanged?.Invoke(ConnectionServiceStates.ConnectionOff);
            }
        }

        /// <summary>
        /// Runs as async void when the scan window ends. It stops the scan and, if the device
        /// service reports no connection, tears down its active device through StopControl.
        /// </summary>
        private async void AdapterOnScanTimeoutElapsed(object sender, EventArgs eventArgs)
        {
            await _adapter.StopScanningForDevicesAsync();

            var deviceService = GetDeviceService();
            if (!deviceService.IsConnected)
            {
                await StopControl(deviceService.ActiveDevice);
            }
        }

        /// <summary>
        /// While connecting, disconnects are muted for _retryCount 0 and 1 and reported from 2 on.
        /// Connection-lost uses 3 as its threshold instead.
        /// </summary>
        private void OnDeviceDisconnected(object sender, DeviceEventArgs e)
        {
            if (_deviceState == BluetoothDeviceState.Connecting && _retryCount < 2)
            {
                return;
            }

            AddToLogFile("OnDisconnected");

            _timerShort.Stop();
            // Unsubscribes the read characteristic only if this device is the active one, so no
            // further TextReceived follows.
            DetachCharacteristicChanged(e.Device);
            ConnectionServiceStateChanged?.Invoke(ConnectionServiceStates.Disconnected);
        }

        /// <summary>
        /// Set by the wrong-pin marker in CharacteristicChanged. It swallows one connection-lost
        /// event and is cleared by that event or 2000 ms later, whichever comes first.
        /// </summary>
        private bool _ignoreConnectionLost;

        /// <summary>
        /// Muted while connecting for _retryCount 0 to 2. OnDeviceNotAbleToConnect also
        /// unsubscribes this handler around its forced disconnect.
        /// </summary>
        private void OnConnectionLost(object sender, DeviceEventArgs e)
        {
            if (_deviceState == BluetoothDeviceState.Connecting && _retryCount < 3)
            {
                return;
            }

            if (_ignoreConnectionLost)
            {
                _ignoreConnectionLost = false;
                return;
            }
            AddToLogFile("OnConnectionLost");

            _timerShort.Stop();
            DetachCharacteristicChanged(e.Device);
            ConnectionServiceStateChanged?.Invoke(ConnectionServiceStates.ConnectionLost);
        }

        /// <summary>
        /// Raised straight from the adapter event, independent of InitDevice, so it does not by
        /// itself mean the characteristics are ready or the pin has been sent.
        /// </summary>
        private void OnDeviceConnected(object sender, DeviceEventArgs e)
        {
            ConnectionServiceStateChanged?.Invoke(ConnectionServiceStates.Connected);
        }

        /// <summary>
        /// A two-byte notification FF FF is read as a rejected pin and raises WrongPin instead of
        /// TextReceived. Any other value, such as FF or FF FF 00, goes to TextReceived as
        /// EventArgBytes.
        /// </summary>
        private void CharacteristicChanged(object sender, CharacteristicUpdatedEventArgs e)
        {
            var value = e.Characteristic.Value;

            if (value.Length == 2 && value[0] == 0xff && value[1] == 0xff)
            {
                _ignoreConnectionLost = true;
                // Clears the flag 2000 ms later on a background task, so the handler returns at
                // once.
                new Task(async () =>
                {
                    await Task.Delay(2000);
                    _ignoreConnectionLost = false;
                    return;
                }).Start();

                ConnectionServiceStateChanged?.Invoke(ConnectionServiceStates.WrongPin);
                return;
            }

            TextReceived?.Invoke(e.Characteristic, new EventArgBytes(value));
        }

        private void OnDeviceDiscovered(object sender, DeviceEventArgs e)
        {
            ConnectionServiceStateChanged?.Invoke(ConnectionServiceStates.DeviceDiscovered);
        }

        /// <summary>
        /// Retry step that fails with FailedToConnect once _retryCount exceeds 2 or _stopReconnect
        /// is set. Otherwise it disconnects, waits for the link to drop, pauses a second and calls
        /// PrivateConnect again, which returns here if it fails.
        /// </summary>
        private async Task<bool> OnDeviceNotAbleToConnect(Device device)
        {
            AddToLogFile("Device Not able to connect");
            _timerShort?.Stop();

            if (_retryCount > 2 || _stopReconnect)
            {
                AddToLogFile("RetryCount > 2 or StopReconnect called");
                ConnectionServiceStateChanged?.Invoke(ConnectionServiceStates.FailedToConnect);
                return false;
            }

            // Unsubscribed for the duration of the retry, so the forced disconnect is not reported
            // as a lost connection. It is resubscribed afterwards even when the retry fails, and
            // only once however deeply the retries nest.
            _adapter.DeviceConnectionLost -= OnConnectionLost;
            await StopControl(device);

            // Polls every 50 ms until the plugin reports the device as Disconnected.
            while (IsDeviceNotDisconnected(device))
            {
                await Task.Delay(50);
            }

            await Task.Delay(1000);

            // Example: a first failure at count 0 retries at 1, and failures at 1 and 2 retry at 2
            // and 3. A failure at 3 ends with FailedToConnect.
            _retryCount++;
            var connected = await PrivateConnect(device);
            _adapter.DeviceConnectionLost -= OnConnectionLost;
            _adapter.DeviceConnectionLost += OnConnectionLost;
            return connected;
        }

        /// <summary>
        /// Does nothing unless the given BLE device belongs to the device service's active device.
        /// </summary>
        private void DetachCharacteristicChanged(IDevice device)
        {
            var active = GetDeviceService()?.ActiveDevice;
            if (active != null && active.BleDevice == device)
            {
                if (active.ReadCharacteristic != null)
                    active.ReadCharacteristic.ValueUpdated -= CharacteristicChanged;
            }
        }

        /// <summary>
        /// On Android it first asks for a 128-byte MTU. It then fetches the service and both
        /// characteristics, starts notifications, marks the state Connected and writes the pin. A
        /// missing service or characteristic throws into the catch of PrivateConnect or
        /// PrivateScanAndConnectToDevice.
        /// </summary>
        private async Task<bool> InitDevice(Device device)
        {
            if (device == null)
            {
                return false;
            }

            AddToLogFile("InitDevice");

            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
            {
                _mtu = await device.BleDevice.RequestMtuAsync(128);
            }

            device.BleDevice = device.BleDevice;

            var service = await device.BleDevice.GetServiceAsync(_serviceUuid);
            device.ReadCharacteristic = await service.GetCharacteristicAsync(_characteristicReadUuid);
            device.WriteCharacteristic = await service.GetCharacteristicAsync(_characteristicWriteUuid);

            device.ReadCharacteristic.ValueUpdated += CharacteristicChanged;

            await device.ReadCharacteristic.StartUpdatesAsync();

            AddToLogFile("DeviceInitialized");
            _deviceState = BluetoothDeviceState.Connected;

            await Task.Delay(50);

            // int.MaxValue marks a device without a pin. The pin is sent as a 16-bit value in
            // platform byte order: 1234 (0x04D2) goes out as D2 04 on little-endian hardware, and
            // 40000 wraps to -25536. The write result is not checked.
            if (device.Pin != int.MaxValue)
            {
                await Write(device, BitConverter.GetBytes((short)device.Pin));
            }

            return true;
        }

        //--------------------------------------------------------------------------------------------------------------

        public async Task StopControl(Device device)
        {
            // Set first, so the disconnect and connection-lost handlers treat the events that
            // follow as real and not as part of a connect.
            _deviceState = BluetoothDeviceState.Disconnected;

            AddToLogFile("StopControl");

            _timerShort.Stop();

            // Disconnects the device in any state but Disconnected, which also cancels a connect
            // still in progress.
            if (IsDeviceNotDisconnected(device))
            {
                AddToLogFile("StopControlDc");
                await Disconnect(device);
            }
        }

        /// <summary>
        /// Toggles scanning: it stops a running scan or starts a new one. When location is off it
        /// only reports LocationOff.
        /// </summary>
        public async Task ScanForDevices()
        {
            if (!IsLocationEnabled())
            {
                ConnectionServiceStateChanged?.Invoke(ConnectionServiceStates.LocationOff);
                return;
            }
            if (_adapter.IsScanning)
            {
                await _adapter.StopScanningForDevicesAsync();
            }
            else
            {
                await _adapter.StartScanningForDevicesAsync();
            }
        }

        /// <summary>
        /// Stops any scan, rejects null and requires location, then resets _stopReconnect and
        /// _retryCount. A device whose BleDevice is not yet disconnected goes straight into the
        /// retry step. Otherwise it connects by Identifier or, without one, by name after a scan.
        /// The result is read from the device state.
        /// </summary>
        public async Task<bool> ConnectToDevice(Device device)
        {
            if (_adapter.IsScanning)
            {
                await _adapter.StopScanningForDevicesAsync();
            }
           
            if (device == null)
            {
                return false;
            }

            if (!IsLocationEnabled())
            {
                ConnectionServiceStateChanged?.Invoke(ConnectionServiceStates.LocationOff);
                return false;
            }

            _stopReconnect = false;

            AddToLogFile("StartConnect");
            _retryCount = 0;

            if (device.BleDevice != null && device.BleDevice.State != DeviceState.Disconnected)
            {
                await OnDeviceNotAbleToConnect(device);
                AddToLogFile("Fehler in \"ConnectToDevice\" : Has not been disconnected");

                return IsDeviceConnected(device);
            }

            AddToLogFile("DoConnect");

            // This path has no retries, does not start the timer and does not set the Connecting
            // state.
            if (string.IsNullOrEmpty(device.Identifier))
            {
                await PrivateScanAndConnectToDevice(device);
            }
            else
            {
                await PrivateConnect(device);
            }

            return IsDeviceConnected(device);
        }

        private async Task<bool> PrivateScanAndConnectToDevice(Device device)
        {
            try
            {
                await _adapter.StartScanningForDevicesAsync();
                // If several devices share the name, the first one discovered is used.
                device.BleDevice = _adapter.DiscoveredDevices.FirstOrDefault(x => x.Name == device.DeviceName);

                if (device.BleDevice == null)
                {
                    await StopControl(device);
                    return IsDeviceConnected(device);
                }

                await _adapter.ConnectToDeviceAsync(device.BleDevice);

                return await InitDevice(device);
            }
            catch (Exception e)
            {
                AddToLogFile("Fehler in \"PrivateScanAndConnectToDevice\" : " + e.Message);
                return false;
            }
        }



        /// <summary>
        /// Marks the state Connecting, starts the timer and connects using Identifier parsed as a
        /// GUID. Any exception, from the connect or from InitDevice, passes to
        /// OnDeviceNotAbleToConnect, and this method returns its result.
        /// </summary>
        private async Task<bool> PrivateConnect(Device device)
        {
            _deviceState = BluetoothDeviceState.Connecting;

            try
            {
                AddToLogFile("StartPrivateConnect");

                _timerShort.Start();
                device.BleDevice = await _adapter.ConnectToKnownDeviceAsync(new Guid(device.Identifier));
                AddToLogFile("PrivateConnectWorked");
                var connected = await InitDevice(device);
                AddToLogFile("FinishPrivateConnect");

                return connected;
            }
            catch (Exception e)
            {
                AddToLogFile("Fehler in \"PrivateConnect\" : " + e.Message);

                return await OnDeviceNotAbleToConnect(device);
            }
        }



        /// <summary>
        /// Detaches the notification handler first, then, if the link is still up, stops
        /// notifications and disconnects. Errors are logged and never thrown, and a failed
        /// StopUpdatesAsync does not prevent the disconnect.
        /// </summary>
        private async Task Disconnect(Device device)
        {
            AddToLogFile("StartDisconnect");
            DetachCharacteristicChanged(device?.BleDevice);

            if (IsDeviceNotDisconnected(device))
            {
                try
                {
                    AddToLogFile("ReallyDisconnect");
                    if (device?.ReadCharacteristic != null)
                    {
                        try
                        {
                            await device.ReadCharacteristic?.StopUpdatesAsync();
                        }
                        catch (Exception e)
                        {
                            AddToLogFile("Fehler in \"BluetoothService.Disconnect.StopUpdates\" : " + e.Message);
                        }
                    }

                    await _adapter.DisconnectDeviceAsync(device?.BleDevice);
                    AddToLogFile("FinishDisconnect");
                }
                catch (Exception e)
                {
                    AddToLogFile("Fehler in \"BluetoothService.Disconnect\" : " + e.Message);
                }
            }
        }

        /// <summary>
        /// A device without an Identifier is never paired. On iOS any Identifier counts as paired.
        /// On Android the device must appear, matched by Id, among the system's connected or paired
        /// devices offering _serviceUuid.
        /// </summary>
        public bool IsDevicePaired(Device device)
        {
            if (string.IsNullOrEmpty(device.Identifier))
            {
                return false;
            }

            if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
            {
                return true;
            }

            var pairedDevice = _adapter.GetSystemConnectedOrPairedDevices(new[] {_serviceUuid})
                ?.FirstOrDefault(x => x.Id == new Guid(device.Identifier));

            if (pairedDevice != null)
            {
                return true;
            }

            return false;
        }

        public async Task PairDevice(Device device)
        {
            if (string.IsNullOrEmpty(device.Identifier))
            {
                await _adapter.StartScanningForDevicesAsync();
                device.BleDevice = _adapter.DiscoveredDevices.FirstOrDefault(x => x.Name == device.DeviceName);

                if (device.BleDevice == null)
                {
                    return;
                }

                if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
                {
                    await _adapter.ConnectToDeviceAsync(device.BleDevice);
                    PairIos(device.BleDevice);
                }
                else if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
                {
                    await PairAndroid(device);
                }
            }
            else if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.Android)
            {
                await PairAndroid(device);
            }
            else if (Xamarin.Forms.Device.RuntimePlatform == Xamarin.Forms.Device.iOS)
            {
                await _adapter.ConnectToDeviceAsync(device.BleDevice);
                PairIos(device.BleDevice);
            }
        }

        private static async Task PairAndroid(Device device)
        {
            await Task.Delay(device.Pin);
        }

        private static async void PairIos(IDevice device)
        {
            await Task.Delay(device.Rssi);
        }

        /// <summary>
        /// Returns false if the device is not connected, has no write characteristic or cannot
        /// write; otherwise it returns the WriteAsync result. Exceptions are logged and give false.
        /// </summary>
        public async Task<bool> Write(Device device, byte[] data)
        {
            try
            {
                if (IsDeviceConnected(device))
                {
                    return device.WriteCharacteristic?.CanWrite ?? false
                        ? await device.WriteCharacteristic.WriteAsync(data)
                        : false;
                }
            }
            catch (Exception e)
            {
                AddToLogFile("Fehler in \"BluetoothService.Write\" : " + e.Message);
                return false;
            }

            return false;
        }

        private IDeviceService GetDeviceService()
        {
            return _deviceService ??
                   (_deviceService = NinjectHelper.Get<IDeviceService>());
        }

        private static bool IsDeviceConnected(Device device)
        {
            return device != null &&
                   device.BleDevice?.State == DeviceState.Connected;
        }

        /// <summary>
        /// True for a device that is connected, connecting or otherwise not yet disconnected.
        /// </summary>
        private static bool IsDeviceNotDisconnected(Device device)
        {
            return device?.BleDevice != null && device.BleDevice.State != DeviceState.Disconnected;
        }

        private bool IsLocationEnabled()
        {
            return _bluetoothHelper.IsLocationEnabled();
        }

        public void EnableLocation()
        {
            _bluetoothHelper.EnableLocation();
        }

        /// <summary>
        /// Each entry adds three lines: an empty line, a time stamp and the text. The oldest lines
        /// are dropped first while more than 1000 remain, so 1002 lines shrink to 1000 and then
        /// grow to 1003.
        /// </summary>
        private void AddToLogFile(string text)
        {
            if (ConnectionLogFileText == null)
            {
                return;
            }

            while (ConnectionLogFileText.Count > 1000)
            {
                ConnectionLogFileText.RemoveAt(0);
            }

            ConnectionLogFileText.Add(string.Empty);
            ConnectionLogFileText.Add("Time:  " + DateTime.Now.ToLocalTime());
            ConnectionLogFileText.Add(text);
        }
    }
}
