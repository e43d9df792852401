/*
 * Adds the Bluetooth-only parts to ISubConnectionService: MTU, discovered devices, the optional
 * connection log list and scanning. BluetoothService implements it.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;
using Services.Base.Interfaces;
using Services.Connection.Interfaces;

namespace Services.BluetoothLE.Interfaces
{
    public interface IBluetoothService : ISubConnectionService
    {
        int Mtu { get; }
        List<IDevice> DiscoveredDevices { get; }
        List<string> ConnectionLogFileText { get; set; }
        Task ScanForDevices();
    }
}
