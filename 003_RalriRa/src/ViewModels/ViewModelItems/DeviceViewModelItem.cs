/*
 * Row view model for one saved or discovered device. It exposes the device's display name and two
 * commands: one opens the device through the device service, and one shows an action sheet of
 * device operations. The sheet's entries depend on the device (fallback XML, Bluetooth type) and
 * on support mode. The chosen entry is recognized by comparing the returned text with the same
 * localized strings used to build the list. The device service is passed in, while navigation and
 * modules services come from the container.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Windows.Input;
using Services.Devices.Interfaces;
using Services.Navigation.Interfaces;
using Services.Modules.Interfaces;
using Localization.Resources;
using Model.Enums;
using Model.Helper;
using Plugin.BLE.Abstractions.Contracts;
using RalriRa.ViewModels.Dialogs;
using CommonLib.Base.ViewModels;
using CommonLib.Helper.NinjectHelper;
using RalriRa.Templates;
using Xamarin.Forms;
using Device = Model.Helper.Device;


namespace RalriRa.ViewModels.ViewModelItems
{
    public class DeviceViewModelItem : ViewModelViewCellBase
    {
        #region Members
        private readonly IDeviceService _deviceService;
        private readonly IModulesService _modulesService;
        private readonly INavigationService _navigationService;

        private Device _device;

        #endregion

        #region Properties
        public ICommand Connect { get; private set; }
        public ICommand ContextMenu { get; private set; }

        /// <summary>
        /// Read from the device on each access; a successful rename raises it again so the row
        /// shows the new name.
        /// </summary>
        public string Identifier => _device.DisplayName;

        public Device Device
        {
            get { return _device; }
            // The setter raises no notification, so bound Identifier text keeps showing the old
            // device until it is raised separately.
            set
            {
                _device = value;
            }
        }
        #endregion

        #region Ctor
        public DeviceViewModelItem(Device device, IDeviceService deviceService)
        {
            _device = device;

            _deviceService = deviceService;

            _navigationService = NinjectHelper.Get<INavigationService>();
            _modulesService = NinjectHelper.Get<IModulesService>();

            Init();
        }
        #endregion

        #region  Methods
        private void Init()
        {
            Connect = new Command(DoConnect);
            ContextMenu = new Command(OpenContextMenu);
        }

        private async void OpenContextMenu()
        {
            var list = new List<string>();

            list.Add(Resources.Delete);

            list.Add(Resources.UpdateXml);

            // Updating the activity list is offered only for devices that don't use the fallback
            // XML.
            if (!_device.UsesFallbackXml)
            {
                list.Add(Resources.UpdateDpActivityList);
            }

            // PIN change appears only for Bluetooth devices.
            if (_device.Type == DeviceType.Bluetooth)
            {
                list.Add(Resources.ChangePin);
            }

            if (_modulesService.IsSupportMode)
            {
                list.Add(Resources.ChangeDeviceNameAndXml);
            }

            // Returns the tapped entry's text, or the cancel text. Because branches match by text,
            // two entries with identical localized strings would always take the earlier branch.
            var action = await _navigationService.ActiveDetailPage.DisplayActionSheet(_device.DisplayName, Resources.Cancel, null, list.ToArray());

            if (action == Resources.Delete)
            {
                // DoDelete is async void, so this handler returns while the confirmation is still
                // open.
                DoDelete();
            }
            else if (action == Resources.UpdateXml)
            {
                await _deviceService.UpdateDeviceXml(_device, true, true);
            }
            else if (action == Resources.UpdateDpActivityList)
            {
                await _modulesService.UpdateDpActivity(_device);
            }
            else if (action == Resources.ChangePin)
            {
                var popupViewModel = new PinDialogViewModel(new ChangePinDialog(), false, _device);
                var result = await popupViewModel.Show();

                // The pin is changed only when the dialog was confirmed.
                if (result)
                {
                    _deviceService.ChangeDevicePin(_device, popupViewModel.Pin);
                }
            }
            else if (action == Resources.ChangeDeviceNameAndXml)
            {
                var popupViewModel = new ChangeDeviceNameDialogViewModel(new ChangeDeviceNameDialog(), false, _device);
                var result = await popupViewModel.Show();

                if (result)
                {
                    var writeResult = await _modulesService.WriteDeviceName(_device, popupViewModel.DisplayName, popupViewModel.XmlName, true);

                    // Devices are saved and the name is refreshed only when writing to the device
                    // succeeded.
                    if (writeResult)
                    {
                        _deviceService.SaveAllDevices();
                        NotifyPropertyChanged(() => Identifier);
                    }
                }
            }
        }

        private async void DoDelete()
        {
            var result = await Xamarin.Forms.Application.Current.MainPage.DisplayAlert(Resources.Warning, Resources.ReallyDeleteDevice, Resources.Yes, Resources.No);

            // The device is deleted only after the user answers Yes.
            if (result)
            {
                _device.DeleteDevice();
            }
        }

        private void DoConnect()
        {
            _deviceService.OpenDevice(_device);
        }
        #endregion
    }
}
