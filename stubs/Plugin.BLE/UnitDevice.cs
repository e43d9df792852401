// Stand-in for Plugin.BLE: a room unit seen as a device whose one service carries writes to its RTU port and notifies what it sends back.
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    internal class UnitDevice : IDevice, IService
    {
        private static readonly Guid ServiceUuid = new Guid("000000FF-0000-1000-8000-00805F9B34FB");
        private static readonly Guid NotifyUuid = new Guid("0000FF01-0000-1000-8000-00805F9B34FB");
        private static readonly Guid WriteUuid = new Guid("0000FF02-0000-1000-8000-00805F9B34FB");

        /// <summary>
        /// The MTU of a link before one is requested.
        /// </summary>
        private const int DefaultMtu = 23;

        private readonly UnitAdapter _adapter;
        private readonly UnitCharacteristic _notify;
        private readonly UnitCharacteristic _write;
        private TcpClient _client;
        private int _mtu = DefaultMtu;

        public UnitDevice(UnitAdapter adapter, Guid id, string name, string host, int port)
        {
            _adapter = adapter;
            Id = id;
            Name = name;
            Host = host;
            Port = port;
            _notify = new UnitCharacteristic(this, false);
            _write = new UnitCharacteristic(this, true);
        }

        public Guid Id { get; }
        public string Name { get; }
        public string Host { get; }
        public int Port { get; }
        public DeviceState State { get; private set; }
        /// <summary>
        /// Signal strength is always 0 here; the library reports the last measured value.
        /// </summary>
        public int Rssi => 0;
        /// <summary>
        /// Always null, where the library hands out the platform's device object.
        /// </summary>
        public object NativeDevice => null;

        /// <summary>
        /// Grants the request, capped by RALRIRA_BLE_MTU when that is set.
        /// </summary>
        public Task<int> RequestMtuAsync(int requestValue)
        {
            // With RALRIRA_BLE_MTU unset any request is granted, even above the 517 that Android
            // allows, so asking for 600 gives 600.
            _mtu = int.TryParse(Environment.GetEnvironmentVariable("RALRIRA_BLE_MTU"), out var max)
                ? Math.Min(requestValue, max)
                : requestValue;
            return Task.FromResult(_mtu);
        }

        public Task<IService> GetServiceAsync(Guid id)
        {
            return Task.FromResult<IService>(id == ServiceUuid ? this : null);
        }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            return Task.FromResult<ICharacteristic>(id == NotifyUuid ? _notify : id == WriteUuid ? _write : null);
        }

        internal async Task Connect()
        {
            State = DeviceState.Connecting;
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(Host, Port);
            }
            catch (Exception e)
            {
                client.Dispose();
                State = DeviceState.Disconnected;
                throw new DeviceConnectionException("Could not connect to " + Host + ":" + Port, e);
            }

            _mtu = DefaultMtu;
            _client = client;
            State = DeviceState.Connected;
            new Thread(() => Receive(client)) { IsBackground = true, Name = "Unit " + Port }.Start();
        }

        /// <summary>
        /// Returns false when there was no link to close.
        /// </summary>
        internal bool Close()
        {
            var client = Interlocked.Exchange(ref _client, null);
            if (client == null) return false;
            client.Dispose();
            State = DeviceState.Disconnected;
            return true;
        }

        internal Task<bool> Send(byte[] data)
        {
            var client = _client;
            if (client == null) return Task.FromResult(false);
            client.GetStream().Write(data);
            return Task.FromResult(true);
        }

        /// <summary>
        /// Hands each chunk to the notify characteristic in pieces no longer than the MTU. When the
        /// unit ends the link, the connection is reported lost.
        /// </summary>
        private void Receive(TcpClient client)
        {
            var buffer = new byte[4096];
            while (true)
            {
                int count;
                try
                {
                    count = client.GetStream().Read(buffer);
                }
                catch (Exception)
                {
                    count = 0;
                }
                if (count == 0) break;

                // A radio notification holds at most the MTU minus 3 bytes; pieces here may be the
                // full MTU, so with the default 23 a 50-byte read gives 23, 23 and 4.
                for (var i = 0; i < count; i += _mtu)
                {
                    _notify.Notify(buffer.AsSpan(i, Math.Min(_mtu, count - i)).ToArray());
                }
            }

            if (Interlocked.CompareExchange(ref _client, null, client) != client) return;
            client.Dispose();
            State = DeviceState.Disconnected;
            _adapter.OnConnectionLost(this);
        }

        private class UnitCharacteristic : ICharacteristic
        {
            private readonly UnitDevice _device;
            private bool _notifying;

            public UnitCharacteristic(UnitDevice device, bool canWrite)
            {
                _device = device;
                CanWrite = canWrite;
            }

            public byte[] Value { get; private set; }
            public bool CanWrite { get; }

            public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

            public Task<bool> WriteAsync(byte[] data)
            {
                // The library throws when the characteristic can't write; here the call gives
                // false.
                return CanWrite ? _device.Send(data) : Task.FromResult(false);
            }

            public Task StartUpdatesAsync()
            {
                _notifying = true;
                return Task.CompletedTask;
            }

            public Task StopUpdatesAsync()
            {
                _notifying = false;
                return Task.CompletedTask;
            }

            public void Notify(byte[] value)
            {
                if (!_notifying) return;
                Value = value;
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
            }
        }
    }
}
