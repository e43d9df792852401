/*
 * Runs the app's jobs end to end: each test opens a Phone, starts room unit servers with AddUnit,
 * feeds the Phone step strings through Run and checks the screen text Run returns together with
 * the server's tables, names and request log. AddAndOpen and SupportMode are shared step sequences
 * that tests concatenate with their own, so one script can add and open a unit over TCP/IP and
 * then enter support mode. Record puts a list in place of the unit's Log, and it must be called
 * before the steps run for their requests to be caught. Persistence is checked by calling Run a
 * second time on the same Phone and matching that output.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace RalriRa.Tests
{
    /// <summary>
    /// The jobs of the app as a user runs them: from the launcher's start, against room units and
    /// the description server.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Steps that add a unit by its address on the TCP/IP link and open it on its control screen.
        /// </summary>
        private static string[] AddAndOpen(string address, params string[] then) => new[]
        {
            "menu", "toggle TCP/IP mode", "tap w_Plus", "enter IP = " + address, "tap OK", $"wait \"{address}\"", "tap " + address,
            "wait Setpoint 20", "wait \"21.5 °C\" 20"
        }.Concat(then).ToArray();

        /// <summary>
        /// Steps that switch support mode on from the Info screen and open the unit again.
        /// </summary>
        private static readonly string[] SupportMode =
        {
            "menu", "tap Info", "wait InfoView", "toggle Support mode", "sleep 1000", "back", "wait WelcomeView"
        };

        /// <summary>
        /// Replaces whatever Log the unit had; the lock is there because the server logs from a
        /// separate thread for each connection it accepts, so lines can arrive from several threads
        /// at once.
        /// </summary>
        private static List<string> Record(RoomUnit.RoomUnitServer unit)
        {
            var lines = new List<string>();
            unit.Log = line =>
            {
                lock (lines)
                    lines.Add(line);
            };
            return lines;
        }

        [Fact]
        public void Job01_StartsToTheMenuAndTheWelcomeScreen()
        {
            using (var phone = new Phone())
            {
                var screen = phone.Run("show", "menu");

                // The screen text heads each view with '=== Name "Title" ===' and shows images in
                // brackets; these checks only ask that the welcome view, its search image and the
                // menu's items appear somewhere in it.
                Assert.Contains("=== WelcomeView \"Change room\" ===", screen);
                Assert.Contains("[w_Suchen.png]", screen);
                Assert.Contains("=== menu NavigationView", screen);
                foreach (var item in new[] { "Change room", "Room values", "TCP/IP mode", "Left-hand mode", "Color theme", "Info" })
                    Assert.Contains(item, screen);
            }
        }

        [Fact]
        public void Job02_AddsATcpIpUnitByItsAddress_KeepsItAfterARestart()
        {
            using (var phone = new Phone())
            {
                var address = Phone.AddressOf(phone.AddUnit());
                // The address 300.1.2 has only three parts and one part over 255, and must be
                // refused with the warning before the unit's real address is entered.
                var first = phone.Run("menu", "toggle TCP/IP mode", "tap w_Plus", "enter IP = 300.1.2", "tap OK", "wait Warning",
                    "tap w_Plus", "enter IP = " + address, "tap OK", $"wait \"{address}\"");
                var restart = phone.Run("show");

                Assert.Contains("Alert \"Warning\": Please enter a valid IP address.", first);
                // [^=]* keeps the match inside the WelcomeView section, since the next '==='
                // header would need an '=', so the address must be the text of row 0 there.
                Assert.Matches($"WelcomeView \"Change room\" ===[^=]*row 0\\s+{address}", restart);
            }
        }

        [Fact]
        public void Job03_ScanListsTheUnitsFound_PickingOneAddsIt()
        {
            using (var phone = new Phone())
            {
                // Only Room 1 gets a description name and the standard presets; Room 2 is given
                // only its name.
                phone.AddUnit("Room 1", "roomunit", null, Phone.RoomUnitValues);
                phone.AddUnit("Room 2");
                var screen = phone.Run("tap w_Suchen", "wait \"Room 2\"", "sleep 500", "show", "tap Room 1", "wait Setpoint 20", "menu",
                    "tap Change room", "wait w_Suchen", "show");

                // The first show must list two rows: a room name over a 36-character id of hex
                // digits and dashes, the text length of a GUID, and then a second room; \d leaves
                // open which room is found first.
                Assert.Matches("> show\\s+=== WelcomeView \"Change room\" ===[^=]+ListView\\s+#\\d row 0\\s+Room \\d\\s+[-0-9a-f]{36}\\s+#\\d row 1\\s+Room \\d", screen);
                // The later show must have Room 1 in row 0 of the pull-to-refresh list and Room 2
                // in row 0 of the list after the '...menu: Options' text.
                Assert.Matches("ListView \\(pull to refresh\\)\\s+#\\d row 0\\s+Room 1[^#]+\\.\\.\\.menu: Options\\s+ListView\\s+#\\d row 0\\s+Room 2", screen);
            }
        }

        [Fact]
        public void Job04_OpensAUnit_PinSentOnBluetooth_ValuesShown()
        {
            using (var phone = new Phone())
            {
                var log = Record(phone.AddUnit("Room 2", "roomunit", 1234, Phone.RoomUnitValues));
                // The first tap must end in 'Wrong PIN', the server's answer when the first two
                // bytes differ from 1234 sent low byte first; once 1234 is entered in the
                // ChangePinDialog the second tap must reach the values.
                var screen = phone.Run("tap w_Suchen", "wait \"Room 2\"", "tap Room 2", "wait \"Wrong PIN\" 20", "wait WelcomeView",
                    "answer Change PIN", "hold Room 2", "wait ChangePinDialog", "enter #1 = 1234", "tap OK", "sleep 500", "tap Room 2",
                    "wait \"Room temperature\" 20", "wait \"21.5 °C\" 20", "show");

                // EndsWith is used because each log line starts with the link and peer; the no-PIN
                // path logs 'PIN accepted (no PIN set)', which this does not match, so a PIN
                // really was checked.
                Assert.Contains(log, x => x.EndsWith("PIN accepted"));
                Assert.Matches("=== ControlView \"Room 2\" ===\\s+Grid\\s+Setpoint shift\\s+21.0 °C", screen);
                Assert.Matches("Operating mode\\s+Comfort", screen);
                Assert.Matches("Room temperature\\s+\\(b_Temperature.png\\)\\s+21.5 °C", screen);
                Assert.Matches("Window\\s+\\(\\)\\s+Closed", screen);
            }
        }

        [Fact]
        public void Job05_ValuesChangedOnTheControlScreenReachTheUnit()
        {
            using (var phone = new Phone())
            {
                // Presets use the --set form table:address=value, so this adds holding register
                // 120 = 40 to the standard values.
                var unit = phone.AddUnit(presets: Phone.RoomUnitValues.Append("hr:120=40").ToArray());
                var log = Record(unit);
                phone.Run(AddAndOpen(Phone.AddressOf(unit), "tap Setpoint shift > Up", "tap Setpoint shift > Up", "slide Dimmer = 60",
                    "pick Operating mode = Eco", "toggle Light switch", "tap Blind > Down", "sleep 3500"));

                // The test expects registers 100, 120, 104 and 110 to hold 10, 60, 3 and 100 after
                // two Up taps, the slide to 60, Eco and Blind Down; the steps end with a 3500 ms
                // sleep before the tables are read directly.
                Assert.Equal(new[] { 10, 60, 3, 100 }, new int[] { unit.HoldingRegisters[100], unit.HoldingRegisters[120], unit.HoldingRegisters[104], unit.HoldingRegisters[110] });
                Assert.True(unit.Coils[10]);
                // The unit's own values, and the polled echo of the user's, are not written back.
                Assert.Single(log, x => x.EndsWith("write coil 10 = 1"));
                // The server logs a function 6 write as 'write holding register a = v', so these
                // suffixes catch a single-register write of 40 to register 120 or of 2 to register
                // 104; a function 16 write logs as 'write holding registers' and is not matched.
                Assert.DoesNotContain(log, x => x.EndsWith("write holding register 120 = 40") || x.EndsWith("write holding register 104 = 2"));
            }
        }

        [Fact]
        public void Job06_TheDeviceMenuReachesItsResults()
        {
            using (var phone = new Phone())
            {
                var unit = phone.AddUnit(presets: Phone.RoomUnitValues);
                phone.Run(AddAndOpen(Phone.AddressOf(unit)));
                // Coil 31 is cleared straight in the server's table, with no Modbus request; after
                // the description and activity list are updated and the unit is reopened, the
                // final show is expected to lack the Dimmer.
                unit.Coils[31] = false;
                var screen = phone.Run("wait Setpoint 20", "menu", "tap Change room", "wait w_Plus", "answer Update description", "hold Room 1", "wait \"description was updated\" 20",
                    "answer Update activity list", "hold Room 1", "wait \"activity list was updated\" 20", "tap Room 1",
                    "wait Setpoint 20", "sleep 1500", "show");
                // These steps run in support mode; the rename must reach the server's DisplayName,
                // which the server changes when it handles a names write, and deleting the renamed
                // row must leave the welcome list empty.
                var names = phone.Run(SupportMode.Concat(new[]
                {
                    "answer Change device name", "hold Room 1", "wait ChangeDeviceNameDialog", "enter #1 = Kitchen", "tap OK", "wait Kitchen 20",
                    "answer Delete", "answer Yes", "hold Kitchen", "sleep 1000", "show"
                }).ToArray());

                // Only text from the last '> show' on is searched, since earlier dumps in the same
                // output may still list the Dimmer.
                Assert.DoesNotContain("Dimmer", screen.Substring(screen.LastIndexOf("> show")));
                Assert.Equal("Kitchen", unit.DisplayName);
                Assert.Contains("Alert \"Warning\": Do you really want to delete this device? [Yes|No] -> Yes", names);
                Assert.Matches("> show\\s+=== WelcomeView \"Change room\" ===\\s+ListView \\(empty\\)", names);
            }
        }

        [Fact]
        public void Job07_AWrongPinAndAUnitThatDoesNotAnswerAreWarnedOf()
        {
            using (var phone = new Phone())
            {
                phone.AddUnit("Room 2", "roomunit", 1234, Phone.RoomUnitValues);
                // Disposing the opened unit closes its listener and every connection it holds, so
                // the app's next request on that link fails and 'Unable to connect' is awaited.
                var gone = phone.AddUnit(presets: Phone.RoomUnitValues);
                phone.Run(AddAndOpen(Phone.AddressOf(gone)));
                gone.Dispose();
                // Toggling TCP/IP mode again leads back to the scan, where Room 2 is found with
                // PIN 1234 set on the server but never given to this app, which must end in 'Wrong
                // PIN'.
                var screen = phone.Run("wait \"Unable to connect\" 30", "wait WelcomeView", "menu", "toggle TCP/IP mode", "wait w_Suchen",
                    "tap w_Suchen", "wait \"Room 2\"", "tap Room 2", "wait \"Wrong PIN\" 20", "wait WelcomeView");

                Assert.Contains("Alert \"Warning\": Unable to connect to the device.", screen);
                Assert.Contains("Alert \"Warning\": Wrong PIN.", screen);
            }
        }

        [Fact]
        public void Job08_SupportModeListsTheGroupsAndWritesItsItems()
        {
            using (var phone = new Phone())
            {
                var unit = phone.AddUnit(presets: Phone.RoomUnitValues);
                var address = Phone.AddressOf(unit);
                phone.Run(AddAndOpen(address));
                var screen = phone.Run(SupportMode.Concat(new[]
                {
                    "tap " + address, "wait \"Base setpoint\" 20", "wait \"[5]\" 20", "enter Base setpoint = 50", "pick Operating mode = Eco",
                    "tap Alarms > 5", "wait BitFieldDialog", "toggle Frost", "tap OK",
                    "menu", "tap Parameters", "tap Valve", "wait \"Valve type\"", "wait \"120\" 20", "pick Valve type = Motor", "wait w_Ok", "tap w_Ok",
                    "menu", "tap Aktivit", "tap Functions", "wait \"Blind installed\"", "wait {on} 20", "toggle Blind installed",
                    "menu", "tap Unit", "tap Names", "wait roomunit", "enter Device Name = Kitchen", "sleep 1500",
                    "menu", "toggle Support mode", "wait WelcomeView", "sleep 500", "menu"
                }).ToArray());

                Assert.Matches("Setpoints\\s+#\\d+ row 1\\s+#\\d+ Base setpoint\\s+#\\d+ \"21\"_", screen);
                Assert.Matches("Parameters\\s+#\\d+ row \\d\\s+Valve", screen);
                // The written values are read straight from the server's holding registers after
                // support mode is left; coil 30 must be off because 'Blind installed' was toggled
                // after it showed on.
                Assert.Equal(new[] { 210, 3, 7, 1, 1 }, new int[] { unit.HoldingRegisters[103], unit.HoldingRegisters[104], unit.HoldingRegisters[140], unit.HoldingRegisters[150], unit.HoldingRegisters[1004] });
                Assert.False(unit.Coils[30]);
                Assert.Equal("Kitchen", unit.DisplayName);
                // Only output before the last '[Android] MainActivity.OnPause' line is matched,
                // and \s*$ makes the final menu dump end with Info, the state after support mode
                // was switched off.
                Assert.Matches("=== menu NavigationView \"Room control\" ===[^=]*Change room[^=]*Left-hand mode[^=]*Info\\s*$", screen.Substring(0, screen.LastIndexOf("[Android] MainActivity.OnPause")));
            }
        }

        [Fact]
        public void Job09_InfoHandsOnThePrivacyLinkAndShowsTheLogFile()
        {
            using (var phone = new Phone())
            {
                var screen = phone.Run("menu", "tap Info", "wait InfoView", "tap Show log file", "tap Privacy statement", "wait InfoView");

                Assert.Matches("StartActivity: android.intent.action.VIEW file://\\S+/logfile.txt text/plain", screen);
                Assert.Contains("StartActivity: android.intent.action.VIEW " + CommonLib.Helper.StringHelper.PrivacyPolicy + " ", screen);
            }
        }

        [Fact]
        public void Job10_TheMenusSwitchesAreKept()
        {
            using (var phone = new Phone())
            {
                var first = phone.Run("menu", "toggle TCP/IP mode", "wait w_Plus", "menu", "toggle Left-hand mode", "sleep 500", "menu",
                    "pick Color theme = Red", "sleep 500");
                var restart = phone.Run("menu");

                // Right after TCP/IP mode is switched on, the empty list shows w_Plus as item #1.
                Assert.Matches("ListView \\(empty\\)\\s+#1 \\[w_Plus.png\\]", first);
                // The second Run must show both switches on and Red picked, so these settings
                // outlast the first Run.
                Assert.Matches("TCP/IP mode\\s+#\\d \\{on\\}\\s+#\\d row 3\\s+Left-hand mode\\s+#\\d \\{on\\}", restart);
                Assert.Contains("<Red> of Red|Blue|Grey|Yellow", restart);
            }
        }

        [Fact]
        public void Job11_AUnitWithoutDescriptionNameGetsItsRemoteSettingsAsOnePackage()
        {
            using (var phone = new Phone())
            {
                var unit = phone.AddUnit("Remote", "");
                var address = Phone.AddressOf(unit);
                phone.Run("menu", "toggle TCP/IP mode", "tap w_Plus", "enter IP = " + address, "tap OK", $"wait \"{address}\"", "tap " + address,
                    "wait Swing 20", "wait \"22.0 °C\" 20", "tap Temperature > Up", "pick Fan = Medium", "sleep 1500");
                var restart = phone.Run("wait Swing 20", "wait \"23.0 °C\" 20", "show");

                // Mode "Cool" is 0, 23 °C, fan 2 and swing 0 in the low and high half of the third byte.
                var bytes = Enumerable.Range(0, 3).Select(b => Enumerable.Range(0, 8).Sum(i => unit.Coils[9000 + 8 * b + i] ? 1 << i : 0));
                Assert.Equal(new[] { 0, 23, 2 }, bytes);
                Assert.Matches("Temperature\\s+23.0 °C", restart);
                Assert.Contains("<Medium> of Auto|Low|Medium|High", restart);
            }
        }

        [Fact]
        public void Job12_SleepClosesTheLink_ResumePollsAgain()
        {
            using (var phone = new Phone())
            {
                var unit = phone.AddUnit(presets: Phone.RoomUnitValues);
                var log = Record(unit);
                phone.Run(AddAndOpen(Phone.AddressOf(unit), "pause", "sleep 1500", "resume", "wait \"Room temperature\" 20", "sleep 1000"));

                // Each line begins 'TCP host:port unit n', so Split(' ')[1] is the app's
                // host:port, and 'read input register' also matches the plural the server logs;
                // two distinct values mean the polls came over two connections, one before the
                // pause and one after resume.
                var links = log.Where(x => x.Contains("read input register")).Select(x => x.Split(' ')[1]).Distinct();
                Assert.Equal(2, links.Count());
                // The address is searched for in the raw text of PropertyStore.forms, not parsed.
                Assert.Contains(Phone.AddressOf(unit), File.ReadAllText(Path.Combine(phone.DataDir, "PropertyStore.forms")));
            }
        }

        [Fact]
        public void Job13_SupportListIsRenderedThroughItsCells_AnEditReachesTheUnit()
        {
            using (var phone = new Phone())
            {
                var unit = phone.AddUnit(presets: Phone.RoomUnitValues);
                var address = Phone.AddressOf(unit);
                var screen = phone.Run(AddAndOpen(address).Concat(SupportMode).Concat(new[]
                {
                    "tap " + address, "wait \"Base setpoint\" 20", "wait \"[5]\" 20", "show", "enter Setpoint shift = 1.5", "sleep 1500",
                    "tap Sensors", "tap Sensors", "wait \"rows 2..9\"", "menu", "tap Unit", "tap Names", "wait roomunit"
                }).ToArray());

                // The show was taken after the Alarms value appeared and before Setpoint shift was
                // edited, so these screen checks see the preset values.
                Assert.Contains("Setpoints", screen);
                Assert.Matches("Base setpoint\\s+#\\d+ \"21\"_", screen);
                Assert.Contains("<Comfort> of Off|Standby|Comfort|Eco", screen);
                Assert.Matches("Alarms\\s+#\\d+ \\[5\\]", screen);
                Assert.Matches("Window\\s+\\{off\\} \\(disabled\\)", screen);
                Assert.Matches("XML Name\\s+#\\d+ \"roomunit\"_", screen);
                // A header collapsed and opened again is scrolled to.
                Assert.Matches("> tap Sensors[^>]+ListView \\(rows 2\\.\\.9 of 10 laid out\\)\\s+#\\d+ row 2", screen);
                // The test expects 15 in register 100 after 1.5 is entered, ten times the value
                // shown.
                Assert.Equal(15, unit.HoldingRegisters[100]);
            }
        }
    }
}
