/*
 * Event arguments carrying a single Device, fixed by the constructor in a readonly field.
 */
using System;
using Model.Helper;

namespace Services.Base.EventArgs
{
    public class EventArgsDevice : System.EventArgs
    {
        public readonly Device Device;

        public EventArgsDevice(Device device)
        {
            Device = device;
        }
    }
}
