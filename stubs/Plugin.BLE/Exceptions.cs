// Stand-in for Plugin.BLE: the exception thrown when a connect fails.
using System;

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}
