/*
 * Tests the screens' view models and the items they show, running against the shared link
 * fixture's mocks. The constructor gives every test a connected link, no modules and no
 * references. Each test then adds the active device, its connect result and any write callbacks it
 * needs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using CommonLib.Base.ViewModels.Interfaces;
using CommonLib.Helper;
using Model.ControlItems;
using Model.ControlItems.Files;
using Model.Enums;
using Moq;
using RalriRa.ViewModels;
using RalriRa.ViewModels.ViewModelItems;
using RalriRa.Views;
using Xunit;
using Device = Model.Helper.Device;
using Link = RalriRa.Tests.ConnectionLinkFixture;

namespace RalriRa.Tests
{
    /// <summary>
    /// Rules of the screens' view models and of the items they show, on the services' mocks.
    /// </summary>
    [Collection("Connection link")]
    public class ViewModelTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so these defaults are set again on the shared
        /// mocks before every one.
        /// </summary>
        public ViewModelTests()
        {
            Link.Connection.SetupGet(x => x.IsConnectionOn).Returns(true);
            Link.Modules.SetupGet(x => x.ModulesList).Returns(new List<ControlItemModel>());
            Link.Modules.Setup(x => x.GetControlItemModelsFromReference(It.IsAny<string>())).Returns(new List<ControlItemModel>());
            Link.Navigation.SetupGet(x => x.MasterPageViewModel).Returns(Mock.Of<INavigationViewModelBase>());
        }

        /// <summary>
        /// The device has an empty file model and so has no groups; connects decides what the
        /// device service's Connect returns.
        /// </summary>
        private static Device Open(bool connects)
        {
            var device = new Device("\u0001Room\u0002unit", Guid.NewGuid().ToString(), DeviceType.TcpIp) { FileModel = new ControlViewFileModel() };
            Link.Devices.SetupGet(x => x.ActiveDevice).Returns(device);
            Link.Devices.Setup(x => x.Connect()).ReturnsAsync(connects);
            return device;
        }

        /// <summary>
        /// Builds a UINT16 holding register limited to 0 to 100, with the given step and unit. Its
        /// states go into an enum list named enum_states, which the multistate test also gives as
        /// the unit.
        /// </summary>
        private static ControlItemModel Register(int number, int value, string step = "1", string unit = null, params EnumNumberText[] states)
        {
            var enums = new List<KeyValuePair<string, List<EnumNumberText>>> { new KeyValuePair<string, List<EnumNumberText>>("enum_states", new List<EnumNumberText>(states)) };
            return new ControlItemModel(new RegisterFileContent { Index = number, DataType = "UINT16", Unit = unit, StepSize = step, HighLimit = "100", LowLimit = "0" },
                (int)ModbusDatapointType.HoldingRegisters, enums, new Dictionary<int, string>()) { PresentValue = value };
        }

        [Fact]
        public void ControlScreens_AFailedConnectLeavesWithoutPolling()
        {
            var device = Open(false);

            // Both screens try to connect when they are built, and each failure sends the app back
            // to WelcomeView, which makes two navigations in all.
            new ControlViewModel();
            new SupportControlViewModel();

            Link.Navigation.Verify(x => x.NavigateTo(typeof(WelcomeView), null), Times.Exactly(2));
            Link.Modules.Verify(x => x.StartPolling(device, It.IsAny<string>(), It.IsAny<string>()), Times.Never);
        }

        [Fact]
        public void SupportControl_AUnitWithoutGroups_PollsWithoutGroupNames()
        {
            var device = Open(true);

            // Without groups in the file model, polling starts with null for both group names.
            new SupportControlViewModel();

            Link.Modules.Verify(x => x.StartPolling(device, null, null), Times.Once);
        }

        [Fact]
        public void Temperature_WithoutReferences_ShowsTheValueStepped()
        {
            var item = new TemperatureViewModelItem(Register(100, 20, unit: "°C"));

            // A value of 20 raised by a step of 1 gives 21, shown with its unit after a space.
            item.RaiseValueCommand.Execute(null);

            Assert.Equal("21 °C", item.StringValue);
        }

        [Fact]
        public void UpDownStop_StopAndUpAgainBeforeTheNextStep_StepsOnceASecond()
        {
            var model = Register(110, 100, "25");
            var item = new UpDownStopViewModelItem(model);
            var clock = Stopwatch.StartNew();
            var writes = new List<long>();
            Link.Modules.Setup(x => x.Write(model, It.IsAny<int>(), It.IsAny<int>(), It.IsAny<List<string>>())).Callback(() =>
            {
                lock (writes)
                    writes.Add(clock.ElapsedMilliseconds);
            });

            // Up, stop and up again follow each other at once, yet the second step must still wait
            // for the step interval rather than come right after the restart.
            item.UpCommand.Execute(null);
            item.StopUpCommand.Execute(null);
            item.UpCommand.Execute(null);
            for (var wait = 0; wait < 250 && writes.Count < 2; wait++)
                Thread.Sleep(20);
            // Stops the stepping, so the item writes nothing more after the test.
            item.StopUpCommand.Execute(null);

            Assert.True(writes[1] - writes[0] >= 500, $"steps written at {string.Join(", ", writes)} ms");
        }

        [Fact]
        public void Slider_TheViewSettingTheValueOneItHolds_IsNotWritten()
        {
            var model = Register(120, 1, "10");
            var item = new SliderViewModelItem(model);

            // Setting the value the item already holds, as a bound view does, must not write to
            // the unit.
            item.SliderValue = 1;

            Assert.Equal(1, item.SliderValue);
            Link.Modules.Verify(x => x.Write(model, It.IsAny<int>(), It.IsAny<int>(), It.IsAny<List<string>>()), Times.Never);
        }

        [Fact]
        public void SupportMultistate_AValueWithoutStateThenOneWithIt_IsShown()
        {
            var model = Register(104, 0, unit: "enum_states", states: new[] { new EnumNumberText(0, "Off", null), new EnumNumberText(1, "Standby", null) });
            var item = new SupportMultistateViewModelItem(model);

            // A value of 9 matches no state, and the later value of 1 must still select Standby.
            model.PresentValue = 9;
            model.PresentValue = 1;

            Assert.Equal("Standby", item.SelectedItem.Text);
        }
    }
}
