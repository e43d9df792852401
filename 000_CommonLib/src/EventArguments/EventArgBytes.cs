using System;

namespace CommonLib.EventArguments
{
    /// <summary>
    /// Bytes received from a link.
    /// </summary>
    public class EventArgBytes : EventArgs
    {
        public EventArgBytes(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; }
    }
}
