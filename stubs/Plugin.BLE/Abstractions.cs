// Stand-in for Plugin.BLE: the state enums the app reads.
namespace Plugin.BLE.Abstractions
{
    public enum DeviceState
    {
        Disconnected,
        Connecting,
        Connected
    }

    public enum BluetoothState
    {
        Off,
        On
    }
}
