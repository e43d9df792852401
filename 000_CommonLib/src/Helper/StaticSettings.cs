namespace CommonLib.Helper
{
    /// <summary>
    /// Build-time choices of this app: the user may switch support mode and the link (Bluetooth LE
    /// or TCP/IP) himself.
    /// </summary>
    public static class StaticSettings
    {
        public static bool CanChooseSupportMode => true;

        /// <summary>
        /// Support mode when it cannot be chosen.
        /// </summary>
        public static bool IsSupportMode => false;

        public static bool CanChooseTcpIpBluetooth => true;
    }
}
