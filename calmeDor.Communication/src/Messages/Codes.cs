/*
 * Two forms of typed names wrap the same Modbus codes. The enums can be switched on or cast, and
 * the static classes of byte and ushort constants fit where a plain number is wanted, with no
 * cast. Every name except the exception codes takes its value from Request, so two names for one
 * code always agree. The sets differ: FUNCTION_CODE has the two general-register codes and
 * FunctionCodes has GET_COMM_EVENT_COUNTER in their place.
 */
namespace calmeDor.Communication.Messages
{
    // The function, sub-function and exception codes under the names that ModbusSlaveComm and
    // Response use; the values are Request's constants.

    public enum FUNCTION_CODE : byte
    {
        /// <summary>
        /// Each initializer must be a constant that fits in a byte, so Request's function-code
        /// constants are compile-time values below 256.
        /// </summary>
        ReadCoils = Request.read_coils,
        ReadDiscreteInputs = Request.read_discrete_inputs,
        ReadHoldingRegisters = Request.read_holding_registers,
        ReadInputRegisters = Request.read_input_registers,
        WriteSingleCoil = Request.write_single_coil,
        WriteSingleRegister = Request.write_single_register,
        ReadExceptionStatus = Request.read_exception_status_coils,
        DIAGNOSTICS = Request.diagnostic,
        WriteMultipleCoils = Request.write_multiple_coils,
        WriteMultipleRegisters = Request.write_multiple_registers,
        WriteandReadMultipleRegisters = Request.read_write_multiple_registers,
        /// <summary>
        /// These general-register codes have no twin in FunctionCodes; the tests use them to read
        /// and write the PLC's general registers with the holding-register frame layout.
        /// </summary>
        ReadGeneralRegisters = Request.read_general_registers,
        WriteGeneralRegisters = Request.write_general_registers
    }

    /// <summary>
    /// The sub-function is the 16-bit word that follows function code 8 in a diagnostic frame,
    /// hence ushort.
    /// </summary>
    public enum SUBFUNCTION_CODE : ushort
    {
        RETURN_QUERY_DATA = Request.return_query_data,
        RESTART_COMMUNICATION_OPTION = Request.restart_communication_option,
        RETURN_DIAGNOSTIC_REGISTER = Request.return_diagnostic_register,
        FORCE_LISTEN_ONLY_MODE = Request.force_listen_only_mode,
        CLEAR_COUNTER_AND_DIAGNOSTIC_REGISTER = Request.clear_counters_and_diagnostic_register,
        RETURN_BUS_MESSAGE_COUNT = Request.return_bus_message_count,
        RETURN_BUS_COMM_ERROR_COUNT = Request.return_bus_communication_error_count,
        RETURN_BUS_EXCEPTION_ERROR_COUNT = Request.return_bus_exception_error_count,
        RETURN_SLAVE_MESSAGE_COUNT = Request.return_slave_message_count,
        RETURN_SLAVE_NO_RESPONSE_COUNT = Request.return_slave_no_response_count,
        RETURN_SLAVE_NAK_COUNT = Request.return_slave_nak_count,
        RETURN_SLAVE_BUSY_COUNT = Request.return_slave_busy_count,
        RETURN_BUS_CHARACTER_OVERRUN_COUNT = Request.return_bus_character_and_overrun_count,
        /// <summary>
        /// The tests send this sub-function to zero the bus character overrun count, which then
        /// reads 0.
        /// </summary>
        CLEAR_OVERRUN_COUNTER_AND_FLAG = Request.clear_overrun_counter_and_flag
    }

    /// <summary>
    /// Only two exception replies are named. The tests get ILLEGAL_FUNCTION for an unknown function
    /// code such as 99, and ILLEGAL_DATA_VALUE for a read past the PLC's registers and for an
    /// unnamed diagnostic sub-function. The code travels in the first byte after the frame header.
    /// </summary>
    public enum EXCEPTION_CODE : byte
    {
        ILLEGAL_FUNCTION = 1,
        ILLEGAL_DATA_VALUE = 3
    }

    /// <summary>
    /// Const members, unlike enum members, can serve as byte case labels or be compared with a byte
    /// without a cast.
    /// </summary>
    public static class FunctionCodes
    {
        public const byte READ_COILS = Request.read_coils;
        public const byte READ_DISCRETE_INPUTS = Request.read_discrete_inputs;
        public const byte READ_HOLDING_REGISTERS = Request.read_holding_registers;
        public const byte READ_INPUT_REGISTERS = Request.read_input_registers;
        public const byte WRITE_SINGLE_COIL = Request.write_single_coil;
        public const byte WRITE_SINGLE_REGISTER = Request.write_single_register;
        public const byte READ_EXCEPTION_STATUS = Request.read_exception_status_coils;
        public const byte DIAGNOSTIC = Request.diagnostic;
        /// <summary>
        /// GET_COMM_EVENT_COUNTER has no member in FUNCTION_CODE.
        /// </summary>
        public const byte GET_COMM_EVENT_COUNTER = Request.get_comm_event_counter;
        public const byte WRITE_MULTIPLE_COILS = Request.write_multiple_coils;
        public const byte WRITE_MULTIPLE_REGISTERS = Request.write_multiple_registers;
        public const byte READ_WRITE_MULTIPLE_REGISTERS = Request.read_write_multiple_registers;
    }

    /// <summary>
    /// Holds the same sub-function values as SUBFUNCTION_CODE, with several named SERVER where the
    /// enum says SLAVE.
    /// </summary>
    public static class SubFunctionCodes
    {
        public const ushort RETURN_QUERY_DATA = Request.return_query_data;
        public const ushort RESTART_COMMUNICATIONS_OPTION = Request.restart_communication_option;
        public const ushort RETURN_DIAGNOSTICS_REGISTER = Request.return_diagnostic_register;
        public const ushort FORCE_LISTEN_ONLY_MODE = Request.force_listen_only_mode;
        public const ushort CLEAR_COUNTERS_REGISTERS = Request.clear_counters_and_diagnostic_register;
        public const ushort RETURN_BUS_MESSAGE_COUNT = Request.return_bus_message_count;
        public const ushort RETURN_BUS_COMM_ERROR_COUNT = Request.return_bus_communication_error_count;
        public const ushort RETURN_BUS_EXCEPTION_ERROR_COUNT = Request.return_bus_exception_error_count;
        public const ushort RETURN_SERVER_MESSAGE_COUNT = Request.return_slave_message_count;
        public const ushort RETURN_SERVER_NO_RESPONSE_COUNT = Request.return_slave_no_response_count;
        public const ushort RETURN_SERVER_NAK_COUNT = Request.return_slave_nak_count;
        public const ushort RETURN_SERVER_BUSY_COUNT = Request.return_slave_busy_count;
        public const ushort RETURN_BUS_CHAR_OVERRUN_COUNT = Request.return_bus_character_and_overrun_count;
        /// <summary>
        /// RETURN_OVERRUN_ERROR_COUNT holds the same value as CLEAR_OVERRUN_COUNTER_AND_FLAG in the
        /// enum, not that of RETURN_BUS_CHAR_OVERRUN_COUNT.
        /// </summary>
        public const ushort RETURN_OVERRUN_ERROR_COUNT = Request.clear_overrun_counter_and_flag;
    }
}
