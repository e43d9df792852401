/*
 * Android Bluetooth helper that bonds BLE devices, checks and requests Bluetooth and location, and
 * opens the related system screens. The default adapter and the current activity are both captured
 * once, in the constructor, and every later call uses them. Pairing either takes a plugin device
 * and reads its native Android device, or rebuilds a MAC address from a Guid's last group and
 * looks the device up on the adapter. Both pairing paths start bonding and poll the bond state
 * until it is bonded or a time limit is reached.
 */
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.OS;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.CurrentActivity;
using Services.BluetoothLE.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RalriRa.Droid.BLE
{
    public class BluetoothHelper : IBluetoothHelper
    {
        private BluetoothAdapter _bluetoothAdapter;
        private Context _context;

        public bool IsBluetoothEnabled => _bluetoothAdapter.IsEnabled;

        public BluetoothHelper()
        {
            Init();
        }

        private void Init()
        {
            _bluetoothAdapter = BluetoothAdapter.DefaultAdapter;
            // The activity is read only here, so later calls keep using this one even if another
            // activity becomes current.
            _context = CrossCurrentActivity.Current.Activity;
            AttachEvents();
        }

        public void AttachEvents()
        {

        }

        public void DetachEvents()
        {

        }

        public async Task<bool> InitPairingAndroid(IDevice device)
        {
            if (device == null)
            {
                // A null device completes with false without starting any bonding.
                return await Task.Factory.StartNew(() =>
                {
                    return false;
                });
            }
            else
            {
                BluetoothDevice nativeDevice = device.NativeDevice as BluetoothDevice;

                // When the native device is missing, the null-conditional calls skip CreateBond
                // instead of throwing.
                if (nativeDevice?.BondState != Bond.Bonded)
                {
                    nativeDevice?.CreateBond();
                }

                int counter = 0;

                // Polls at most 300 times at 100 ms, so it waits up to 30 seconds. If nativeDevice is
                // null, BondState never equals Bonded, so the full wait runs and false is
                // returned.
                while (nativeDevice?.BondState != Bond.Bonded && counter < 300)
                {
                    counter++;
                    await Task.Delay(100);
                }

                return nativeDevice?.BondState == Bond.Bonded;
            }
        }

        public async Task<bool> InitPairingIos(Model.Helper.Device device, Guid characteristicReadUuid, Guid characteristicWriteUuid, IBluetoothService bluetoothService)
        {
            // Always completes with true and ignores every argument.
            return await Task.Factory.StartNew(() =>
            {
                return true;
            });
        }

        public async Task<bool> AndroidPairByIdentifier(Guid identifier)
        {
            await Task.Delay(200);
            // A Guid that cannot be turned into an address gives an empty string here.
            var macAddress = GetMacAddressByGuid(identifier);
            var device = _bluetoothAdapter.GetRemoteDevice(macAddress);

            if (device == null)
                return await Task.Factory.StartNew(() =>
                {
                    return false;
                });

            if (device.BondState != Bond.Bonded)
            {
                device.CreateBond();
            }

            int counter = 0;

            // Same limit as the Android path: up to 300 polls of 100 ms, about 30 seconds.
            while (device.BondState != Bond.Bonded && counter < 300)
            {
                counter++;
                await Task.Delay(100);
            }

            // Adds a further 500 ms pause between the polling loop and the GATT connect below.
            await Task.Delay(500);

            // The GATT connection is closed right away, and the result below depends only on the
            // bond state.
            // ConnectGatt gives null when no GATT connection can be made, e.g. with Bluetooth off.
            var gatt = device.ConnectGatt(_context, false, new GattCallback());
            gatt?.Disconnect();
            gatt?.Close();

            return device.BondState == Bond.Bonded;
        }

        /// <summary>
        /// Takes the last group of the Guid's hyphenated text, which starts at index 24, and joins
        /// its two-character pairs with colons. For example, 00000000-0000-0000-0000-a1b2c3d4e5f6
        /// gives A1:B2:C3:D4:E5:F6. Any exception gives an empty string.
        /// </summary>
        private string GetMacAddressByGuid(Guid identifier)
        {
            try
            {
                var lastGroup = identifier.ToString().Substring(24);
                var pairs = SplitByLength(lastGroup, 2).ToList();

                var macAddress = string.Empty;

                for (int i = 0; i < pairs.Count; i++)
                {
                    macAddress += pairs[i];

                    if (i < pairs.Count - 1)
                    {
                        macAddress += ":";
                    }
                }

                // Guid.ToString gives lowercase hex, so the address is uppercased here.
                return macAddress.ToUpper();
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Cuts the string into chunks of maxLength, and only the final chunk may be shorter. A
        /// 12-character group gives six pairs, and an empty string gives an empty list.
        /// </summary>
        private IEnumerable<string> SplitByLength(string str, int maxLength)
        {
            var list = new List<string>();

            for (int index = 0; index < str.Length; index += maxLength)
            {
                list.Add(str.Substring(index, Math.Min(maxLength, str.Length - index)));
            }

            return list;
        }

        public void EnableBluetooth()
        {
            Intent enabler = new Intent(BluetoothAdapter.ActionRequestEnable);
            // Nothing happens if the stored context is not an Activity. The request code 1 is what
            // comes back to the activity's result callback.
            if (_context is Activity activity)
            {
                activity.StartActivityForResult(enabler, 1);
            }
        }

        /// <summary>
        /// Overrides no callbacks, so no GATT events are handled here.
        /// </summary>
        public class GattCallback : BluetoothGattCallback
        {
            public GattCallback()
            {
                
            }
        }

        public bool IsLocationEnabled()
        {
            Android.Locations.LocationManager locationManager = (Android.Locations.LocationManager)_context.GetSystemService(Context.LocationService);

            bool gps_enabled = false;
            bool network_enabled = false;

            // Each provider is checked in its own try, so a failure on one still lets the other be
            // read, and a failed check counts as disabled.
            try
            {
                gps_enabled = locationManager.IsProviderEnabled(Android.Locations.LocationManager.GpsProvider);
            }
            catch { }

            try
            {
                network_enabled = locationManager.IsProviderEnabled(Android.Locations.LocationManager.NetworkProvider);
            }
            catch { }

            // Returns true when either the GPS or the network provider is on.
            return gps_enabled || network_enabled;
        }

        public void EnableLocation()
        {
            _context.StartActivity(new Intent(global::Android.Provider.Settings.ActionLocationSourceSettings));
        }
    }
}
