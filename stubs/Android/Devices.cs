// Stand-in for Android (Android.Bluetooth, Android.Locations, Android.Net.Wifi): answers as a phone with Bluetooth, location and Wi-Fi on.
using System.Collections.Generic;
using Android.Content;
using AndroidPlatform = Xamarin.Forms.Platform.Android.Platform;

namespace Android.Bluetooth
{
    public class BluetoothAdapter
    {
        public const string ActionRequestEnable = "android.bluetooth.adapter.action.REQUEST_ENABLE";

        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        /// <summary>
        /// Always true here; Android reports whether the adapter is switched on.
        /// </summary>
        public bool IsEnabled => true;

        public BluetoothDevice GetRemoteDevice(string address) => new BluetoothDevice(address);
    }

    public enum Bond
    {
        None = 10,
        Bonding = 11,
        Bonded = 12
    }

    public class BluetoothDevice
    {
        // Bonds are kept by the phone, for the addresses, across device objects.
        private static readonly HashSet<string> BondedAddresses = new HashSet<string>();

        public BluetoothDevice(string address)
        {
            Address = address;
        }

        public string Address { get; }

        public Bond BondState
        {
            get
            {
                lock (BondedAddresses)
                {
                    return BondedAddresses.Contains(Address) ? Bond.Bonded : Bond.None;
                }
            }
        }

        /// <summary>
        /// Android bonds in the background and passes through Bonding; here the bond exists at
        /// once.
        /// </summary>
        public bool CreateBond()
        {
            AndroidPlatform.WriteLog("CreateBond: " + Address);
            lock (BondedAddresses)
            {
                BondedAddresses.Add(Address);
            }
            return true;
        }

        public BluetoothGatt ConnectGatt(Context context, bool autoConnect, BluetoothGattCallback callback) => new BluetoothGatt();
    }

    public class BluetoothGattCallback
    {
    }

    public class BluetoothGatt
    {
        public void Disconnect()
        {
        }

        public void Close()
        {
        }
    }
}

namespace Android.Locations
{
    public class LocationManager
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";

        internal static LocationManager Instance { get; } = new LocationManager();

        public bool IsProviderEnabled(string provider) => provider == GpsProvider || provider == NetworkProvider;
    }
}

namespace Android.Net.Wifi
{
    public class WifiManager
    {
        internal static WifiManager Instance { get; } = new WifiManager();

        public bool IsWifiEnabled => true;
    }
}
