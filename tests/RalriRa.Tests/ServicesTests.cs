/*
 * Integration tests for the services layer. A real room unit server and the BLE plugin's adapter
 * drive the Bluetooth service, while the connection, device, navigation and modules services run
 * against the shared link fixture's mocks and stored settings. Environment variables steer the
 * code under test: they point it at local servers and list the Bluetooth units in range.
 * Background effects are awaited by polling in 20 ms steps for at most 5 seconds. Tests in the
 * "Connection link" collection never run in parallel, and this matters because they share mocks,
 * environment variables and stored devices.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommonLib.Helper;
using Localization.Helper;
using Model.Enums;
using Moq;
using RalriRa.Droid.Timers;
using Services.Base.Enums;
using Plugin.BLE;
using RalriRa.Droid.BLE;
using RoomUnit;
using Services.Base.Interfaces;
using Services.BluetoothLE;
using Services.BluetoothLE.Interfaces;
using Services.Navigation;
using Services.Connection;
using Services.Devices;
using Services.Modules;
using Xamarin.Forms;
using Xunit;
using Device = Model.Helper.Device;
using IFixIosBtDeviceName = Model.Helper.IFixIosBtDeviceName;
using Link = RalriRa.Tests.ConnectionLinkFixture;

// The phone's language while no test has registered its own.
[assembly: Dependency(typeof(RalriRa.Tests.ServicesTests.EnglishPhone))]

namespace RalriRa.Tests
{
    /// <summary>
    /// Shares one ConnectionLinkFixture instance with every class in this collection, and xUnit
    /// runs the collection's tests one after another, so setups made on its mocks can carry over
    /// between tests.
    /// </summary>
    [Collection("Connection link")]
    public class ServicesTests
    {
        private readonly ConnectionLinkFixture _link;

        public ServicesTests(ConnectionLinkFixture link)
        {
            _link = link;
        }

        /// <summary>
        /// Each call gets a fresh GUID identifier, so devices stored by earlier tests or runs never
        /// match. The name keeps its marker characters, which the device splits into display and
        /// modules names, as the device tests assert.
        /// </summary>
        private static Device Unit(string name, DeviceType type = DeviceType.Bluetooth, string pin = null, bool fallback = false) =>
            new Device(name, Guid.NewGuid().ToString(), type, "3;7", pin, null, fallback);

        #region BluetoothService

        [Fact]
        public async Task Bluetooth_AConnectThatSucceedsOnANestedRetry_ReportsALostLinkOnce()
        {
            // These are registered before the service is built, because the Bluetooth service
            // resolves its timer, name fixer and Bluetooth helper through DependencyService; the
            // helper mock reports location as enabled.
            DependencyService.Register<IAdvancedTimerHelper, AdvancedTimerHelper>();
            DependencyService.Register<IFixIosBtDeviceName, FixIosBtDeviceName>();
            DependencyService.RegisterSingleton(Mock.Of<IBluetoothHelper>(x => x.IsLocationEnabled()));
            // Port 0 lets the OS choose a free port, and RtuEndpoint then holds the address
            // actually bound.
            using var unit = new RoomUnitServer(RoomUnitOptions.Parse(new[] { "--rtu", "127.0.0.1:0", "--name", "Hall" }));
            unit.Start();
            var inRange = $"Hall|roomunit@{unit.RtuEndpoint}";
            // While this variable lists the unit, the scan finds it, so the discovered device's Id
            // can be given to the test device below.
            Environment.SetEnvironmentVariable("RALRIRA_BLE_UNITS", inRange);
            await CrossBluetoothLE.Current.Adapter.StartScanningForDevicesAsync();
            var device = Unit("\u0001Hall\u0002roomunit", DeviceType.Bluetooth);
            device.Identifier = CrossBluetoothLE.Current.Adapter.DiscoveredDevices.Single().Id.ToString();
            var service = new BluetoothService { ConnectionLogFileText = new List<string>() };
            // Holds the thread that raised each ConnectionLost. The lock is needed because the
            // event comes from the link's thread, not the test's.
            var lost = new List<Thread>();
            service.ConnectionServiceStateChanged += state =>
            {
                if (state == ConnectionServiceStates.ConnectionLost)
                    lock (lost)
                        lost.Add(Thread.CurrentThread);
            };
            service.AttachEvents();

            // Out of range for the first two connects, in range on the second retry.
            Environment.SetEnvironmentVariable("RALRIRA_BLE_UNITS", null);
            // The connect is not awaited yet: it keeps running while the test waits for two failed
            // attempts in the log and then brings the unit back into range.
            var connect = service.ConnectToDevice(device);
            // ToArray takes a snapshot because the service appends to the log from another thread.
            // The loop gives up after 250 rounds of 20 ms, which is 5 seconds.
            for (var wait = 0; wait < 250 && service.ConnectionLogFileText.ToArray().Count(x => x?.StartsWith("Fehler in \"PrivateConnect\"") == true) < 2; wait++)
                Thread.Sleep(20);
            Environment.SetEnvironmentVariable("RALRIRA_BLE_UNITS", inRange);
            Assert.True(await connect);
            // Stopping the unit drops the established link, and this is what must raise
            // ConnectionLost.
            unit.Dispose();
            for (var wait = 0; wait < 250 && lost.Count == 0; wait++)
                Thread.Sleep(20);
            // The loss is told on the link's own thread; it has told every handler once it ends.
            lost.First().Join(5000);
            // Detaching and clearing the variable keep this unit out of later tests that scan.
            service.DetachEvents();
            Environment.SetEnvironmentVariable("RALRIRA_BLE_UNITS", null);

            // Exactly one loss must be reported, even though the link was reached only after
            // nested retries.
            Assert.Single(lost);
        }

        #endregion

        #region ConnectionService

        /// <summary>
        /// The link choice is persisted: a fresh ConnectionService at the end still reads TCP/IP.
        /// That is why the test first forces Bluetooth before counting changes.
        /// </summary>
        [Fact]
        public async Task Connection_WrapsThePduForTheChosenLink_ChoiceIsKept()
        {
            var device = Unit("unit");
            var service = new ConnectionService();
            service.SetTcpIp(device, false);
            var changed = 0;
            // Subscribed after the reset, so repeating Bluetooth in the next step raises nothing
            // and only the switch to TCP/IP counts.
            service.IsTcpIpChanged += (sender, args) => changed++;
            var pdu = Convert.FromHexString("030000000A");

            service.SetTcpIp(device, false);
            await service.Write(device, pdu);
            service.SetTcpIp(device, true);
            await service.Write(device, pdu);

            Assert.Equal(1, changed);
            Assert.True(new ConnectionService().IsTcpIp);
            Link.Bluetooth.Verify(x => x.StopControl(device), Times.Once);
            // The same PDU must reach each link wrapped in that link's own frame, and the hex
            // strings pin the exact bytes each path sends.
            Link.Bluetooth.Verify(x => x.Write(device, It.Is<byte[]>(a => Convert.ToHexString(a) == "01030000000AC5CD")), Times.Once);
            Link.TcpIp.Verify(x => x.Write(device, It.Is<byte[]>(a => Convert.ToHexString(a) == "00010000000601030000000A")), Times.Once);
        }

        [Fact]
        public async Task Connection_ReportsOnlyAFailedTcpIpConnect()
        {
            // Two distinct devices are needed because the TCP/IP mock answers true only for
            // reached and the default false for anything else.
            var device = Unit("unit");
            var reached = Unit("unit");
            Link.TcpIp.Setup(x => x.ConnectToDevice(reached)).ReturnsAsync(true);
            var service = new ConnectionService();
            var states = new List<ConnectionServiceStates>();
            service.ConnectionServiceStateChanged += states.Add;

            service.SetTcpIp(device, false);
            // A failed Bluetooth connect returns false without raising a state of its own.
            Assert.False(await service.ConnectToDevice(device));
            Assert.Empty(states);
            // A state raised by the Bluetooth link itself is still passed on; this is the first
            // expected FailedToConnect.
            Link.Bluetooth.Raise(x => x.ConnectionServiceStateChanged += null, ConnectionServiceStates.FailedToConnect);
            service.SetTcpIp(device, true);
            Assert.True(await service.ConnectToDevice(reached));
            // The failed TCP/IP connect is reported by the service itself, which gives the second
            // entry.
            Assert.False(await service.ConnectToDevice(device));

            Assert.Equal(new[] { ConnectionServiceStates.FailedToConnect, ConnectionServiceStates.FailedToConnect }, states);
        }

        #endregion

        #region DeviceService

        [Fact]
        public async Task Devices_AreKeptWithTheActiveOneOfTheLinkInUse()
        {
            var ble = Unit("\u0001Kitchen\u0002unitA", DeviceType.Bluetooth, "1234");
            var tcp = Unit("\u0001Office\u0002", DeviceType.TcpIp, "42", true);
            // Each DeviceService is a new instance that reads the stored devices, so what one
            // instance adds or opens is seen by the next.
            await new DeviceService().AddDevice(ble);
            Assert.True(await new DeviceService().OpenDevice(tcp));

            // With Bluetooth chosen there is no active device, because the opened one belongs to
            // the TCP/IP list.
            _link.IsTcpIp = false;
            Assert.Null(new DeviceService().ActiveDevice);
            _link.IsTcpIp = true;
            var saved = new DeviceService();

            var b = saved.BluetoothDevices.Single(x => x.Identifier == ble.Identifier);
            // The marker-separated name splits into display and modules names, and the PIN text
            // "1234" is read back as the number 1234.
            Assert.Equal(("Kitchen", "unitA", 1234, "3;7", false), (b.DisplayName, b.ModulesName, b.Pin, b.ActivityDatapoints, b.UsesFallbackXml));
            var active = saved.ActiveDevice;
            Assert.Equal(("Office", 42, true), (active.DisplayName, active.Pin, active.UsesFallbackXml));
            // The active device is the same object as its entry in the TCP/IP list.
            Assert.Same(saved.TcpIpDevices.Single(x => x.Identifier == tcp.Identifier), active);
        }

        [Fact]
        public async Task Devices_ADeletedDeviceIsRemoved()
        {
            var device = Unit("\u0001Hall\u0002unitA");
            await new DeviceService().AddDevice(device);
            var service = new DeviceService();
            var updated = 0;
            service.ListsUpdated += (sender, args) => updated++;

            // Deleting through the listed item raises ListsUpdated once and drops the entry from
            // that service's list. The entry is also gone from storage, as the fresh instance
            // shows.
            service.BluetoothDevices.Single(x => x.Identifier == device.Identifier).DeleteDevice();

            Assert.Equal(1, updated);
            Assert.DoesNotContain(service.BluetoothDevices, x => x.Identifier == device.Identifier);
            Assert.DoesNotContain(new DeviceService().BluetoothDevices, x => x.Identifier == device.Identifier);
        }

        [Fact]
        public async Task UpdateDeviceXml_StoresDescriptionAndTranslations()
        {
            // The random suffix keeps the settings keys unique, so values stored by other runs
            // cannot make the test pass.
            var device = Unit("\u0001Room\u0002unit" + Guid.NewGuid().ToString("N"));
            var requests = new List<string>();
            using var server = Serve(requests, (device.ModulesName + ".xml", "<ControlViewFileModel />"), (device.LocalizedTranslationsName + ".txt", "1=Mode"));

            Assert.Equal("<ControlViewFileModel />", await new DeviceService().UpdateDeviceXml(device, false, false));
            Assert.Equal("<ControlViewFileModel />", SettingsHelper.GetProperty(device.ModulesName));
            Assert.Equal("1=Mode", SettingsHelper.GetProperty(device.TranslationsName));
            // The description is fetched before the translations. The translations file is
            // requested under the localized name but stored under TranslationsName.
            Assert.Equal(new[] { device.ModulesName + ".xml", device.LocalizedTranslationsName + ".txt" }, requests);
        }

        [Fact]
        public async Task UpdateDeviceXml_FailureStoresNothing_NoNameGivesTheFallback()
        {
            var device = Unit("\u0001Room\u0002unit" + Guid.NewGuid().ToString("N"));
            var plain = Unit("\u0001Room\u0002");
            var requests = new List<string>();
            // Only the description is served, so the translations request gets a 404.
            using var server = Serve(requests, (device.ModulesName + ".xml", "<ControlViewFileModel />"));
            var service = new DeviceService();

            // With the translations missing, both calls return null and leave both settings unset.
            Assert.Null(await service.UpdateDeviceXml(device, false, true));
            Assert.Null(await service.UpdateDeviceXml(device, false, false));
            Assert.Null(SettingsHelper.GetProperty(device.ModulesName));
            Assert.Null(SettingsHelper.GetProperty(device.TranslationsName));
            // A device with an empty modules name gets the built-in fallback description and is
            // marked as using it.
            Assert.Contains("enum_ir_mode", await service.UpdateDeviceXml(plain, false, false));
            Assert.True(plain.UsesFallbackXml);
            Assert.Equal(2, requests.Count);
        }

        /// <summary>
        /// The description server: the given files by name, 404 for others.
        /// </summary>
        private static HttpListener Serve(List<string> requests, params (string Name, string Text)[] files)
        {
            // Binding a TcpListener to port 0 finds a free loopback port, which is then released
            // so that HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var address = $"http://{IPAddress.Loopback}:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            var listener = new HttpListener { Prefixes = { address } };
            listener.Start();
            // The service reads this variable for the base address of the description files.
            Environment.SetEnvironmentVariable("RALRIRA_DESCRIPTION_URL", address);
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    // The path without its leading slash is the file name the service asked for.
                    var name = context.Request.Url.AbsolutePath[1..];
                    requests.Add(name);
                    // A missing name yields the default tuple, whose Text is null; that becomes a
                    // 404 with an empty body.
                    var text = files.FirstOrDefault(x => x.Name == name).Text;
                    context.Response.StatusCode = text == null ? 404 : 200;
                    context.Response.Close(Encoding.UTF8.GetBytes(text ?? string.Empty), false);
                }
            });
            return listener;
        }

        #endregion

        #region NavigationService

        [Fact]
        public async Task Navigation_TheViewModelsOfEveryPageLeftAreDisposed()
        {
            var left = new[] { new CountedViewModel(), new CountedViewModel() };
            var detail = new NavigationPage(new ContentPage { BindingContext = left[0] });
            await detail.PushAsync(new ContentPage { BindingContext = left[1] });
            var shown = new MasterDetailPage { Master = new ContentPage { Title = "Menu" }, Detail = detail };

            // Replacing the detail must dispose the view model of every page on the old navigation
            // stack, both the root and the pushed one, exactly once each.
            new NavigationService(shown).NavigateTo(typeof(TabbedPage), null);
            // Disposal can finish after NavigateTo returns, so the test waits up to 5 seconds for
            // both counts.
            for (var wait = 0; wait < 250 && left.Sum(x => x.Disposed) < 2; wait++)
                await Task.Delay(20);

            Assert.Equal(new[] { 1, 1 }, left.Select(x => x.Disposed));
        }

        /// <summary>
        /// Counts DisposeViewModel calls, so a missing or repeated disposal shows in the assertion.
        /// </summary>
        private class CountedViewModel : CommonLib.Base.ViewModels.ViewModelBase
        {
            public int Disposed { get; private set; }

            public override void DisposeViewModel() => Disposed++;
        }

        #endregion

        #region ModulesService

        [Fact]
        public void Polling_StartedAgainBeforeTheFirstLoopRan_OnlyTheLastLoopSends()
        {
            DependencyService.Register<IAdvancedTimerHelper, AdvancedTimerHelper>();
            // The mock's IsConnected reads this on every call, so setting it to false later ends
            // the polling loops.
            var connected = true;
            var device = Unit("\u0001Room\u0002unit", DeviceType.TcpIp);
            device.TcpIpHelper = Mock.Of<ITcpIpHelper>();
            Mock.Get(device.TcpIpHelper).SetupGet(x => x.IsConnected).Returns(() => connected);
            var service = new ModulesService();
            // One register block with two registers in main group 3 and sub group 4; the
            // translations give those groups the names Room and Climate that the calls below use.
            service.GetModules(device, "<ControlViewFileModel><ModbusTables><ModbusTable index=\"3\"><RegisterBlock start_index=\"100\" count=\"30\">" +
                                       "<Register index=\"100\" text=\"10\" main_group=\"3\" sub_group=\"4\" /><Register index=\"120\" text=\"10\" main_group=\"3\" sub_group=\"4\" />" +
                                       "</RegisterBlock></ModbusTable></ModbusTables></ControlViewFileModel>", "3=Room\n4=Climate\n10=Value\n12=Unit\n111=Names");
            var clock = Stopwatch.StartNew();
            var sent = new List<long>();
            // Records when each request is written. The lock is needed because the loops write
            // from their own tasks.
            Link.Connection.Setup(x => x.Write(device, It.IsAny<byte[]>())).Callback(() =>
            {
                lock (sent)
                    sent.Add(clock.ElapsedMilliseconds);
            }).ReturnsAsync(true);
            // Polling is started twice before either loop runs: a loop's task waits for this
            // one-at-a-time scheduler, which is busy with the starts.
            var scheduler = new ConcurrentExclusiveSchedulerPair().ExclusiveScheduler;

            Task.Factory.StartNew(() =>
            {
                service.UpdateSupportViewItemsList("Climate", "Room", device);
                service.UpdateSupportViewItemsList("Climate", "Room", device);
            }, CancellationToken.None, TaskCreationOptions.None, scheduler).Wait();
            // Waits up to 5 seconds for two requests, then drops the connection so that the
            // remaining loop stops.
            for (var wait = 0; wait < 250 && sent.Count < 2; wait++)
                Thread.Sleep(20);
            connected = false;

            // One loop sends its next request only when the first one has timed out (800 ms).
            Assert.True(sent[1] - sent[0] >= 700, $"requests sent at {string.Join(", ", sent)} ms");
        }

        #endregion

        /// <summary>
        /// Reports en-US as the phone's culture, so translations and formatting are the same on
        /// every machine; setting a locale does nothing.
        /// </summary>
        public class EnglishPhone : ILocalize
        {
            public CultureInfo GetCurrentCultureInfo() => new CultureInfo("en-US");

            public void SetLocale(CultureInfo ci)
            {
            }
        }
    }
}
