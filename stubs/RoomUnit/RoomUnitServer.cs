// Room unit stand-in: a Modbus slave holding four tables and two names, answering Modbus TCP and RTU frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RoomUnit
{
    /// <summary>
    /// Answers functions 1-6, 15, 16 and the name function 109 over Modbus TCP (MBAP) and over RTU
    /// frames with CRC. An RTU link must begin with the PIN when one is set.
    /// </summary>
    public class RoomUnitServer : IDisposable
    {
        /// <summary>
        /// Read [0x6D][0x00], write [0x6D][0x01][n1][name1][n2][name2]; the reply to both is
        /// [0x6D][2 + n1 + n2][n1][name1][n2][name2] with the names stored. Names are UTF-8.
        /// </summary>
        private const byte NamesFunction = 0x6D;

        private static readonly string[] TableNames = { null, "coils", "discrete inputs", "holding registers", "input registers" };

        private readonly RoomUnitOptions _options;
        private readonly List<IDisposable> _sockets = new List<IDisposable>();

        public RoomUnitServer(RoomUnitOptions options)
        {
            _options = options;
            DisplayName = options.DisplayName;
            DescriptionName = options.DescriptionName;
            foreach (var (table, address, value) in options.Presets)
            {
                switch (table)
                {
                    case "coil": Coils[address] = value != 0; break;
                    case "di": DiscreteInputs[address] = value != 0; break;
                    case "hr": HoldingRegisters[address] = value; break;
                    case "ir": InputRegisters[address] = value; break;
                }
            }
        }

        public bool[] Coils { get; } = new bool[65536];
        public bool[] DiscreteInputs { get; } = new bool[65536];
        public ushort[] HoldingRegisters { get; } = new ushort[65536];
        public ushort[] InputRegisters { get; } = new ushort[65536];
        public string DisplayName { get; set; }
        public string DescriptionName { get; set; }

        /// <summary>
        /// The endpoints listened on once started, null when not given.
        /// </summary>
        public IPEndPoint TcpEndpoint { get; private set; }
        public IPEndPoint RtuEndpoint { get; private set; }

        /// <summary>
        /// Gets one line per request handled.
        /// </summary>
        public Action<string> Log { get; set; }

        public void Start()
        {
            TcpEndpoint = Listen(_options.Tcp, ServeTcp);
            RtuEndpoint = Listen(_options.Rtu, ServeRtu);
        }

        public void Dispose()
        {
            lock (_sockets)
            {
                _sockets.ForEach(x => x.Dispose());
                _sockets.Clear();
            }
        }

        private IPEndPoint Listen(IPEndPoint endpoint, Action<TcpClient> serve)
        {
            if (endpoint == null) return null;
            var listener = new TcpListener(endpoint);
            listener.Start();
            lock (_sockets) _sockets.Add(listener.Server);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        lock (_sockets) _sockets.Add(client);
                        new Thread(() => Serve(client, serve)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    // Stopped by Dispose.
                }
            }) { IsBackground = true }.Start();
            return (IPEndPoint)listener.LocalEndpoint;
        }

        private void Serve(TcpClient client, Action<TcpClient> serve)
        {
            try
            {
                serve(client);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // The link was closed.
            }
            lock (_sockets) _sockets.Remove(client);
            client.Dispose();
        }

        private void ServeTcp(TcpClient client)
        {
            var stream = client.GetStream();
            var peer = "TCP " + client.Client.RemoteEndPoint;
            var header = new byte[7];
            while (stream.ReadAtLeast(header, 7, false) == 7)
            {
                var length = header[4] << 8 | header[5];
                if (length < 2) return;
                var pdu = new byte[length - 1];
                if (stream.ReadAtLeast(pdu, pdu.Length, false) < pdu.Length) return;
                if (header[2] != 0 || header[3] != 0) continue;

                // Transaction id and protocol are echoed, the length counts the unit id.
                var reply = Handle(pdu, peer + " unit " + header[6]);
                var adu = new byte[7 + reply.Length];
                Array.Copy(header, adu, 7);
                adu[4] = (byte)((reply.Length + 1) >> 8);
                adu[5] = (byte)(reply.Length + 1);
                reply.CopyTo(adu, 7);
                stream.Write(adu);
            }
        }

        /// <summary>
        /// Buffers pieces until a whole frame is there. A frame with a bad CRC gets no answer and
        /// drops what is buffered.
        /// </summary>
        private void ServeRtu(TcpClient client)
        {
            var stream = client.GetStream();
            var peer = "RTU " + client.Client.RemoteEndPoint;
            var buffer = new List<byte>();
            var chunk = new byte[1024];
            var pinChecked = false;
            int count;
            while ((count = stream.Read(chunk)) > 0)
            {
                buffer.AddRange(chunk.Take(count));
                if (!pinChecked && _options.Pin == null)
                {
                    // Without a PIN, a first write of two bytes is taken as a PIN.
                    pinChecked = true;
                    if (count == 2)
                    {
                        buffer.Clear();
                        Log?.Invoke(peer + ": PIN accepted (no PIN set)");
                        continue;
                    }
                }
                if (!pinChecked)
                {
                    if (buffer.Count < 2) continue;
                    pinChecked = true;
                    var pin = _options.Pin.Value;
                    if (buffer[0] != (byte)pin || buffer[1] != (byte)(pin >> 8))
                    {
                        Log?.Invoke(peer + ": wrong PIN, link closed");
                        stream.Write(new byte[] { 0xFF, 0xFF });
                        // Ends gracefully, so the reply is not lost in a reset.
                        client.Client.Shutdown(SocketShutdown.Send);
                        stream.ReadTimeout = 2000;
                        while (stream.Read(chunk) > 0)
                        {
                        }
                        return;
                    }
                    buffer.RemoveRange(0, 2);
                    Log?.Invoke(peer + ": PIN accepted");
                }

                int length;
                // Frames are cut by the length each function implies, read from the buffer, not by
                // the 3.5-character silence Modbus RTU uses on a serial line; all bytes of an
                // unknown function are taken as one frame.
                while ((length = RtuLength(buffer)) > 0 && buffer.Count >= length)
                {
                    var frame = buffer.GetRange(0, length).ToArray();
                    buffer.RemoveRange(0, length);
                    if (Crc(frame, length - 2) != (frame[length - 2] | frame[length - 1] << 8))
                    {
                        Log?.Invoke(peer + ": bad CRC, no answer");
                        buffer.Clear();
                        break;
                    }

                    // Every slave address gets an answer, address 0 too, while a Modbus serial
                    // slave answers only its own address and never answers a broadcast to 0.
                    var reply = Handle(frame[1..^2], peer + " address " + frame[0]);
                    var answer = new byte[reply.Length + 3];
                    answer[0] = frame[0];
                    reply.CopyTo(answer, 1);
                    var crc = Crc(answer, reply.Length + 1);
                    answer[^2] = (byte)crc;
                    answer[^1] = (byte)(crc >> 8);
                    stream.Write(answer);
                }
            }
        }

        /// <summary>
        /// Length of the RTU request at the start of the buffer, 0 while it cannot be told yet. For
        /// an unknown function it is what has arrived.
        /// </summary>
        private static int RtuLength(List<byte> buffer)
        {
            if (buffer.Count < 2) return 0;
            switch (buffer[1])
            {
                case 1: case 2: case 3: case 4: case 5: case 6:
                    return 8;
                case 15: case 16:
                    return buffer.Count < 7 ? 0 : 9 + buffer[6];
                case NamesFunction:
                    if (buffer.Count < 3) return 0;
                    if (buffer[2] != 1) return 5;
                    return buffer.Count < 4 || buffer.Count < 5 + buffer[3] ? 0 : 7 + buffer[3] + buffer[4 + buffer[3]];
                default:
                    return buffer.Count;
            }
        }

        /// <summary>
        /// CRC-16/Modbus of the first count bytes.
        /// </summary>
        private static ushort Crc(byte[] data, int count)
        {
            var crc = 0xFFFF;
            for (var i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (var bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1;
                }
            }
            return (ushort)crc;
        }

        private byte[] Handle(byte[] pdu, string peer)
        {
            byte[] reply;
            string text;
            try
            {
                reply = Answer(pdu, out text);
            }
            catch (ModbusException e)
            {
                reply = new[] { (byte)(pdu[0] | 0x80), e.Code };
                text = "function " + pdu[0] + ": exception " + e.Code;
            }
            Log?.Invoke(peer + ": " + text);
            return reply;
        }

        private byte[] Answer(byte[] pdu, out string text)
        {
            var function = pdu[0];
            var start = pdu.Length >= 5 ? Word(pdu, 1) : 0;
            // The value for functions 5 and 6.
            var count = pdu.Length >= 5 ? Word(pdu, 3) : 0;
            byte[] reply;
            switch (function)
            {
                case 1:
                case 2:
                    Need(pdu.Length == 5);
                    CheckRange(start, count, 2000);
                    var bits = function == 1 ? Coils : DiscreteInputs;
                    reply = new byte[2 + (count + 7) / 8];
                    reply[1] = (byte)(reply.Length - 2);
                    for (var i = 0; i < count; i++)
                    {
                        if (bits[start + i]) reply[2 + i / 8] |= (byte)(1 << i % 8);
                    }
                    text = $"read {TableNames[function]} {start} x{count}";
                    break;
                case 3:
                case 4:
                    Need(pdu.Length == 5);
                    CheckRange(start, count, 125);
                    var words = function == 3 ? HoldingRegisters : InputRegisters;
                    reply = new byte[2 + 2 * count];
                    reply[1] = (byte)(2 * count);
                    for (var i = 0; i < count; i++)
                    {
                        reply[2 + 2 * i] = (byte)(words[start + i] >> 8);
                        reply[3 + 2 * i] = (byte)words[start + i];
                    }
                    text = $"read {TableNames[function]} {start} x{count}: {string.Join(" ", words.Skip(start).Take(count))}";
                    break;
                case 5:
                    Need(pdu.Length == 5 && (count == 0xFF00 || count == 0));
                    Coils[start] = count != 0;
                    text = $"write coil {start} = {(count != 0 ? 1 : 0)}";
                    return pdu;
                case 6:
                    Need(pdu.Length == 5);
                    HoldingRegisters[start] = (ushort)count;
                    text = $"write holding register {start} = {count}";
                    return pdu;
                case 15:
                    Need(pdu.Length > 5 && pdu.Length == 6 + pdu[5] && pdu[5] == (count + 7) / 8);
                    CheckRange(start, count, 1968);
                    for (var i = 0; i < count; i++)
                    {
                        Coils[start + i] = (pdu[6 + i / 8] >> i % 8 & 1) != 0;
                    }
                    text = $"write coils {start} x{count}";
                    return pdu[..5];
                case 16:
                    Need(pdu.Length > 5 && pdu.Length == 6 + pdu[5] && pdu[5] == 2 * count);
                    CheckRange(start, count, 123);
                    for (var i = 0; i < count; i++)
                    {
                        HoldingRegisters[start + i] = Word(pdu, 6 + 2 * i);
                    }
                    text = $"write holding registers {start} x{count}: {string.Join(" ", HoldingRegisters.Skip(start).Take(count))}";
                    return pdu[..5];
                case NamesFunction:
                    Need(pdu.Length >= 2);
                    if (pdu[1] == 1)
                    {
                        Need(pdu.Length >= 4 && pdu.Length >= 4 + pdu[2] && pdu.Length == 4 + pdu[2] + pdu[3 + pdu[2]]);
                        DisplayName = Encoding.UTF8.GetString(pdu, 3, pdu[2]);
                        DescriptionName = Encoding.UTF8.GetString(pdu, 4 + pdu[2], pdu[3 + pdu[2]]);
                        text = $"write names '{DisplayName}' '{DescriptionName}'";
                    }
                    else
                    {
                        Need(pdu[1] == 0 && pdu.Length == 2);
                        text = $"read names '{DisplayName}' '{DescriptionName}'";
                    }
                    var name1 = Encoding.UTF8.GetBytes(DisplayName);
                    var name2 = Encoding.UTF8.GetBytes(DescriptionName);
                    reply = new[] { function, (byte)(2 + name1.Length + name2.Length), (byte)name1.Length }
                        .Concat(name1).Append((byte)name2.Length).Concat(name2).ToArray();
                    return reply;
                default:
                    throw new ModbusException(1);
            }
            reply[0] = function;
            return reply;
        }

        private static ushort Word(byte[] data, int index)
        {
            return (ushort)(data[index] << 8 | data[index + 1]);
        }

        /// <summary>
        /// A bad quantity gives exception 3, a range past the last address exception 2.
        /// </summary>
        private static void CheckRange(int start, int count, int maxCount)
        {
            Need(count >= 1 && count <= maxCount);
            if (start + count > 65536) throw new ModbusException(2);
        }

        private static void Need(bool condition)
        {
            if (!condition) throw new ModbusException(3);
        }

        private class ModbusException : Exception
        {
            public ModbusException(byte code) => Code = code;

            public byte Code { get; }
        }
    }
}
