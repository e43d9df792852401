/*
 * Event arguments that carry one bool, fixed when they are built.
 */
using System;

namespace CommonLib.EventArguments
{
    public class EventArgBool : EventArgs
    {
        public EventArgBool(bool value)
        {
            Value = value;
        }

        public bool Value { get; }
    }
}
