/*
 * Builds and runs the device control screen. The constructor resolves the services. Initialize
 * subscribes to connection and modules events, connects the active device, builds the item list
 * and starts polling. InitListViewItems turns the modules service's ModulesList into item view
 * models, chosen by datapoint type and control type. It sorts them by Order and wraps each in a
 * TableViewItem inside the ScrollView exposed as ContentView. Connection events lead back to the
 * welcome view, and modules events rebuild the list or end the busy indicator. OnSleep detaches
 * the handlers, disposes the items and disconnects; OnResume re-runs Initialize, which subscribes
 * again, so it relies on OnSleep having detached the handlers first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommonLib.Base.ViewModels;
using CommonLib.Enums;
using CommonLib.Helper.NinjectHelper;
using Model;
using Model.ControlItems;
using Model.Enums;
using RalriRa.Templates;
using RalriRa.ViewModels.ViewModelItems;
using RalriRa.Views;
using Services.Base.Enums;
using Services.Connection.Interfaces;
using Services.Devices.Interfaces;
using Services.Modules.Enums;
using Services.Modules.Interfaces;
using Services.Navigation.Interfaces;
using Xamarin.Forms;

namespace RalriRa.ViewModels
{
    /// <summary>
    /// Represents the view model for a control view.
    /// </summary>
    public class ControlViewModel : ViewModelBase
    {
        /// <summary>
        /// The connection service.
        /// </summary>
        private readonly IConnectionService _connectionService;

        /// <summary>
        /// The navigation service.
        /// </summary>
        private readonly INavigationService _navigationService;

        /// <summary>
        /// The modules service.
        /// </summary>
        private readonly IModulesService _modulesService;

        /// <summary>
        /// The device service.
        /// </summary>
        private readonly IDeviceService _deviceService;

        /// <summary> The last connection service state. </summary>
        private ConnectionServiceStates _lastConnectionServiceState;

        /// <summary> The scroll view. </summary>
        private ScrollView _scrollView;

        /// <summary>
        /// Takes the title from the active device's DisplayName. Without a connection service
        /// nothing is subscribed, and navigation to the welcome view is queued through
        /// Device.BeginInvokeOnMainThread instead of initializing.
        /// </summary>
        public ControlViewModel()
        {
            _navigationService = NinjectHelper.Get<INavigationService>();
            _deviceService = NinjectHelper.Get<IDeviceService>();
            _modulesService = NinjectHelper.Get<IModulesService>();
            _connectionService = NinjectHelper.Get<IConnectionService>();
            Title = _deviceService.ActiveDevice.DisplayName;
            if (_connectionService == null)
            {
                Device.BeginInvokeOnMainThread(Disconnect);
                return;
            }

            Initialize();
        }

        ///  <summary>
        ///  Gets the list view items.
        ///  </summary>
        public IList<ControlViewModelItemBase> ListViewItems { get; private set; }

        /// <summary>
        /// Gets the content view.
        /// </summary>
        public ScrollView ContentView => _scrollView;

        /// <summary>
        /// async void, so the constructor and OnResume cannot await it. ListViewItems and
        /// ContentView stay unset until Connect completes and InitListViewItems raises its property
        /// notifications.
        /// </summary>
        private async void Initialize()
        {
            // The activity indicator stays on until the modules service reports ReadyToShow; if
            // the connection is off it is never cleared here.
            StartActivity();
            // Events are attached before the connection check, so a later ConnectionOff or
            // ModulesLoaded still reaches this view model even when the method returns early
            // below.
            AttachEvents();
            if (!_connectionService.IsConnectionOn)
            {
                return;
            }

            // A failed connect navigates away; the list is not built and polling does not start.
            if (!await _deviceService.Connect())
            {
                _navigationService.NavigateTo(typeof(WelcomeView));
                return;
            }

            // The list is built from whatever ModulesList holds right after connecting.
            InitListViewItems();

            // Polling is started last, for the active device, after the first list exists.
            _modulesService.StartPolling(_deviceService.ActiveDevice);
        }

        /// <summary>
        /// Each call adds one more subscription per event, so a handler runs once per subscription
        /// until DetachEvents removes it.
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
            }
        }

        /// <summary>
        /// Besides unsubscribing, this calls DisposeViewModel on every item; ListViewItems keeps
        /// referencing those disposed items until the next InitListViewItems replaces the list.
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
            }

            if (ListViewItems != null)
            {
                foreach (var controlViewModelItem in ListViewItems)
                {
                    controlViewModelItem?.DisposeViewModel();
                }
            }
        }

        /// <summary>
        /// Repeated notifications of the same state are ignored; OnSleep resets the last state to
        /// None so the first state after resume is always handled.
        /// </summary>
        private void OnConnectionServiceStateChanged(ConnectionServiceStates connectionServiceState)
        {
            // Example: two ConnectionOff notifications in a row; the first is stored and handled,
            // and the second equals _lastConnectionServiceState and returns here.
            if (connectionServiceState == _lastConnectionServiceState)
            {
                return;
            }

            // The state is stored before the service null check, so even a notification that does
            // nothing further counts for the duplicate filter.
            _lastConnectionServiceState = connectionServiceState;
            if (_connectionService == null)
            {
                return;
            }

            // Only leaves when this control view is still the visible detail page, so a ConnectionOff
            // state raised after navigating elsewhere does not force the welcome view.
            if (connectionServiceState == ConnectionServiceStates.ConnectionOff &&
                _navigationService.ActiveDetailPage.GetType() == typeof(ControlView))
            {
                Device.BeginInvokeOnMainThread(Disconnect);
            }
        }

        private void ModulesServiceStateChanged(ModulesServiceStates moduleServiceState)
        {
            // ModulesLoaded rebuilds the whole list from the current module list; ReadyToShow only
            // clears the activity indicator.
            if (moduleServiceState == ModulesServiceStates.ModulesLoaded)
            {
                InitListViewItems();
                return;
            }

            // Any other modules state is ignored by this view model.
            if (moduleServiceState == ModulesServiceStates.ReadyToShow)
            {
                StopActivity();
            }
        }

        /// <summary>
        /// IsActivityRunning comes from ViewModelBase; StopActivity and StartActivity are the only
        /// places in this class that set it.
        /// </summary>
        private void StopActivity()
        {
            IsActivityRunning = false;
        }

        private void StartActivity()
        {
            IsActivityRunning = true;
        }

        /// <summary>
        /// Each rebuild calls DisposeViewModel on every previous non-null item before the list is
        /// replaced, so old items are not just dropped.
        /// </summary>
        private void InitListViewItems()
        {
            if (ListViewItems != null)
            {
                foreach (var controlViewModelItem in ListViewItems)
                {
                    controlViewModelItem?.DisposeViewModel();
                }
            }

            ListViewItems = new List<ControlViewModelItemBase>();
            // Only modules with an IconName are shown; each datapoint type is filtered in its own
            // pass over ModulesList.
            var holdingRegisters = _modulesService.ModulesList
                .Where(x => x.DatapointType == ModbusDatapointType.HoldingRegisters && x.IconName != null).ToList();
            var inputRegisters = _modulesService.ModulesList
                .Where(x => x.DatapointType == ModbusDatapointType.InputRegisters && x.IconName != null).ToList();
            foreach (var holdingRegisterModel in holdingRegisters)
            {
                // Holding registers whose ControlType is not one of these four cases are skipped.
                // Only Temperature and Multistate switch to the Fb variants when the active device
                // UsesFallbackXml; a Slider always becomes a SliderViewModelItem.
                switch (holdingRegisterModel.ControlType)
                {
                    case ControlTypes.Temperature:
                        if (_deviceService.ActiveDevice.UsesFallbackXml)
                        {
                            ListViewItems.Add(new FbHoldingRegisterViewModelItem(holdingRegisterModel));
                        }
                        else
                        {
                            ListViewItems.Add(new TemperatureViewModelItem(holdingRegisterModel));
                        }

                        break;
                    case ControlTypes.UpDownStop:
                        ListViewItems.Add(new UpDownStopViewModelItem(holdingRegisterModel));
                        break;
                    case ControlTypes.Slider:
                        ListViewItems.Add(new SliderViewModelItem(holdingRegisterModel));
                        break;
                    case ControlTypes.Multistate:
                        if (_deviceService.ActiveDevice.UsesFallbackXml)
                        {
                            ListViewItems.Add(new FbMultistateViewModelItem(holdingRegisterModel));
                        }
                        else
                        {
                            ListViewItems.Add(new MultistateViewModelItem(holdingRegisterModel));
                        }

                        break;
                }
            }

            foreach (var inputRegisterModel in inputRegisters)
            {
                // The switch has only a default case, so every input register with an icon becomes
                // an InputRegisterViewModelItem, whatever its ControlType.
                switch (inputRegisterModel.ControlType)
                {
                    default:
                        ListViewItems.Add(new InputRegisterViewModelItem(inputRegisterModel));
                        break;
                }
            }

            var coils = _modulesService.ModulesList
                .Where(x => x.DatapointType == ModbusDatapointType.Coils && x.IconName != null).ToList();
            var discreteInputs = _modulesService.ModulesList
                .Where(x => x.DatapointType == ModbusDatapointType.DiscreteInputs && x.IconName != null).ToList();
            // Coils and discrete inputs are added only when their ControlType is DigitalValue, and
            // both map to the same DigitalValueViewModelItem.
            foreach (var coilModel in coils)
            {
                if (coilModel.ControlType == ControlTypes.DigitalValue)
                {
                    ListViewItems.Add(new DigitalValueViewModelItem(coilModel));
                }
            }

            foreach (var discreteInputModel in discreteInputs)
            {
                if (discreteInputModel.ControlType == ControlTypes.DigitalValue)
                {
                    ListViewItems.Add(new DigitalValueViewModelItem(discreteInputModel));
                }
            }

            // LINQ OrderBy is stable, so equal Order values keep insertion order: holding
            // registers, input registers, coils, discrete inputs. Example: a coil with Order 1
            // comes before a holding register with Order 2. A holding register and a coil that
            // both have Order 2 keep the holding register first.
            ListViewItems = ListViewItems.OrderBy(x => x.ControlItemsModel.Order).ToList();
            // A fresh layout is built on each rebuild. Each item gets a TableViewItem bound to it
            // with a requested height of 200, and a new ScrollView replaces the previous one.
            var table = new StackLayout {HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand};
            {
                if (ListViewItems != null)
                {
                    foreach (var item in ListViewItems)
                    {
                        table.Children.Add(new TableViewItem {BindingContext = item, HeightRequest = 200});
                    }
                }

                _scrollView = new ScrollView { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, Content = table };
                _scrollView.Content = table;
            };

            // Both notifications come after the new list and scroll view are complete, so bindings
            // reread ContentView and ListViewItems only in their finished state.
            NotifyPropertyChanged(() => ListViewItems);
            NotifyPropertyChanged(() => ContentView);
        }

        /// <summary>
        /// This only navigates to the welcome view; the connection service's Disconnect is called
        /// in OnSleep, not here.
        /// </summary>
        private void Disconnect()
        {
            _navigationService.NavigateTo(typeof(WelcomeView));
        }

        /// <summary>
        /// Called when the app resumes.
        /// </summary>
        public override void OnResume()
        {
            // Without a connection service or a known device ID, nothing is reinitialized.
            // Otherwise Initialize reattaches events and reconnects.
            if (_connectionService == null)
            {
                return;
            }

            if (!_deviceService.IsDeviceIdKnown)
            {
                return;
            }

            Initialize();
        }

        /// <summary>
        /// Called when the app sleeps.
        /// </summary>
        public override async Task OnSleep()
        {
            // Resetting the last state to None makes sure the next real state is not
            // filtered out as a duplicate after resume.
            _lastConnectionServiceState = ConnectionServiceStates.None;
            // Handlers are detached and items disposed before awaiting the disconnect, so state
            // changes raised while disconnecting no longer reach this view model.
            DetachEvents();
            if (_connectionService != null)
            {
                await _connectionService.Disconnect(_deviceService.ActiveDevice);
            }
        }

        /// <summary>
        /// Disposes the view model.
        /// </summary>
        public override async void DisposeViewModel()
        {
            // async void: the caller continues once OnSleep reaches its first await, so the
            // disconnect may still be running afterwards.
            await OnSleep();
        }

        /// <summary>
        /// Updates the properties.
        /// </summary>
        public void UpdateProperties()
        {
            // ListViewItems is null until the first build, for example when the connection was off
            // or Connect failed; otherwise every item recolours itself.
            if (ListViewItems == null)
            {
                return;
            }

            foreach (var item in ListViewItems)
            {
                item.UpdateColors();
            }
        }
    }
}
