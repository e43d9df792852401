/*
 * Device registry contract: Bluetooth and TCP/IP device lists, an active device, and adding,
 * removing, opening, connecting, saving and pin changes. BluetoothService reads ActiveDevice and
 * IsConnected from it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Model.Helper;

namespace Services.Devices.Interfaces
{
    public interface IDeviceService
    {
        event EventHandler ListsUpdated;

        /// <summary>
        /// BluetoothService compares this with a dropped device to decide whether to detach its
        /// notification handler.
        /// </summary>
        Device ActiveDevice { get; }
        bool IsConnected { get; }
        bool IsDeviceIdKnown { get; }

        List<Device> BluetoothDevices { get; }
        List<Device> TcpIpDevices { get; }

        void ResetActiveDevice();

        Task AddDevice(Device device);

        void RemoveDevice(Device device);

        Task<bool> OpenDevice(Device device);
        bool OpenActiveDevice();
        Task<bool> Connect();

        void SaveAllDevices();
        Task<string> UpdateDeviceXml(Device device, bool showMessage, bool readDeviceName);
        void ChangeDevicePin(Device device, int newPin);
    }
}
