/*
 * Exercises Android platform pieces against real threads, views and sockets: the timer, the
 * support list's adapter and cells, and the TCP helper. Each test polls with short sleeps up to a
 * bound instead of waiting on a signal. The list tests run their UI steps through
 * Device.InvokeOnMainThreadAsync and use the shared Modules mock from the fixture to see what a
 * cell writes. The TCP tests start a local RoomUnitServer on a port chosen at bind time and talk
 * MBAP frames to it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommonLib.Helper;
using Model.ControlItems;
using Model.ControlItems.Files;
using Model.Enums;
using Moq;
using RalriRa.Droid;
using RalriRa.Droid.ListViews;
using RalriRa.Droid.TcpIp;
using RalriRa.Droid.Timers;
using RalriRa.ViewModels.ViewModelItems;
using RoomUnit;
using Xamarin.Forms;
using Xunit;
using Link = RalriRa.Tests.ConnectionLinkFixture;

namespace RalriRa.Tests
{
    /// <summary>
    /// Rules of the Android head's platform services that polling and the TCP/IP link rest on, and of
    /// the support list's cells.
    /// </summary>
    [Collection("Connection link")]
    public class PlatformTests
    {
        [Fact]
        public void Timer_OneShotTicksOnce_RepeatingCountsTheTicksSinceItsStart()
        {
            var oneShot = new AdvancedTimer();
            var ticks = 0;
            oneShot.TimerElapsed += (sender, args) => Interlocked.Increment(ref ticks);
            // Each timer runs at 20 ms. Only the one-shot timer counts into ticks, and it must
            // have fired exactly once after the wait.
            oneShot.Init(20, false);
            oneShot.Start();
            var repeating = new AdvancedTimer();
            repeating.Init(20, true);
            repeating.Start();
            // Waits up to 250 × 20 ms, about 5 s, for ten repeating ticks.
            for (var wait = 0; wait < 250 && repeating.Counter < 10; wait++)
                Thread.Sleep(20);

            Assert.Equal(1, ticks);
            Assert.True(repeating.Counter >= 10);
            // Restart starts the count again, so it drops below the 10 reached before.
            repeating.Restart();
            Assert.True(repeating.Counter < 10);
            repeating.Stop();
            // The 100 ms pause lets a tick already under way finish. After that the counter must
            // not move.
            Thread.Sleep(100);
            var stopped = repeating.Counter;
            Thread.Sleep(200);
            Assert.Equal(stopped, repeating.Counter);
        }

        [Fact]
        public async Task SupportMultistateCell_AValueFromTheUnitBeforeBinding_IsNotWrittenBack_TheNextPickIs()
        {
            var modes = new List<EnumNumberText> { new EnumNumberText(0, "Off", null), new EnumNumberText(1, "Standby", null), new EnumNumberText(2, "Comfort", null) };
            var model = new ControlItemModel(new RegisterFileContent { Index = 104, DataType = "UINT16", Unit = "enum_mode" }, 3,
                new List<KeyValuePair<string, List<EnumNumberText>>> { new KeyValuePair<string, List<EnumNumberText>>("enum_mode", modes) }, new Dictionary<int, string>());
            // Returning an empty list for every reference keeps the view-model item from depending
            // on other items.
            Link.Modules.Setup(x => x.GetControlItemModelsFromReference(It.IsAny<string>())).Returns(new List<ControlItemModel>());
            var item = new SupportMultistateViewModelItem(model);
            // A value from the unit before the item's cell is bound.
            model.PresentValue = 2;
            var list = new Android.Widget.ListView(new Android.App.Activity());

            // As the renderer joins them: its list gets the adapter, which binds a cell to each row it lays out.
            await Device.InvokeOnMainThreadAsync(() => list.Adapter = new NativeAndroidListViewAdapter(new Android.App.Activity(), new ControlViewModelItemBase[] { item }));
            // Waits up to about 5 s for the list to lay out its first row.
            for (var wait = 0; wait < 250 && list.ChildCount == 0; wait++)
                Thread.Sleep(20);
            // Two main-thread rounds: the first runs the layout's notice of the unit's value, the second the cell's answer to it.
            await Device.InvokeOnMainThreadAsync(() => { });
            await Device.InvokeOnMainThreadAsync(() => { });
            // The spinner is looked up only after the main-thread rounds, once the cell has been
            // bound and has answered the unit's value.
            var spinner = list.GetChildAt(0).FindViewById<Android.Widget.Spinner>(Resource.Id.spinner_single_selection);
            // The user's pick, once the row is on screen; the main thread tells of it after the pick.
            await Device.InvokeOnMainThreadAsync(() => spinner.SetSelection(1));
            await Device.InvokeOnMainThreadAsync(() => { });

            // The user's pick writes value 1 once. The unit's earlier value 2 must never be
            // written back.
            Link.Modules.Verify(x => x.Write(model, 1, 1, null), Times.Once);
            Link.Modules.Verify(x => x.Write(model, 2, It.IsAny<int>(), It.IsAny<List<string>>()), Times.Never);
        }

        [Fact]
        public async Task SupportList_ScrolledToAndFroAgain_HandsEachRowAViewOfItsTypeAndMakesNoNewOne()
        {
            Link.Modules.Setup(x => x.GetControlItemModelsFromReference(It.IsAny<string>())).Returns(new List<ControlItemModel>());
            var items = new List<ControlViewModelItemBase>();
            // Twelve rows, repeating header, toggle and special cells, so every view type is on
            // screen while scrolling.
            for (var i = 0; i < 4; i++)
            {
                items.Add(new SupportHeaderViewModelItem(true, new ControlItemModel(-1, 0, null, null, null, "Header " + i)));
                items.Add(new SupportToggleViewModelItem(new ControlItemModel(10 + i, ModbusDatapointType.Coils, null, null, null, "Switch " + i)));
                items.Add(new SupportSpecialViewModelItem(new ControlItemModel(0, ModbusDatapointType.SpecialFunction) { SpecialFunctionValue = new List<string> { "Room " + i, "roomunit" } }));
            }
            var list = new Android.Widget.ListView(new Android.App.Activity());
            var views = new HashSet<Android.Views.View>();
            var made = new List<int>();

            await Device.InvokeOnMainThreadAsync(() => list.Adapter = new NativeAndroidListViewAdapter(new Android.App.Activity(), items.ToArray()));
            for (var round = 0; round < 3; round++)
            {
                // Each round scrolls down to row 4 and back up to row 0.
                foreach (var row in new[] { 1, 2, 3, 4, 3, 2, 1, 0 })
                {
                    await Device.InvokeOnMainThreadAsync(() => list.SetSelection(row));
                    await Device.InvokeOnMainThreadAsync(() =>
                    {
                        for (var child = 0; child < list.ChildCount; child++)
                        {
                            views.Add(list.GetChildAt(child));
                            // A visible child carries the header cell id exactly when its row
                            // holds a header, so a reused view always matches its row's type.
                            Assert.Equal(items[row + child] is SupportHeaderViewModelItem, list.GetChildAt(child).Id == Resource.Id.NativeAndroidHeaderSupportControlCell);
                        }
                    });
                }
                // Records how many distinct views have been handed out so far after each round.
                made.Add(views.Count);
            }

            // The count after the third round equals the count after the first, so scrolling back
            // and forth made no new views.
            Assert.Equal(made[0], made[2]);
        }

        [Fact]
        public void TcpIpHelper_ConnectsSendsAndHandsOnTheReply()
        {
            // Port 0 lets the system pick a free port, read back through TcpEndpoint. Holding
            // register 7 is set to 515, which is 0x0203.
            using (var unit = new RoomUnitServer(RoomUnitOptions.Parse(new[] { "--tcp", "127.0.0.1:0", "--set", "hr:7=515" })))
            {
                unit.Start();
                var helper = new TcpIpHelper();
                var received = new List<byte>();
                helper.DataReceived += args =>
                {
                    // DataReceived can fire on another thread, so the list is locked while it
                    // grows.
                    lock (received)
                        received.AddRange(args.Data);
                };

                // A host text that is not an address makes Run return false.
                Assert.False(helper.Run("no address", unit.TcpEndpoint.Port));
                Assert.True(helper.Run("127.0.0.1", unit.TcpEndpoint.Port));
                // MBAP: transaction 9, protocol 0, length 6, unit 1; read 1 holding register at 7.
                helper.SendMessage(new byte[] { 0, 9, 0, 0, 0, 6, 1, 3, 0, 7, 0, 1 });
                // Waits up to 100 × 20 ms, about 2 s, for the 11-byte reply.
                for (var wait = 0; wait < 100 && received.Count < 11; wait++)
                    Thread.Sleep(20);
                helper.StopClient();

                // The reply echoes transaction 9, and its length is 5: unit, function, byte count
                // and two data bytes 02 03.
                Assert.Equal(new byte[] { 0, 9, 0, 0, 0, 5, 1, 3, 2, 0x02, 0x03 }, received);
                // StopClient leaves the helper disconnected.
                Assert.False(helper.IsConnected);
            }
        }

        [Fact]
        public void TcpIpHelper_TheUnitClosingTheLink_EndsIt()
        {
            // The server is not in a using block, because the test disposes it itself partway
            // through.
            var unit = new RoomUnitServer(RoomUnitOptions.Parse(new[] { "--tcp", "127.0.0.1:0" }));
            unit.Start();
            var helper = new TcpIpHelper();
            var received = 0;
            helper.DataReceived += args => Interlocked.Add(ref received, args.Data.Length);
            helper.Run("127.0.0.1", unit.TcpEndpoint.Port);
            helper.SendMessage(new byte[] { 0, 9, 0, 0, 0, 6, 1, 3, 0, 7, 0, 1 });
            // Waits for the reply first, so the link is surely open before the server goes away.
            for (var wait = 0; wait < 100 && received < 11; wait++)
                Thread.Sleep(20);

            // Disposing the server closes the link from its side, and within about 2 s the helper
            // must see that and mark itself disconnected.
            unit.Dispose();
            for (var wait = 0; wait < 100 && helper.IsConnected; wait++)
                Thread.Sleep(20);

            Assert.False(helper.IsConnected);
        }
    }
}
