/*
 * Tests ModbusService against the frames it builds and the replies it reads, with a shared fixture
 * that stands in for the rest of the app. Frame tests compare byte for byte: PDUs, RTU and TCP
 * wrappers, CRC checks, whole-frame lengths and the name function. Reply tests feed byte arrays,
 * sometimes in pieces, to UpdateModules and check the items' values. Each call's bool says whether
 * the request is finished. Between calls the service keeps a reply buffer and a TCP transaction
 * counter, so the order of calls in each test matters. The fixture's IsTcpIp mock decides which
 * framing UpdateModules expects, so every reply test sets it first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CommonLib.Datatypes;
using CommonLib.Helper;
using CommonLib.Helper.NinjectHelper;
using Model.ControlItems;
using Model.ControlItems.Files;
using Model.Enums;
using Moq;
using Ninject.Modules;
using Services.BluetoothLE.Interfaces;
using Services.Connection.Interfaces;
using Services.Devices.Interfaces;
using Services.Modbus;
using Services.Modbus.Interfaces;
using Services.Modules.Interfaces;
using Services.Navigation.Interfaces;
using Services.TcpIp.Interfaces;
using Xamarin.Forms;
using Xunit;

namespace RalriRa.Tests
{
    /// <summary>
    /// Binds IConnectionService, once for the shared kernel, to a mock whose IsTcpIp the tests set,
    /// the links and the other services to mocks, and IModbusService to ModbusService;
    /// starts Forms with its Application.Properties in a fresh folder. Tests that use them join the
    /// "Connection link" collection, so they do not run in parallel.
    /// </summary>
    public class ConnectionLinkFixture
    {
        /// <summary>
        /// These mocks are static, so all test classes in the "Connection link" collection share
        /// them, and a setup made by one test stays in force for the tests after it.
        /// </summary>
        public static readonly Mock<IConnectionService> Connection = new Mock<IConnectionService>();
        public static readonly Mock<IBluetoothService> Bluetooth = new Mock<IBluetoothService>();
        public static readonly Mock<ITcpIpService> TcpIp = new Mock<ITcpIpService>();
        public static readonly Mock<IModulesService> Modules = new Mock<IModulesService>();
        public static readonly Mock<INavigationService> Navigation = new Mock<INavigationService>();
        public static readonly Mock<IDeviceService> Devices = new Mock<IDeviceService>();

        /// <summary>
        /// The static constructor runs once, on the first use of the class, so the data folder, the
        /// Forms start and the kernel loading happen a single time per test run.
        /// </summary>
        static ConnectionLinkFixture()
        {
            Environment.SetEnvironmentVariable("RALRIRA_DATA_DIR", Directory.CreateTempSubdirectory("ralrira").FullName);
            Forms.Init(new Android.App.Activity(), null);
            Application.Current = new Application();
            NinjectHelper.Load(new ConnectionLinkModule());
        }

        /// <summary>
        /// This property can only be set. Each set replaces the getter's setup, and the value then
        /// holds for later tests too, so a test that depends on the framing sets it itself.
        /// </summary>
        public bool IsTcpIp
        {
            set => Connection.SetupGet(x => x.IsTcpIp).Returns(value);
        }

        private class ConnectionLinkModule : NinjectModule
        {
            public override void Load()
            {
                Bind<IConnectionService>().ToConstant(Connection.Object);
                Bind<IBluetoothService>().ToConstant(Bluetooth.Object);
                Bind<ITcpIpService>().ToConstant(TcpIp.Object);
                Bind<IModulesService>().ToConstant(Modules.Object);
                Bind<INavigationService>().ToConstant(Navigation.Object);
                Bind<IDeviceService>().ToConstant(Devices.Object);
                // ModbusService is bound to its type and not to a constant, so each resolve builds
                // a new instance with its own buffer, unlike the shared mocks.
                Bind<IModbusService>().To<ModbusService>();
            }
        }
    }

    [CollectionDefinition("Connection link")]
    public class ConnectionLinkCollection : ICollectionFixture<ConnectionLinkFixture>
    {
    }

    [Collection("Connection link")]
    public class ModbusServiceTests
    {
        private readonly ConnectionLinkFixture _link;
        /// <summary>
        /// xUnit makes a new class instance for each test, so every test starts with an empty reply
        /// buffer and with the transaction counter unused. That is why the first TCP frame of a
        /// test carries 0001.
        /// </summary>
        private readonly ModbusService _service = new ModbusService();

        public ModbusServiceTests(ConnectionLinkFixture link)
        {
            _link = link;
        }

        private static byte[] Hex(string hex) => Convert.FromHexString(hex.Replace(" ", string.Empty));

        /// <summary>
        /// The reply as the unit sends it over RTU, wrapped by another instance so this one's
        /// buffer stays untouched.
        /// </summary>
        private static byte[] Rtu(string pdu) => new ModbusService().CreateAduByPduForRtu(Hex(pdu));

        /// <summary>
        /// Builds a reply's MBAP header: transaction id, protocol 0, then a length that counts unit
        /// id 01 plus the PDU. For example Tcp(1, "04 02 0001") gives 0001 0000 0005 01 04 02 0001.
        /// </summary>
        private static byte[] Tcp(int transactionId, string pdu)
        {
            var body = Hex(pdu);
            return Hex($"{transactionId:X4} 0000 {body.Length + 1:X4} 01 {Convert.ToHexString(body)}");
        }

        /// <summary>
        /// PresentValue starts at 7 so a test can see whether a reply left an item untouched. The
        /// table is passed as the enum's int value.
        /// </summary>
        private static ControlItemModel Item(ModbusDatapointType type, int number, string dataType = null, int value = 7)
        {
            return new ControlItemModel(new RegisterFileContent { Index = number, DataType = dataType }, (int)type,
                new List<KeyValuePair<string, List<EnumNumberText>>>(), new Dictionary<int, string>()) { PresentValue = value };
        }

        #region Frames

        [Fact]
        public void Frames_RtuHasAddressAndCrcLowByteFirst_TcpHasMbapWithRisingTransactionId()
        {
            // Reads 10 holding registers from address 0, which gives the PDU 03 0000 000A.
            var pdu = _service.CreatePduForRead(ModbusDatapointType.HoldingRegisters, FunctionTypes.ReadHoldingRegisters, 0, 10);

            // The RTU frame puts unit address 01 before the PDU and two CRC bytes after it.
            Assert.Equal(Hex("01 03 0000 000A C5CD"), _service.CreateAduByPduForRtu(pdu));
            // The MBAP length is 6: one unit id byte plus the 5 PDU bytes. A second call on the
            // same instance raises the transaction id from 1 to 2.
            Assert.Equal(Hex("0001 0000 0006 01 03 0000 000A"), _service.CreateAduByPduForTcp(pdu));
            Assert.Equal(Hex("0002 0000 0006 01 03 0000 000A"), _service.CreateAduByPduForTcp(pdu));
            // The bool picks the framing to strip: true for the MBAP header, false for the RTU
            // address and CRC.
            Assert.Equal(pdu, _service.GetPduFromAdu(Hex("0001 0000 0006 01 03 0000 000A"), true));
            Assert.Equal(pdu, _service.GetPduFromAdu(Hex("01 03 0000 000A C5CD"), false));
        }

        [Fact]
        public void CheckCrc_FailsWhenAByteChanged()
        {
            Assert.True(_service.CheckCrcFromAdu(Hex("01 03 0000 000A C5CD")));
            Assert.False(_service.CheckCrcFromAdu(Hex("01 03 0000 000B C5CD")));
            // Swapping the two CRC bytes fails the check, so their order is part of the check and
            // not just their values.
            Assert.False(_service.CheckCrcFromAdu(Hex("01 03 0000 000A CDC5")));
        }

        /// <summary>
        /// Coils write FF00 for on and 0000 for off. Signed -5 becomes FFFB and unsigned 40000
        /// becomes 9C40. Multiple-coil writes keep only the low bits of the value: 0x1B gives 4
        /// coils with byte 0B, and 0x1AB gives 8 coils with byte AB. A read function gives a
        /// one-register read and ignores the value.
        /// </summary>
        [Theory]
        [InlineData(ModbusDatapointType.Coils, FunctionTypes.WriteSingleCoil, 1, null, "05 000A FF00")]
        [InlineData(ModbusDatapointType.Coils, FunctionTypes.WriteSingleCoil, 0, null, "05 000A 0000")]
        [InlineData(ModbusDatapointType.HoldingRegisters, FunctionTypes.WriteSingleRegister, -5, typeof(short), "06 000A FFFB")]
        [InlineData(ModbusDatapointType.HoldingRegisters, FunctionTypes.WriteSingleRegister, 40000, typeof(ushort), "06 000A 9C40")]
        [InlineData(ModbusDatapointType.HoldingRegisters, FunctionTypes.WriteMultipleCoils, 0x1B, typeof(Int4U), "0F 000A 0004 01 0B")]
        [InlineData(ModbusDatapointType.HoldingRegisters, FunctionTypes.WriteMultipleCoils, 0x1AB, typeof(Int8U), "0F 000A 0008 01 AB")]
        [InlineData(ModbusDatapointType.HoldingRegisters, FunctionTypes.ReadHoldingRegisters, int.MaxValue, typeof(short), "03 000A 0001")]
        public void CreatePduForWrite_GivesTheFunctionsFrame(ModbusDatapointType type, FunctionTypes function, int value, Type dataType, string expected)
        {
            // Every row writes to address 10, which appears as 000A after the function code.
            Assert.Equal(Hex(expected), _service.CreatePduForWrite(type, function, 10, value, dataType));
        }

        [Fact]
        public void CreatePduForMultipleWrite_PacksCoilBytesAndRegisterPairs()
        {
            // The IR remote package: 24 coils at 9000 from 3 bytes.
            Assert.Equal(Hex("0F 2328 0018 03 80 16 13"),
                _service.CreatePduForMultipleWrite(FunctionTypes.WriteMultipleCoils, 9000, 24, new List<byte> { 0x80, 22, 0x13 }, typeof(Int8U)));
            // Two registers take four data bytes, each register big-endian: address 100 is 0064,
            // 0002 is the register count and 04 the byte count. In the coil frame above, 2328 is
            // 9000, 0018 is 24 coils and 03 the byte count.
            Assert.Equal(Hex("10 0064 0002 04 000A FFFB"),
                _service.CreatePduForMultipleWrite(FunctionTypes.WriteMultipleRegisters, 100, 2, new List<byte> { 0, 10, 0xFF, 0xFB }, typeof(short)));
        }

        [Fact]
        public void NameFunction_RequestsCarryUtf8LengthsAndCountAsWriteOnlyWithTheFlag()
        {
            // In the name function, 01 after 6D marks a write, and each string goes out as its
            // UTF-8 byte count followed by its bytes. "Küche" counts 6 bytes because ü takes two.
            var write = _service.CreatePduForWrite(ModbusDatapointType.SpecialFunction, FunctionTypes.SpezialFunction, 0, 0, null,
                new List<string> { "Küche", "rk" });

            Assert.Equal(Hex("6D 01 06 4BC3BC636865 02 726B"), write);
            // The read form of the name function carries only the 00 flag.
            Assert.Equal(Hex("6D 00"), _service.CreatePduForRead(ModbusDatapointType.SpecialFunction, FunctionTypes.SpezialFunction, 0, 1));
            Assert.True(_service.IsRequestWriteRequest(write));
            Assert.False(_service.IsRequestWriteRequest(_service.PrepareReadDeviceName()));
            // A multiple-coil write counts as a write, while a read-coils request does not.
            Assert.True(_service.IsRequestWriteRequest(Hex("0F 2328 0018 03 80 16 13")));
            Assert.False(_service.IsRequestWriteRequest(Hex("01 0000 0008")));
        }

        /// <summary>
        /// Rows give the whole RTU frame as address, function, byte count, data and 2 CRC bytes:
        /// 3+6+2 = 11 and 3+2+2 = 7. Writes echo a fixed 8 bytes, an exception (function plus 0x80)
        /// takes 5, and the name reply counts like a read: 3+7+2 = 12. For TCP the length field
        /// plus the 6 header bytes gives 9+6 = 15. Too few bytes to know the length gives 0.
        /// </summary>
        [Theory]
        [InlineData("01", false, 0)]
        [InlineData("01 03", false, 0)]
        [InlineData("01 03 06", false, 11)]
        [InlineData("01 01 02", false, 7)]
        [InlineData("01 06", false, 8)]
        [InlineData("01 0F", false, 8)]
        [InlineData("01 83", false, 5)]
        [InlineData("01 6D 07", false, 12)]
        [InlineData("0001 0000 00", true, 0)]
        [InlineData("0001 0000 0009 01 03 06", true, 15)]
        public void GetLengthOfAdu_TellsTheWholeFrameOrZeroWhileTooShort(string first, bool isTcpIp, int expected)
        {
            Assert.Equal(expected, _service.GetLengthOfAduFromFirst20Bytes(Hex(first), isTcpIp));
        }

        #endregion

        #region Replies

        [Fact]
        public void UpdateModules_RtuReplyInPieces_SetsSignedAndUnsignedRegistersOnceWhole()
        {
            _link.IsTcpIp = false;
            var request = _service.CreatePduForRead(ModbusDatapointType.HoldingRegisters, FunctionTypes.ReadHoldingRegisters, 10, 3);
            var items = new List<ControlItemModel>
            {
                Item(ModbusDatapointType.HoldingRegisters, 10, "INT16"),
                Item(ModbusDatapointType.HoldingRegisters, 11, "UINT16"),
                Item(ModbusDatapointType.HoldingRegisters, 12, "INT16"),
                Item(ModbusDatapointType.InputRegisters, 11)
            };
            // The whole RTU reply is 11 bytes: address, function, byte count 06, three registers
            // and CRC.
            var reply = Rtu("03 06 FFFE FFFF 00D7");

            // The first 2 and then 7 more bytes still fall short of 11, so the service keeps them
            // and reports the request as not yet finished.
            Assert.False(_service.UpdateModules(items, reply[..2], request));
            Assert.False(_service.UpdateModules(items, reply[2..9], request));
            Assert.Equal(7, items[0].PresentValue);
            // The last 2 bytes complete the frame. FFFE read as INT16 is -2, FFFF read as UINT16
            // is 65535, and 00D7 is 215. The input-register item with the same number belongs to
            // another table and keeps 7.
            Assert.True(_service.UpdateModules(items, reply[9..], request));
            Assert.Equal(new[] { -2, 65535, 215, 7 }, items.ConvertAll(x => x.PresentValue));
        }

        [Fact]
        public void UpdateModules_CoilBitsLsbFirstAcrossAByte_OnlyInTheRequestsTableAndRange()
        {
            _link.IsTcpIp = true;
            var request = _service.CreatePduForRead(ModbusDatapointType.Coils, FunctionTypes.ReadCoils, 5, 10);
            // Framing the request once uses transaction 1, which the reply below must carry.
            _service.CreateAduByPduForTcp(request);
            var items = new List<ControlItemModel>
            {
                Item(ModbusDatapointType.Coils, 5), Item(ModbusDatapointType.Coils, 12), Item(ModbusDatapointType.Coils, 13),
                Item(ModbusDatapointType.Coils, 14), Item(ModbusDatapointType.Coils, 15), Item(ModbusDatapointType.DiscreteInputs, 12)
            };

            // Coils 5 to 14 are read. Bits count from the lowest bit: 0x81 sets coil 5 (bit 0) and
            // coil 12 (bit 7), and 0x02 clears coil 13 and sets coil 14. Coil 15 lies outside the
            // range and the discrete input sits in another table, so both keep 7.
            Assert.True(_service.UpdateModules(items, Tcp(1, "01 02 81 02"), request));
            Assert.Equal(new[] { 1, 1, 0, 1, 7, 7 }, items.ConvertAll(x => x.PresentValue));
        }

        [Fact]
        public void UpdateModules_TcpDropsAStaleTransactionAndTakesTheAnswerJoinedToIt()
        {
            _link.IsTcpIp = true;
            var request = _service.CreatePduForRead(ModbusDatapointType.InputRegisters, FunctionTypes.ReadInputRegisters, 1, 1);
            // Two framings use transactions 1 and 2. Only the latest one is awaited.
            _service.CreateAduByPduForTcp(request);
            _service.CreateAduByPduForTcp(request);
            var items = new List<ControlItemModel> { Item(ModbusDatapointType.InputRegisters, 1) };

            // A reply for transaction 1 is stale, so it is dropped and the item keeps its value.
            Assert.False(_service.UpdateModules(items, Tcp(1, "04 02 0001"), request));
            Assert.Equal(7, items[0].PresentValue);
            var joined = new List<byte>(Tcp(1, "04 02 0001"));
            joined.AddRange(Tcp(2, "04 02 0002"));
            // When the stale reply and the current one arrive in one chunk, the current one is
            // read, so the item gets 2.
            Assert.True(_service.UpdateModules(items, joined.ToArray(), request));
            Assert.Equal(2, items[0].PresentValue);
        }

        [Theory]
        [InlineData("04 02 0001")]
        [InlineData("03 04 0001 0002")]
        public void UpdateModules_RtuDropsAReplyOfAnotherFunctionOrCount(string reply)
        {
            _link.IsTcpIp = false;
            var request = _service.CreatePduForRead(ModbusDatapointType.HoldingRegisters, FunctionTypes.ReadHoldingRegisters, 1, 1);
            var items = new List<ControlItemModel> { Item(ModbusDatapointType.HoldingRegisters, 1) };

            Assert.False(_service.UpdateModules(items, Rtu(reply), request));
            // After the drop, a correct reply is read in full, so the dropped bytes did not stay
            // in front of it.
            Assert.True(_service.UpdateModules(items, Rtu("03 02 0009"), request));
            Assert.Equal(9, items[0].PresentValue);
        }

        [Fact]
        public void UpdateModules_RtuDropsABadCrc()
        {
            _link.IsTcpIp = false;
            var request = _service.CreatePduForRead(ModbusDatapointType.HoldingRegisters, FunctionTypes.ReadHoldingRegisters, 1, 1);
            var items = new List<ControlItemModel> { Item(ModbusDatapointType.HoldingRegisters, 1) };
            var reply = Rtu("03 02 0009");
            // Flipping the lowest bit of the last byte changes only the CRC, so the payload itself
            // is still valid.
            reply[^1] ^= 1;

            Assert.False(_service.UpdateModules(items, reply, request));
            Assert.Equal(7, items[0].PresentValue);
        }

        [Theory]
        [InlineData("86 02")]
        [InlineData("06 0001 0005")]
        public void UpdateModules_ExceptionOrWriteEchoEndsTheRequestWithoutValues(string reply)
        {
            _link.IsTcpIp = false;
            var request = _service.CreatePduForWrite(ModbusDatapointType.HoldingRegisters, FunctionTypes.WriteSingleRegister, 1, 5, typeof(short));
            var items = new List<ControlItemModel> { Item(ModbusDatapointType.HoldingRegisters, 1) };

            // Both replies finish the request but carry no register values, so the item keeps 7.
            Assert.True(_service.UpdateModules(items, Rtu(reply), request));
            Assert.Equal(7, items[0].PresentValue);
        }

        [Fact]
        public void OnResume_DropsAPartReply()
        {
            _link.IsTcpIp = false;
            var request = _service.CreatePduForRead(ModbusDatapointType.HoldingRegisters, FunctionTypes.ReadHoldingRegisters, 1, 1);
            var items = new List<ControlItemModel> { Item(ModbusDatapointType.HoldingRegisters, 1) };
            var reply = Rtu("03 02 0009");

            // Three of the seven bytes stay buffered.
            Assert.False(_service.UpdateModules(items, reply[..3], request));
            _service.OnResume();
            // OnResume has emptied the buffer, so the remaining four bytes alone do not complete a
            // frame.
            Assert.False(_service.UpdateModules(items, reply[3..], request));
            Assert.True(_service.UpdateModules(items, reply, request));
        }

        [Fact]
        public void UpdateModules_NameReplyFillsTheSpecialFunctionItems()
        {
            _link.IsTcpIp = true;
            var request = _service.PrepareReadDeviceName();
            _service.CreateAduByPduForTcp(request);
            var items = new List<ControlItemModel>
            {
                new ControlItemModel(-1, ModbusDatapointType.SpecialFunction), new ControlItemModel(0, ModbusDatapointType.SpecialFunction)
            };

            // Byte count 09 is 1 flag byte plus two length-prefixed strings (1+6 and 1+1). Both
            // special-function items, numbers -1 and 0, get the same two-name list.
            Assert.True(_service.UpdateModules(items, Tcp(1, "6D 09 06 4BC3BC636865 01 78"), request));
            Assert.All(items, x => Assert.Equal(new[] { "Küche", "x" }, x.SpecialFunctionValue));
        }

        #endregion
    }
}
