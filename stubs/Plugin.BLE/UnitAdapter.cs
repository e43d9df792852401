// Stand-in for Plugin.BLE: adapter that finds, connects and disconnects the room units listed in RALRIRA_BLE_UNITS.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    /// <summary>
    /// RALRIRA_BLE_UNITS holds ';'-separated entries "display name|description name@host:port", the
    /// port being the unit's RTU port. A unit is seen when a TCP connect to that port succeeds.
    /// </summary>
    internal class UnitAdapter : IAdapter
    {
        private readonly Dictionary<Guid, UnitDevice> _units = new Dictionary<Guid, UnitDevice>();
        private readonly List<IDevice> _discovered = new List<IDevice>();
        private CancellationTokenSource _scan;

        public int ScanTimeout { get; set; } = 10000;
        public bool IsScanning => _scan != null;

        public IReadOnlyList<IDevice> DiscoveredDevices
        {
            get
            {
                lock (_discovered) return _discovered.ToList();
            }
        }

        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceConnected;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceEventArgs> DeviceConnectionLost;
        public event EventHandler ScanTimeoutElapsed;

        /// <summary>
        /// Ends when every listed unit has been tried, at ScanTimeout or on StopScanningForDevicesAsync;
        /// ScanTimeoutElapsed is raised unless it was stopped.
        /// </summary>
        public async Task StartScanningForDevicesAsync()
        {
            if (IsScanning) return;
            var scan = _scan = new CancellationTokenSource(ScanTimeout);
            lock (_discovered) _discovered.Clear();

            await Task.WhenAll(Units().Select(unit => Probe(unit, scan.Token)));

            if (Interlocked.CompareExchange(ref _scan, null, scan) != scan) return;
            ScanTimeoutElapsed?.Invoke(this, System.EventArgs.Empty);
        }

        private async Task Probe(UnitDevice unit, CancellationToken token)
        {
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(unit.Host, unit.Port, token);
            }
            catch (Exception)
            {
                return;
            }

            lock (_discovered)
            {
                if (token.IsCancellationRequested || _discovered.Contains(unit)) return;
                _discovered.Add(unit);
            }
            DeviceDiscovered?.Invoke(this, new DeviceEventArgs(unit));
        }

        public Task StopScanningForDevicesAsync()
        {
            Interlocked.Exchange(ref _scan, null)?.Cancel();
            return Task.CompletedTask;
        }

        public async Task ConnectToDeviceAsync(IDevice device)
        {
            var unit = (UnitDevice)device;
            if (unit.State == DeviceState.Connected) return;
            await unit.Connect();
            DeviceConnected?.Invoke(this, new DeviceEventArgs(unit));
        }

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid)
        {
            var unit = Units().FirstOrDefault(x => x.Id == deviceGuid)
                       ?? throw new DeviceConnectionException("No unit with id " + deviceGuid + " in RALRIRA_BLE_UNITS");
            await ConnectToDeviceAsync(unit);
            return unit;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            if (((UnitDevice)device).Close())
            {
                DeviceDisconnected?.Invoke(this, new DeviceEventArgs(device));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The services are not looked at: every unit carries the one service.
        /// </summary>
        public IReadOnlyList<IDevice> GetSystemConnectedOrPairedDevices(Guid[] services)
        {
            // Paired units that are not connected are never listed, unlike the library, which also
            // returns bonded devices.
            lock (_units) return _units.Values.Where(x => x.State == DeviceState.Connected).ToList<IDevice>();
        }

        internal void OnConnectionLost(UnitDevice unit)
        {
            DeviceConnectionLost?.Invoke(this, new DeviceEventArgs(unit));
        }

        /// <summary>
        /// Reads the setting each time; a unit keeps its object, and its id comes from host and port.
        /// </summary>
        private List<UnitDevice> Units()
        {
            var entries = (Environment.GetEnvironmentVariable("RALRIRA_BLE_UNITS") ?? string.Empty)
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var units = new List<UnitDevice>();
            lock (_units)
            {
                foreach (var entry in entries)
                {
                    var at = entry.LastIndexOf('@');
                    var colon = entry.LastIndexOf(':');
                    if (at < 0 || colon < at) throw new FormatException("RALRIRA_BLE_UNITS entry without @host:port: " + entry);
                    var names = entry.Substring(0, at).Split('|');
                    var endpoint = entry.Substring(at + 1);
                    // The id comes from the lower-cased host:port, so entries "A@Host:1" and
                    // "B@host:1" give one device, which keeps the names of whichever entry was
                    // read first; the library takes ids from the radio's address.
                    var id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(endpoint.ToLowerInvariant())));
                    if (!_units.TryGetValue(id, out var unit))
                    {
                        var name = (char)1 + names[0] + (char)2 + (names.Length > 1 ? names[1] : string.Empty);
                        _units[id] = unit = new UnitDevice(this, id, name, endpoint.Substring(0, colon - at - 1),
                            int.Parse(endpoint.Substring(colon - at)));
                    }
                    units.Add(unit);
                }
            }
            return units;
        }
    }
}
