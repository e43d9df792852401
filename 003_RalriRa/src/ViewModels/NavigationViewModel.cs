/*
 * Drives the app's navigation menu and reacts app-wide to connection and modules events.
 * Initialize resolves the services and subscribes to the App's sleep and resume messages. It then
 * builds the menu, requests permissions, turns the connection on, and either opens the active
 * device or goes to the welcome view. Most connection and modules events show an alert and return
 * to the welcome view, but only while a control or support control view is both the active and the
 * requested detail page. Sleep and resume are passed on to the services and to the active detail
 * page's view model. The menu is rebuilt from the support mode flag and the function groups of an
 * active support control view model.
 */
#region

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommonLib.Base.ViewModels.Interfaces;
using CommonLib.Enums;
using CommonLib.Helper;
using CommonLib.Helper.NinjectHelper;
using Plugin.Permissions;
using RalriRa.Helper;
using RalriRa.Templates;
using RalriRa.ViewModels.Dialogs;
using RalriRa.ViewModels.Interfaces;
using RalriRa.ViewModels.ViewModelItems;
using RalriRa.Views;
using Services.Base.Enums;
using Services.Connection.Interfaces;
using Services.Devices.Interfaces;
using Services.Modules.Enums;
using Services.Modules.Interfaces;
using Services.Navigation.Interfaces;
using Xamarin.Forms;
using ViewModelBase = CommonLib.Base.ViewModels.ViewModelBase;

#endregion

namespace RalriRa.ViewModels
{
    /// <inheritdoc />
    public class NavigationViewModel : ViewModelBase, INavigationViewModelBase
    {
        /// <summary> The navigation service. </summary>
        private INavigationService _navigationService;

        /// <summary> The connection service. </summary>
        private IConnectionService _connectionService;

        /// <summary> The modules service. </summary>
        private IModulesService _modulesService;

        /// <summary> The device service. </summary>
        private IDeviceService _deviceService;

        /// <summary> The navigation items. </summary>
        private List<INavigationViewModelItem> _navigationItems;

        /// <summary> The selected navigation item. </summary>
        private INavigationViewModelItem _selectedNavigationItem;

        /// <summary>
        /// Initializes a new instance of the <see cref="NavigationViewModel"/> class.
        /// </summary>
        public NavigationViewModel()
        {
            Initialize();
        }

        /// <summary>
        /// Gets or sets the selected navigation item.
        /// </summary>
        /// <value>
        /// The selected navigation item.
        /// </value>
        public INavigationViewModelItem SelectedNavigationItem
        {
            get => _selectedNavigationItem;
            // Every assignment, even of the item already selected, executes that item's Command
            // with a null parameter; assigning null only clears the selection.
            set
            {
                _selectedNavigationItem = value;
                _selectedNavigationItem?.Command?.Execute(null);
            }
        }

        /// <inheritdoc />
        public List<INavigationViewModelItem> NavigationItems
        {
            get => _navigationItems;
            // Each assignment raises a change notification, so every InitNavigationItems call
            // replaces the whole bound list at once.
            private set
            {
                _navigationItems = value;
                NotifyPropertyChanged(nameof(NavigationItems));
            }
        }

        /// <summary> Gets a value indicating whether this instance is support mode. </summary>
        /// <value> True if this instance is support mode, false if not. </value>
        private bool IsSupportMode => _modulesService.IsSupportMode;

        /// <summary>
        /// Occurs when the selected sub group changed.
        /// </summary>
        public event EventHandler<INavigationViewModelItem> SelectedSubGroupChanged;

        /// <summary>
        /// async void, started from the constructor, so everything after the permission request
        /// runs after the constructor has returned. The MessagingCenter subscriptions are made
        /// before any service check, so OnSleep and OnResume are wired even without a connection
        /// service.
        /// </summary>
        private async void Initialize()
        {
            RightLeftChanger.Current.Init();
            Title = Localization.Resources.Resources.HotelName;
            MessagingCenter.Subscribe<App>(Application.Current, App.MessageOnSleep, OnSleep);
            MessagingCenter.Subscribe<App>(Application.Current, App.MessageOnResume, OnResume);
            _navigationService = NinjectHelper.Get<INavigationService>();
            _modulesService = NinjectHelper.Get<IModulesService>();
            _connectionService = NinjectHelper.Get<IConnectionService>();
            _deviceService = NinjectHelper.Get<IDeviceService>();
            // The menu is built before the connection service check, so it exists even when the
            // app jumps straight to the welcome view.
            InitNavigationItems();
            if (_connectionService == null)
            {
                NavigateToWelcomeView();
                return;
            }

            AttachEvents();
            await new GetPermissions(CrossPermissions.Current).RequestPermissionsIfNeeded();
            if (!_connectionService.IsConnectionOn)
            {
                // IsConnectionOn is read again just below. If the connection is not yet on at that
                // moment, the else branch goes to the welcome view.
                _connectionService.EnableConnection();
            }

            // Example: a known device ID with the connection on opens the active device. An
            // unknown ID, or a connection still off, goes to the welcome view.
            if (_deviceService.IsDeviceIdKnown && _connectionService.IsConnectionOn)
            {
                _deviceService.OpenActiveDevice();
            }
            else
            {
                NavigateToWelcomeView();
            }
        }

        /// <summary>
        /// OnResume calls this again, so it relies on OnSleep having run DetachEvents to avoid
        /// double subscriptions.
        /// </summary>
        private void AttachEvents()
        {
            if (_connectionService != null)
            {
                _connectionService.ConnectionServiceStateChanged += OnConnectionServiceStateChanged;
            }

            if (_modulesService != null)
            {
                _modulesService.StateChanged += ModulesServiceOnStateChanged;
                _modulesService.IsSupportModeChanged += ModulesServiceOnIsSupportModeChanged;
            }
        }

        /// <summary>
        /// The menu is rebuilt from the service's current IsSupportMode before the property change
        /// is announced.
        /// </summary>
        private void ModulesServiceOnIsSupportModeChanged(object sender, bool b)
        {
            InitNavigationItems();
            NotifyPropertyChanged(() => IsSupportMode);
        }

        private void ModulesServiceOnStateChanged(ModulesServiceStates moduleServiceState)
        {
            // Only FailedLoading and StoppedPolling are handled, and only while a control view is
            // active and requested. The alert is posted without being awaited here, so the welcome
            // navigation is requested without waiting for the user to dismiss it.
            switch (moduleServiceState)
            {
                case ModulesServiceStates.FailedLoading:
                    if (!DetailViewModelIsControlViewModel())
                    {
                        return;
                    }

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await _navigationService.ActiveDetailPage.DisplayAlert(Localization.Resources.Resources
                            .Warning, Localization.Resources.Resources.DoUpdateXml,
                            Localization.Resources.Resources.OK);
                    });
                    // The control check is made again inside this call, now after the alert has
                    // been queued.
                    NavigateToWelcomeViewFromControlOnly();
                    break;
                case ModulesServiceStates.StoppedPolling:
                    if (!DetailViewModelIsControlViewModel())
                    {
                        return;
                    }

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await _navigationService.ActiveDetailPage.DisplayAlert(Localization.Resources.Resources
                            .Warning, Localization.Resources.Resources.DeviceInUseOrOutOfRange,
                            Localization.Resources.Resources.OK);
                    });
                    NavigateToWelcomeViewFromControlOnly();
                    break;
            }
        }

        private void DetachEvents()
        {
            if (_connectionService != null)
            {
                _connectionService.ConnectionServiceStateChanged -= OnConnectionServiceStateChanged;
            }

            if (_modulesService != null)
            {
                _modulesService.StateChanged -= ModulesServiceOnStateChanged;
                _modulesService.IsSupportModeChanged -= ModulesServiceOnIsSupportModeChanged;
            }
        }

        /// <summary>
        /// async void event handler. Each state is checked on its own, so one call handles at most
        /// the matching branch. ConnectionOff is always answered by turning the connection back on.
        /// </summary>
        private async void OnConnectionServiceStateChanged(ConnectionServiceStates connectionServiceState)
        {
            if (_connectionService == null)
            {
                return;
            }

            // ConnectionOff is answered on any page. The checks below are separate ifs, but a
            // single state value matches only one of them.
            if (connectionServiceState == ConnectionServiceStates.ConnectionOff)
            {
                _connectionService.EnableConnection();
            }

            if (connectionServiceState == ConnectionServiceStates.ConnectionLost)
            {
                if (!DetailViewModelIsControlViewModel())
                {
                    return;
                }

                Device.BeginInvokeOnMainThread(async () =>
                {
                    await _navigationService.ActiveDetailPage.DisplayAlert(Localization.Resources.Resources.Warning,
                        Localization.Resources.Resources.DeviceInUseOrOutOfRange,
                        Localization.Resources.Resources.OK);
                });
                NavigateToWelcomeViewFromControlOnly();
            }

            if (connectionServiceState == ConnectionServiceStates.WrongPin)
            {
                if (!DetailViewModelIsControlViewModel())
                {
                    return;
                }

                Device.BeginInvokeOnMainThread(async () =>
                {
                    await _navigationService.ActiveDetailPage.DisplayAlert(Localization.Resources.Resources.Warning,
                        Localization.Resources.Resources.WrongPin,
                        Localization.Resources.Resources.OK);
                });
                NavigateToWelcomeViewFromControlOnly();
            }

            // While IsUpdateActivityDpsActive, a new connection is left alone. Otherwise the page
            // check is made 200 ms after the event, and a connection that comes up while no
            // control view is shown is closed again.
            if (connectionServiceState == ConnectionServiceStates.Connected)
            {
                if (_modulesService.IsUpdateActivityDpsActive)
                {
                    return;
                }

                await Task.Delay(200);
                if (!DetailViewModelIsControlViewModel())
                {
                    await _connectionService.Disconnect(_deviceService.ActiveDevice);
                }
            }

            // FailedToConnect navigates through NavigateToWelcomeView directly, without the second
            // control check used by the other branches.
            if (connectionServiceState == ConnectionServiceStates.FailedToConnect)
            {
                if (!DetailViewModelIsControlViewModel())
                {
                    return;
                }

                Device.BeginInvokeOnMainThread(async () =>
                {
                    await _navigationService.ActiveDetailPage.DisplayAlert(Localization.Resources.Resources.Warning,
                        Localization.Resources.Resources.UnableToConnect,
                        Localization.Resources.Resources.OK);
                });
                NavigateToWelcomeView();
            }

            // LocationOff acts on any page. EnableLocation runs only after the user dismisses the
            // alert, while the welcome navigation is requested right away.
            if (connectionServiceState == ConnectionServiceStates.LocationOff)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await _navigationService.ActiveDetailPage.DisplayAlert(Localization.Resources.Resources.Warning,
                        Localization.Resources.Resources.NeedLocationOn,
                        Localization.Resources.Resources.OK);
                    _connectionService.EnableLocation();
                });
                NavigateToWelcomeView();
            }
        }

        /// <summary>
        /// Both the active detail page's type and the navigation service's RequestedType must be
        /// the control or support control view type. Example: with ControlView active but InfoView
        /// requested, the result is false, so a pending navigation away suppresses the alerts. With
        /// no MasterPageViewModel both view types are null, so the result is false.
        /// </summary>
        private bool DetailViewModelIsControlViewModel()
        {
            var masterPageModel = _navigationService.MasterPageViewModel;
            var controlViewType =
                masterPageModel?.GetViewTypeByEnumValue(NavigationTypes.Control);
            var supportControlViewType =
                masterPageModel?.GetViewTypeByEnumValue(NavigationTypes.SupportControl);
            if (_navigationService.ActiveDetailPage.GetType() == controlViewType ||
                _navigationService.ActiveDetailPage.GetType() == supportControlViewType)
            {
                if (_navigationService.RequestedType == controlViewType ||
                    _navigationService.RequestedType == supportControlViewType)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The menu is rebuilt after NavigateTo on the main thread, so support function groups are
        /// taken from whichever detail view model is active then.
        /// </summary>
        private void NavigateToWelcomeView()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                _navigationService.NavigateTo(typeof(WelcomeView));
                InitNavigationItems();
            });
        }

        private void NavigateToWelcomeViewFromControlOnly()
        {
            if (DetailViewModelIsControlViewModel())
            {
                NavigateToWelcomeView();
            }
        }

        /// <summary>
        /// Support mode hides ChangeRoom, RightLeftHandMode and Language, and adds SupportMode plus the
        /// function groups of an active SupportControlViewModel. Children are listed only for
        /// groups that are expanded.
        /// </summary>
        private void InitNavigationItems(INavigationViewModelItem clickedItem = null)
        {
            // Items are added in a fixed order: ChangeRoom, RoomValues, TcpIpMode,
            // RightLeftHandMode, Language, HeaderInfo, then SupportMode and the function groups.
            // Example: with CanChooseTcpIpBluetooth off, normal mode yields ChangeRoom,
            // RoomValues, RightLeftHandMode, Language and HeaderInfo. Support mode yields
            // RoomValues, HeaderInfo, SupportMode and then the groups.
            var navigationItems = new List<INavigationViewModelItem>();
            if (!IsSupportMode)
            {
                navigationItems.Add(new NavigationItemViewModel(_navigationService, _connectionService,
                    _modulesService, NavigationItemTypes.ChangeRoom));
            }

            navigationItems.Add(new NavigationItemViewModel(_navigationService, _connectionService,
                _modulesService, NavigationItemTypes.RoomValues));
            if (StaticSettings.CanChooseTcpIpBluetooth)
            {
                navigationItems.Add(new NavigationItemViewModel(_navigationService, _connectionService,
                    _modulesService, NavigationItemTypes.TcpIpMode));
            }

            if (!IsSupportMode)
            {
                navigationItems.Add(new NavigationItemViewModel(_navigationService, _connectionService,
                    _modulesService, NavigationItemTypes.RightLeftHandMode));
            }

            if (!IsSupportMode)
            {
                navigationItems.Add(new DropdownNavigationItemViewModel(NavigationItemTypes.Language));
            }

            navigationItems.Add(new NavigationItemViewModel(_navigationService, _connectionService,
                _modulesService, NavigationItemTypes.HeaderInfo));
            if (IsSupportMode)
            {
                navigationItems.Add(new NavigationItemViewModel(_navigationService, _connectionService,
                    _modulesService, NavigationItemTypes.SupportMode));
            }

            if (IsSupportMode)
            {
                // The function group instances are added as they are, and each expanded group's
                // children are listed right after it, flattening the tree into one list.
                if (_navigationService.ActiveDetailPageViewModel is SupportControlViewModel supportControlViewModel)
                {
                    foreach (var functionGroup in supportControlViewModel.FunctionGroups)
                    {
                        navigationItems.Add(functionGroup);
                        if (functionGroup.HasChildren && functionGroup.IsExpanded)
                        {
                            navigationItems.AddRange(functionGroup.ChildrenViewModels);
                        }
                    }
                }
            }

            NavigationItems = navigationItems;
            // clickedItem is null when the rebuild comes from events or navigation rather than
            // from UpdateView.
            SelectedSubGroupChanged?.Invoke(this, clickedItem);
        }

        public void UpdateView(object clickedItem = null)
        {
            // An argument that is not an INavigationViewModelItem becomes null through the as
            // cast.
            InitNavigationItems(clickedItem as INavigationViewModelItem);
        }

        /// <summary>
        /// Order matters: this class's own handlers are detached and devices saved first. Then the
        /// active detail page's OnSleep is awaited (a control view disconnects there), and only
        /// then do the modules and connection services sleep. ActiveDetailPage is read even without
        /// a connection service.
        /// </summary>
        private async void OnSleep(App obj)
        {
            if (_connectionService != null)
            {
                DetachEvents();
                _deviceService.SaveAllDevices();
            }

            if (_navigationService.ActiveDetailPage.BindingContext is ViewModelBase viewModel)
            {
                await viewModel.OnSleep();
            }

            _modulesService?.OnSleep();
            _connectionService?.DetachEvents();
        }

        /// <summary>
        /// Resume runs roughly in reverse: this class's handlers first, then connection enabling
        /// and the connection service's own events, the modules service, and finally the detail
        /// view model's OnResume.
        /// </summary>
        private void OnResume(App obj)
        {
            if (_connectionService == null)
            {
                return;
            }

            AttachEvents();
            if (!_connectionService.IsConnectionOn)
            {
                _connectionService.EnableConnection();
            }

            _connectionService?.AttachEvents();
            _modulesService?.OnResume();
            (_navigationService.ActiveDetailPage.BindingContext as ViewModelBase)?.OnResume();
        }

        /// <summary>
        /// Gets the view type of a navigation enum value.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public Type GetViewTypeByEnumValue(NavigationTypes type)
        {
            // Maps each navigation value to its view type; any value not listed returns null.
            switch (type)
            {
                case NavigationTypes.Control:
                    return typeof(ControlView);
                case NavigationTypes.Info:
                    return typeof(InfoView);
                case NavigationTypes.Navigation:
                    return typeof(NavigationView);
                case NavigationTypes.Welcome:
                    return typeof(WelcomeView);
                case NavigationTypes.SupportControl:
                    return typeof(SupportControlView);
                case NavigationTypes.ChooseDevice:
                    return typeof(ScannerView);
                case NavigationTypes.Empty:
                    return typeof(EmptyView);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Opens the dialog.
        /// </summary>
        /// <param name="dialogType">Type of the dialog.</param>
        /// <param name="data">The data.</param>
        public async Task<object> OpenDialog(DialogTypes dialogType, object data)
        {
            // Returns true in every case, whether or not a pin was changed; other dialog types, or
            // data that is not a device, do nothing.
            object returnValue = true;
            switch (dialogType)
            {
                case DialogTypes.ChangePinDialog:
                    // Model.Helper.Device is written out in full because Xamarin.Forms.Device is
                    // also in scope. The pin is changed only when Show returns true.
                    if (data is Model.Helper.Device changePinDevice)
                    {
                        var popupViewModel =
                            new PinDialogViewModel(new ChangePinDialog(), false, changePinDevice);
                        if (await popupViewModel.Show())
                        {
                            _deviceService.ChangeDevicePin(changePinDevice,
                                popupViewModel.Pin);
                        }
                    }

                    break;
            }

            return returnValue;
        }

        /// <summary>
        /// Called when [back button pressed].
        /// </summary>
        /// <returns></returns>
        public bool OnBackButtonPressed()
        {
            // The back button always leads to the welcome view, and true is returned in every
            // case.
            NavigateToWelcomeView();
            return true;
        }
    }
}
