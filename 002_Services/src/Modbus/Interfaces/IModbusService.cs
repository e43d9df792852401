/*
 * Contract for building and reading Modbus frames. It builds PDUs for reads, single writes and
 * multiple writes and wraps them into RTU or TCP ADUs. It also extracts PDUs, checks CRCs and
 * applies responses to control items.
 */
using System.Collections.Generic;
using Model.ControlItems;
using Model.Enums;
using Services.Modules.Enums;

namespace Services.Modbus.Interfaces
{
    public delegate void ModbusServiceStateEventHandler(ModulesServiceStates moduleServiceState);

    public interface IModbusService
    {
        byte[] CreateAduByPduForRtu(byte[] pdu);
        byte[] CreateAduByPduForTcp(byte[] pdu);

        byte[] CreatePduForRead(ModbusDatapointType modbusDatapointType, FunctionTypes functionType,
            int startAddress, int count);

        byte[] CreatePduForWrite(ModbusDatapointType modbusDatapointType, FunctionTypes functionType, int address,
            int value, System.Type dataType, List<string> specialFunctionValue = null);

        byte[] CreatePduForMultipleWrite(FunctionTypes functionType, int startAddress, int count,
            List<byte> values, System.Type dataType);

        /// <summary>
        /// The request PDU comes along because a Modbus read response carries only a byte count and
        /// data, not the start address it answers.
        /// </summary>
        bool UpdateModules(List<ControlItemModel> items, byte[] receivedBytes, byte[] requestPdu);
        byte[] GetPduFromAdu(byte[] adu, bool isTcpIp);
        int GetLengthOfAduFromFirst20Bytes(byte[] adu20Bytes, bool isTcpIp);
        /// <summary>
        /// Only RTU framing carries a CRC in Modbus; TCP frames have none.
        /// </summary>
        bool CheckCrcFromAdu(byte[] adu);

        void OnSleep();
        void OnResume();
        byte[] PrepareReadDeviceName();
        byte[] PrepareWriteDeviceName(string deviceName, string xmlName);

        bool IsRequestWriteRequest(byte[] request);
    }
}
