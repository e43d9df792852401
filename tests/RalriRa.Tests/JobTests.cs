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
        /// Steps that add a unit by its address on the TCP/IP link and open it.
        /// </summary>
        private static string[] AddAndOpen(string address) => new[]
        {
            "menu", "toggle TCP/IP mode", "tap w_Plus", "enter IP = " + address, "tap OK", $"wait \"{address}\"", "tap " + address
        };

        [Fact]
        public void Job01_StartsToTheMenuAndTheWelcomeScreen()
        {
            using (var phone = new Phone())
            {
                var screen = phone.Run("show", "menu");

                Assert.Contains("=== WelcomeView \"Change room\" ===", screen);
                Assert.Contains("[w_Suchen.png]", screen);
                Assert.Contains("=== menu NavigationView", screen);
                foreach (var item in new[] { "Change room", "Room values", "TCP/IP mode", "Left-hand mode", "Color theme", "Info" })
                    Assert.Contains(item, screen);
            }
        }

        [Fact]
        public void Job13_SupportListIsRenderedThroughItsCells_AnEditReachesTheUnit()
        {
            using (var phone = new Phone())
            {
                var unit = phone.AddUnit(presets: Phone.RoomUnitValues);
                var address = Phone.AddressOf(unit);
                var steps = new System.Collections.Generic.List<string>(AddAndOpen(address))
                {
                    "wait Setpoint", "menu", "tap Info", "wait InfoView", "toggle Support mode", "sleep 1000", "back", "wait WelcomeView", "tap " + address,
                    "wait \"Base setpoint\" 15", "sleep 1000", "show", "enter Setpoint shift = 1.5", "sleep 1500",
                    "menu", "tap Unit", "tap Names", "wait roomunit"
                };
                var screen = phone.Run(steps.ToArray());

                Assert.Contains("Setpoints", screen);
                Assert.Matches("Base setpoint\\s+#\\d+ \"21\"_", screen);
                Assert.Contains("<Comfort> of Off|Standby|Comfort|Eco", screen);
                Assert.Matches("Alarms\\s+#\\d+ \\[5\\]", screen);
                Assert.Matches("Window\\s+\\{off\\} \\(disabled\\)", screen);
                Assert.Matches("XML Name\\s+#\\d+ \"roomunit\"_", screen);
                Assert.Equal(15, unit.HoldingRegisters[100]);
            }
        }
    }
}
