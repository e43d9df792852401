// Stand-in for Plugin.BLE: the event arguments of the adapter, device and characteristic events.
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE.Abstractions.EventArgs
{
    public class DeviceEventArgs : System.EventArgs
    {
        public DeviceEventArgs(IDevice device) => Device = device;

        public IDevice Device { get; }
    }

    /// <summary>
    /// The library's version also carries OldState; this one has only the new state.
    /// </summary>
    public class BluetoothStateChangedArgs : System.EventArgs
    {
        public BluetoothStateChangedArgs(BluetoothState newState) => NewState = newState;

        public BluetoothState NewState { get; }
    }

    public class CharacteristicUpdatedEventArgs : System.EventArgs
    {
        public CharacteristicUpdatedEventArgs(ICharacteristic characteristic) => Characteristic = characteristic;

        public ICharacteristic Characteristic { get; }
    }
}
