/*
 * Loads a device's XML description and translation text into lists of control items, then runs a
 * request and response loop over the connection. Poll sends queued writes first and otherwise
 * cycles through prepared read requests, sending each one through WriteBytes. The fields
 * _currentRequest, _currentItems and _requestRunning are shared between the sender and
 * OnTextReceived: OnTextReceived hands the response to the Modbus service and clears
 * _requestRunning, and the timer clears it instead when no answer comes. GetModules must run
 * before StartPolling, which waits for the loaded flag, reads datapoint activity and then starts a
 * polling task. Separate connect, act and disconnect sequences update activity datapoints and
 * write or read the device name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using CommonLib.Enums;
using CommonLib.EventArguments;
using CommonLib.Helper;
using CommonLib.Helper.NinjectHelper;
using Localization.Resources;
using Model.ControlItems;
using Model.ControlItems.Files;
using Model.Enums;
using Model.Helper;
using Services.Base.Interfaces;
using Services.Connection.Interfaces;
using Services.Devices.Interfaces;
using Services.Modbus.Interfaces;
using Services.Modules.Enums;
using Services.Modules.Interfaces;
using Services.Navigation.Interfaces;
using Xamarin.Forms;
using Device = Model.Helper.Device;

namespace Services.Modules
{
    public class ModulesService : IModulesService
    {
        #region private Fields

        /// <summary>
        /// Response timeout in milliseconds given to the timer. WriteBytes restarts the timer on
        /// each send, and OnTextReceived stops it on a complete answer.
        /// </summary>
        private const int Timeout = 800;
        /// <summary>
        /// Pause between poll cycles for fallback devices, and also the grace delay before Poll
        /// reports StoppedPolling.
        /// </summary>
        private const int IntervalFallback = 500;
        /// <summary>
        /// Pause between poll cycles for normal devices during the first round of requests.
        /// </summary>
        private const int IntervalNormal = 100;
        private readonly IAdvancedTimer _timer;
        private readonly IConnectionService _connectionService;
        /// <summary>
        /// Enum name paired with its translated entries. Each ControlItemModel built in
        /// InitModulesList receives this list.
        /// </summary>
        private List<KeyValuePair<string, List<EnumNumberText>>> _enums = new List<KeyValuePair<string, List<EnumNumberText>>>();
        private readonly IModbusService _modbusService;
        private readonly INavigationService _navigationService;
        private List<ControlItemModel> _completeModulesList = new List<ControlItemModel>();
        private List<ControlItemModel> _userModulesList = new List<ControlItemModel>();
        /// <summary>
        /// Items whose main group marks them as activity datapoints. InitActiveDps rebuilds it
        /// before every activity read.
        /// </summary>
        private List<ControlItemModel> _activeDps;
        /// <summary>
        /// Pending writes as request bytes paired with the items the answer updates. Access goes
        /// through _writeRequestsLock because Write adds from the caller's thread while Poll
        /// removes from the polling task.
        /// </summary>
        private List<KeyValuePair<byte[], List<ControlItemModel>>> _writeRequests = new List<KeyValuePair<byte[], List<ControlItemModel>>>();
        private readonly object _writeRequestsLock = new object();
        /// <summary>
        /// The request in flight. OnTextReceived passes it, together with _currentItems, to
        /// UpdateModules so the response can be matched to it.
        /// </summary>
        private byte[] _currentRequest;
        private List<ControlItemModel> _currentItems = new List<ControlItemModel>();
        /// <summary>
        /// Set by WriteBytes and cleared by a finished response, a null payload or the timer. Every
        /// wait loop in this class polls this flag.
        /// </summary>
        private bool _requestRunning;
        /// <summary>
        /// Rotating read requests. Poll moves the first entry to the end after each use, so every
        /// block is read in turn.
        /// </summary>
        private List<KeyValuePair<byte[], List<ControlItemModel>>> _pollRequests = new List<KeyValuePair<byte[], List<ControlItemModel>>>();
        private bool _modulesLoaded;
        private int _interval;
        /// <summary>
        /// Counts poll cycles during the first round. Poll sets it to 555 to mark that ReadyToShow
        /// has already been raised.
        /// </summary>
        private int _getCounter;
        /// <summary>
        /// Consecutive timer expiries. OnTextReceived resets it on a finished answer.
        /// </summary>
        private int _failCounter;
        private Task _activeTask;
        /// <summary>
        /// Generation number for polling loops. Each new loop increments it, and any Poll running
        /// with an older value leaves its loop.
        /// </summary>
        private int _activeTaskCounter;
        /// <summary>
        /// While true, OnTextReceived passes fallback device responses to UpdateModules so the
        /// device name answer can be parsed.
        /// </summary>
        private bool _isSetDeviceName;
        private CancellationTokenSource _cancelTaskToken;
        /// <summary>
        /// Failed sends for the current request. Poll resets it before each send, and WriteBytes
        /// gives up once it exceeds 3.
        /// </summary>
        private int _writeRetries;

        #endregion


        #region Properties

        public List<object> FunctionGroups { get; set; } = new List<object>();
        public bool IsUpdateActivityDpsActive { get; private set; }

        /// <summary>
        /// Support mode exposes every active item. Otherwise only the user list is exposed, which
        /// holds items with an icon and a defined control type, plus items they reference.
        /// </summary>
        public IEnumerable<ControlItemModel> ModulesList
        {
            get
            {
                return IsSupportMode ? _completeModulesList.Where(x => x.IsActive) : _userModulesList.Where(x => x.IsActive);
            }
        }

        public IEnumerable<ControlItemModel> CompleteModulesList
        {
            get
            {
                return _completeModulesList;
            }
        }
        
        public bool IsSupportMode { get; private set; }

        public IThemeChanger ThemeChanger { get; }

        /// <summary>
        /// True while any write still waits in the queue for Poll to send.
        /// </summary>
        public bool IsWriteRequestPending => _writeRequests.Any();

        #endregion

        #region Events

        public event ModulesServiceStateEventHandler StateChanged;
        public event EventHandler<bool> IsSupportModeChanged;
        public event EventHandler<bool> MpParameterChanged;
        public event EventHandler<string> HeaderClicked;
        #endregion

        #region Constructor
        /// <summary>
        /// Resolves its dependencies and arms the response timer. It applies the stored support
        /// mode setting only when the user may choose it, and the fixed static value otherwise.
        /// </summary>
        public ModulesService()
        {
            _modbusService = NinjectHelper.Get<IModbusService>();
            _connectionService = NinjectHelper.Get<IConnectionService>();
            _navigationService = NinjectHelper.Get<INavigationService>();
            _timer = DependencyService.Get<IAdvancedTimerHelper>().GetTimer();
            ThemeChanger = DependencyService.Get<IThemeChanger>();

            _timer.TimerElapsed += TimerOnTimerElapsed;
            _timer.Init(Timeout, false);

            // The device is null here because the constructor has no connection yet.
            SetSupportMode(null, StaticSettings.CanChooseSupportMode ? (SettingsHelper.GetProperty("SupportModeOn") as bool?) == true : StaticSettings.IsSupportMode);

            AttachEvents();
        }

        private void AttachEvents()
        {
            _connectionService.TextReceived += OnTextReceived;
        }

        private void DetachEvents()
        {
            _connectionService.TextReceived -= OnTextReceived;
        }
        #endregion
        /// <summary>
        /// The property changes at once. After a 400 ms pause the connection is closed, the choice
        /// is persisted and listeners are told. Callers are not awaited because the method is async
        /// void.
        /// </summary>
        public async void SetSupportMode(Device device, bool isSupportMode)
        {
            IsSupportMode = isSupportMode;
            await Task.Delay(400);
            await _connectionService.Disconnect(device);
            SettingsHelper.SetProperty("SupportModeOn", IsSupportMode);
            IsSupportModeChanged?.Invoke(this, isSupportMode);
        }

        #region ConnectionCallbacks
        /// <summary>
        /// Handles a response for _currentRequest. On a null payload it only clears
        /// _requestRunning, so Poll moves on without updating items.
        /// </summary>
        private void OnTextReceived(object sender, EventArgs e)
        {
            var isFallback = NinjectHelper.Get<IDeviceService>()?.ActiveDevice?.UsesFallbackXml == true;

            var data = (e as EventArgBytes)?.Data;
            if (data == null)
            {
                _requestRunning = false;
                return;
            }

            // A single-item request on a normal device is a write or an item-specific read, so
            // that item restarts its value updates first.
            if (_currentItems.Count == 1 && !isFallback)
            {
                _currentItems.First().RestartUpdateValues();
            }

            // Responses to reads reach UpdateModules, which returns true only once the answer is
            // complete; a partial answer keeps _requestRunning set and the timer running. Writes
            // that are still queued, and fallback devices outside device naming, skip parsing and
            // only end the request.
            if (!_writeRequests.Any() && (isFallback == false || _isSetDeviceName))
            {
                if (_modbusService.UpdateModules(_currentItems, data, _currentRequest))
                {
                    _timer.Stop();
                    _failCounter = 0;
                    _requestRunning = false;
                }
            }
            else
            {
                _timer.Stop();
                _failCounter = 0;
                _requestRunning = false;
            }

            if (!isFallback)
            {
                // Event handlers update bound properties, so the event is raised on the UI thread.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                {
                    StateChanged?.Invoke(ModulesServiceStates.PropertiesUpdate);
                });
            }
        }

        #endregion

        #region ModulesInit
        /// <summary>
        /// Resets the loaded flag and the first-round interval, then parses synchronously. The
        /// result is false when either input is null or the XML does not deserialize.
        /// </summary>
        public bool GetModules(Device device, string deviceXml, string translationsFile)
        {
            _modulesLoaded = false;
            _interval = IntervalNormal;
            return DeserializeXml(device, deviceXml, translationsFile);
        }

        /// <summary>
        /// Waits up to about 4 seconds, 400 times 10 ms, for DeserializeXml to set _modulesLoaded.
        /// Without it, FailedLoading is reported and nothing is polled.
        /// </summary>
        public async void StartPolling(Device device, string subGroupName, string mainGroupName)
        {
            for (var count = 0; !_modulesLoaded && count < 400; count++)
            {
                await Task.Delay(10);
            }

            if (!_modulesLoaded)
            {
                StateChanged?.Invoke(ModulesServiceStates.FailedLoading);
                return;
            }

            await InitDpActivity(device);
            // The items' activity is known now, so the shown list can be built again.
            StateChanged?.Invoke(ModulesServiceStates.ModulesLoaded);

            // Support mode on a normal device polls only the group currently shown. Otherwise the
            // _pollRequests built in InitModulesList are used.
            if (IsSupportMode && !device.UsesFallbackXml)
            {
                UpdateSupportViewItemsList(subGroupName, mainGroupName, device);
            }
            else
            {
                _getCounter = 0;
                // Capturing the incremented counter makes any earlier Poll loop see a newer
                // generation and stop.
                var taskCounter = ++_activeTaskCounter;
                _cancelTaskToken = new CancellationTokenSource();
                _activeTask = new Task(() =>
                {
                    Poll(device, taskCounter);
                }, _cancelTaskToken.Token);
                // The connection service is reset before the new loop sends its first request.
                _connectionService.Reset();
                _activeTask.Start();
            }
        }

        /// <summary>
        /// Null text or translations, or a description that fails to deserialize, return false
        /// without touching the lists.
        /// </summary>
        private bool DeserializeXml(Device device, string text, string translations)
        {
            if (text == null || translations == null)
            {
                return false;
            }
            var stream = GenerateStreamFromString(text);
            var serializer = new XmlSerializer(typeof(ControlViewFileModel));
            ControlViewFileModel filemodel = null;

            try
            {
                filemodel = serializer.Deserialize(stream) as ControlViewFileModel;
            }
            catch
            {
                return false;
            }

            var translationsDict = new Dictionary<int, string>();

            // Each translation line is "number=text", the text running to the end of the line.
            // Lines without '=' or whose key parses to 0 or fails to parse are skipped, the first
            // entry for a duplicate key wins, and a trailing carriage return is removed.
            foreach (var s in translations.Split('\n'))
            {
                var keyvalue = s.Split('=', 2);
                int.TryParse(keyvalue[0], out var k);
                if (k == 0 || keyvalue.Length < 2)
                {
                    continue;
                }

                if (!translationsDict.ContainsKey(k))
                {
                    translationsDict.Add(k, keyvalue[1].Replace("\r", string.Empty));
                }
            }
            // The device keeps the parsed model and translations. Enums must be built before the
            // module list, because every ControlItemModel takes _enums.
            device.Translations = translationsDict;
            device.FileModel = filemodel;
            InitEnumList(filemodel, translationsDict);
            InitModulesList(filemodel, translationsDict, device);

            // Fallback devices take their remote values from local settings instead of the device,
            // except during an activity update.
            if (device.UsesFallbackXml && !IsUpdateActivityDpsActive)
            {
                LoadRemoteValues(device);
            }

            _modulesLoaded = true;
            return true;
        }
        #endregion

        /// <summary>
        /// Connects, waits up to about 20 seconds (2000 times 10 ms) for the connected flag, and
        /// reloads modules from the descriptions stored in settings. It then reads activity into
        /// device.ActivityDatapoints and disconnects. An alert is shown only when the read ran; the
        /// busy indicator is cleared in every case.
        /// </summary>
        public async Task UpdateDpActivity(Device device)
        {
            IsUpdateActivityDpsActive = true;

            if (_navigationService.ActiveDetailPageViewModel != null)
                _navigationService.ActiveDetailPageViewModel.IsActivityRunning = true;

            if (await _connectionService.ConnectToDevice(device))
            {
                var counter = 0;
                while (!device.IsConnected && counter < 2000)
                {
                    counter++;
                    await Task.Delay(10);
                }

                var success = false;
                if (device.IsConnected)
                {
                    GetModules(device, SettingsHelper.GetProperty(device.ModulesName) as string, SettingsHelper.GetProperty(device.TranslationsName) as string);
                    await ReadDpActivity(device);
                    success = true;
                }
                await _connectionService.Disconnect(device);

                if (success)
                    await _navigationService.ActiveDetailPage.DisplayAlert(Resources.Info, Resources.ActivityDpsUpdated, Resources.OK);
            }

            IsUpdateActivityDpsActive = false;
            if (_navigationService.ActiveDetailPageViewModel != null)
                _navigationService.ActiveDetailPageViewModel.IsActivityRunning = false;
        }

        /// <summary>
        /// Sets the busy flags and connects. When write is true it sends the new name, then waits
        /// up to 2 seconds (50 times 40 ms) for the answer, then reads the name back to confirm.
        /// With write false it only reads. Any failed step, including a failed connect, shows a
        /// warning, and the flags are cleared before returning.
        /// </summary>
        public async Task<bool> WriteDeviceName(Device device, string deviceName, string xmlName, bool write)
        {
            var success = false;
            IsUpdateActivityDpsActive = true;
            _isSetDeviceName = true;

            if (_navigationService.ActiveDetailPageViewModel != null)
                _navigationService.ActiveDetailPageViewModel.IsActivityRunning = true;

            await Task.Delay(20);
            if (await _connectionService.ConnectToDevice(device))
            {
                var counter = 0;
                while (!device.IsConnected && counter < 2000)
                {
                    counter++;
                    await Task.Delay(10);
                }

                if (device.IsConnected)
                {
                    success = !write || await WriteDeviceNamePrivate(device, deviceName, xmlName);
                }

                counter = 0;
                while (_requestRunning && counter < 50)
                {
                    await Task.Delay(40);
                    counter++;
                }

                // A wait that ran all 50 rounds means no answer arrived, which counts as failure.
                success = counter < 50 && success;

                await Task.Delay(IntervalNormal);
                if (success)
                {
                    success = await ReadDeviceName(device);
                }

                await _connectionService.Disconnect(device);
            }

            if (!success)
            {
                await _navigationService.ActiveDetailPage.DisplayAlert(Resources.Warning, Resources.Failure, Resources.OK);
            }

            IsUpdateActivityDpsActive = false;
            _isSetDeviceName = false;

            if (_navigationService.ActiveDetailPageViewModel != null)
                _navigationService.ActiveDetailPageViewModel.IsActivityRunning = false;

            return success;
        }

        /// <summary>
        /// Builds a placeholder special-function item with datapoint number -1 to collect the
        /// answer. It then waits up to 2 seconds.
        /// </summary>
        private async Task<bool> ReadDeviceName(Device device)
        {
            var request = _modbusService.PrepareReadDeviceName();
            _currentItems = new List<ControlItemModel>
            {
                new ControlItemModel(
                    -1,
                    ModbusDatapointType.SpecialFunction,
                    null,
                    null,
                    null,
                    null, 
                    0,
                    0)
            };
            _currentRequest = request;
            if (request != null)
            {
                await WriteBytes(device, request);
            }

            var counter = 0;
            while (_requestRunning && counter < 50)
            {
                await Task.Delay(40);
                counter++;
            }

            if (!(counter < 50)) return false;
            var item = _currentItems.FirstOrDefault(x => x.DatapointNumber == -1);
            // The answer must hold exactly two values: display name first, modules name second.
            // Otherwise the device is left unchanged and false is returned.
            if (item?.SpecialFunctionValue?.Count == 2)
            {
                device.DisplayName = _currentItems.FirstOrDefault(x => x.DatapointNumber == -1)?.SpecialFunctionValue[0] ?? device.DisplayName;
                device.ModulesName = _currentItems.FirstOrDefault(x => x.DatapointNumber == -1)?.SpecialFunctionValue[1] ?? device.ModulesName;
                // The combined name is the display name and the modules name, each preceded by the
                // character with code 1 or 2 respectively.
                device.DeviceName = Convert.ToChar(1) + device.DisplayName + Convert.ToChar(2) + device.ModulesName;
                return true;
            }

            return false;

        }

        /// <summary>
        /// Sends the name write and reports success when the answer arrives within 50 checks of 10
        /// ms, about half a second.
        /// </summary>
        private async Task<bool> WriteDeviceNamePrivate(Device device, string deviceName, string xmlName)
        {
            var request = _modbusService.PrepareWriteDeviceName(deviceName, xmlName);
            _currentRequest = request;
            if (request != null)
            {
                await WriteBytes(device, request);
            }

            var counter = 0;
            while (_requestRunning && counter < 50)
            {
                await Task.Delay(10);
                counter++;
            }

            return counter < 50;
        }


        /// <summary>
        /// Reads all activity datapoints with one coil request. The request starts at the lowest
        /// datapoint number, with a length equal to the number of activity items.
        /// </summary>
        private async Task ReadDpActivity(Device device)
        {
            InitActiveDps();
            if (_activeDps == null || !_activeDps.Any())
            {
                return;
            }

            var minFirstPollingNumber = _activeDps.Select(x => x.DatapointNumber).Min();
            var request = PreparePollingBytes(minFirstPollingNumber, ModbusDatapointType.Coils, _activeDps.Count);
            _currentItems = _activeDps;
            _currentRequest = request;
            if (request != null)
            {
                await WriteBytes(device, request);
            }

            var counter = 0;
            while (_requestRunning && counter < 50)
            {
                await Task.Delay(10);
                counter++;
            }

            // Stored as "number=value|" pairs, for example items 7 and 8 with values 1 and 0 give
            // "7=1|8=0|". InitDpActivity parses this form back.
            var datapoints = string.Empty;
            foreach (var item in _activeDps)
            {
                datapoints += item.DatapointNumber + "=" + item.PresentValue + "|";
            }

            device.ActivityDatapoints = datapoints;
        }

        /// <summary>
        /// Sets IsActive on every item that names an activity datapoint, processing them in order
        /// of that number. Without a stored string the activity is read from the device; otherwise
        /// the stored pairs are used. Any exception, such as a pair without '=' or a repeated
        /// datapoint number in the stored text, is reported as FailedLoading.
        /// </summary>
        private async Task InitDpActivity(Device device)
        {
            try
            {
                
                var activityDatapoints = device.ActivityDatapoints;

                var items = _completeModulesList.Where(x => x.IsActiveDp != 0).OrderBy(x => x.IsActiveDp).ToList();
                if (activityDatapoints == null)
                {
                    await ReadDpActivity(device);
                    foreach (var item in items)
                    {
                        var dp = _activeDps.FirstOrDefault(x => x.DatapointNumber == item.IsActiveDp);
                        if (dp == null)
                        {
                            item.IsActive = true;
                            return;
                        }

                        item.IsActive = dp.PresentValue == 1;
                    }
                }
                else
                {
                    var values = activityDatapoints.Split('|').ToList();
                    if (!values.Any())
                    {
                        return;
                    }
                    // The trailing '|' leaves an empty last element, for example "7=1|8=0|" splits
                    // to "7=1", "8=0" and "", and the empty element is removed here.
                    values.Remove(values.Last());

                    var dict = new Dictionary<int, int>();
                    foreach (var v in values)
                    {
                        var split = v.Split('=');
                        int.TryParse(split[1], out var preVal);
                        int.TryParse(split[0], out var dp);

                        dict.Add(dp, preVal);
                    }
                    foreach (var item in items)
                    {
                        if (dict.ContainsKey(item.IsActiveDp))
                        {
                            // An item counts as active only when its stored value is exactly 1.
                            item.IsActive = dict[item.IsActiveDp] == 1;
                        }
                        else
                        {
                            item.IsActive = true;
                            return;
                        }
                    }
                }
            }
            catch (Exception)
            {
                StateChanged?.Invoke(ModulesServiceStates.FailedLoading);
            }
        } 

        private void InitActiveDps()
        {
            // Selection depends on that text appearing in MainGroup. A null MainGroup would throw
            // here.
            _activeDps = _completeModulesList.Where(x => x.MainGroup.Contains("Aktivität")).ToList();
        }

        /// <summary>
        /// Builds one entry per enum in the file model. Items whose name key is 0 are dropped, and
        /// keys missing from the translations show "noTranslation".
        /// </summary>
        private void InitEnumList(ControlViewFileModel fileModel, Dictionary<int, string> translations)
        {
            if (fileModel == null)
            {
                return;
            }

            _enums = new List<KeyValuePair<string, List<EnumNumberText>>>();
            foreach (var e in fileModel.Enums.Enums)
            {
                // ToList() because Where & Select didn't finish evaluation
                _enums.Add(new KeyValuePair<string, List<EnumNumberText>>(
                           e.EnumName, 
                           e.EnumItems.Where(x => x.EnumItemName != 0)
                                       .Select(x => new EnumNumberText(x.EnumItemIndex, 
                                                                       translations.ContainsKey(x.EnumItemName) ? translations[x.EnumItemName] : "noTranslation",
                                                                       x.EnumItemRelation)).ToList()));
            }
        }

        /// <summary>
        /// Loop body of a polling task. It runs while the device is connected and this task is
        /// still the newest generation. Each cycle sends one request and waits for _requestRunning
        /// to clear, then pauses for _interval.
        /// </summary>
        private async void Poll(Device device, int thisTaskCounter)
        {
            // The list object is captured, so requests rebuilt later by PrepareAllPollingBytes do
            // not reach a running loop.
            var requests = _pollRequests;

            if (!requests.Any())
            {
                return;
            }
            
            while (device.IsConnected && thisTaskCounter == _activeTaskCounter)
            {
                // After every request has been sent once, ReadyToShow is raised a single time. The
                // pause also switches to the fallback or normal interval at that point.
                if (_getCounter < requests.Count)
                {
                    _getCounter++;
                }
                else if (_getCounter != 555)
                {
                    _getCounter = 555;
                    _interval = device.UsesFallbackXml ? IntervalFallback : IntervalNormal;
                    StateChanged?.Invoke(ModulesServiceStates.ReadyToShow);
                }

                lock (_writeRequestsLock)
                {
                    // Queued writes take priority over polling. A poll request is moved to the end
                    // of the list, so with blocks A, B and C the order is A, B, C, A.
                    if (_writeRequests.Any())
                    {
                        var request = _writeRequests.First();
                        _writeRequests.Remove(request);
                        _currentItems = request.Value;
                        _currentRequest = request.Key;
                    }
                    else
                    {
                        var request = requests.First();
                        requests.Remove(request);
                        requests.Add(request);
                        _currentItems = request.Value;
                        _currentRequest = request.Key;
                    }
                }

                _writeRetries = 0;
                if (_currentRequest != null && thisTaskCounter == _activeTaskCounter)
                {
                    await WriteBytes(device, _currentRequest);
                }

                var stop = false;
                // Waits in 10 ms steps for the answer or the timer. A disconnect or a newer loop
                // ends the wait and the loop.
                while (_requestRunning)
                {
                    await Task.Delay(10);
                    if (device.IsConnected && thisTaskCounter == _activeTaskCounter)
                    {
                        continue;
                    }
                    stop = true;
                    break;
                }

                if (stop)
                {
                    break;
                }
                await Task.Delay(_interval);
            }

            // The 500 ms pause lets a replacing loop start first, so StoppedPolling is raised only
            // when no newer loop has taken over.
            await Task.Delay(IntervalFallback);
            if (thisTaskCounter == _activeTaskCounter)
            {
                StateChanged?.Invoke(ModulesServiceStates.StoppedPolling);
            }
        }

        /// <summary>
        /// Marks a request as running and restarts the response timer before sending. A failed send
        /// is retried after 50 ms until _writeRetries exceeds 3, which gives at most four attempts
        /// per request when Poll resets the counter.
        /// </summary>
        private async Task<bool> WriteBytes(Device device, byte[] request)
        {
            _requestRunning = true;
            _timer.Restart();
            if (await _connectionService.Write(device, request))
            {
                return true;
            }

            _writeRetries++;
            if (_writeRetries > 3)
            {
                return false;
            }
            await Task.Delay(50);
            return await WriteBytes(device, request);
        }

        /// <summary>
        /// Runs when no finished answer arrived in time. Each expiry releases the waiting loop, and
        /// the sixth consecutive expiry raises StoppedPolling and restarts the count.
        /// </summary>
        private void TimerOnTimerElapsed(object sender, EventArgs eventArgs)
        {
            _failCounter++;
            if (_failCounter > 5)
            {
                _failCounter = 0;
                StateChanged?.Invoke(ModulesServiceStates.StoppedPolling);
            }
            _requestRunning = false;
        }

        /// <summary>
        /// Creates one item per register in every register block of every Modbus table, always
        /// adding it to the complete list. Only active items with an icon and a defined control
        /// type are also added to the user list.
        /// </summary>
        private void InitModulesList(ControlViewFileModel fileModel, Dictionary<int, string> translations, Device device)
        {
            ResetLists();

            var modbusTable = fileModel?.ModbusTables.ModbusTables;
            if (modbusTable == null)
            {
                return;
            }

            foreach (var mt in modbusTable)
            {
                foreach (var rb in mt.RegisterBlocks)
                {
                    foreach (var r in rb.Registers)
                    {
                        var modulesListModel = new ControlItemModel(r, mt.RegisterIndex, _enums, translations);
                        if (modulesListModel.IsActive && !string.IsNullOrEmpty(modulesListModel.IconName) && modulesListModel.ControlType != ControlTypes.Undefined)
                        {
                            _userModulesList.Add(modulesListModel);
                        }
                        _completeModulesList.Add(modulesListModel);
                    }
                }
            }

            // Adds a special-function item with datapoint number 0. Translation keys 12 and 111
            // must exist, or the indexer throws.
            _completeModulesList.Add(new ControlItemModel(0, ModbusDatapointType.SpecialFunction, new List<string> { translations[12] }, new List<string> { translations[111] }, new List<string> { string.Empty }, null, 0, 0));

            // Fallback devices use one fixed read request. Support mode builds its requests per
            // shown group in UpdateSupportViewItemsList instead.
            if (device.UsesFallbackXml)
            {
                PrepareFallbackPollRequests();
                return;
            }

            if (!IsSupportMode)
                PreparePollRequests();
        }

        private void PrepareFallbackPollRequests()
        {
            _pollRequests = new List<KeyValuePair<byte[], List<ControlItemModel>>>
            {
                new KeyValuePair<byte[], List<ControlItemModel>>(PreparePollingBytes(9000, ModbusDatapointType.Coils, 24), _completeModulesList)
            };
        }

        /// <summary>
        /// Adds to the user list each item named by an item's Reference, or by StepSize, MaxValue
        /// or MinValue when they contain "r_", so those values are polled too. The loop runs over a
        /// copy, so newly added items are not searched for references themselves.
        /// </summary>
        private void PreparePollRequests()
        {
            foreach (var item in _userModulesList.ToList())
            {
                if (!string.IsNullOrEmpty(item.Reference))
                {
                    foreach (var referenced in GetControlItemModelsFromReference(item.Reference))
                    {
                        if (!_userModulesList.Contains(referenced))
                        {
                            _userModulesList.Add(referenced);
                        }
                    }
                }

                if (item.StepSize?.Contains("r_") == true)
                {
                    foreach (var referenced in GetControlItemModelsFromReference(item.StepSize))
                    {
                        if (!_userModulesList.Contains(referenced))
                        {
                            _userModulesList.Add(referenced);
                        }
                    }
                }

                if (item.MaxValue?.Contains("r_") == true)
                {
                    foreach (var referenced in GetControlItemModelsFromReference(item.MaxValue))
                    {
                        if (!_userModulesList.Contains(referenced))
                        {
                            _userModulesList.Add(referenced);
                        }
                    }
                }

                if (item.MinValue?.Contains("r_") == true)
                {
                    foreach (var referenced in GetControlItemModelsFromReference(item.MinValue))
                    {
                        if (!_userModulesList.Contains(referenced))
                        {
                            _userModulesList.Add(referenced);
                        }
                    }
                }
            }
            PrepareAllPollingBytes(_userModulesList);
        }

        private static MemoryStream GenerateStreamFromString(string value)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        private byte[] PreparePollingBytes(int datapointNumber, ModbusDatapointType datapointType, int count)
        {
            // The datapoint type value is reused as the Modbus read function type.
            return _modbusService.CreatePduForRead(datapointType, (FunctionTypes) datapointType, datapointNumber, count);
        }

        /// <summary>
        /// Builds a write request for one item and queues it for Poll. newValue int.MaxValue reuses
        /// the datapoint type as the function type. Otherwise coils, holding registers and special
        /// functions each select a write function, and any other type queues nothing.
        /// </summary>
        public void Write(ControlItemModel item, int newValue, int count, List<string> specialFunctionValue = null)
        {
            FunctionTypes functionType;
            if (newValue == int.MaxValue)
            {
                functionType = (FunctionTypes) item.DatapointType;
            }
            else
            {
                switch (item.DatapointType)
                {
                    case ModbusDatapointType.Coils:
                        functionType = FunctionTypes.WriteSingleCoil;
                        break;
                    case ModbusDatapointType.HoldingRegisters:
                        // Int4U and Int8U holding registers are sent with the multiple write
                        // function.
                        if (item.DataType == typeof(CommonLib.Datatypes.Int4U) || item.DataType == typeof(CommonLib.Datatypes.Int8U))
                        {
                            functionType = FunctionTypes.WriteMultipleCoils;
                        }
                        else
                        {
                            functionType = FunctionTypes.WriteSingleRegister;
                        }
                        break;
                    case ModbusDatapointType.SpecialFunction:
                        functionType = FunctionTypes.SpezialFunction;
                        break;
                    default:
                        return;
                }
            }
            var request = _modbusService.CreatePduForWrite(item.DatapointType, functionType, item.DatapointNumber, newValue, item.DataType, specialFunctionValue);
            // Items in the "app_mp" group raise MpParameterChanged before the request is queued.
            if (item.Group?.Equals("app_mp") == true)
            {
                MpParameterChanged?.Invoke(this, true);
            }
            lock (_writeRequestsLock)
            {
                _writeRequests.Add(new KeyValuePair<byte[], List<ControlItemModel>>(request, new List<ControlItemModel> { item }));
            }
        }

        #region App states

        /// <summary>
        /// Unhooks the response handler, so answers arriving while the app sleeps update nothing.
        /// </summary>
        public void OnSleep()
        {
            DetachEvents();
        }

        public void OnResume()
        {
            AttachEvents();
        }

        #endregion

        /// <summary>
        /// Replaces the item lists and both request queues with new empty lists. Enums, counters
        /// and the in-flight request keep their values.
        /// </summary>
        private void ResetLists()
        {
            _completeModulesList = new List<ControlItemModel>();
            _userModulesList = new List<ControlItemModel>();
            _writeRequests = new List<KeyValuePair<byte[], List<ControlItemModel>>>();
            _pollRequests = new List<KeyValuePair<byte[], List<ControlItemModel>>>();
        }

        public void Reset()
        {
            ResetLists();
        }

        /// <summary>
        /// Packs the first four user items into three bytes, queues a multiple write of them and
        /// stores the bytes under the device identifier for LoadRemoteValues. Byte 0 maps
        /// PresentValue 0, 1 and 2 to 128, 1 and 0. Byte 1 is item 1's value. Byte 2 holds item 3
        /// in the high nibble and item 2 in the low nibble, so 3 and 5 give 0x35.
        /// </summary>
        public void WriteIrRemotePackage(Device device)
        {
            var bytes = new byte[3];

            if (_userModulesList[0].PresentValue == 0)
            {
                bytes[0] = BitConverter.GetBytes(128)[0];
            }
            else if (_userModulesList[0].PresentValue == 1)
            {
                bytes[0] = BitConverter.GetBytes(1)[0];
            }
            else if (_userModulesList[0].PresentValue == 2)
            {
                bytes[0] = BitConverter.GetBytes(0)[0];
            }
            bytes[1] = BitConverter.GetBytes(_userModulesList[1].PresentValue)[0];
            bytes[2] = BitConverter.GetBytes(((_userModulesList[3].PresentValue << 4) & 0xF0) | (_userModulesList[2].PresentValue & 0x0F))[0];
            lock (_writeRequestsLock)
            {
                _writeRequests.Add(new KeyValuePair<byte[], List<ControlItemModel>>(_modbusService.CreatePduForMultipleWrite(FunctionTypes.WriteMultipleCoils, 9000, 24, bytes.ToList(), typeof(CommonLib.Datatypes.Int8U)), _userModulesList.ToList()));
            }
            SettingsHelper.SetProperty(device.Identifier, bytes);
        }

        /// <summary>
        /// Inverse of WriteIrRemotePackage. It needs at least four user items, and without stored
        /// bytes it uses 0, 22 and 3, which sets item 0 to 2, item 1 to 22, item 3 to 0 and item 2
        /// to 3.
        /// </summary>
        private void LoadRemoteValues(Device device)
        {
            if (_userModulesList.Count < 4)
            {
                return;
            }

            var bytes = SettingsHelper.GetProperty(device.Identifier) as byte[];
            if (bytes == null)
            {
                bytes = new byte[3];
                bytes[0] = 0;
                bytes[1] = 22;
                bytes[2] = 3;
            }

            // Byte 0 of 0 maps back to 2, 1 to 1, and any other value to 0.
            _userModulesList[0].PresentValue = bytes[0] == 0 ? 2 : (bytes[0] == 1 ? 1 : 0);
            _userModulesList[1].PresentValue = bytes[1];
            _userModulesList[3].PresentValue = (bytes[2] >> 4) & 0x0F;
            _userModulesList[2].PresentValue = bytes[2] & 0x0F;
        }

        /// <summary>
        /// Groups items by datapoint type value, covering 1 to 4 and then 109 and 110, and sorts
        /// each group by number. Neighbours closer than 5 join a block of at most 50 items. For
        /// example, numbers 10, 12 and 20 give one block at 10 with length 3 (12 - 10 + 1) and
        /// another block at 20.
        /// </summary>
        private void PrepareAllPollingBytes(List<ControlItemModel> items)
        {
            var requests = new List<KeyValuePair<byte[], List<ControlItemModel>>>();
            for (var i = 1; i <= 110; i++)
            {
                if (i == 5)
                {
                    // Jumps past the type values in between; the loop increment then continues at
                    // 110.
                    i = 109;
                }
                var listBefore = items.Where(x => (int)x.DatapointType == i).OrderBy(y => y.DatapointNumber).ToList();
                while (listBefore.Any())
                {
                    var list = new List<ControlItemModel>();
                    var item = listBefore.First();
                    list.Add(item);
                    listBefore.RemoveAt(0);
                    while (listBefore.Any() && listBefore.First().DatapointNumber - list.Last().DatapointNumber < 5 && list.Count < 50)
                    {
                        list.Add(listBefore.First());
                        listBefore.RemoveAt(0);
                    }
                    requests.Add(new KeyValuePair<byte[], List<ControlItemModel>>(PreparePollingBytes(item.DatapointNumber, (ModbusDatapointType)i, list.Last().DatapointNumber - item.DatapointNumber + 1), list));
                }
            }

            _pollRequests = requests;
        }

        /// <summary>
        /// Starts a new polling generation that reads only items whose main and sub group contain
        /// the given names. The previous loop stops at its next check.
        /// </summary>
        public void UpdateSupportViewItemsList(string subGroupName, string mainGroupName, Device device)
        {
            if (device == null)
            {
                return;
            }

            var taskCounter = ++_activeTaskCounter;
            PrepareAllPollingBytes(_completeModulesList.Where(x => x.MainGroup.Contains(mainGroupName) && x.SubGroup.Contains(subGroupName)).ToList());
            _getCounter = 0;
            _cancelTaskToken = new CancellationTokenSource();
            _activeTask = new Task(() =>
            {
                Poll(device, taskCounter);
            }, _cancelTaskToken.Token);
            _connectionService.Reset();
            _activeTask.Start();
        }

        public void InvokeHeaderClicked(string headerName)
        {
            HeaderClicked?.Invoke(this, headerName);
        }

        /// <summary>
        /// Parses a semicolon list such as "r_3_100;r_1_5". Each entry gives the datapoint type
        /// value and the number of an item in the complete list. Entries that are malformed or
        /// match nothing are skipped, and parts after the third are ignored.
        /// </summary>
        public List<ControlItemModel> GetControlItemModelsFromReference(string dpReference)
        {
            var result = new List<ControlItemModel>();
            var references = dpReference?.Split(';');
            if (references == null)
            {
                return result;
            }

            foreach (var r in references)
            {
                var parsedRef = r.Split('_');
                if (parsedRef.Length >= 3 && parsedRef[0] == "r")
                {
                    if (int.TryParse(parsedRef[1], out var modbusDatapointType) &&
                        int.TryParse(parsedRef[2], out var registerNumber))
                    {
                        var refItem = _completeModulesList?.FirstOrDefault(x => (int) x.DatapointType == modbusDatapointType && x.DatapointNumber == registerNumber);
                        if (refItem != null)
                        {
                            result.Add(refItem);
                        }
                    }
                }
            }

            return result;
        }
    }
}
