// Room unit stand-in: the settings of one unit and their command line form.
using System;
using System.Collections.Generic;
using System.Net;

namespace RoomUnit
{
    public class RoomUnitOptions
    {
        public const string Usage =
            "usage: RoomUnit [--tcp <address:port>] [--rtu <address:port>] [--pin <number>]\n" +
            "                [--name <display name>] [--description <description name>] [--set <table>:<address>=<value>]...\n" +
            "  --tcp          Modbus TCP endpoint (MBAP), e.g. 127.0.0.1:502 (the app always uses port 502)\n" +
            "  --rtu          RTU endpoint for the Plugin.BLE stand-in, e.g. 127.0.0.1:5020\n" +
            "  --pin          PIN the first 2 bytes on the RTU endpoint must hold\n" +
            "  --name         display name (special function 109)\n" +
            "  --description  description name, the name of the unit's description file (special function 109)\n" +
            "  --set          preset, table coil|di|hr|ir, e.g. --set hr:100=215 --set coil:5=1 (repeatable)\n" +
            "At least one of --tcp and --rtu is needed; port 0 picks a free port.";

        /// <summary>
        /// Port 0 picks a free port; RoomUnitServer.TcpEndpoint/RtuEndpoint tell which.
        /// </summary>
        public IPEndPoint Tcp { get; set; }
        public IPEndPoint Rtu { get; set; }
        public int? Pin { get; set; }
        public string DisplayName { get; set; } = string.Empty;
        public string DescriptionName { get; set; } = string.Empty;
        public List<(string Table, int Address, ushort Value)> Presets { get; } = new List<(string, int, ushort)>();

        /// <summary>
        /// Throws FormatException on bad arguments.
        /// </summary>
        public static RoomUnitOptions Parse(string[] args)
        {
            var options = new RoomUnitOptions();
            for (var i = 0; i < args.Length; i += 2)
            {
                if (i + 1 >= args.Length) throw new FormatException("Missing value after " + args[i]);
                var value = args[i + 1];
                switch (args[i])
                {
                    case "--tcp": options.Tcp = IPEndPoint.Parse(value); break;
                    case "--rtu": options.Rtu = IPEndPoint.Parse(value); break;
                    case "--pin": options.Pin = int.Parse(value); break;
                    case "--name": options.DisplayName = value; break;
                    case "--description": options.DescriptionName = value; break;
                    case "--set":
                        var parts = value.Split(':', '=');
                        if (parts.Length != 3 || Array.IndexOf(new[] { "coil", "di", "hr", "ir" }, parts[0]) < 0 ||
                            !int.TryParse(parts[2], out var number) || number < short.MinValue || number > ushort.MaxValue)
                            throw new FormatException("Bad preset " + value);
                        options.Presets.Add((parts[0], ushort.Parse(parts[1]), unchecked((ushort)number)));
                        break;
                    default: throw new FormatException("Unknown argument " + args[i]);
                }
            }
            if (options.Tcp == null && options.Rtu == null) throw new FormatException("Give --tcp or --rtu");
            return options;
        }
    }
}
