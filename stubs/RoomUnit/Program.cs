// Room unit stand-in: runs one room unit from the command line until killed, printing each request.
using System;
using System.Threading;

namespace RoomUnit
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            RoomUnitOptions options;
            try
            {
                options = RoomUnitOptions.Parse(args);
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine(RoomUnitOptions.Usage);
                return 2;
            }

            using var unit = new RoomUnitServer(options) { Log = Console.WriteLine };
            unit.Start();
            Console.WriteLine($"Room unit '{unit.DisplayName}' ({unit.DescriptionName}): TCP {unit.TcpEndpoint?.ToString() ?? "-"}, " +
                              $"RTU {unit.RtuEndpoint?.ToString() ?? "-"}, PIN {options.Pin?.ToString() ?? "none"}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
