/*
 * Drives one entry of the navigation menu, and its behavior is chosen by the NavigationItemTypes
 * value passed to the constructor. Room values, info and change room get a Command that navigates
 * or opens the device. TCP/IP, support and hand mode instead expose IsActive as a toggle backed by
 * the connection service, the modules service or the shared left/right side. The item listens for
 * connection state changes to refresh the room-values enabled state and the calibration label, and
 * UpdateView runs the same refresh on demand. DisposeViewModel detaches that listener.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Windows.Input;
using CommonLib.Base.ViewModels;
using CommonLib.Enums;
using CommonLib.Helper.NinjectHelper;
using Localization.Resources;
using RalriRa.Helper;
using RalriRa.ViewModels.Interfaces;
using RalriRa.Views;
using Services.Connection.Interfaces;
using Services.Devices.Interfaces;
using Services.Modules.Interfaces;
using Services.Navigation.Interfaces;
using Xamarin.Forms;

namespace RalriRa.ViewModels.ViewModelItems
{
    public class NavigationItemViewModel : ViewModelViewCellBase, INavigationViewModelItem
    {
        #region Life

        /// <summary>
        /// Either service may be null. The IsActive getter then falls back to false, and the
        /// constructor skips its event wiring when the connection service is missing.
        /// </summary>
        private readonly IConnectionService _connectionService;
        private readonly IModulesService _modulesService;

        private readonly INavigationService _navigationService;
        private readonly IDeviceService _deviceService;
        /// <summary>
        /// Reflects the current mode for the three toggle entries; every other NavigationType reads
        /// false and ignores writes.
        /// </summary>
        public bool IsActive
        {
            get
            {
                switch (NavigationType)
                {
                    case NavigationItemTypes.TcpIpMode:
                        return _connectionService?.IsTcpIp ?? false;
                    case NavigationItemTypes.SupportMode:
                        return _modulesService?.IsSupportMode ?? false;
                    case NavigationItemTypes.RightLeftHandMode:

                        // Left hand mode is active when the shared RightLeftChanger side is Left,
                        // so this case needs no injected service.
                        return RightLeftChanger.Current.Side == RightLeftControl.Left;

                    default:
                        return false;
                }
            }
            set
            {
                // Writes are dropped when the modules service is missing, and this includes the
                // TCP/IP and hand-mode cases that do not use it.
                if (_modulesService == null)
                    return;
                switch (NavigationType)
                {
                    case NavigationItemTypes.TcpIpMode:
                        // Only a real change triggers the service call and closes the navigation
                        // bar, so binding the same value again does nothing.
                        if (_connectionService.IsTcpIp != value)
                        {
                            _connectionService.SetTcpIp(_deviceService.ActiveDevice, value);
                            _navigationService.CloseNavBar();
                        }
                        break;
                    case NavigationItemTypes.SupportMode:
                        if (_modulesService.IsSupportMode != value)
                        {
                            _modulesService.SetSupportMode(_deviceService.ActiveDevice, value);
                            _navigationService.CloseNavBar();

                        }
                        break;

                    case NavigationItemTypes.RightLeftHandMode:
                        // true maps to Left and false to Right. Unlike the other two cases, the
                        // nav bar closes even when the side is unchanged.
                        RightLeftChanger.Current.Side = value ? RightLeftControl.Left : RightLeftControl.Right;
                        _navigationService.CloseNavBar();
                        break;
                }
            }
        }
        /// <summary>
        /// The device service is resolved from the Ninject container rather than passed in.
        /// </summary>
        public NavigationItemViewModel(INavigationService navigationService, IConnectionService connectionService,
            IModulesService modulesService, NavigationItemTypes navigationType)
        {
            NavigationType = navigationType;
            // Only RoomValues, HeaderInfo and ChangeRoom get a Command; for the other types
            // Command stays null.
            switch (NavigationType)
            {
                case NavigationItemTypes.RoomValues:
                    Command = new Command(ShowValues);
                    break;
                case NavigationItemTypes.HeaderInfo:

                    Command = new Command(ShowInfo);
                    break;
                case NavigationItemTypes.ChangeRoom:
                    Command = new Command(ChangeRoom);
                    break;
            }

            _connectionService = connectionService;
            _modulesService = modulesService;
            _navigationService = navigationService;
            _deviceService = NinjectHelper.Get<IDeviceService>();


            // Without a connection service, the item neither listens for state changes nor
            // computes its initial IsEnabled.
            if (_connectionService == null)
                return;
            _connectionService.ConnectionServiceStateChanged += OnConnectionServiceStateChanged;
            // Room values are offered only when the device id is known, the connection is on, and
            // the detail page shows neither a ControlViewModel nor a SupportControlViewModel. The
            // same expression is repeated in the state handler and in UpdateView.
            if (NavigationType == NavigationItemTypes.RoomValues)
                IsEnabled = _deviceService.IsDeviceIdKnown && _connectionService.IsConnectionOn && !(_navigationService.ActiveDetailPageViewModel is ControlViewModel) && !(_navigationService.ActiveDetailPageViewModel is SupportControlViewModel);
        }

        /// <summary>
        /// Runs on each connection state change. The calibration entry re-reads its label, which
        /// can flip between check-in and check-out, and the room-values entry recomputes and
        /// announces IsEnabled.
        /// </summary>
        private void OnConnectionServiceStateChanged(Services.Base.Enums.ConnectionServiceStates connectionServiceState)
        {
            if (NavigationType == NavigationItemTypes.RoomCalibration)
                NotifyPropertyChanged(() => Label);
            if (NavigationType == NavigationItemTypes.RoomValues)
            {
                IsEnabled = _deviceService.IsDeviceIdKnown && _connectionService.IsConnectionOn && !(_navigationService.ActiveDetailPageViewModel is ControlViewModel) && !(_navigationService.ActiveDetailPageViewModel is SupportControlViewModel);

                NotifyPropertyChanged(() => IsEnabled);
            }
        }

        /// <summary>
        /// Same refresh as the state-change handler. The enabled state also depends on
        /// ActiveDetailPageViewModel, which no event here watches, so callers use this to
        /// re-evaluate it.
        /// </summary>
        public void UpdateView()
        {
            if (NavigationType == NavigationItemTypes.RoomCalibration)
                NotifyPropertyChanged(() => Label);
            if (NavigationType == NavigationItemTypes.RoomValues)
            {
                IsEnabled = _deviceService.IsDeviceIdKnown && _connectionService.IsConnectionOn &&!(_navigationService.ActiveDetailPageViewModel is ControlViewModel) && !(_navigationService.ActiveDetailPageViewModel is SupportControlViewModel);

                NotifyPropertyChanged(() => IsEnabled);
            }
        }
        /// <summary>
        /// Detaches the state-change handler so the connection service no longer calls into this
        /// item.
        /// </summary>
        public override void DisposeViewModel()
        {
            if (_connectionService != null)
                _connectionService.ConnectionServiceStateChanged -= OnConnectionServiceStateChanged;
        }

        #endregion

        #region View Binding

        public string Label
        {
            get
            {
                switch (NavigationType)
                {
                    case NavigationItemTypes.ChangeRoom:
                        return Resources.ChangeRoom;
                    case NavigationItemTypes.RoomCalibration:
                        // Check-in is offered while the active device has no known name, and
                        // check-out once it has one.
                        return !_deviceService.ActiveDevice.IsDeviceNameKnown ? Resources.Checkin : Resources.Checkout; //Check In

                    case NavigationItemTypes.HeaderInfo:
                        return Resources.Info;

                    case NavigationItemTypes.RoomValues:
                        return Resources.RoomValues;
                    case NavigationItemTypes.TcpIpMode:
                        return Resources.TcpIpActive;
                    case NavigationItemTypes.SupportMode:
                        return Resources.SupportModeActive;
                    case NavigationItemTypes.RightLeftHandMode:
                        return Resources.LeftHandMode;



                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Name mirrors Label for the navigation interface.
        /// </summary>
        public string Name
        {
            get { return Label; }
        }

        public NavigationItemTypes NavigationType { get; }

        /// <summary>
        /// Navigation items are flat: no children, no parent, never expanded. Each read of
        /// ChildrenViewModels or Headlines builds a new empty list.
        /// </summary>
        public bool HasChildren
        {
            get { return false; }
        }

        public List<INavigationViewModelItem> ChildrenViewModels
        {
            get { return new List<INavigationViewModelItem>(); }
        }
        public INavigationViewModelItem ParentViewModel
        {
            get { return null; }
        }

        public ICommand Command { get; }

        public bool IsExpanded
        {
            get { return false; }

        }


        public List<ControlViewModelItemBase> Headlines
        {
            get { return new List<ControlViewModelItemBase>(); }
        }

        #endregion

        #region Command Methods

        private void ShowInfo()
        {
            _navigationService.NavigateTo(typeof(InfoView), null);
        }

        private void ShowValues()
        {
            // The command re-checks IsEnabled, so a disabled entry opens nothing even if the
            // command fires.
            if (IsEnabled)
                _deviceService.OpenActiveDevice();
        }

        private void ChangeRoom()
        {
            NavigateToWelcomeView();
        }

        /// <summary>
        /// ChangeRoom returns before the disconnect completes; navigation to the welcome view
        /// happens only after the awaited disconnect finishes.
        /// </summary>
        private async void NavigateToWelcomeView()
        {
            await _connectionService.Disconnect(_deviceService.ActiveDevice);
            _navigationService.NavigateTo(typeof(WelcomeView), null);
        }

        #endregion

    }
}
