using System.Collections.Generic;
using System.Threading;
using RalriRa.Droid.TcpIp;
using RalriRa.Droid.Timers;
using RoomUnit;
using Xunit;

namespace RalriRa.Tests
{
    /// <summary>
    /// Rules of the Android head's platform services that polling and the TCP/IP link rest on.
    /// </summary>
    public class PlatformTests
    {
        [Fact]
        public void Timer_OneShotTicksOnce_RepeatingCountsTheTicksSinceItsStart()
        {
            var oneShot = new AdvancedTimer();
            var ticks = 0;
            oneShot.TimerElapsed += (sender, args) => Interlocked.Increment(ref ticks);
            oneShot.Init(20, false);
            oneShot.Start();
            var repeating = new AdvancedTimer();
            repeating.Init(20, true);
            repeating.Start();
            for (var wait = 0; wait < 250 && repeating.Counter < 10; wait++)
                Thread.Sleep(20);

            Assert.Equal(1, ticks);
            Assert.True(repeating.Counter >= 10);
            repeating.Restart();
            Assert.True(repeating.Counter < 10);
            repeating.Stop();
            Thread.Sleep(100);
            var stopped = repeating.Counter;
            Thread.Sleep(200);
            Assert.Equal(stopped, repeating.Counter);
        }

        [Fact]
        public void TcpIpHelper_ConnectsSendsAndHandsOnTheReply()
        {
            using (var unit = new RoomUnitServer(RoomUnitOptions.Parse(new[] { "--tcp", "127.0.0.1:0", "--set", "hr:7=515" })))
            {
                unit.Start();
                var helper = new TcpIpHelper();
                var received = new List<byte>();
                helper.DataReceived += args =>
                {
                    lock (received)
                        received.AddRange(args.Data);
                };

                Assert.False(helper.Run("no address", unit.TcpEndpoint.Port));
                Assert.True(helper.Run("127.0.0.1", unit.TcpEndpoint.Port));
                // MBAP: transaction 9, protocol 0, length 6, unit 1; read 1 holding register at 7.
                helper.SendMessage(new byte[] { 0, 9, 0, 0, 0, 6, 1, 3, 0, 7, 0, 1 });
                for (var wait = 0; wait < 100 && received.Count < 11; wait++)
                    Thread.Sleep(20);
                helper.StopClient();

                Assert.Equal(new byte[] { 0, 9, 0, 0, 0, 5, 1, 3, 2, 0x02, 0x03 }, received);
                Assert.False(helper.IsConnected);
            }
        }
    }
}
