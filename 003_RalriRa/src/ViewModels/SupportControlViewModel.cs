/*
 * Builds a support view for the active device. Navigation groups come from the device's file
 * structure and translations, and control items come from the modules service, filtered by the
 * selected subgroup. The constructor resolves the services, and Initialize then attaches event
 * handlers, connects to the device, prepares the view and starts polling. Modules-service events
 * refresh the list, stop the busy indicator or flag a needed restart. OnSleep detaches the
 * handlers, disposes the item view models and disconnects. OnResume runs Initialize again and
 * keeps the current subgroup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows.Input;
using CommonLib.Base.ViewModels;
using CommonLib.Enums;
using CommonLib.Helper.NinjectHelper;
using Model.ControlItems;
using Model.Enums;
using RalriRa.ViewModels.Interfaces;
using RalriRa.ViewModels.ViewModelItems;
using RalriRa.Views;
using Services.Connection.Interfaces;
using Services.Devices.Interfaces;
using Services.Modules.Enums;
using Services.Modules.Interfaces;
using Services.Navigation.Interfaces;
using Xamarin.Forms;
using ConnectionServiceStates = Services.Base.Enums.ConnectionServiceStates;

namespace RalriRa.ViewModels
{
    public class SupportControlViewModel : ViewModelBase
    {
        #region -----FIELDS-----

        private readonly IConnectionService _connectionService;
        private readonly INavigationService _navigationService;
        private readonly IModulesService _modulesService;
        private readonly IDeviceService _deviceService;
        /// <summary>
        /// Holds one view model for every modules-service entry, in ModulesList order.
        /// InitListViewItems rebuilds it, and ListViewItems only filters it.
        /// </summary>
        private List<ControlViewModelItemBase> _listViewItems;
        /// <summary>
        /// Holds the last connection state seen, so that repeated notifications of the same state
        /// are ignored.
        /// </summary>
        private ConnectionServiceStates _lastConnectionServiceState;
        private GroupsNavigationItemViewModel _selectedSubGroup;
        private bool _deviceNeedsRestart;

        #endregion


        #region -----PROPERTIES-----

        /// <summary>
        /// Raised on a header click with the first shown item whose Label equals the header text,
        /// or with null when no item matches.
        /// </summary>
        public event EventHandler<ControlViewModelItemBase> ScrollToItem;

        public List<ControlViewModelItemBase> ListViewItems
        {
            // The list is recomputed on every read and is empty until a subgroup is selected and
            // the items are built. The unsorted first pass only finds the multistate items
            // currently shown and calls UpdateGroupsByEnums on them with the full list. The
            // second, sorted pass builds the returned list.
            get
            {
                if (SelectedSubGroup == null || _listViewItems == null)
                {
                    return new List<ControlViewModelItemBase>();
                }

                var unsortedItems = GetItemsToShow(SelectedSubGroup, _listViewItems, false);
                foreach (var x in unsortedItems.Where(x => x is SupportMultistateViewModelItem).ToList())
                {
                    (x as SupportMultistateViewModelItem)?.UpdateGroupsByEnums(_listViewItems);
                }

                var listViewItemModels =
                    GetItemsToShow(SelectedSubGroup, _listViewItems, true);
                // Each read appends two header items with empty labels and no datapoint (number
                // -1, type None) after the shown items.
                listViewItemModels.Add(new SupportHeaderViewModelItem(false, new ControlItemModel(-1, ModbusDatapointType.None, null, null, null, string.Empty, 0, 0)));
                listViewItemModels.Add(new SupportHeaderViewModelItem(false, new ControlItemModel(-1, ModbusDatapointType.None, null, null, null, string.Empty, 0, 0)));
                // Every read also reports the current subgroup and main group names to the modules
                // service, so each notification that makes a binding read the list repeats this
                // call.
                _modulesService.UpdateSupportViewItemsList(_selectedSubGroup.Name, _selectedSubGroup.ParentViewModel.Name, _deviceService.ActiveDevice);
                return listViewItemModels;
            }
        }

        /// <summary>
        /// The property can only be set from outside. Setting it refreshes the list and the master
        /// page, and rebuilds the title as "DisplayName: subgroup name", e.g. "Unit A: Sensors".
        /// </summary>
        public GroupsNavigationItemViewModel SelectedSubGroup
        {
            private get => _selectedSubGroup;
            set
            {
                _selectedSubGroup = value;
                NotifyPropertyChanged(() => ListViewItems);
                Title = _deviceService.ActiveDevice.DisplayName + ": " + _selectedSubGroup.Name;
                _navigationService.MasterPageViewModel.UpdateView(null);
                NotifyPropertyChanged(() => Title);
            }
        }

        /// <summary>
        /// Set to true when the modules service reports an MP parameter change, and cleared when
        /// the update-parameters request is sent.
        /// </summary>
        public bool DeviceNeedsRestart
        {
            get => _deviceNeedsRestart;
            private set
            {
                _deviceNeedsRestart = value;
                NotifyPropertyChanged(nameof(DeviceNeedsRestart));
            }
        }

        /// <summary>
        /// Stays empty until InitFunctionGroups replaces it whole. It is left unchanged when the
        /// device has no structure or no translations.
        /// </summary>
        public List<INavigationViewModelItem> FunctionGroups { get; private set; }

        /// <summary>
        /// Created in Initialize, so it stays null when the constructor found no connection
        /// service.
        /// </summary>
        public ICommand SendUpdateParametersRequest { get; private set; }

        #endregion


        #region -----CONSTRUCTOR-----

        /// <summary>
        /// When no connection service is resolved, the constructor only queues navigation to
        /// WelcomeView on the main thread. Initialize is skipped, so no events are attached and no
        /// command is created.
        /// </summary>
        public SupportControlViewModel()
        {
            _deviceService = NinjectHelper.Get<IDeviceService>();
            _navigationService = NinjectHelper.Get<INavigationService>();
            _modulesService = NinjectHelper.Get<IModulesService>();
            _connectionService = NinjectHelper.Get<IConnectionService>();
            Title = _deviceService.ActiveDevice.DisplayName;
            FunctionGroups = new List<INavigationViewModelItem>();
            if (_connectionService == null)
            {
                Device.BeginInvokeOnMainThread(Disconnect);
                return;
            }
            Initialize(true);
        }

        /// <summary>
        /// This is async void, so the constructor and OnResume return before the connect finishes,
        /// and exceptions after the await do not reach them. The busy indicator stays on until
        /// ModulesService reports ReadyToShow.
        /// </summary>
        private async void Initialize(bool setSelectedGroup)
        {
            SendUpdateParametersRequest = new Command(DoSendUpdateParametersRequest);
            StartActivity();

            AttachEvents();

            // With the connection off, the method returns with the indicator still running and the
            // handlers attached, so later state changes are still handled.
            if (!_connectionService.IsConnectionOn)
            {
                return;
            }

            // A failed connect navigates away without building the view or starting to poll.
            if (!await _deviceService.Connect())
            {
                _navigationService.NavigateTo(typeof(WelcomeView));
                return;
            }

            // The constructor passes true and selects the first subgroup; OnResume passes false
            // and keeps the earlier selection when one exists.
            PrepareView(setSelectedGroup);
            // When PrepareView found no subgroup, polling starts without group names.
            _modulesService.StartPolling(_deviceService.ActiveDevice, SelectedSubGroup?.Name, SelectedSubGroup?.ParentViewModel.Name);
        }

        /// <summary>
        /// Every subscription here must have a matching unsubscription in DetachEvents, or a resume
        /// after sleep adds duplicate handlers.
        /// </summary>
        private void AttachEvents()
        {
            if (_connectionService != null)
            {
                _connectionService.ConnectionServiceStateChanged += OnConnectionServiceStateChanged;
            }

            if (_modulesService != null)
            {
                _modulesService.StateChanged += ModulesServiceStateChanged;
                _modulesService.MpParameterChanged += ModulesServiceOnMpParameterChanged;
                _modulesService.HeaderClicked += ModulesServiceOnHeaderClicked;
            }
        }

        /// <summary>
        /// Besides unsubscribing, this disposes every item view model, iterating over a copy of the
        /// list. The list reference itself is kept until InitListViewItems replaces it.
        /// </summary>
        private void DetachEvents()
        {
            if (_connectionService != null)
            {
                _connectionService.ConnectionServiceStateChanged -= OnConnectionServiceStateChanged;
            }

            if (_modulesService != null)
            {
                _modulesService.StateChanged -= ModulesServiceStateChanged;
                _modulesService.MpParameterChanged -= ModulesServiceOnMpParameterChanged;
                _modulesService.HeaderClicked -= ModulesServiceOnHeaderClicked;
            }

            if (_listViewItems != null)
            {
                foreach (var item in _listViewItems.ToList())
                {
                    item.DisposeViewModel();
                }
            }
        }

        private void OnConnectionServiceStateChanged(ConnectionServiceStates connectionServiceState)
        {
            // Repeated states are ignored, so only a transition into Disconnected navigates away.
            // OnSleep resets the last state to None so a later Disconnected is not swallowed.
            if (connectionServiceState == _lastConnectionServiceState)
            {
                return;
            }

            _lastConnectionServiceState = connectionServiceState;
            // The state is recorded before this check.
            if (_connectionService == null)
            {
                return;
            }

            switch (connectionServiceState)
            {
                case ConnectionServiceStates.Disconnected:
                {
                    // Navigation happens only while ControlView is the active detail page;
                    // otherwise the Disconnected state is only recorded. BeginInvokeOnMainThread
                    // runs the navigation on the UI thread.
                    if (_navigationService.ActiveDetailPage.GetType() == typeof(ControlView))
                    {
                        Device.BeginInvokeOnMainThread(Disconnect);
                    }
                    break;
                }
            }
        }

        private void ModulesServiceOnHeaderClicked(object sender, string s)
        {
            NotifyPropertyChanged(() => ListViewItems);
            // Reading ListViewItems here computes the list again, which also calls
            // UpdateSupportViewItemsList again, and looks for an item whose Label equals the
            // clicked header's text.
            ScrollToItem?.Invoke(this, ListViewItems.FirstOrDefault(x => x.Label == s));
        }

        /// <summary>
        /// The order matters: the groups must exist before the first subgroup can be picked, and
        /// the items must exist before the list is notified. The selection writes the backing field
        /// directly, so the setter's notifications are repeated here by hand. With no subgroup
        /// found the title ends with a colon, e.g. "Unit A: ".
        /// </summary>
        private void PrepareView(bool setSelectedGroup)
        {
            InitFunctionGroups();
            InitListViewItems();
            if (setSelectedGroup || _selectedSubGroup == null)
            {
                _selectedSubGroup = FunctionGroups.FirstOrDefault()?.ChildrenViewModels.FirstOrDefault() as GroupsNavigationItemViewModel;
            }

            Title = _deviceService.ActiveDevice.DisplayName + ": " + _selectedSubGroup?.Name;
            _navigationService.MasterPageViewModel.UpdateView(null);
            NotifyPropertyChanged(() => Title);
            NotifyPropertyChanged(() => ListViewItems);
        }

        private void ModulesServiceStateChanged(ModulesServiceStates moduleServiceState)
        {
            // ReadyToShow hides the busy indicator, GroupsChanged makes the list recompute, and
            // all other states are ignored.
            switch (moduleServiceState)
            {
                case ModulesServiceStates.ReadyToShow:
                    {
                        StopActivity();
                        break;
                    }
                case ModulesServiceStates.GroupsChanged:
                    {
                        NotifyPropertyChanged(() => ListViewItems);
                        break;
                    }
            }
        }

        private void ModulesServiceOnMpParameterChanged(object sender, bool b)
        {
            DeviceNeedsRestart = true;
        }

        private void StopActivity()
        {
            IsActivityRunning = false;
        }

        private void StartActivity()
        {
            IsActivityRunning = true;
        }

        private void InitListViewItems()
        {
            // The previous view models are disposed before they are replaced, because DetachEvents
            // does not clear the list.
            if (_listViewItems != null)
            {
                foreach (var item in _listViewItems)
                {
                    item.DisposeViewModel();
                }
            }

            _listViewItems = new List<ControlViewModelItemBase>();
            foreach (var item in _modulesService.ModulesList)
            {
                ControlViewModelItemBase itemViewModel;
                // Coils and discrete inputs become toggles, special functions special items, and the rest
                // multistate when they carry enum values, otherwise analog.
                if (item.DatapointType == ModbusDatapointType.Coils || item.DatapointType == ModbusDatapointType.DiscreteInputs)
                {
                    itemViewModel = new SupportToggleViewModelItem(item);
                } else if (item.DatapointType == ModbusDatapointType.SpecialFunction)
                {
                    itemViewModel = new SupportSpecialViewModelItem(item);
                } else
                {
                    if (item.HasEnumValue)
                    {
                        itemViewModel = new SupportMultistateViewModelItem(item);
                    }
                    else
                    {
                        itemViewModel = new SupportAnalogViewModelItem(item);
                    }
                }
                _listViewItems.Add(itemViewModel);
            }
        }

        /// <summary>
        /// This only navigates; the connection is closed in OnSleep.
        /// </summary>
        private void Disconnect()
        {
            _navigationService.NavigateTo(typeof(WelcomeView));
        }

        #endregion


        #region -----OVERRIDES-----

        /// <summary>
        /// Resuming is skipped without a connection service or while the device id is unknown.
        /// Otherwise Initialize(false) reattaches the handlers that OnSleep removed.
        /// </summary>
        public override void OnResume()
        {
            if (_connectionService == null)
            {
                return;
            }

            if (!_deviceService.IsDeviceIdKnown)
            {
                return;
            }

            Initialize(false);
        }

        public override async Task OnSleep()
        {
            _lastConnectionServiceState = ConnectionServiceStates.None;
            DetachEvents();
            // Any exception from Disconnect is discarded, so a failed disconnect does not
            // propagate out of OnSleep.
            try
            {
                await _connectionService.Disconnect(_deviceService.ActiveDevice);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// This is async void, so callers cannot await it, and disposal returns at the first await
        /// inside OnSleep.
        /// </summary>
        public override async void DisposeViewModel()
        {
            await OnSleep();
        }

        #endregion

        /// <summary>
        /// Builds a two-level tree of main groups and their subgroups. Any main group, subgroup or
        /// headline whose TranslationId has no translation is skipped, and skipping a main group
        /// also drops all its subgroups. Each subgroup gets one header for every translated
        /// headline, plus a trailing header with an empty name. That trailing header gets
        /// subGroup.Headlines.Any() as its first argument, even when none of the headlines were
        /// translated, while named headers get true.
        /// </summary>
        private void InitFunctionGroups()
        {
            var structure = _deviceService.ActiveDevice.FileModel.Structure;
            var translations = _deviceService.ActiveDevice.Translations;
            if (structure == null || translations == null)
            {
                return;
            }

            var functionGroups = new List<INavigationViewModelItem>();
            foreach (var mainGroup in structure.MainGroups)
            {
                if (!translations.ContainsKey(mainGroup.TranslationId))
                {
                    continue;
                }
                var mainGroupVm = new GroupsNavigationItemViewModel(_navigationService, _connectionService, _modulesService, NavigationItemTypes.Group, translations[mainGroup.TranslationId], mainGroup.Name);
               
                foreach (var subGroup in mainGroup.SubGroups)
                {
                    if (!translations.ContainsKey(subGroup.TranslationId))
                    {
                        continue;
                    }

                    var subGroupVm = new GroupsNavigationItemViewModel(_navigationService, _connectionService, _modulesService, NavigationItemTypes.Child, translations[subGroup.TranslationId], subGroup.Name, null, mainGroupVm);
                    mainGroupVm.ChildrenViewModels.Add(subGroupVm);

                    foreach (var headline in subGroup.Headlines)
                    {
                        if (!translations.ContainsKey(headline.TranslationId))
                        {
                            continue;
                        }

                        subGroupVm.Headlines.Add(new SupportHeaderViewModelItem(true, new ControlItemModel(-1, ModbusDatapointType.None, null, null, null, translations[headline.TranslationId], 0, 0)));
                    }
                    subGroupVm.Headlines.Add(new SupportHeaderViewModelItem(subGroup.Headlines.Any(), new ControlItemModel(-1, ModbusDatapointType.None, null, null, null, string.Empty, 0, 0)));
                }

                functionGroups.Add(mainGroupVm);
            }
            FunctionGroups = functionGroups;
        }

        private void DoSendUpdateParametersRequest()
        {
            DeviceNeedsRestart = false;

            // Takes the first entry of the complete list whose DatapointNumber is 1004, or null
            // when there is none, and passes it to Write with arguments 1 and 1.
            var updateParametersItem = _modulesService.CompleteModulesList.FirstOrDefault(x => x.DatapointNumber == 1004);
            _modulesService.Write(updateParametersItem, 1, 1);
        }

        /// <summary>
        /// The headers are walked in their stored order. Each header collects the subgroup's items
        /// whose Headline contains the header's name, sorted by SupportOrder when sort is true. A
        /// header is added only if IsVisible is set and it has items, and its items are added only
        /// when Expanded is set, so a collapsed header appears alone. Example: header A with y
        /// (order 1) and x (order 2) gives A, y, x.
        /// </summary>
        private List<ControlViewModelItemBase> GetItemsToShow(INavigationViewModelItem subGroup,
            List<ControlViewModelItemBase> items, bool sort)
        {
            // Matching uses Contains on MainGroup and SubGroup, so an item is kept whenever its
            // values contain the parent and subgroup names.
            var controlViewModelItemBases = items.Where(x => x.ControlItemsModel.MainGroup.Contains(subGroup.ParentViewModel.Name) && x.ControlItemsModel.SubGroup.Contains(subGroup.Name)).ToList();
            var result = new List<ControlViewModelItemBase>();
            foreach (var headlineVM in subGroup.Headlines)
            {
                if (!(headlineVM is SupportHeaderViewModelItem headline))
                {
                    continue;
                }
                var headlineItems = controlViewModelItemBases.Where(x => x.ControlItemsModel.Headline.Contains(headline.Name)).ToList();
                if (sort)
                {
                    headlineItems = headlineItems.OrderBy(x => x.ControlItemsModel.SupportOrder).ToList();
                }
                if (headline.Name.Equals(string.Empty))
                {
                    // The empty-named header also collects the items whose Headline contains none
                    // of the subgroup's header names. These are added after sorting, so they keep
                    // the list order.
                    headlineItems.AddRange(controlViewModelItemBases.Where(x => subGroup.Headlines.All(y => !x.ControlItemsModel.Headline.Contains((y as SupportHeaderViewModelItem)?.Name))));
                }
                
                if (headline.IsVisible && headlineItems.Any())
                {
                    result.Add(headline);
                }
                if (headline.Expanded)
                {
                    result.AddRange(headlineItems);
                }
            }

            return result;
        }
    }
}
