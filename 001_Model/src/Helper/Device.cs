/*
 * Represents one device reached over Bluetooth LE or TCP/IP, with its name, identifier, pin,
 * loaded file model and translations. Setting BleDevice copies that device's id and name. Setting
 * DeviceName splits a name containing character code 2 into a display name and a modules name, and
 * the translation file names derive from the modules name. The constructor fixes the language to
 * "de" or "en", IsConnected checks the helper or BLE state according to Type, and DeleteDevice
 * raises RemoveDevice.
 */
using CommonLib;
using CommonLib.EventArguments;
using CommonLib.Helper;
using CommonLib.NotifyPropertyChanged;
using Localization.Helper;
using Model.ControlItems.Files;
using Model.Enums;
using Plugin.BLE.Abstractions.Contracts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Xamarin.Forms;

namespace Model.Helper
{
    public class Device : NotifyPropertyChangedBase
    {
        public Device(string deviceName, string identifier, DeviceType type, string activityDatapoints = null,
            string pinString = null, IDevice bleDevice = null, bool usesFallbackXml = false)
        {
            Type = type;
            DeviceName = deviceName;
            Identifier = identifier;
            ActivityDatapoints = activityDatapoints;
            // BleDevice is assigned after DeviceName and Identifier, so a non-null BLE device
            // overwrites both constructor arguments.
            BleDevice = bleDevice;
            UsesFallbackXml = usesFallbackXml;
            // An ILocalize implementation must be registered with DependencyService. Every
            // language other than German maps to "en", so localized file names end only in "_de"
            // or "_en".
            _language = DependencyService.Get<ILocalize>().GetCurrentCultureInfo().TwoLetterISOLanguageName;
            if (_language != "de") _language = "en";
            // A null or non-numeric pin string becomes int.MaxValue.
            Pin = int.TryParse(pinString, out var parsedPin) ? parsedPin : int.MaxValue;
        }

        public bool IsConnected
        {
            get
            {
                switch (Type)
                {
                    case DeviceType.TcpIp:
                        // A missing TCP helper counts as disconnected.
                        return TcpIpHelper?.IsConnected ?? false;
                    default:
                        // The property pattern is false for a null device, so no BLE device means
                        // not connected.
                        return _bleDevice is { State: Plugin.BLE.Abstractions.DeviceState.Connected };
                }
            }
        }

        public string Identifier { get; set; }
        public DeviceType Type { get; }
        public string ModulesName { get; set; }

        public string TranslationsName
        {
            // ModulesName "Pump" gives "PumpTranslations"; a null ModulesName gives just
            // "Translations".
            get => ModulesName + "Translations";
        }

        public string LocalizedTranslationsName
        {
            get => ModulesName + "_translation_" + _language;
        }

        private string _deviceName;
        private string _language;

        public ControlViewFileModel FileModel { get; set; }
        public Dictionary<int, string> Translations { get; set; }

        private string _displayName;

        public string DisplayName
        {
            get => _displayName;
            set
            {
                _displayName = value;
                NotifyPropertyChanged();
            }
        }

        public string DeviceName
        {
            get => _deviceName;
            set
            {
                _deviceName = value;
                // A null name leaves the display and modules names unchanged.
                if (_deviceName == null) return;

                // Example: "#Pump", then character 2, then "Mod". The separator index is 5,
                // removing the first character gives "Pump…", and Substring(0, 4) gives "Pump".
                // Without the separator, the previous DisplayName stays. The separator cannot be
                // the first character, because Substring would get length -1 and throw.
                DisplayName = _deviceName.IndexOf(Convert.ToChar(2)) >= 0
                    ? _deviceName.Remove(0, 1).Substring(0, _deviceName.IndexOf(Convert.ToChar(2)) - 1)
                    : DisplayName;

                // Only exactly one separator gives two parts, so "Mod" becomes ModulesName. With
                // none or several separators, the old value is kept.
                ModulesName =
                    _deviceName.Split(Convert.ToChar(2)).Length == 2 ? _deviceName.Split(Convert.ToChar(2))[1] : ModulesName;
            }
        }

        private IDevice _bleDevice;

        public IDevice BleDevice
        {
            set
            {
                _bleDevice = value;
                // The name-check call happens before Id and Name are read, and its bool result is
                // not used here.
                if (BleDevice == null) return;
                DependencyService.Get<IFixIosBtDeviceName>().IsDeviceNameWrong(_bleDevice);
                Identifier = BleDevice.Id.ToString();
                DeviceName = BleDevice.Name;
            }
            get => _bleDevice;
        }
        public ITcpIpHelper TcpIpHelper { get; set; }
        public ICharacteristic WriteCharacteristic { get; set; }
        public ICharacteristic ReadCharacteristic { get; set; }
        public string ActivityDatapoints { get; set; }

        public int Pin { get; set; }
        public bool UsesFallbackXml { get; set; }
        public bool IsDeviceNameKnown => DeviceName != null;
        public bool IsDeviceIdKnown => Identifier != null;

        public event EventHandler RemoveDevice;

        public void DeleteDevice()
        {
            // Listeners receive an EventArgBool holding true.
            RemoveDevice?.Invoke(this, new EventArgBool(true));
        }
    }

    /// <summary>
    /// Resolved through DependencyService when a BLE device is assigned.
    /// </summary>
    public interface IFixIosBtDeviceName
    {
        bool IsDeviceNameWrong(IDevice device);
    }
}
