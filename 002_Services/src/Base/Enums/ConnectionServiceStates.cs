/*
 * States that services report through ConnectionServiceStateChangedHandler, from radio on/off
 * through discovery, connection, wrong pin and location off.
 */
namespace Services.Base.Enums
{
    public enum ConnectionServiceStates
    {
        None,
        ConnectionOn,
        ConnectionOff,
        Connected,
        Disconnected,
        ConnectionLost,
        WrongPin,
        DeviceDiscovered,
        SpecificDeviceDiscovered,
        FailedToConnect,
        LocationOff,
        Initialized
    }
}
