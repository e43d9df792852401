/*
 * Keeps the saved devices in two lists, split by connection type, plus the active device, and
 * stores them as JSON in the settings so that the constructor can rebuild them on the next run.
 * Opening a device adds it, makes it active, reads its names if needed and loads the stored
 * description. If no description is stored it downloads one, then moves to a control screen.
 * Descriptions and translations are cached in the settings under the names the device gives, and
 * LoadModules reads them back from there. Fallback descriptions come from embedded resources
 * instead. Every change to the lists or to a saved field ends in SaveAllDevices, and list changes
 * raise ListsUpdated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using CommonLib.Enums;
using CommonLib.EventArguments;
using CommonLib.Helper;
using CommonLib.Helper.NinjectHelper;
using Localization.Resources;
using Model.Enums;
using Model.Helper;
using Services.Connection.Interfaces;
using Services.Devices.Interfaces;
using Services.Modules.Interfaces;
using Services.Navigation.Interfaces;
using Xamarin.Forms;
using Device = Model.Helper.Device;

namespace Services.Devices
{
    /// <summary>
    /// The saved Bluetooth LE and TCP/IP devices and the active one, all kept across app runs, and
    /// the descriptions of the units: stored under their ModulesName, fetched from the description
    /// server whose base address is the setting RALRIRA_DESCRIPTION_URL.
    /// </summary>
    public class DeviceService : IDeviceService
    {
        /// <summary>
        /// Settings key of the JSON array of DeviceRecord entries for both lists.
        /// </summary>
        private const string DevicesKey = "Devices";
        /// <summary>
        /// Settings key of the Identifier of the active device.
        /// </summary>
        private const string ActiveDeviceKey = "ActiveDevice";
        private const string DescriptionUrlSetting = "RALRIRA_DESCRIPTION_URL";
        /// <summary>
        /// Prefix of the embedded resource names; with "FallbackModules.xml" it gives
        /// "Services.Devices.Fallback.FallbackModules.xml".
        /// </summary>
        private const string FallbackName = "Services.Devices.Fallback.";

        /// <summary>
        /// Bounds the wait for a link that is still coming up: 100 × 100 ms.
        /// </summary>
        private const int ConnectWaitSteps = 100;

        /// <summary>
        /// Looked up through NinjectHelper in the constructor, before LoadDevices needs them.
        /// </summary>
        private readonly IConnectionService _connectionService;
        private readonly IModulesService _modulesService;
        private readonly INavigationService _navigationService;

        /// <summary>
        /// Raised after an add that really adds a device, and after every removal.
        /// </summary>
        public event EventHandler ListsUpdated;

        public Device ActiveDevice { get; private set; }
        /// <summary>
        /// Both flags are false while no device is active.
        /// </summary>
        public bool IsConnected => ActiveDevice?.IsConnected ?? false;
        public bool IsDeviceIdKnown => ActiveDevice?.IsDeviceIdKnown ?? false;

        /// <summary>
        /// ListOf picks the list from the device's Type; each list holds one device per Identifier.
        /// </summary>
        public List<Device> BluetoothDevices { get; } = new List<Device>();
        public List<Device> TcpIpDevices { get; } = new List<Device>();

        public DeviceService()
        {
            _connectionService = NinjectHelper.Get<IConnectionService>();
            _modulesService = NinjectHelper.Get<IModulesService>();
            _navigationService = NinjectHelper.Get<INavigationService>();
            // Runs last because it asks _connectionService which list the saved active device
            // belongs to.
            LoadDevices();
        }

        public void ResetActiveDevice()
        {
            ActiveDevice = null;
            // The stored identifier is cleared as well, so the next run does not restore this
            // device.
            SettingsHelper.SetProperty(ActiveDeviceKey, null);
        }

        public Task AddDevice(Device device)
        {
            var list = ListOf(device);
            // Duplicates are judged by Identifier within one type's list. A second object with a
            // known identifier is dropped: it neither replaces the stored one nor gets the
            // handler.
            if (list.All(x => x.Identifier != device.Identifier))
            {
                // Lets the device ask for its own removal through its RemoveDevice event.
                device.RemoveDevice += DeviceOnRemoveDevice;
                list.Add(device);
                SaveAllDevices();
                ListsUpdated?.Invoke(this, EventArgs.Empty);
            }

            return Task.CompletedTask;
        }

        public void RemoveDevice(Device device)
        {
            device.RemoveDevice -= DeviceOnRemoveDevice;
            ListOf(device).Remove(device);
            if (ActiveDevice == device)
            {
                ResetActiveDevice();
            }

            // Saves and raises the event even when the device was not in the list.
            SaveAllDevices();
            ListsUpdated?.Invoke(this, EventArgs.Empty);
        }

        private void DeviceOnRemoveDevice(object sender, EventArgs e)
        {
            // Only an EventArgBool with Value true removes the sender; any other arguments are
            // ignored.
            if ((e as EventArgBool)?.Value == true)
            {
                RemoveDevice((Device)sender);
            }
        }

        /// <summary>
        /// Makes the device active (saving it first when it comes from the nearby list), reads the
        /// names of a unit not yet known, loads its description and opens the control screen, or the
        /// support control screen in support mode. A missing description is reported there.
        /// </summary>
        public async Task<bool> OpenDevice(Device device)
        {
            // AddDevice ignores a known identifier, so the next line takes the stored instance,
            // not necessarily the one passed in. That keeps its saved Pin and other fields.
            await AddDevice(device);
            ActiveDevice = ListOf(device).First(x => x.Identifier == device.Identifier);
            SettingsHelper.SetProperty(ActiveDeviceKey, ActiveDevice.Identifier);

            // Names are read only for a unit with neither a ModulesName nor the fallback. If that
            // read fails the method answers false, with the device already active and saved.
            if (string.IsNullOrEmpty(ActiveDevice.ModulesName) && !ActiveDevice.UsesFallbackXml &&
                !await _modulesService.WriteDeviceName(ActiveDevice, null, null, false))
            {
                return false;
            }

            // The stored description is tried first, so the network is used only when none is
            // stored. If the download also fails, the control screen opens anyway.
            if (!LoadModules(ActiveDevice) && await UpdateDeviceXml(ActiveDevice, false, false) != null)
            {
                LoadModules(ActiveDevice);
            }

            ShowControl();
            return true;
        }

        /// <summary>
        /// Uses only what is stored and never downloads; the result of LoadModules is not checked.
        /// </summary>
        public bool OpenActiveDevice()
        {
            if (ActiveDevice == null)
            {
                return false;
            }

            LoadModules(ActiveDevice);
            ShowControl();
            return true;
        }

        public async Task<bool> Connect()
        {
            // Captured once, so a change of ActiveDevice during the wait does not switch the
            // device being watched.
            var device = ActiveDevice;
            if (device == null || !await _connectionService.ConnectToDevice(device))
            {
                return false;
            }

            // Polls for at most 100 × 100 ms, about 10 s. A link that comes up after 2.3 s ends
            // the loop after the 24th delay.
            for (var step = 0; !device.IsConnected && step < ConnectWaitSteps; step++)
            {
                await Task.Delay(100);
            }

            return device.IsConnected;
        }

        public void SaveAllDevices()
        {
            // Bluetooth devices are saved first, then TCP/IP, in one array. Pin is saved as an int
            // and LoadDevices gives it back to Device as a string.
            var records = BluetoothDevices.Concat(TcpIpDevices).Select(x => new DeviceRecord
            {
                Name = x.DeviceName,
                Identifier = x.Identifier,
                Type = x.Type,
                Pin = x.Pin,
                ActivityDatapoints = x.ActivityDatapoints,
                UsesFallbackXml = x.UsesFallbackXml
            });
            SettingsHelper.SetProperty(DevicesKey, JsonSerializer.Serialize(records));
        }

        /// <summary>
        /// Reads the unit's names first when asked, then fetches its description and translations
        /// and stores them. A unit without a description name gets the fallback description.
        /// Answers the description, or null when it could not be had.
        /// </summary>
        public async Task<string> UpdateDeviceXml(Device device, bool showMessage, bool readDeviceName)
        {
            // Reading the names first matters, because it can set the ModulesName that the
            // fallback choice below depends on.
            if (readDeviceName && !await _modulesService.WriteDeviceName(device, null, null, false))
            {
                return null;
            }

            string xml = null;
            // Decided again on every update, so a unit that now has a description name leaves the
            // fallback.
            device.UsesFallbackXml = string.IsNullOrEmpty(device.ModulesName);
            if (device.UsesFallbackXml)
            {
                // The fallback is not stored in the settings; LoadModules reads the resource
                // again.
                xml = ReadFallback("FallbackModules.xml");
            }
            else
            {
                try
                {
                    // A missing setting makes the Uri constructor throw inside the try, so the
                    // method answers null. File names are relative to the base address;
                    // ModulesName "X" fetches "X.xml".
                    using (var client = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable(DescriptionUrlSetting)) })
                    {
                        xml = await client.GetStringAsync(device.ModulesName + ".xml");
                        // Translations are fetched under LocalizedTranslationsName but stored
                        // under TranslationsName. Both are stored only after both downloads
                        // succeed, so a failure keeps the old ones.
                        var translations = await client.GetStringAsync(device.LocalizedTranslationsName + ".txt");
                        SettingsHelper.SetProperty(device.ModulesName, xml);
                        SettingsHelper.SetProperty(device.TranslationsName, translations);
                    }
                }
                catch (Exception)
                {
                    xml = null;
                }
            }

            // Saves the possibly changed UsesFallbackXml, even when the download failed.
            SaveAllDevices();
            if (showMessage)
            {
                await _navigationService.ActiveDetailPage.DisplayAlert(Resources.Info,
                    xml != null ? Resources.XmlUpdated : Resources.Failure, Resources.OK);
            }

            return xml;
        }

        public void ChangeDevicePin(Device device, int newPin)
        {
            device.Pin = newPin;
            SaveAllDevices();
        }

        private List<Device> ListOf(Device device)
        {
            // TcpIp goes to TcpIpDevices; every other type goes to BluetoothDevices.
            return device.Type == DeviceType.TcpIp ? TcpIpDevices : BluetoothDevices;
        }

        /// <summary>
        /// Hands the stored description of the device to the modules service; false when none is
        /// stored.
        /// </summary>
        private bool LoadModules(Device device)
        {
            // Answers whatever GetModules answers; the settings give null for a description that
            // was never fetched.
            return device.UsesFallbackXml
                ? _modulesService.GetModules(device, ReadFallback("FallbackModules.xml"), ReadFallback("FallbackTranslations.txt"))
                : _modulesService.GetModules(device, SettingsHelper.GetProperty(device.ModulesName) as string,
                    SettingsHelper.GetProperty(device.TranslationsName) as string);
        }

        private void ShowControl()
        {
            _navigationService.NavigateTo(_modulesService.IsSupportMode ? NavigationTypes.SupportControl : NavigationTypes.Control, null);
        }

        private static string ReadFallback(string name)
        {
            using (var reader = new StreamReader(typeof(DeviceService).Assembly.GetManifestResourceStream(FallbackName + name)))
            {
                return reader.ReadToEnd();
            }
        }

        private void LoadDevices()
        {
            // With nothing saved, "[]" gives empty lists.
            var records = JsonSerializer.Deserialize<List<DeviceRecord>>(SettingsHelper.GetProperty(DevicesKey) as string ?? "[]");
            foreach (var record in records)
            {
                var device = new Device(record.Name, record.Identifier, record.Type, record.ActivityDatapoints,
                    record.Pin.ToString(), null, record.UsesFallbackXml);
                // Restored devices get the removal handler just as added ones do.
                device.RemoveDevice += DeviceOnRemoveDevice;
                ListOf(device).Add(device);
            }

            var activeId = SettingsHelper.GetProperty(ActiveDeviceKey) as string;
            // Only the list of the current connection kind is searched, so a saved active device
            // of the other kind is not restored.
            var devices = _connectionService.IsTcpIp ? TcpIpDevices : BluetoothDevices;
            ActiveDevice = devices.FirstOrDefault(x => x.Identifier == activeId);
        }

        /// <summary>
        /// What is kept of a device across app runs.
        /// </summary>
        private class DeviceRecord
        {
            public string Name { get; set; }
            public string Identifier { get; set; }
            public DeviceType Type { get; set; }
            public int Pin { get; set; }
            public string ActivityDatapoints { get; set; }
            public bool UsesFallbackXml { get; set; }
        }
    }
}
