/*
 * Holds one Modbus request, which either a constructor builds from a function code and arguments
 * or parseMessage fills in from a received frame. parseMessage reads the header fields and
 * function code, then hands off to one parse method per function, and each of these wraps the
 * frame in a MsgRequest and copies out addresses, quantities and values. Only the fields used by
 * that function are written, and the others keep earlier values. buildMbapHeader goes the other
 * way and turns the stored transaction ID, length and unit id into the seven-byte header, while
 * the string methods dump the state for logging.
 */
using System;

namespace calmeDor.Communication.Messages
{
    /// <summary>
    /// Fields start at zero or null, and which of them mean anything depends on function_code.
    /// </summary>
    public class Request
    {
        /// <summary>
        /// Counts and byte lengths kept as constants. None of them is read by the methods of this
        /// class.
        /// </summary>
        public const Byte number_exception_status_coils = 8;
        public const Byte number_diagnostic_register_bits = 16;
        public const Byte counter_numbers = 9;

        public const Byte length_mbap_header = 6;
        public const Byte length_read = 6;
        public const Byte length_write_single = 6;
        public const Byte length_read_exception_status_coils = 2;
        public const Byte length_return_query_data = 6;
        public const Byte length_clear_conter_and_diagnostic_register = 6;
        public const Byte length_clear_overrun_counter_and_flag = 6;
        public const Byte length_return_bus_message_count = 4;
        public const Byte length_force_listen_only_mode = 5;
        public const Byte length_restart_communication_option = 5;
        public const Byte length_return_diagnostic_register = 6;
        public const Byte length_return_diagnostic_frame = 5;
        public const Byte length_get_comm_event_counter = 2;
        public const Byte length_get_comm_event_log = 2;
        public const Byte length_diagnostic = 6;

        /// <summary>
        /// Function codes matched in parseMessage and the constructors. Code 30 is parsed like the
        /// other reads and code 31 like write_multiple_registers.
        /// </summary>
        public const Byte read_coils = 1;
        public const Byte read_discrete_inputs = 2;
        public const Byte read_holding_registers = 3;
        public const Byte read_input_registers = 4;
        public const Byte write_single_coil = 5;
        public const Byte write_single_register = 6;
        public const Byte read_exception_status_coils = 7;
        public const Byte diagnostic = 8;
        public const Byte get_comm_event_counter = 11;
        public const Byte write_multiple_coils = 15;
        public const Byte write_multiple_registers = 16;
        public const Byte read_write_multiple_registers = 23;
        public const Byte read_general_registers = 30;
        public const Byte write_general_registers = 31;

        /// <summary>
        /// Sub-function codes of the diagnostic function (8). parseMessage parses a body field only
        /// for return_query_data.
        /// </summary>
        public const UInt16 return_query_data=0;
        public const UInt16 restart_communication_option=1;
        public const UInt16 return_diagnostic_register=2;
        public const UInt16 change_ascii_input_delimiter=3;
        public const UInt16 force_listen_only_mode=4; 
        public const UInt16 clear_counters_and_diagnostic_register=10;
        public const UInt16 return_bus_message_count=11;
        public const UInt16 return_bus_communication_error_count=12;
        public const UInt16 return_bus_exception_error_count=13;
        public const UInt16 return_slave_message_count=14;
        public const UInt16 return_slave_no_response_count=15;
        public const UInt16 return_slave_nak_count = 16;
        public const UInt16 return_slave_busy_count = 17;
        public const UInt16 return_bus_character_and_overrun_count = 18;
        public const UInt16 clear_overrun_counter_and_flag=20;

        /// <summary>
        /// Header fields: transaction ID, protocol, length and unit id (_id), in the order
        /// buildMbapHeader writes them.
        /// </summary>
        UInt16 _transactionID;

        UInt16 _protocol;

        UInt16 _length;

        Byte _id;

        Byte _function_code;

        /// <summary>
        /// _sub_function_code and _data are used only by the diagnostic function. Other functions
        /// use _starting_address and _quantity instead.
        /// </summary>
        UInt16 _sub_function_code;

        UInt16 _starting_address;

        UInt16 _quantity;

        /// <summary>
        /// Byte count read from a multiple-write or read/write frame.
        /// </summary>
        Byte _count;

        UInt16 _data;

        /// <summary>
        /// Write range of the combined read/write function. Only its constructor sets these, and
        /// parsing never fills them.
        /// </summary>
        UInt16 _write_starting_address;

        UInt16 _write_quantity;

        /// <summary>
        /// _bool_value holds coil values and _short_value register values. Parse methods size them
        /// by _quantity, or to one element for single writes.
        /// </summary>
        Byte[] _bool_value;

        UInt16[] _short_value;

        /// <summary>
        /// Frame last passed to parseMessage, kept for toString.
        /// </summary>
        Byte[] _frame;

        /// <summary>
        /// default constructor
        /// </summary>
        public Request()
        {
        }
    
    
        /// <summary>
        /// constructor for diagnostic functions 
        /// </summary>
        /// <param name="st_sfc">subfunction or starting address</param>
        /// <param name="qt_dt">data or quantity</param>
        public Request(Byte fc, UInt16 st_sfc, UInt16 qt_dt)
        {
            // For function 8 the two numbers are the sub-function and data. For any other code
            // they become the starting address and quantity, as a read request needs.
            _function_code = fc;
            if(_function_code==diagnostic)
            {
                _sub_function_code = st_sfc;
                _data= qt_dt;
            }
            else
            {
                _starting_address = st_sfc;
                _quantity=qt_dt;
            }
        }

    
    
        /// <summary>
        /// constructor for write single coil function
        /// </summary>
        /// <param name="s">starting address</param>
        /// <param name="v">value</param>
        public Request(byte fc, UInt16 s, Byte[] v)
        {
            // Quantity is taken from the array length only for write_multiple_coils; five values
            // give quantity 5. For any other code quantity stays 0.
            _transactionID=0;
            _function_code = fc;
            _starting_address =s;
            _bool_value=v;
            if(_function_code == write_multiple_coils)
            {
                    _quantity = (UInt16)_bool_value.Length;
            }
        }
    
    
    
        /// <summary>
        /// constructor for write single register coil function
        /// </summary>
        /// <param name="s">starting address</param>
        /// <param name="v">value</param>
        public Request(byte fc, UInt16 s, UInt16[] v)
        {
            // Same rule as the coil constructor: quantity comes from v.Length only for
            // write_multiple_registers.
            _function_code = fc;
            _starting_address = s;
            _short_value = v;
            if (_function_code == write_multiple_registers)
            {
                _quantity = (UInt16)_short_value.Length;
            }
        }
    
    
    
        /// <summary>
        /// constructor for read write multiple registers function
        /// </summary>
        /// <param name="s">starting address</param>
        /// <param name="v">value</param>
        public Request(byte fc, UInt16 s, UInt16 q, UInt16 sw, UInt16 qw, UInt16[] v)
        {
            // Stores both ranges as given. The quantities are not checked against v.Length.
            _function_code = fc;
            _starting_address = s;
            _quantity = q;
            _write_starting_address = sw;
            _write_quantity = qw;
            _short_value = v;
        }
    
    
    
        /// <summary>
        /// constructor for return exception coil functions
        /// </summary>
        public Request(Byte fc) 
        {
            // Sets nothing else, so every address, quantity and value field stays zero or null.
            _function_code = fc;
        }
    
        /// <summary>
        /// Header fields are always overwritten and _sub_function_code is reset to 0, but
        /// function-specific fields are set only by the branch taken. Reusing one Request for
        /// several frames can therefore keep values from an earlier frame. The sub-function is read
        /// at offset 8, right after the function code at offset 7 in Modbus TCP layout.
        /// </summary>
        public void parseMessage(byte []frame)
        {
            _frame=frame;
            _transactionID=Messages.Modbus.Modbus_GetTransactionID(frame);
            _protocol=Messages.Modbus.Modbus_GetProtocol(frame);
            _id = Messages.Modbus.Modbus_GetID(frame);
            _sub_function_code = 0;
            _function_code = Messages.Modbus.Modbus_GetFunctionCode(frame);
            if(_function_code==diagnostic)
                _sub_function_code=Modbus.ToUInt16(frame,8);
            switch(_function_code)
            {
                case read_coils:
                    parseReadRequest(frame);
                    break;
                case read_discrete_inputs:
                    parseReadRequest(frame);
                    break;
                case read_holding_registers:
                    parseReadRequest(frame);
                    break;
                case read_general_registers:
                    parseReadRequest(frame);
                    break;
                case read_input_registers:
                    parseReadRequest(frame);
                    break;
                case write_single_coil:
                    parseWriteSingleCoilRequest(frame);
                    break;
                case write_single_register:
                    parseWriteSingleRegisterRequest(frame);
                    break;
                case diagnostic:
                    // Apart from return_query_data, every sub-function, known or not, leaves the
                    // body unparsed.
                    switch(_sub_function_code)
                    {
                        case return_query_data:
                            parseReturnQueryData(frame);
                            break;
                        case restart_communication_option:
                            break;
                        case return_diagnostic_register:
                            break;
                        case change_ascii_input_delimiter:
                            break;
                        case force_listen_only_mode:
                            break;
                        case clear_counters_and_diagnostic_register:
                            break;
                        case return_bus_message_count:
                            break;
                        case return_bus_communication_error_count:
                            break;
                        case return_bus_exception_error_count:
                            break;
                        case return_slave_message_count:
                            break;
                        case return_slave_no_response_count:
                            break;
                        case return_slave_nak_count:
                            break;
                        case return_slave_busy_count:
                            break;
                        case return_bus_character_and_overrun_count:
                            break;
                        case clear_overrun_counter_and_flag:
                            break;
                        default:
                            break;
                    }
                    break;
                case write_multiple_coils:
                    parseWriteMultipleCoilsRequest(frame);
                    break;
                case write_multiple_registers:
                    parseWriteMultipleRegistersRequest(frame);
                    break;
                case write_general_registers:
                    parseWriteMultipleRegistersRequest(frame);
                    break;
                case read_write_multiple_registers:
                     parseReadWriteMultipleRegistersRequest(frame);
                     break;
                // An unknown function code keeps only the header fields.
                default:
                    break;
            }
        }

        /// <summary>
        /// Shared by every read function. Only the starting address and quantity are copied, and
        /// the other fields are left untouched.
        /// </summary>
        public void parseReadRequest(Byte []frame)
        {
            Messages.MsgRequest msg = new MsgRequest();
            msg.ReadRequest_Set(frame);
            _starting_address=msg.ReadRequest_GetStartingAddress();
            _quantity = msg.ReadRequest_GetQuantity();
        }

      

        /// <summary>
        /// The single value is stored as a one-element array, so single and multiple coil writes
        /// both fill _bool_value.
        /// </summary>
        public void parseWriteSingleCoilRequest(Byte []frame)
        {
            Messages.MsgRequest msg = new MsgRequest();
            msg.WriteSingleCoilRequest_Set(frame);
            _starting_address=msg.WriteSingleCoilRequest_GetStartingAddress();
            _bool_value = new Byte[1];
            _bool_value[0]=msg.WriteSingleCoilRequest_GetValue();
        }

        public void parseWriteSingleRegisterRequest(Byte []frame)
        {
            Messages.MsgRequest msg = new MsgRequest();
            msg.WriteSingleRegisterRequest_Set(frame);
            _starting_address=msg.WriteSingleRegisterRequest_GetStartingAddress();
            _short_value = new UInt16[1];
            _short_value[0]=msg.WriteSingleRegisterRequest_GetValue();
        }
        
        /// <summary>
        /// The value array is decoded with the quantity read just before, so the order of these
        /// calls matters. _count is stored as read and not compared with the quantity.
        /// </summary>
        public void parseWriteMultipleCoilsRequest(Byte[] frame)
        {
            Messages.MsgRequest msg = new MsgRequest();
            msg.WriteMultipleCoilsRequest_Set(frame);
            _starting_address = msg.WriteMultipleCoilsRequest_GetStartingAddress();
            _quantity = msg.WriteMultipleCoilsRequest_GetQuantity();
            _count = msg.WriteMultipleCoilsRequest_GetCount();
            _bool_value = msg.WriteMultipleCoilsRequest_GetValues(_quantity);
        }

        /// <summary>
        /// Serves both write_multiple_registers and write_general_registers, with the same ordering
        /// rule as the coil version.
        /// </summary>
        public void parseWriteMultipleRegistersRequest(Byte[] frame)
        {
            Messages.MsgRequest msg = new MsgRequest();
            msg.WriteMultipleRegistersRequest_Set(frame);
            _starting_address = msg.WriteMultipleRegistersRequest_GetStartingAddress();
            _quantity = msg.WriteMultipleRegistersRequest_GetQuantity();
            _count = msg.WriteMultipleRegistersRequest_GetCount();
            _short_value = msg.WriteMultipleRegistersRequest_GetValues(_quantity);
        }

        /// <summary>
        /// Copies one starting address, quantity, count and value array. write_starting_address and
        /// write_quantity keep whatever they held before.
        /// </summary>
        public void parseReadWriteMultipleRegistersRequest(Byte[] frame)
        {
            Messages.MsgRequest msg = new MsgRequest();
            msg.ReadWriteMultipleRegistersRequest_Set(frame);
            _starting_address = msg.ReadWriteMultipleRegistersRequest_GetStartingAddress();
            _quantity = msg.ReadWriteMultipleRegistersRequest_GetQuantity();
            _count = msg.ReadWriteMultipleRegistersRequest_GetCount();
            _short_value = msg.ReadWriteMultipleRegistersRequest_GetValues(_quantity);
        }

        public void parseReturnQueryData(Byte[] frame)
        {
            // Return-query-data echoes the two bytes at offsets 10 and 11, right after the
            // sub-function at offsets 8 and 9.
            _data = Modbus.ToUInt16(frame, 10);
        }

        public Byte[] buildMbapHeader(UInt16 length)
        {
            // Stores the given length and forces protocol to 0, so headerString shows these values
            // afterward. The length is used as given, and by Modbus TCP rules it counts the unit
            // id and every byte after it. The byte order of each two-byte field is whatever
            // Modbus.GetBytes produces.
            _length = length;
            _protocol=0;
            Byte[] buffer = new Byte[7];
            Byte[] mbaph_tID = Modbus.GetBytes(_transactionID);
            Byte[] mbaph_length = Modbus.GetBytes(_length);
            Byte[] mbaph_protocol = Modbus.GetBytes(_protocol);
            buffer[0]=mbaph_tID[0];
            buffer[1] = mbaph_tID[1];
            buffer[2] = mbaph_protocol[0];
            buffer[3] = mbaph_protocol[1];
            buffer[4] = mbaph_length[0];
            buffer[5] = mbaph_length[1];
            buffer[6] = _id;
            return buffer;
        }

        public string headerString()
        {
            // Covers the header fields and function code. Both toString and toString2 start with
            // it.
            string sDescription = "";
            sDescription += "tID:" + _transactionID + Environment.NewLine;
            sDescription += "protocol:" + _protocol + Environment.NewLine;
            sDescription += "len:" + _length + Environment.NewLine;
            sDescription += "id:" + _id + Environment.NewLine;
            sDescription += "function code:" + _function_code + Environment.NewLine;
            return sDescription;
        }
        
        public string toString()
        {
            // Prints every byte from offset 8 on, after the header and function code. Returns "no
            // request" until parseMessage has stored a frame.
            if (_frame == null)
                return "no request";
            string sDescription = headerString();
            for (int i = 8; i < _frame.Length; i++)
            {
                sDescription += "byte[" + i + "]=" + _frame[i] + Environment.NewLine;
            }
            return sDescription;
        }

        public string toString2()
        {
            // Reports the decoded fields instead of raw bytes, so it also works for requests built
            // by a constructor, where _frame stays null.
            string sDescription = headerString();
            sDescription += "sub:" + _sub_function_code+ Environment.NewLine;
            sDescription += "count:" + _count + Environment.NewLine;
            sDescription += "st:" + _starting_address + Environment.NewLine;
            sDescription += "qt:" + _quantity + Environment.NewLine;
            return sDescription;
        }

        /// <summary>
        /// Zero unless it is set here or by parseMessage. buildMbapHeader copies it into the
        /// header.
        /// </summary>
        public UInt16 transactionID
        {
            get { return _transactionID; }
            set { _transactionID = value; }
        }
        public UInt16 protocol
        {
            get { return _protocol; }
            set { _protocol = value; }
        }
        public UInt16 length
        {
            get { return _length; }
            set { _length = value; }
        }
        public Byte id
        {
            get { return _id; }
            set { _id = value; }
        }
        public Byte function_code
        {
            get { return _function_code; }
            set { _function_code = value; }
        }
       
        public UInt16 sub_function_code
        {
            get { return _sub_function_code; }
            set { _sub_function_code = value; }
        }

     
        public UInt16 starting_address
        {
            get { return _starting_address; }
            set { _starting_address = value; }
        }
        
        public UInt16 quantity
        {
            get { return _quantity; }
            set { _quantity = value; }
        }

        public UInt16 write_starting_address
        {
            get { return _write_starting_address; }
            set { _write_starting_address = value; }
        }
        
        public UInt16 write_quantity
        {
            get { return _write_quantity; }
            set { _write_quantity = value; }
        }

        /// <summary>
        /// Filled only by the multiple-write and read/write parse methods.
        /// </summary>
        public Byte count
        {
            get { return _count; }
            set { _count = value; }
        }

        /// <summary>
        /// Set by the diagnostic constructor or by parseReturnQueryData.
        /// </summary>
        public UInt16 data
        {
            get { return _data; }
            set { _data = value; }
        }
      
        /// <summary>
        /// Both array properties return and store the array reference and do not copy it.
        /// </summary>
        public Byte[] bool_value
        {
            get { return _bool_value; }
            set { _bool_value = value; }
        }

        public UInt16[] short_value 
        {
            get { return _short_value; }
            set { _short_value = value; }
        }
        

    }
}
