/*
 * Holds the shared enums. ModbusDatapointType is what ControlItemModel casts a register type
 * number into. FunctionTypes lists numeric function codes, and DeviceType picks which connection
 * Device.IsConnected checks.
 */
namespace Model.Enums
{
    public enum ModbusDatapointType
    {
        None = 0,

        Coils = 1,
        DiscreteInputs = 2,
        HoldingRegisters = 3,
        InputRegisters = 4,
        /// <summary>
        /// 109 is also the value of FunctionTypes.SpezialFunction.
        /// </summary>
        SpecialFunction = 109
    }

    public enum FunctionTypes
    {
        None = 0,

        /// <summary>
        /// Read functions
        /// </summary>
        ReadCoils = 1,
        ReadDiscreteInputs = 2,
        ReadHoldingRegisters = 3,
        ReadInputRegisters = 4,

        /// <summary>
        /// Write functions
        /// </summary>
        WriteSingleCoil = 5,
        WriteSingleRegister = 6,
        WriteMultipleCoils = 15,
        WriteMultipleRegisters = 16,

        /// <summary>
        /// File read record
        /// </summary>
        ReadFileRecord = 20,

        /// <summary>
        /// Exceptions
        /// </summary>
        ReadCoilsError = 81,
        ReadDiscreteInputsError = 82,
        ReadHoldingRegistersError = 83,
        ReadInputRegistersError = 84,
        WriteSingleCoilError = 85,
        WriteSingleRegisterError = 86,

        /// <summary>
        /// Special functions
        /// </summary>
        SpezialFunction = 109,
        /// <summary>
        /// The two combined read-write codes take values above 109, so code ranges do not overlap.
        /// </summary>
        ReadWriteMultipleCoils = 128,
        ReadWriteMultipleRegisters = 129
    }

    public enum DeviceType
    {
        /// <summary>
        /// Any value other than TcpIp falls to the Bluetooth branch in Device.IsConnected.
        /// </summary>
        Bluetooth,
        TcpIp
    }
}
