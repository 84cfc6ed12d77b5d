/*
 * Holds the fields of one Modbus TCP response and turns them into a byte frame. A constructor
 * matching the response shape fills the fields, then buildMessageFrame picks a layout from the
 * function code. Codes above 0x7F go to the exception layout, several standard codes are handed to
 * MsgResponse builders, and the rest go to this class's own build methods. Those own methods
 * follow one pattern: set _length, prepend the header from buildMbapHeader, append the function
 * code and data, and keep the result in _frame. The string methods then read the stored fields and
 * _frame to produce readable dumps.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;




namespace calmeDor.Communication.Messages
{
    /// <summary>
    /// One instance describes one response. Which fields matter depends on _function_code, and the
    /// constructor used must fill the fields that the chosen build path reads.
    /// </summary>
    public class Response
    {
        private ushort _transactionID;
        private ushort _protocol;
        private ushort _length;
        private byte _id;
        /// <summary>
        /// Byte count of the data section, as written after the function code in read frames.
        /// </summary>
        private byte _count;

        private byte _function_code;
        private ushort _sub_function_code;

        private ushort _starting_address;
        private ushort _quantity;
        /// <summary>
        /// Status word of a comm event counter reply, filled only by the two-ushort constructor
        /// when the code is GET_COMM_EVENT_COUNTER.
        /// </summary>
        private ushort _status;

        private byte _exception_code;

        /// <summary>
        /// One element per coil or input, read as 0 or 1 by the bit-packing builders.
        /// </summary>
        private byte[] _boolean_response;
        private ushort[] _short_response;
        private byte[] _byte_response;

        /// <summary>
        /// Set only by this class's own build methods. After buildMessageFrame takes a MsgResponse
        /// path, _frame still holds an older frame or null, and toString then reports "no
        /// response".
        /// </summary>
        private byte[] _frame;


        public Response()
        {

        }

        /// <summary>
        /// Suits bit responses such as coil or discrete input reads. _starting_address stays 0, so
        /// a WRITE_SINGLE_COIL response needs the constructor that also takes an address.
        /// </summary>
        public Response(ushort tID, byte id, byte fc, byte[] br)
        {
            _transactionID = tID;
            _id = id;
            _function_code = fc;

            _boolean_response = br;
        }

        /// <summary>
        /// Keeps val only for the listed function codes, general registers (30) among them. For
        /// any other code _short_response stays null, and a later build that indexes it will throw.
        /// </summary>
        public Response(ushort tID, byte id, byte fc, ushort[] val)
        {
            _transactionID = tID;
            _id = id;
            _function_code = fc;

            if (_function_code == Messages.FunctionCodes.READ_HOLDING_REGISTERS
                || _function_code == Messages.FunctionCodes.READ_INPUT_REGISTERS
                || _function_code == Messages.FunctionCodes.WRITE_SINGLE_COIL
                || _function_code == Messages.FunctionCodes.READ_WRITE_MULTIPLE_REGISTERS
                || _function_code == Request.read_general_registers
                )
            {
                _short_response = val;
            }

        }


        /// <summary>
        /// Address plus bit values, as read by the WRITE_SINGLE_COIL build case:
        /// _boolean_response[0] gives the coil state.
        /// </summary>
        public Response(ushort tID, byte id, byte fc, ushort st, byte[] br)
        {
            _transactionID = tID;
            _id = id;
            _function_code = fc;

            _starting_address = st;
            _boolean_response = br;
        }

        /// <summary>
        /// Stores val for any function code, unlike the ushort[] constructor above. This makes it
        /// the one to use for WRITE_SINGLE_REGISTER, whose build reads both the address and
        /// _short_response[0].
        /// </summary>
        public Response(ushort tID, byte id, byte fc, ushort st, ushort[] val)
        {
            _transactionID = tID;
            _id = id;
            _function_code = fc;
            _starting_address = st;
            _short_response = val;
        }

        /// <summary>
        /// The meaning of sfc_st and val depends on fc. For DIAGNOSTIC they are sub-function and
        /// data word, for GET_COMM_EVENT_COUNTER status and count, and otherwise starting address
        /// and quantity. In that last case the one-element _short_response stays at 0.
        /// </summary>
        public Response(ushort tID, byte id, byte fc, ushort sfc_st, ushort val)
        {
            _transactionID = tID;
            _id = id;
            _function_code = fc;

            _short_response = new ushort[1];

            if (_function_code == Messages.FunctionCodes.DIAGNOSTIC)
            {
                _sub_function_code = sfc_st;
                _short_response[0] = val;

            }
            else if (_function_code == Messages.FunctionCodes.GET_COMM_EVENT_COUNTER)
            {
                _status = sfc_st;
                _short_response[0] = val;
            }
            else
            {
                _starting_address = sfc_st;
                _quantity = val;
            }

        }


        /// <summary>
        /// fc must already carry the high bit, for example 0x83 rather than 0x03, because
        /// buildMessageFrame takes the exception path only when the code is above 0x7F.
        /// </summary>
        public Response(ushort tID, byte id, byte fc, byte ex)
        {
            _transactionID = tID;
            _id = id;
            _function_code = fc;

            _exception_code = ex;
        }


        /// <summary>
        /// Returns the frame built for _function_code and throws for an unknown function code or
        /// diagnostic sub-code. Only the paths through this class's own build methods also update
        /// _frame and _length.
        /// </summary>
        public byte[] buildMessageFrame()
        {
            byte[] frame;

            MsgResponse mr = new MsgResponse();

            // The check comes before the switch, so every exception code bypasses it, including
            // one equal to a regular code plus 0x80.
            if (_function_code > 0x7F)
            {
                return buildExceptionFrame();
            }

            switch (_function_code)
            {
                case FunctionCodes.READ_COILS:
                    frame = mr.ReadCoilsResponse_Build(_transactionID, _id, _boolean_response);
                    break;
                case FunctionCodes.READ_DISCRETE_INPUTS:
                    frame = mr.ReadDiscreteInputsResponse_Build(_transactionID, _id, _boolean_response);
                    break;
                case FunctionCodes.READ_HOLDING_REGISTERS:
                    frame = mr.ReadHoldingRegistersResponse_Build(_transactionID, _id, _short_response);
                    break;
                case FunctionCodes.READ_INPUT_REGISTERS:
                    frame = mr.ReadInputRegistersResponse_Build(_transactionID, _id, _short_response);
                    break;
                // The general register codes (30 and 31) reuse the generic register-read and
                // write-echo layouts.
                case Request.read_general_registers:
                    frame = buildReadShortFrame();
                    break;
                case FunctionCodes.WRITE_SINGLE_COIL:
                    // Reads _boolean_response[0], so this response must have been built with a
                    // byte array.
                    frame = mr.WriteSingleCoilResponse_Build(_transactionID, _id, _starting_address, _boolean_response[0]);
                    break;
                case FunctionCodes.WRITE_SINGLE_REGISTER:
                    frame = mr.WriteSingleRegisterResponse_Build(_transactionID, _id, _starting_address, _short_response[0]);
                    break;
                case FunctionCodes.READ_EXCEPTION_STATUS:
                    frame = buildReadExceptionStatusCoilsFrame();
                    break;
                case FunctionCodes.DIAGNOSTIC:
                    // The listed sub-codes all share one echo layout: sub-code word, then one data
                    // word. Any other sub-code throws instead of producing a frame.
                    switch (_sub_function_code)
                    {
                        case SubFunctionCodes.RETURN_QUERY_DATA:
                        case SubFunctionCodes.RESTART_COMMUNICATIONS_OPTION:
                        case SubFunctionCodes.RETURN_DIAGNOSTICS_REGISTER:
                        case SubFunctionCodes.FORCE_LISTEN_ONLY_MODE:
                        case SubFunctionCodes.CLEAR_COUNTERS_REGISTERS:
                        case SubFunctionCodes.RETURN_BUS_MESSAGE_COUNT:
                        case SubFunctionCodes.RETURN_BUS_COMM_ERROR_COUNT:
                        case SubFunctionCodes.RETURN_BUS_EXCEPTION_ERROR_COUNT:
                        case SubFunctionCodes.RETURN_SERVER_MESSAGE_COUNT:
                        case SubFunctionCodes.RETURN_SERVER_NO_RESPONSE_COUNT:
                        case SubFunctionCodes.RETURN_SERVER_NAK_COUNT:
                        case SubFunctionCodes.RETURN_SERVER_BUSY_COUNT:
                        case SubFunctionCodes.RETURN_BUS_CHAR_OVERRUN_COUNT:
                        case SubFunctionCodes.RETURN_OVERRUN_ERROR_COUNT:
                            frame = buildDiagnosticFrame();
                            break;
                        default:
                            throw new Exception("Build Request Error: Function Sub Code " + _sub_function_code + " unknown");
                    }
                    break;
                case FunctionCodes.GET_COMM_EVENT_COUNTER:
                    frame = buildGetCommEventCounterFrame();
                    break;
                case FunctionCodes.WRITE_MULTIPLE_COILS:
                    frame = mr.WriteMultipleCoilsResponse_Build(_transactionID, _id, _starting_address, _quantity);
                    break;
                case FunctionCodes.WRITE_MULTIPLE_REGISTERS:
                    frame = mr.WriteMultipleRegistersResponse_Build(_transactionID, _id, _starting_address, _quantity);
                    break;
                // Code 31 answers with the address and quantity echo, so _starting_address and
                // _quantity must be set, as the two-ushort constructor does for codes other than
                // DIAGNOSTIC and GET_COMM_EVENT_COUNTER.
                case Request.write_general_registers:
                    frame = buildWriteMultipleFrame();
                    break;
                case FunctionCodes.READ_WRITE_MULTIPLE_REGISTERS:
                    frame = mr.ReadWriteMultipleRegistersResponse_Build(_transactionID, _id, _short_response);
                    break;

               default:
                   throw new Exception("Build Request Error: Function Code " + _function_code + " unknown");

            }

            return frame;
        }

        /// <summary>
        /// Writes the 7-byte header as transaction ID, protocol, length, then unit ID, each 16-bit
        /// field high byte first. It also sets _length and _protocol, so headerString shows
        /// whatever the last built frame used.
        /// </summary>
        public byte[] buildMbapHeader(ushort length)
        {
            _length = length;
            _protocol = 0;

            byte[] frame = new byte[7];

            byte[] temp16 = Modbus.GetBytes(_transactionID);

            byte[] temp1 = Modbus.GetBytes(_length);
            byte[] temp2 = Modbus.GetBytes(_protocol);

            frame[0] = temp16[0];
            frame[1] = temp16[1];

            frame[2] = temp2[0];
            frame[3] = temp2[1];

            frame[4] = temp1[0];
            frame[5] = temp1[1];

            frame[6] = _id;

            return frame;
        }


        /// <summary>
        /// Packs coils eight to a byte, coil 0 in the lowest bit. Example: 10 coils give 10 / 8 = 1
        /// with remainder 2, so _count = 2 and _length = 3 + 2 = 5.
        /// </summary>
        public byte[] buildReadBooleanFrame()
        {
            List<byte> frame = new List<byte>();
            int b;


            // _count is a byte, so more than 2040 coils (255 data bytes) wrap around.
            _count = (byte)(_boolean_response.Length / 8);

            if ((_boolean_response.Length % 8) != 0)
            {
                _count++;
            }

            _length = (ushort)(3 + _count);

            byte[] data = new byte[_count];

            for (int i = 0; i < _boolean_response.Length; i++)
            {
                // Assumes 0 or 1. A value of 2 at index 0 would set bit 1 and collide with coil 1.
                b = _boolean_response[i] << i % 8;
                data[i / 8] |= (byte)b;
            }

            frame.AddRange(buildMbapHeader(_length));
            frame.Add(_function_code);
            frame.Add(_count);

            frame.AddRange(data);

            _frame = frame.ToArray();

            return _frame;

        }

        /// <summary>
        /// Each register takes two bytes. Example: 3 registers give _count = 6 and _length = 3 + 6
        /// = 9 (unit id, function code and count before the values).
        /// </summary>
        public byte[] buildReadShortFrame()
        {
            List<byte> frame = new List<byte>();

            byte[] temp16;

            // _count is a byte, so 128 or more registers (256 bytes) wrap around.
            _count = (byte)(_short_response.Length * 2);

            _length = (ushort)(3 + _count);

            frame.AddRange(buildMbapHeader(_length));
            frame.Add(_function_code);
            frame.Add(_count);



            for (int i = 0; i < _short_response.Length; i++)
            {
                // Register bytes go high byte first, the same as the header fields.
                temp16 = Modbus.GetBytes(_short_response[i]);
                frame.AddRange(temp16);
            }

            _frame = frame.ToArray();

            return _frame;

        }

        /// <summary>
        /// Length 6 covers unit id, function code, two address bytes and two value bytes.
        /// </summary>
        public byte[] buildWriteSingleCoilFrame()
        {
            List<byte> frame = new List<byte>();

            frame.AddRange(buildMbapHeader(6));
            frame.Add(_function_code);

            byte[] temp1 = Modbus.GetBytes(_starting_address);
            byte[] temp2 = new byte[2] { 0, 0 };

            // Only exactly 1 counts as on and is sent as 0xFF 0x00. Every other value is sent as
            // 0x00 0x00.
            if (1 == _boolean_response[0])
            {
                temp2[0] = 0xff;

            }
            frame.AddRange(temp1);
            frame.AddRange(temp2);

            _frame = frame.ToArray();

            return _frame;


        }
        public byte[] buildWriteSingleRegisterFrame()
        {
            List<byte> frame = new List<byte>();

            frame.AddRange(buildMbapHeader(6));
            frame.Add(_function_code);

            byte[] temp1 = Modbus.GetBytes(_starting_address);
            byte[] temp2 = Modbus.GetBytes(_short_response[0]);

            frame.AddRange(temp1);
            frame.AddRange(temp2);

            _frame = frame.ToArray();

            return _frame;


        }

        /// <summary>
        /// Packs one bit a coil, so the eight exception status coils fill the single status byte.
        /// </summary>
        public byte[] buildReadExceptionStatusCoilsFrame()
        {
            List<byte> frame = new List<byte>();

            _length = 3;


            // Here any nonzero entry counts as set. BitArray.CopyTo puts entry 0 in the lowest
            // bit, and fewer than eight entries leave the upper bits 0.
            BitArray b = new BitArray(_boolean_response.Select(c => c != 0).ToArray());
            byte[] temp = new byte[1];

            // More than eight entries do not fit the one-byte destination, and CopyTo throws.
            b.CopyTo(temp, 0);


            frame.AddRange(buildMbapHeader(_length));
            frame.Add(_function_code);
            frame.AddRange(temp);

            _frame = frame.ToArray();


            return _frame;

        }
        /// <summary>
        /// Length 6 covers unit id, function code, the sub-function word and one data word. Only
        /// _short_response[0] is sent, whatever the array length.
        /// </summary>
        public byte[] buildDiagnosticFrame()
        {
            List<byte> frame = new List<byte>();

            _length = 6;

            byte[] temp1 = Modbus.GetBytes(_short_response[0]);
            

            frame.AddRange(buildMbapHeader(_length));
            frame.Add(_function_code);

            byte[] temp2 = Modbus.GetBytes(_sub_function_code);
            frame.AddRange(temp2);
            frame.AddRange(temp1);

            _frame = frame.ToArray();

            return _frame;
        }

        /// <summary>
        /// The status word comes before the event count in the frame, and both are two bytes,
        /// giving the fixed length 6.
        /// </summary>
        public byte[] buildGetCommEventCounterFrame()
        {
            List<byte> frame = new List<byte>();

            _length = 6;

            frame.AddRange(buildMbapHeader(_length));
            frame.Add(_function_code);

            byte[] temp1 = Modbus.GetBytes(_status);
            frame.AddRange(temp1);

            byte[] temp2 = Modbus.GetBytes(_short_response[0]);
            frame.AddRange(temp2);

            _frame = frame.ToArray();

            return _frame;
        }
        /// <summary>
        /// Echoes where the write started and how many items it covered, with no data values.
        /// </summary>
        public byte[] buildWriteMultipleFrame()
        {
            List<byte> frame = new List<byte>();


            byte[] temp1 = Modbus.GetBytes(_starting_address);
            byte[] temp2 = Modbus.GetBytes(_quantity);

            _length = 6;

            frame.AddRange(buildMbapHeader(_length));
            frame.Add(_function_code);

            frame.AddRange(temp1);
            frame.AddRange(temp2);

            _frame = frame.ToArray();

            return _frame;
        }

        /// <summary>
        /// Uses the same address-and-quantity echo layout as buildWriteMultipleFrame, not the
        /// register list.
        /// </summary>
        public byte[] buildReadWriteMultipleRegistersFrame()
        {
            List<byte> frame = new List<byte>();


            byte[] temp1 = Modbus.GetBytes(_starting_address);
            byte[] temp2 = Modbus.GetBytes(_quantity);

            _length = 6;

            frame.AddRange(buildMbapHeader(_length));
            frame.Add(_function_code);

            frame.AddRange(temp1);
            frame.AddRange(temp2);

            _frame = frame.ToArray();

            return _frame;
        }

        /// <summary>
        /// Length 3 covers unit id, the function code with its high bit set, and the exception
        /// code.
        /// </summary>
        public byte[] buildExceptionFrame()
        {
            List<byte> frame = new List<byte>();

            _length = 3;

            frame.AddRange(buildMbapHeader(_length));
            frame.Add(_function_code);
            frame.Add(_exception_code);

            _frame = frame.ToArray();

            return _frame;

        }

        /// <summary>
        /// protocol and len show what the last build of this instance wrote, and stay 0 if nothing
        /// was built and the properties were not set.
        /// </summary>
        public string headerString()
        {
            string s = "";


            s += "tID:" + _transactionID + Environment.NewLine;
            s += "protocol:" + _protocol + Environment.NewLine;
            s += "len:" + _length + Environment.NewLine;
            s += "id:" + _id + Environment.NewLine;
            s += "function code:" + _function_code + Environment.NewLine;

            return s;

        }

        public string toString()
        {
            if (_frame == null)
            {
                return "no response";
            }

            string s = headerString();


            // Starts at index 8, skipping the 7 header bytes and the function code at index 7. For
            // example, a 9-byte exception frame prints only byte[8], the exception code.
            for (int i = 8; i < _frame.Length; i++)
            {
                s += "byte[" + i + "]=" + _frame[i] + Environment.NewLine;
            }

            return s;

        }

        /// <summary>
        /// Dumps the request-side fields, which is why it shows sub-code, count, address and
        /// quantity rather than frame bytes.
        /// </summary>
        public string toString2()
        {
            string s = headerString();

            s += "sub:" + _sub_function_code + Environment.NewLine;


            s += "count:" + _count + Environment.NewLine;

            s += "st:" + _starting_address + Environment.NewLine;
            s += "qt:" + _quantity + Environment.NewLine;


            return s;

        }

        /// <summary>
        /// Labels each value with its absolute address. With st = 100, element 2 of a coil read
        /// prints as "CO[102]=...". Unlisted codes get no prefix, so a line reads like "102]=1".
        /// </summary>
        public string bool_response_string(ushort st)
        {
            string type="";
            string str = "";

            if (_function_code == FunctionCodes.READ_COILS)
            {
                type = "CO[";
            }
            else if (_function_code == FunctionCodes.READ_DISCRETE_INPUTS)
            {
                type = "DI[";
            }
            else if (_function_code == FunctionCodes.READ_EXCEPTION_STATUS)
            {
                type = "EX[";
            }
            else if (_function_code == FunctionCodes.DIAGNOSTIC && _sub_function_code==SubFunctionCodes.RETURN_DIAGNOSTICS_REGISTER)
            {
                type = "DR[";
            }

            for (int i = 0; i < _boolean_response.Length; i++)
            {
                // i + st is int arithmetic, so labels past 65535 do not wrap.
                str += type + (i + st) + "]=" + _boolean_response[i] + Environment.NewLine;
            }


            return str;
        }

        public string short_response_string(ushort st)
        {

            string type = "";
            string str = "";

            if (_function_code == FunctionCodes.READ_HOLDING_REGISTERS || _function_code == FunctionCodes.READ_WRITE_MULTIPLE_REGISTERS)
            {
                type = "HR[";
            }
            else if (_function_code == FunctionCodes.READ_INPUT_REGISTERS)
            {
                type = "IR[";
            }
            else if (_function_code == FunctionCodes.DIAGNOSTIC)
            {
                type = "DATA[";
            }



            // Throws if _short_response is null, for example after the exception constructor.
            for (int i = 0; i < _short_response.Length; i++)
            {
                str += type + (i + st) + "]=" + _short_response[i] + Environment.NewLine;
            }

            return str;

        }

        /// <summary>
        /// Uses the request's starting_address as the label offset so that response values line up
        /// with the addresses that were asked for. Codes with no value list, such as writes and
        /// exceptions, yield an empty string.
        /// </summary>
        public string response_string(Request r)
        {
            string str = "";

            
            
            if (_function_code== FunctionCodes.READ_COILS || _function_code== FunctionCodes.READ_DISCRETE_INPUTS ||
                _function_code== FunctionCodes.READ_EXCEPTION_STATUS ||
                (_function_code==FunctionCodes.DIAGNOSTIC && _sub_function_code ==SubFunctionCodes.RETURN_DIAGNOSTICS_REGISTER))
            {
                str += this.bool_response_string(r.starting_address);
            }
            else if (_function_code==FunctionCodes.READ_HOLDING_REGISTERS||_function_code== FunctionCodes.READ_INPUT_REGISTERS ||
                _function_code== FunctionCodes.READ_WRITE_MULTIPLE_REGISTERS)
            {
                str += this.short_response_string(r.starting_address);
            }
            else
            {
                str = "";
            }

            return str;
        }




  	/** Transaction ID used for pairing the requests and the responses.*/
        public ushort transactionID
        {
            get { return _transactionID; }
            set { _transactionID = value; }
        }
  	/** Protocol identifier, it is always 0 for Modbus. */
        public ushort protocol
        {
            get { return _protocol; }
            set { _protocol = value; }
        }
  	/** Total length of bytes to follow in the PDU.*/
        public ushort length
        {
            // buildMbapHeader overwrites this on every build, so a value set here lasts only until
            // the next frame is built.
            get { return _length; }
            set { _length = value; }
        }
  	/** Slave ID describes the intended PLC to receive a message.*/
        public byte id
        {
            get { return _id; }
            set { _id = value; }
        }

        public byte function_code
        {
            get { return _function_code; }
            set { _function_code = value; }
        }

        public byte[] boolean_response
        {
            get { return _boolean_response; }
            set { _boolean_response = value; }

        }
        public ushort[] short_response
        {
            get { return _short_response; }
            set { _short_response = value; }
        }
        public byte[] byte_response
        {
            get { return _byte_response; }
            set { _byte_response = value; }
        }

        public ushort starting_address
        {
            get { return _starting_address; }
            set { _starting_address = value; }
        }

        public ushort quantity
        {
            get { return _quantity; }
            set { _quantity = value; }
        }
    }
}
