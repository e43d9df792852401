using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using RoomUnit;
using Xunit;

namespace RalriRa.Tests
{
    /// <summary>
    /// A phone with the app: each Run starts the app through the Android stand-in's launcher in a
    /// process of its own and feeds it the user's steps; the app's files stay between runs, so a
    /// second Run is a restart. Units are started in this process on addresses of their own.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        private static readonly string Root = FindRoot();
        private static readonly Lazy<string> DescriptionUrl = new Lazy<string>(StartDescriptionServer);
        private static int _lastAddress = 9;
        private readonly List<RoomUnitServer> _units = new List<RoomUnitServer>();
        private readonly List<string> _bleUnits = new List<string>();

        /// <summary>
        /// The values the unit 'roomunit' of stubs/Descriptions starts with (as in README).
        /// </summary>
        public static readonly string[] RoomUnitValues =
            { "hr:103=210", "hr:104=2", "ir:200=215", "hr:110=50", "coil:30=1", "coil:31=1", "hr:140=5", "hr:151=120" };

        public string DataDir { get; } = Directory.CreateTempSubdirectory("ralrira-phone").FullName;

        /// <summary>
        /// A room unit whose TCP side listens on a loopback address of its own at port 502 (the
        /// app's port) and whose RTU side is seen by the Bluetooth stand-in under its names.
        /// </summary>
        public RoomUnitServer AddUnit(string displayName = "Room 1", string descriptionName = "roomunit", int? pin = null,
            params string[] presets)
        {
            var address = "127.0.0." + Interlocked.Increment(ref _lastAddress);
            var options = RoomUnitOptions.Parse(new List<string>(presets.SelectMany(x => new[] { "--set", x }))
            {
                "--tcp", address + ":502", "--rtu", "127.0.0.1:0", "--name", displayName, "--description", descriptionName
            }.ToArray());
            options.Pin = pin;
            var unit = new RoomUnitServer(options);
            unit.Start();
            _units.Add(unit);
            _bleUnits.Add($"{displayName}|{descriptionName}@{unit.RtuEndpoint}");
            return unit;
        }

        public static string AddressOf(RoomUnitServer unit) => unit.TcpEndpoint.Address.ToString();

        /// <summary>
        /// Runs the app with the steps (launcher commands) and answers what it printed; a step that
        /// fails ends the run and fails the test.
        /// </summary>
        public string Run(params string[] steps)
        {
            var start = new ProcessStartInfo("dotnet", $"\"{LauncherPath()}\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Root
            };
            start.Environment["RALRIRA_DATA_DIR"] = DataDir;
            start.Environment["RALRIRA_LOCALE"] = "en_US";
            start.Environment["RALRIRA_BLE_UNITS"] = string.Join(";", _bleUnits);
            start.Environment["RALRIRA_DESCRIPTION_URL"] = DescriptionUrl.Value;

            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                // The user looks at the started app for a moment before the first step.
                process.StandardInput.WriteLine("sleep 1000\n" + string.Join("\n", steps));
                process.StandardInput.Close();
                if (!process.WaitForExit(180000))
                {
                    process.Kill(true);
                }

                var text = output.Result + error.Result;
                Assert.True(process.ExitCode == 0, text);
                return text;
            }
        }

        public void Dispose()
        {
            _units.ForEach(x => x.Dispose());
            Directory.Delete(DataDir, true);
        }

        private static string LauncherPath()
        {
            // The launcher is built beside the tests, in the same configuration.
            var configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent.Name;
            return Path.Combine(Root, "stubs", "Android", "Launcher", "bin", configuration, "net10.0", "RalriRa.Launcher.dll");
        }

        private static string FindRoot()
        {
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(folder.FullName, "RalriRa.sln")))
            {
                folder = folder.Parent;
            }

            return folder.FullName;
        }

        /// <summary>
        /// The plain static HTTP server of the README, serving stubs/Descriptions, for this test
        /// process.
        /// </summary>
        private static string StartDescriptionServer()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var server = Process.Start(new ProcessStartInfo("python3",
                $"-m http.server {port} --bind 127.0.0.1 --directory \"{Path.Combine(Root, "stubs", "Descriptions")}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            AppDomain.CurrentDomain.ProcessExit += (sender, args) => server.Kill();
            for (var tries = 0; tries < 100; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", port))
                    {
                        break;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }

            return $"http://127.0.0.1:{port}/";
        }
    }
}
