// Stand-in for Plugin.BLE: the shared Bluetooth LE object, always on, whose adapter reaches the room units of RALRIRA_BLE_UNITS.
using System;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        public static IBluetoothLE Current { get; } = new BluetoothLE();

        private class BluetoothLE : IBluetoothLE
        {
            public BluetoothState State => BluetoothState.On;
            public IAdapter Adapter { get; } = new UnitAdapter();

            // The state never changes, so the event is never raised.
            public event EventHandler<BluetoothStateChangedArgs> StateChanged
            {
                add { }
                remove { }
            }
        }
    }
}
