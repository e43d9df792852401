namespace CommonLib.Enums
{
    /// <summary>
    /// Control shown for an item; read by name from the description's control_id, an unknown name
    /// stays Undefined.
    /// </summary>
    public enum ControlTypes
    {
        Undefined,
        Temperature,
        UpDownStop,
        Slider,
        Multistate,
        DigitalValue
    }

    public enum NavigationTypes
    {
        Control,
        Info,
        Navigation,
        Welcome,
        SupportControl,
        ChooseDevice,
        Empty
    }

    public enum DialogTypes
    {
        ChangePinDialog
    }

    public enum BluetoothDeviceState
    {
        Disconnected,
        Connecting,
        Connected
    }
}
