/*
 * Contract for a connection service over Bluetooth and TCP/IP devices. It repeats most of
 * ISubConnectionService, with Disconnect and Reset in place of StopControl. It adds IsTcpIp and
 * its change event, SetTcpIp, DiscoveredDevices, LogFileText and ScanForDevices.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Model.Helper;
using Plugin.BLE.Abstractions.Contracts;
using Services.Base;
using Services.Base.Interfaces;
using Services.BluetoothLE.Interfaces;

namespace Services.Connection.Interfaces
{
    public interface IConnectionService : IServiceBase
    {
        event System.EventHandler IsTcpIpChanged;
        event System.EventHandler TextReceived;

        event ConnectionServiceStateChangedHandler ConnectionServiceStateChanged;

        bool IsConnectionOn { get; }

        bool IsTcpIp { get; }

        List<IDevice> DiscoveredDevices { get; }

        /// <summary>
        /// Read-only here, unlike the settable ConnectionLogFileText of IBluetoothService.
        /// </summary>
        List<string> LogFileText { get; }

        Task<bool> Write(Device device, byte[] data);

        bool IsDevicePaired(Device device);
        Task PairDevice(Device device);

        void AttachEvents();
        void DetachEvents();
        void EnableConnection();
        Task<bool> ConnectToDevice(Device device);

        Task Disconnect(Device device);
        void Reset();

        Task ScanForDevices();

        void EnableLocation();

        void SetTcpIp(Device device, bool isTcpIp);
    }
}
