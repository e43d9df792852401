/*
 * Platform Bluetooth and location contract. BluetoothService gets it from DependencyService and
 * uses it to check and enable the adapter, and to check location before scanning or connecting and
 * enable it on request.
 */
using System;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Model.Helper;

namespace Services.BluetoothLE.Interfaces
{
    public interface IBluetoothHelper
    {
        bool IsBluetoothEnabled { get; }

        void AttachEvents();
        void DetachEvents();
        void EnableBluetooth();
        Task<bool> InitPairingAndroid(IDevice device);
        Task<bool> InitPairingIos(Device device, Guid characteristicReadUuid, Guid characteristicWriteUuid, IBluetoothService bluetoothService);
        Task<bool> AndroidPairByIdentifier(Guid identifier);
        bool IsLocationEnabled();
        void EnableLocation();
    }
}
