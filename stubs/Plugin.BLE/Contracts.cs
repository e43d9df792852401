// Stand-in for Plugin.BLE: the contract interfaces with the members the app calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions.Contracts
{
    public interface IBluetoothLE
    {
        BluetoothState State { get; }
        IAdapter Adapter { get; }
        event EventHandler<BluetoothStateChangedArgs> StateChanged;
    }

    public interface IAdapter
    {
        /// <summary>
        /// Longest scan in milliseconds.
        /// </summary>
        int ScanTimeout { get; set; }
        bool IsScanning { get; }
        IReadOnlyList<IDevice> DiscoveredDevices { get; }

        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler<DeviceEventArgs> DeviceConnected;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler<DeviceEventArgs> DeviceConnectionLost;
        event EventHandler ScanTimeoutElapsed;

        /// <summary>
        /// The library's scan and connect calls also take optional arguments, among them a
        /// CancellationToken; these forms take none.
        /// </summary>
        Task StartScanningForDevicesAsync();
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device);
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid);
        Task DisconnectDeviceAsync(IDevice device);
        IReadOnlyList<IDevice> GetSystemConnectedOrPairedDevices(Guid[] services);
    }

    public interface IDevice
    {
        Guid Id { get; }
        string Name { get; }
        DeviceState State { get; }
        int Rssi { get; }
        object NativeDevice { get; }

        /// <summary>
        /// Returns the MTU granted.
        /// </summary>
        Task<int> RequestMtuAsync(int requestValue);
        Task<IService> GetServiceAsync(Guid id);
    }

    public interface IService
    {
        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
    }

    public interface ICharacteristic
    {
        /// <summary>
        /// The last notified value.
        /// </summary>
        byte[] Value { get; }
        bool CanWrite { get; }

        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        Task<bool> WriteAsync(byte[] data);
        Task StartUpdatesAsync();
        Task StopUpdatesAsync();
    }
}
