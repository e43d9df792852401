using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CommonLib.Datatypes;
using CommonLib.Helper.NinjectHelper;
using Model.ControlItems;
using Model.Enums;
using Services.Connection.Interfaces;
using Services.Modbus.Interfaces;

namespace Services.Modbus
{
    /// <summary>
    /// Builds the requests and puts the replies back together, for RTU (BLE) and TCP (MBAP).
    /// Function 109 is the unit's own name function (UTF-8 names, n = byte length):
    ///   request read:  [0x6D][0x00]
    ///   request write: [0x6D][0x01][n1][display name][n2][description name]
    ///   reply (both):  [0x6D][byteCount = 2 + n1 + n2][n1][name1][n2][name2]
    /// </summary>
    public class ModbusService : IModbusService
    {
        #region private Fields

        private const byte UnitAddress = 1;
        private const byte ReadName = 0;
        private const byte WriteName = 1;

        /// <summary>
        /// What has arrived of the reply so far; also the lock for the transaction id.
        /// </summary>
        private readonly List<byte> _received = new List<byte>();
        private ushort _transactionId;

        #endregion

        #region Frames

        public byte[] CreateAduByPduForRtu(byte[] pdu)
        {
            lock (_received)
            {
                // A new request drops what is left of a reply to an earlier one.
                _received.Clear();
            }
            var adu = new List<byte> { UnitAddress };
            adu.AddRange(pdu);
            var crc = Crc(adu, adu.Count);
            adu.Add((byte)crc);
            adu.Add((byte)(crc >> 8));
            return adu.ToArray();
        }

        public byte[] CreateAduByPduForTcp(byte[] pdu)
        {
            ushort transactionId;
            lock (_received)
            {
                _received.Clear();
                transactionId = ++_transactionId;
            }
            var length = pdu.Length + 1;
            return new byte[] { (byte)(transactionId >> 8), (byte)transactionId, 0, 0, (byte)(length >> 8), (byte)length, UnitAddress }
                .Concat(pdu).ToArray();
        }

        public byte[] GetPduFromAdu(byte[] adu, bool isTcpIp)
        {
            return isTcpIp ? adu[7..] : adu[1..^2];
        }

        /// <summary>
        /// TCP frames carry their length in the MBAP header; RTU frames are told by function. 0
        /// while too few bytes have come to tell; an unknown function takes what has come.
        /// </summary>
        public int GetLengthOfAduFromFirst20Bytes(byte[] adu20Bytes, bool isTcpIp)
        {
            if (isTcpIp)
            {
                return adu20Bytes.Length < 6 ? 0 : 6 + (adu20Bytes[4] << 8 | adu20Bytes[5]);
            }
            if (adu20Bytes.Length < 2)
            {
                return 0;
            }
            switch (adu20Bytes[1])
            {
                case (byte)FunctionTypes.ReadCoils:
                case (byte)FunctionTypes.ReadDiscreteInputs:
                case (byte)FunctionTypes.ReadHoldingRegisters:
                case (byte)FunctionTypes.ReadInputRegisters:
                case (byte)FunctionTypes.SpezialFunction:
                    return adu20Bytes.Length < 3 ? 0 : 5 + adu20Bytes[2];
                case (byte)FunctionTypes.WriteSingleCoil:
                case (byte)FunctionTypes.WriteSingleRegister:
                case (byte)FunctionTypes.WriteMultipleCoils:
                case (byte)FunctionTypes.WriteMultipleRegisters:
                    return 8;
                default:
                    return (adu20Bytes[1] & 0x80) != 0 ? 5 : adu20Bytes.Length;
            }
        }

        public bool CheckCrcFromAdu(byte[] adu)
        {
            return adu.Length >= 4 && Crc(adu, adu.Length - 2) == (adu[^2] | adu[^1] << 8);
        }

        public bool IsRequestWriteRequest(byte[] request)
        {
            switch ((FunctionTypes)request[0])
            {
                case FunctionTypes.WriteSingleCoil:
                case FunctionTypes.WriteSingleRegister:
                case FunctionTypes.WriteMultipleCoils:
                case FunctionTypes.WriteMultipleRegisters:
                    return true;
                case FunctionTypes.SpezialFunction:
                    return request.Length > 1 && request[1] == WriteName;
                default:
                    return false;
            }
        }

        /// <summary>
        /// CRC-16/Modbus (poly 0xA001, init 0xFFFF) of the first count bytes.
        /// </summary>
        private static int Crc(IList<byte> data, int count)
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
            return crc;
        }

        #endregion

        #region Requests

        /// <summary>
        /// Function 109 gives the name read; functions other than 1-4 and 109 give null.
        /// </summary>
        public byte[] CreatePduForRead(ModbusDatapointType modbusDatapointType, FunctionTypes functionType,
            int startAddress, int count)
        {
            if (functionType == FunctionTypes.SpezialFunction)
            {
                return PrepareReadDeviceName();
            }
            if (functionType < FunctionTypes.ReadCoils || functionType > FunctionTypes.ReadInputRegisters)
            {
                return null;
            }
            return new[] { (byte)functionType, (byte)(startAddress >> 8), (byte)startAddress, (byte)(count >> 8), (byte)count };
        }

        /// <summary>
        /// Functions 1-4 read the one item back; 15 writes the low 4 (Int4U) or 8 (Int8U) bits of
        /// value to the coils from address on; 109 writes the two names of specialFunctionValue.
        /// </summary>
        public byte[] CreatePduForWrite(ModbusDatapointType modbusDatapointType, FunctionTypes functionType, int address,
            int value, Type dataType, List<string> specialFunctionValue = null)
        {
            switch (functionType)
            {
                case FunctionTypes.ReadCoils:
                case FunctionTypes.ReadDiscreteInputs:
                case FunctionTypes.ReadHoldingRegisters:
                case FunctionTypes.ReadInputRegisters:
                    return CreatePduForRead(modbusDatapointType, functionType, address, 1);
                case FunctionTypes.WriteSingleCoil:
                    return new byte[] { (byte)FunctionTypes.WriteSingleCoil, (byte)(address >> 8), (byte)address, (byte)(value != 0 ? 0xFF : 0), 0 };
                case FunctionTypes.WriteSingleRegister:
                    // Negative values of short items go as two's complement.
                    return new[] { (byte)FunctionTypes.WriteSingleRegister, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
                case FunctionTypes.WriteMultipleCoils:
                    var count = dataType == typeof(Int4U) ? 4 : 8;
                    return CreatePduForMultipleWrite(functionType, address, count, new List<byte> { (byte)(value & (1 << count) - 1) }, dataType);
                case FunctionTypes.SpezialFunction:
                    return PrepareWriteDeviceName(specialFunctionValue[0], specialFunctionValue[1]);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Function 15 packs the coils LSB first from values (one byte per 8 coils), function 16
        /// takes values as the registers' bytes, big-endian; other functions give null.
        /// </summary>
        public byte[] CreatePduForMultipleWrite(FunctionTypes functionType, int startAddress, int count,
            List<byte> values, Type dataType)
        {
            int byteCount;
            switch (functionType)
            {
                case FunctionTypes.WriteMultipleCoils:
                    byteCount = (count + 7) / 8;
                    break;
                case FunctionTypes.WriteMultipleRegisters:
                    byteCount = 2 * count;
                    break;
                default:
                    return null;
            }
            var pdu = new byte[6 + byteCount];
            pdu[0] = (byte)functionType;
            pdu[1] = (byte)(startAddress >> 8);
            pdu[2] = (byte)startAddress;
            pdu[3] = (byte)(count >> 8);
            pdu[4] = (byte)count;
            pdu[5] = (byte)byteCount;
            values.Take(byteCount).ToArray().CopyTo(pdu, 6);
            return pdu;
        }

        public byte[] PrepareReadDeviceName()
        {
            return new[] { (byte)FunctionTypes.SpezialFunction, ReadName };
        }

        public byte[] PrepareWriteDeviceName(string deviceName, string xmlName)
        {
            var name1 = Encoding.UTF8.GetBytes(deviceName ?? string.Empty);
            var name2 = Encoding.UTF8.GetBytes(xmlName ?? string.Empty);
            return new[] { (byte)FunctionTypes.SpezialFunction, WriteName, (byte)name1.Length }
                .Concat(name1).Append((byte)name2.Length).Concat(name2).ToArray();
        }

        #endregion

        #region Replies

        /// <summary>
        /// Collects the pieces that the link delivers until a whole frame is there. A frame that
        /// does not answer requestPdu (bad CRC, stale transaction id, other function or count) is
        /// dropped. True once the request is answered: by a read reply (values set into the
        /// matching items), a write echo, an exception or a name reply.
        /// </summary>
        public bool UpdateModules(List<ControlItemModel> items, byte[] receivedBytes, byte[] requestPdu)
        {
            var isTcpIp = NinjectHelper.Get<IConnectionService>()?.IsTcpIp == true;
            byte[] pdu;
            lock (_received)
            {
                _received.AddRange(receivedBytes);
                while (true)
                {
                    var received = _received.ToArray();
                    var length = GetLengthOfAduFromFirst20Bytes(received, isTcpIp);
                    // Bytes that cannot start a frame (TCP: protocol not 0, or no room for a
                    // PDU of 2 to 253 bytes) are the rest of an earlier reply.
                    if (isTcpIp && (received.Length > 3 && (received[2] != 0 || received[3] != 0) || length != 0 && (length < 9 || length > 260)) ||
                        !isTcpIp && received.Length > 0 && received[0] != UnitAddress)
                    {
                        _received.Clear();
                        return false;
                    }
                    if (length == 0 || received.Length < length)
                    {
                        return false;
                    }
                    _received.RemoveRange(0, length);
                    var adu = received[..length];
                    if (isTcpIp ? (adu[0] << 8 | adu[1]) != _transactionId : !CheckCrcFromAdu(adu))
                    {
                        continue;
                    }
                    pdu = GetPduFromAdu(adu, isTcpIp);
                    if (AnswersRequest(pdu, requestPdu))
                    {
                        _received.Clear();
                        break;
                    }
                }
            }

            var function = (FunctionTypes)pdu[0];
            if (function == FunctionTypes.SpezialFunction)
            {
                var names = new List<string>
                {
                    Encoding.UTF8.GetString(pdu, 3, pdu[2]),
                    Encoding.UTF8.GetString(pdu, 4 + pdu[2], pdu[3 + pdu[2]])
                };
                foreach (var item in items.Where(x => x.DatapointType == ModbusDatapointType.SpecialFunction))
                {
                    item.SpecialFunctionValue = names;
                }
            }
            else if (function >= FunctionTypes.ReadCoils && function <= FunctionTypes.ReadInputRegisters)
            {
                var start = requestPdu[1] << 8 | requestPdu[2];
                var count = requestPdu[3] << 8 | requestPdu[4];
                foreach (var item in items.Where(x => (int)x.DatapointType == (int)function &&
                                                      x.DatapointNumber >= start && x.DatapointNumber < start + count))
                {
                    var i = item.DatapointNumber - start;
                    if (function <= FunctionTypes.ReadDiscreteInputs)
                    {
                        item.PresentValue = pdu[2 + i / 8] >> i % 8 & 1;
                    }
                    else
                    {
                        var value = pdu[2 + 2 * i] << 8 | pdu[3 + 2 * i];
                        item.PresentValue = item.DataType == typeof(short) ? (short)value : value;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A reply answers the request when its function is the request's (or its exception) and,
        /// for reads and names, its byte count fits the request and the frame.
        /// </summary>
        private static bool AnswersRequest(byte[] pdu, byte[] request)
        {
            if (request == null || request.Length == 0 || pdu.Length < 2)
            {
                return false;
            }
            if (pdu[0] == (request[0] | 0x80))
            {
                return true;
            }
            if (pdu[0] != request[0])
            {
                return false;
            }
            switch ((FunctionTypes)pdu[0])
            {
                case FunctionTypes.ReadCoils:
                case FunctionTypes.ReadDiscreteInputs:
                    return pdu[1] == ((request[3] << 8 | request[4]) + 7) / 8 && pdu.Length == 2 + pdu[1];
                case FunctionTypes.ReadHoldingRegisters:
                case FunctionTypes.ReadInputRegisters:
                    return pdu[1] == 2 * (request[3] << 8 | request[4]) && pdu.Length == 2 + pdu[1];
                case FunctionTypes.SpezialFunction:
                    return pdu.Length == 2 + pdu[1] && pdu.Length > 3 + pdu[2] && pdu[1] == 2 + pdu[2] + pdu[3 + pdu[2]];
                default:
                    return true;
            }
        }

        #endregion

        #region App states

        public void OnSleep()
        {
            lock (_received)
            {
                _received.Clear();
            }
        }

        public void OnResume()
        {
            OnSleep();
        }

        #endregion
    }
}
