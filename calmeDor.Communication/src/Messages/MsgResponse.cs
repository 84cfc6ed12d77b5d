using System;
using System.Collections.Generic;

namespace calmeDor.Communication.Messages
{
    /// <summary>
    /// Messages RESPONSE class that prepares and manages PDUs
    /// </summary>
    public class MsgResponse
    {
        #region Field lengths and Shifts

        //ReadCoils
        public const byte READCOILS_FUNCTIONCODE                        = 1;
        /// <summary>
        /// The byte-count field is one byte, so a single reply can describe at most 255 bytes of
        /// coil data.
        /// </summary>
        public const byte READCOILSRESPONSE_COUNT_LENGTH                = 0x01;
        public const byte READCOILSRESPONSE_COUNT_SHIFT                 = Modbus.MODBUS_LENGTH;
        public const byte READCOILSRESPONSE_VALUES_SHIFT                = READCOILSRESPONSE_COUNT_SHIFT + READCOILSRESPONSE_COUNT_LENGTH;
        /// <summary>
        /// This is the fixed part only (8 header bytes plus 1 count byte, so 9). The builders add
        /// the packed coil bytes on top of it.
        /// </summary>
        public const byte READCOILSRESPONSE_LENGTH                      = Modbus.MODBUS_LENGTH + READCOILSRESPONSE_COUNT_LENGTH;

        //ReadDiscreteInputs
        public const byte READDISCRETEINPUTS_FUNCTIONCODE               = 2;
        public const byte READDISCRETEINPUTSRESPONSE_COUNT_LENGTH       = 0x01;
        public const byte READDISCRETEINPUTSRESPONSE_COUNT_SHIFT        = Modbus.MODBUS_LENGTH;
        public const byte READDISCRETEINPUTSRESPONSE_VALUES_SHIFT       = READDISCRETEINPUTSRESPONSE_COUNT_SHIFT + READDISCRETEINPUTSRESPONSE_COUNT_LENGTH;
        public const byte READDISCRETEINPUTSRESPONSE_LENGTH             = Modbus.MODBUS_LENGTH + READDISCRETEINPUTSRESPONSE_COUNT_LENGTH;

        //ReadHoldingRegisters
        public const byte READHOLDINGREGISTERS_FUNCTIONCODE             = 3;
        public const byte READHOLDINGREGISTERSRESPONSE_COUNT_LENGTH     = 0x01;
        public const byte READHOLDINGREGISTERSRESPONSE_COUNT_SHIFT      = Modbus.MODBUS_LENGTH;
        public const byte READHOLDINGREGISTERSRESPONSE_VALUES_SHIFT     = READHOLDINGREGISTERSRESPONSE_COUNT_SHIFT + READHOLDINGREGISTERSRESPONSE_COUNT_LENGTH;
        /// <summary>
        /// The fixed part is 9 bytes. Each register then adds 2 bytes, which the builder adds on
        /// top.
        /// </summary>
        public const byte READHOLDINGREGISTERSRESPONSE_LENGTH           = Modbus.MODBUS_LENGTH + READHOLDINGREGISTERSRESPONSE_COUNT_LENGTH;

        //ReadInputRegisters
        public const byte READINPUTREGISTERS_FUNCTIONCODE               = 4;
        public const byte READINPUTREGISTERSRESPONSE_COUNT_LENGTH       = 0x01;
        public const byte READINPUTREGISTERSRESPONSE_COUNT_SHIFT        = Modbus.MODBUS_LENGTH;
        public const byte READINPUTREGISTERSRESPONSE_VALUES_SHIFT       = READINPUTREGISTERSRESPONSE_COUNT_SHIFT + READINPUTREGISTERSRESPONSE_COUNT_LENGTH;
        public const byte READINPUTREGISTERSRESPONSE_LENGTH             = Modbus.MODBUS_LENGTH + READINPUTREGISTERSRESPONSE_COUNT_LENGTH;

        //WriteSingleCoil
        public const byte WRITESINGLECOIL_FUNCTIONCODE                  = 5;
        public const byte WRITESINGLECOILRESPONSE_STARTINGADDRESS_LENGTH= 0x02;
        public const byte WRITESINGLECOILRESPONSE_STARTINGADDRESS_SHIFT = Modbus.MODBUS_LENGTH;
        public const byte WRITESINGLECOILRESPONSE_VALUE_LENGTH          = 0x02;
        public const byte WRITESINGLECOILRESPONSE_VALUE_SHIFT           = WRITESINGLECOILRESPONSE_STARTINGADDRESS_SHIFT + WRITESINGLECOILRESPONSE_STARTINGADDRESS_LENGTH;
        /// <summary>
        /// The coil value field echoes the request's FF 00 or 00 00. Only 0xFF in its first byte
        /// reads back as "on"; any other byte reads back as "off".
        /// </summary>
        public const byte WRITESINGLECOILRESPONSE_VALUE_TRUE            = 0xFF;
        /// <summary>
        /// The layout is 8 header bytes, a 2-byte address and a 2-byte value, so the whole frame is
        /// 12 bytes.
        /// </summary>
        public const byte WRITESINGLECOILRESPONSE_LENGTH                = WRITESINGLECOILRESPONSE_VALUE_SHIFT + WRITESINGLECOILRESPONSE_VALUE_LENGTH;

        //WriteSingleRegister
        public const byte WRITESINGLEREGISTER_FUNCTIONCODE              = 6;
        public const byte WRITESINGLEREGISTERRESPONSE_STARTINGADDRESS_LENGTH    = 0x02;
        public const byte WRITESINGLEREGISTERRESPONSE_STARTINGADDRESS_SHIFT     = Modbus.MODBUS_LENGTH;
        public const byte WRITESINGLEREGISTERRESPONSE_VALUE_LENGTH              = 0x02;
        public const byte WRITESINGLEREGISTERRESPONSE_VALUE_SHIFT               = WRITESINGLEREGISTERRESPONSE_STARTINGADDRESS_SHIFT + WRITESINGLEREGISTERRESPONSE_STARTINGADDRESS_LENGTH;
        /// <summary>
        /// The layout is 8 header bytes, a 2-byte address and a 2-byte value, so the whole frame is
        /// 12 bytes.
        /// </summary>
        public const byte WRITESINGLEREGISTERRESPONSE_LENGTH                    = WRITESINGLEREGISTERRESPONSE_VALUE_SHIFT + WRITESINGLEREGISTERRESPONSE_VALUE_LENGTH;

        //WriteMultipleCoils
        public const byte WRITEMULTIPLECOILS_FUNCTIONCODE                       = 15;
        public const byte WRITEMULTIPLECOILSRESPONSE_ADDRESS_LENGTH             = 0x02;
        public const byte WRITEMULTIPLECOILSRESPONSE_ADDRESS_SHIFT              = Modbus.MODBUS_LENGTH;
        public const byte WRITEMULTIPLECOILSRESPONSE_QUANTITY_LENGTH            = 0x02;
        public const byte WRITEMULTIPLECOILSRESPONSE_QUANTITY_SHIFT             = WRITEMULTIPLECOILSRESPONSE_ADDRESS_SHIFT + WRITEMULTIPLECOILSRESPONSE_ADDRESS_LENGTH;
        /// <summary>
        /// The layout is 8 header bytes, a 2-byte address and a 2-byte quantity, so the whole frame
        /// is 12 bytes.
        /// </summary>
        public const byte WRITEMULTIPLECOILSRESPONSE_LENGTH                     = WRITEMULTIPLECOILSRESPONSE_QUANTITY_SHIFT + WRITEMULTIPLECOILSRESPONSE_QUANTITY_LENGTH;

        //WriteMultipleRegisters
        public const byte WRITEMULTIPLEREGISTERS_FUNCTIONCODE                   = 16;
        public const byte WRITEMULTIPLEREGISTERSRESPONSE_ADDRESS_LENGTH         = 0x02;
        public const byte WRITEMULTIPLEREGISTERSRESPONSE_ADDRESS_SHIFT          = Modbus.MODBUS_LENGTH;
        public const byte WRITEMULTIPLEREGISTERSRESPONSE_QUANTITY_LENGTH        = 0x02;
        public const byte WRITEMULTIPLEREGISTERSRESPONSE_QUANTITY_SHIFT         = WRITEMULTIPLEREGISTERSRESPONSE_ADDRESS_SHIFT + WRITEMULTIPLEREGISTERSRESPONSE_ADDRESS_LENGTH;
        /// <summary>
        /// The frame is 12 bytes, the same size as the WriteMultipleCoils reply.
        /// </summary>
        public const byte WRITEMULTIPLEREGISTERSRESPONSE_LENGTH                 = WRITEMULTIPLEREGISTERSRESPONSE_QUANTITY_SHIFT + WRITEMULTIPLEREGISTERSRESPONSE_QUANTITY_LENGTH;

        //ReadWriteMultipleRegisters
        public const byte READWRITEMULTIPLEREGISTERS_FUNCTIONCODE             = 23;
        public const byte READWRITEMULTIPLEREGISTERSRESPONSE_COUNT_LENGTH     = 0x01;
        public const byte READWRITEMULTIPLEREGISTERSRESPONSE_COUNT_SHIFT      = Modbus.MODBUS_LENGTH;
        public const byte READWRITEMULTIPLEREGISTERSRESPONSE_VALUES_SHIFT     = READWRITEMULTIPLEREGISTERSRESPONSE_COUNT_SHIFT + READWRITEMULTIPLEREGISTERSRESPONSE_COUNT_LENGTH;
        /// <summary>
        /// The fixed part is 9 bytes; the register bytes are added by the builder.
        /// </summary>
        public const byte READWRITEMULTIPLEREGISTERSRESPONSE_LENGTH           = Modbus.MODBUS_LENGTH + READWRITEMULTIPLEREGISTERSRESPONSE_COUNT_LENGTH;

        #endregion

        #region Byte Array Messages
        /* Responses Arrays */
        byte[] ReadCoilsResponse;
        /// <summary>
        /// Each frame stays null until its Build or Set method runs. The setters and getters for
        /// that frame write and read this array directly, so calling them earlier throws.
        /// </summary>
        byte[] ReadDiscreteInputsResponse;
        byte[] ReadHoldingRegistersResponse;
        byte[] ReadInputRegistersResponse;
        byte[] WriteSingleCoilResponse;
        byte[] WriteSingleRegisterResponse;
        byte[] WriteMultipleCoilsResponse;
        byte[] WriteMultipleRegistersResponse;
        byte[] ReadWriteMultipleRegistersResponse;
        #endregion
        #region ReadCoils
        /* ReadCoilsResponse */
        //Modbus Values
        /**
         * @brief Sets Modbus Values to ReadCoilsResponse message frame
         * @param[in] TransactionID        - Modbus Connection identifier
         * @param[in] ID               - Modbus Meter identifier
         */
        public void ReadCoilsResponse_SetModbusValues(ushort TransactionID, byte ID)
        {
            // The frame length is taken from the array that is already allocated. The array must
            // therefore have its final size before this call, or the header length will be wrong.
            Modbus.Modbus_SetModbusValues(ref ReadCoilsResponse, TransactionID, (ushort)ReadCoilsResponse.Length, ID, READCOILS_FUNCTIONCODE);
        }

        //Message Setters
        /**
         * @brief Sets Count field to ReadCoilsResponse message frame
         * @param[in] count   - Number of Coils response encoded in Values field of the message
         */
        public void ReadCoilsResponse_SetCount(byte count)
        {
            // BitConverter produces two bytes for the short, but only the first one is copied. On
            // a little-endian host that first byte is the low byte, which holds the full count.
            SetValue(ref ReadCoilsResponse, BitConverter.GetBytes((short)count), READCOILSRESPONSE_COUNT_SHIFT, READCOILSRESPONSE_COUNT_LENGTH);
        }
        /**
         * @brief Sets Values field to ReadCoilsResponse message frame
         * @param[in] values   - Coil respone values, specifies the number of coil values to return in the response
         */
        public void ReadCoilsResponse_SetValues(byte[] values)
        {
            // This rounds up to whole bytes. For example, 10 coils need 2 bytes and 8 coils need 1
            // byte.
            byte byteCount = (byte)((values.Length + 7) / 8);
            byte[] coils = new byte[byteCount];

            // Each entry is expected to be 0 or 1. A larger value would shift into neighbouring
            // bits and set other coils as well.
            for (int i = 0; i < values.Length; ++i)
            {
                // Coil i goes into bit i%8 of byte i/8, lowest bit first. For example,
                // {1,0,1,1,0,0,0,0,1} packs into 0x0D, 0x01.
                coils[i / 8] |= (byte)(values[i] << i % 8);
            }

            // ConstrainedCopy throws if the packed bytes do not fit after the count byte. The
            // frame must have been sized by Build first.
            SetValuesArray(ref ReadCoilsResponse, coils, READCOILSRESPONSE_VALUES_SHIFT);
        }

        //Message Getters
        /**
         * @brief Gets Count field of the ReadCoilsResponse message frame
         * @return count value encoded in ReadCoilsResponse message frame
         */
        public byte ReadCoilsResponse_GetCount()
        {
            byte[] raw_data = GetValue(ReadCoilsResponse, READCOILSRESPONSE_COUNT_SHIFT, READCOILSRESPONSE_COUNT_LENGTH);
            return raw_data[0];
        }
        /**
         * @brief Gets Values field of the ReadCoilsResponse message frame
         * @param[in] quantity   - Number of Coils response encoded in Values field of the message
         * @return values encoded in ReadCoilsResponse message frame
         */
        public byte[] ReadCoilsResponse_GetValues(int quantity)
        {
            // This copies everything from the values offset to the end of the frame. The result is
            // the packed coil bytes, not yet unpacked.
            byte[] raw_data = GetValuesArray(ReadCoilsResponse, READCOILSRESPONSE_VALUES_SHIFT);

            // The quantity comes from the caller. It must not exceed 8 times the number of packed
            // bytes, or raw_data[i / 8] indexes past the end and throws.
            byte[] coils = new byte[quantity];
            for (int i = 0; i < quantity; ++i)
            {
                // This unpacks bit i%8 of byte i/8 back to 0 or 1. It is the inverse of the
                // packing in ReadCoilsResponse_SetValues.
                coils[i] = (byte)((raw_data[i / 8] & (1 << i % 8)) >> i % 8);
            }

            return coils;
        }

        //Message creator
        /**
         * @brief Creates the Response frame for ReadCoils Function code
         * @param[in] TransactionID    - Modbus connection identifier
         * @param[in] ID           - Modbus Meter identifier
         * @return ReadCoilsResponse Data Response PDU
         */
        public byte[] ReadCoilsResponse_Build(ushort TransactionID, byte ID, byte[] values)
        {
            // The count is a byte, which allows up to 2040 coils.
            byte byteCount = (byte)((values.Length + 7) / 8);
            // The fixed part is the 8 header bytes plus the count byte. For example, 10 coils give
            // 9 + 2 = 11 bytes, and the length field then holds 5.
            ushort ArrayLength = (ushort)(READCOILSRESPONSE_LENGTH + byteCount);
            // Allocation must come first. SetModbusValues reads this array's length, and the later
            // setters copy into it.
            ReadCoilsResponse = new byte[ArrayLength];
            ReadCoilsResponse_SetModbusValues(TransactionID, ID);
            ReadCoilsResponse_SetCount(byteCount);
            ReadCoilsResponse_SetValues(values);
            return ReadCoilsResponse;
        }
        /**
         * @brief Creates a custom Response frame for ReadCoils Function code
         * @param[in] ResponseFrame    - Data Response PDU
         */
        public void ReadCoilsResponse_Set(byte[] ResponseFrame)
        {
            // The frame is copied, so later changes to the caller's array do not affect the stored
            // frame. No length or layout check is made on it.
            ReadCoilsResponse = new byte[ResponseFrame.Length];
            Array.Copy(ResponseFrame, ReadCoilsResponse, ResponseFrame.Length);
        }
        #endregion
        #region ReadDiscreteInputs
        /* ReadDiscreteInputs */
        //Message Setters
        /**
         * @brief Sets Modbus Values to ReadDiscreteInputsResponse message frame
         * @param[in] TransactionID    - Modbus Connection identifier
         * @param[in] ID           - Modbus Meter identifier
         */
        public void ReadDiscreteInputsResponse_SetModbusValues(ushort TransactionID, byte ID)
        {
            // The header length field is taken from the current array length. Build sets that
            // length before this call.
            Modbus.Modbus_SetModbusValues(ref ReadDiscreteInputsResponse, TransactionID, (ushort)ReadDiscreteInputsResponse.Length, ID, READDISCRETEINPUTS_FUNCTIONCODE);
        }

        //Message Setters
        /**
         * @brief Sets Count field to ReadDiscreteInputsResponse message frame
         * @param[in] count    - Number of Discrete Inputs response encoded in Response field of the message
         */
        public void ReadDiscreteInputsResponse_SetCount(byte count)
        {
            // Only the first byte of the two that BitConverter returns is written. On a
            // little-endian host it holds the count.
            SetValue(ref ReadDiscreteInputsResponse, BitConverter.GetBytes((short)count), READDISCRETEINPUTSRESPONSE_COUNT_SHIFT, READDISCRETEINPUTSRESPONSE_COUNT_LENGTH);
        }
        /**
         * @brief Sets Values field to ReadDiscreteInputsResponse message frame
         * @param[in] values   - Discrete Input respone values, specifies the number of Discrete Input values to return in the response
         */
        public void ReadDiscreteInputsResponse_SetValues(byte[] values)
        {
            // This rounds up to whole bytes. For example, 17 inputs need 3 bytes.
            byte byteCount = (byte)((values.Length + 7) / 8);
            byte[] Inputs = new byte[byteCount];

            // Entries are expected to be 0 or 1. A larger value would spill into the bits of
            // neighbouring inputs.
            for (int i = 0; i < values.Length; ++i)
            {
                // Input i goes into bit i%8 of byte i/8, lowest bit first.
                Inputs[i / 8] |= (byte)(values[i] << i % 8);
            }

            SetValuesArray(ref ReadDiscreteInputsResponse, Inputs, READDISCRETEINPUTSRESPONSE_VALUES_SHIFT);
        }

        //Message Getters
        /**
         * @brief Gets Count field of the ReadDiscreteInputsResponse message frame
         * @return count value encoded in ReadDiscreteInputsResponse message frame
         */
        public byte ReadDiscreteInputsResponse_GetCount()
        {
            byte[] raw_data = GetValue(ReadDiscreteInputsResponse, READDISCRETEINPUTSRESPONSE_COUNT_SHIFT, READDISCRETEINPUTSRESPONSE_COUNT_LENGTH);
            return raw_data[0];
        }
        /**
         * @brief Gets Values field of the ReadDiscreteInputsResponse message frame
         * @param[in] quantity   - Number of Discrete Inputs response encoded in Response field of the message
         * @return coils response encoded in ReadDiscreteInputsResponse message frame
         */
        public byte[] ReadDiscreteInputsResponse_GetValues(int quantity)
        {
            byte[] raw_data = GetValuesArray(ReadDiscreteInputsResponse, READDISCRETEINPUTSRESPONSE_VALUES_SHIFT);

            // The quantity must not exceed 8 times the packed byte count, or the index in the loop
            // below runs past raw_data and throws.
            byte[] response = new byte[quantity];
            for (int i = 0; i < quantity; ++i)
            {
                // This unpacks bit i%8 of byte i/8 to 0 or 1.
                response[i] = (byte)((raw_data[i / 8] & (1 << i % 8)) >> i % 8);
            }

            return response;
        }

        //Message creator
        /**
         * @brief Creates the Response frame for ReadDiscreteInputs Function code
         * @param[in] TransactionID    - Modbus connection identifier
         * @param[in] ID           - Modbus Meter identifier
         * @return ReadDiscreteInputsResponse Data Response PDU
         */
        public byte[] ReadDiscreteInputsResponse_Build(ushort TransactionID, byte ID, byte[] values)
        {
            // The count is a byte, which limits a reply to 2040 inputs.
            byte byteCount = (byte)((values.Length + 7) / 8);
            // For example, 17 inputs give 9 + 3 = 12 bytes, and the length field then holds 6.
            ushort ArrayLength = (ushort)(READDISCRETEINPUTSRESPONSE_LENGTH + byteCount);
            ReadDiscreteInputsResponse = new byte[ArrayLength];
            ReadDiscreteInputsResponse_SetModbusValues(TransactionID, ID);
            ReadDiscreteInputsResponse_SetCount(byteCount);
            ReadDiscreteInputsResponse_SetValues(values);
            return ReadDiscreteInputsResponse;
        }
        /**
         * @brief Creates a custom Response frame for ReadDiscreteInputs Function code
         * @param[in] ResponseFrame    - Data Response PDU
         */
        public void ReadDiscreteInputsResponse_Set(byte[] ResponseFrame)
        {
            // The frame is copied as given, with no checks.
            ReadDiscreteInputsResponse = new byte[ResponseFrame.Length];
            Array.Copy(ResponseFrame, ReadDiscreteInputsResponse, ResponseFrame.Length);
        }
        #endregion
        #region ReadHoldingRegisters
        /* ReadHoldingRegisters */
        //Message Setters
        /**
         * @brief Sets Modbus Values to ReadHoldingRegistersResponse message frame
         * @param[in] TransactionID    - Modbus Connection identifier
         * @param[in] ID           - Modbus Meter identifier
         */
        public void ReadHoldingRegistersResponse_SetModbusValues(ushort TransactionID, byte ID)
        {
            Modbus.Modbus_SetModbusValues(ref ReadHoldingRegistersResponse, TransactionID, (ushort)ReadHoldingRegistersResponse.Length, ID, READHOLDINGREGISTERS_FUNCTIONCODE);
        }

        //Message Setters
        /**
         * @brief Sets Count field to ReadHoldingRegistersResponse message frame
         * @param[in] count    - Number of Holding Registers response encoded in Response field of the message
         */
        public void ReadHoldingRegistersResponse_SetCount(byte count)
        {
            // Only the low byte of the short is written on a little-endian host.
            SetValue(ref ReadHoldingRegistersResponse, BitConverter.GetBytes((short)count), READHOLDINGREGISTERSRESPONSE_COUNT_SHIFT, READHOLDINGREGISTERSRESPONSE_COUNT_LENGTH);
        }
        /**
         * @brief Sets Values field to ReadHoldingRegistersResponse message frame
         * @param[in] values   - Holding Register respone values, specifies the number of Holding Register values to return in the response
         */
        public void ReadHoldingRegistersResponse_SetValues(ushort[] values)
        {
            // Each register becomes two bytes, high byte first.
            // ReadHoldingRegistersResponse_GetValues reads them back with the same order.
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < values.Length; ++i)
            {
                byte[] temp = Modbus.GetBytes(values[i]);
                bytes.AddRange(temp);
            }

            byte[] Holding = bytes.ToArray();

            // This throws if the register bytes exceed the space after the count byte, so the
            // frame must have been sized by Build.
            SetValuesArray(ref ReadHoldingRegistersResponse, Holding, READHOLDINGREGISTERSRESPONSE_VALUES_SHIFT);
        }

        //Message Getters
        /**
         * @brief Gets Count field of the ReadHoldingRegistersResponse message frame
         * @return count value encoded in ReadHoldingRegistersResponse message frame
         */
        public byte ReadHoldingRegistersResponse_GetCount()
        {
            byte[] raw_data = GetValue(ReadHoldingRegistersResponse, READHOLDINGREGISTERSRESPONSE_COUNT_SHIFT, READHOLDINGREGISTERSRESPONSE_COUNT_LENGTH);
            return raw_data[0];
        }
        /**
         * @brief Gets Values field of the ReadHoldingRegistersResponse message frame
         * @param[in] quantity   - Number of Holding Registers response encoded in Response field of the message
         * @return coils response encoded in ReadHoldingRegistersResponse message frame
         */
        public ushort[] ReadHoldingRegistersResponse_GetValues(int quantity)
        {
            // This takes all bytes from the values offset to the end of the frame.
            byte[] raw_data = GetValuesArray(ReadHoldingRegistersResponse, READHOLDINGREGISTERSRESPONSE_VALUES_SHIFT);

            ushort[] response = new ushort[quantity];
            // quantity * 2 must not exceed raw_data.Length, or ToUInt16 throws once it reaches the
            // last byte.
            for (int i = 0; i < quantity * 2; i = i + 2)
            {
                response[i / 2] = Modbus.ToUInt16(raw_data, i);
            }

            return response;
        }

        //Message creator
        /**
         * @brief Creates the Response frame for ReadHoldingRegisters Function code
         * @param[in] TransactionID    - Modbus connection identifier
         * @param[in] ID           - Modbus Meter identifier
         * @return ReadHoldingRegistersResponse Data Response PDU
         */
        public byte[] ReadHoldingRegistersResponse_Build(ushort TransactionID, byte ID, ushort[] values)
        {
            // Each register takes 2 bytes. The count is a byte, which allows at most 127
            // registers.
            byte byteCount = (byte)(values.Length * 2);
            // For example, 3 registers give 9 + 6 = 15 bytes, and the length field then holds 9.
            ushort ArrayLength = (ushort)(READHOLDINGREGISTERSRESPONSE_LENGTH + byteCount);
            ReadHoldingRegistersResponse = new byte[ArrayLength];
            ReadHoldingRegistersResponse_SetModbusValues(TransactionID, ID);
            ReadHoldingRegistersResponse_SetCount(byteCount);
            ReadHoldingRegistersResponse_SetValues(values);
            return ReadHoldingRegistersResponse;
        }
        /**
         * @brief Creates a custom Response frame for ReadHoldingRegisters Function code
         * @param[in] ResponseFrame    - Data Response PDU
         */
        public void ReadHoldingRegistersResponse_Set(byte[] ResponseFrame)
        {
            // The frame is copied as given, with no checks.
            ReadHoldingRegistersResponse = new byte[ResponseFrame.Length];
            Array.Copy(ResponseFrame, ReadHoldingRegistersResponse, ResponseFrame.Length);
        }
        #endregion
        #region ReadInputRegisters
        /* ReadInputRegisters */
        //Message Setters
        /**
         * @brief Sets Modbus Values to ReadInputRegistersResponse message frame
         * @param[in] TransactionID    - Modbus Connection identifier
         * @param[in] ID           - Modbus Meter identifier
         */
        public void ReadInputRegistersResponse_SetModbusValues(ushort TransactionID, byte ID)
        {
            Modbus.Modbus_SetModbusValues(ref ReadInputRegistersResponse, TransactionID, (ushort)ReadInputRegistersResponse.Length, ID, READINPUTREGISTERS_FUNCTIONCODE);
        }

        //Message Setters
        /**
         * @brief Sets Count field to ReadInputRegistersResponse message frame
         * @param[in] count    - Number of Inputs Registers response encoded in Response field of the message
         */
        public void ReadInputRegistersResponse_SetCount(byte count)
        {
            // Only the low byte of the short is written on a little-endian host.
            SetValue(ref ReadInputRegistersResponse, BitConverter.GetBytes((short)count), READINPUTREGISTERSRESPONSE_COUNT_SHIFT, READINPUTREGISTERSRESPONSE_COUNT_LENGTH);
        }
        /**
         * @brief Sets Values field to ReadInputRegistersResponse message frame
         * @param[in] values   - Input Register respone values, specifies the number of Input Register values to return in the response
         */
        public void ReadInputRegistersResponse_SetValues(ushort[] values)
        {
            // Registers are written high byte first via Modbus.GetBytes.
            // ReadInputRegistersResponse_GetValues uses the same order.
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < values.Length; ++i)
            {
                byte[] temp = Modbus.GetBytes(values[i]);
                bytes.AddRange(temp);
            }

            byte[] Inputs = bytes.ToArray();

            SetValuesArray(ref ReadInputRegistersResponse, Inputs, READINPUTREGISTERSRESPONSE_VALUES_SHIFT);
        }

        //Message Getters
        /**
         * @brief Gets Count field of the ReadInputRegistersResponse message frame
         * @return count value encoded in ReadInputRegistersResponse message frame
         */
        public byte ReadInputRegistersResponse_GetCount()
        {
            byte[] raw_data = GetValue(ReadInputRegistersResponse, READINPUTREGISTERSRESPONSE_COUNT_SHIFT, READINPUTREGISTERSRESPONSE_COUNT_LENGTH);
            return raw_data[0];
        }
        /**
         * @brief Gets Values field of the ReadInputRegistersResponse message frame
         * @param[in] quantity   - Number of Input Registers response encoded in Response field of the message
         * @return coils response encoded in ReadInputRegistersResponse message frame
         */
        public ushort[] ReadInputRegistersResponse_GetValues(int quantity)
        {
            byte[] raw_data = GetValuesArray(ReadInputRegistersResponse, READINPUTREGISTERSRESPONSE_VALUES_SHIFT);

            ushort[] response = new ushort[quantity];
            // quantity * 2 must not exceed the number of bytes after the count byte, or ToUInt16
            // throws.
            for (int i = 0; i < quantity * 2; i = i + 2)
            {
                response[i / 2] = Modbus.ToUInt16(raw_data, i);
            }

            return response;
        }

        //Message creator
        /**
         * @brief Creates the Response frame for ReadInputRegisters Function code
         * @param[in] TransactionID    - Modbus connection identifier
         * @param[in] ID           - Modbus Meter identifier
         * @return ReadInputRegistersResponse Data Response PDU
         */
        public byte[] ReadInputRegistersResponse_Build(ushort TransactionID, byte ID, ushort[] values)
        {
            // Each register takes 2 bytes. The count is a byte, which allows at most 127
            // registers.
            byte byteCount = (byte)(values.Length * 2);
            ushort ArrayLength = (ushort)(READINPUTREGISTERSRESPONSE_LENGTH + byteCount);
            ReadInputRegistersResponse = new byte[ArrayLength];
            ReadInputRegistersResponse_SetModbusValues(TransactionID, ID);
            ReadInputRegistersResponse_SetCount(byteCount);
            ReadInputRegistersResponse_SetValues(values);
            return ReadInputRegistersResponse;
        }
        /**
         * @brief Creates a custom Response frame for ReadInputRegisters Function code
         * @param[in] ResponseFrame    - Data Response PDU
         */
        public void ReadInputRegistersResponse_Set(byte[] ResponseFrame)
        {
            // The frame is copied as given, with no checks.
            ReadInputRegistersResponse = new byte[ResponseFrame.Length];
            Array.Copy(ResponseFrame, ReadInputRegistersResponse, ResponseFrame.Length);
        }
        #endregion
        #region WriteSingleCoil
        /* WriteSingleCoil */
        //Message Setters
        /**
         * @brief Sets Modbus Values to WriteSingleCoilResponse message frame
         * @param[in] TransactionID    - Modbus Connection identifier
         * @param[in] ID           - Modbus Meter identifier
         */
        public void WriteSingleCoilResponse_SetModbusValues(ushort TransactionID, byte ID)
        {
            // The length comes from the fixed 12-byte array, so the length field holds 6.
            Modbus.Modbus_SetModbusValues(ref WriteSingleCoilResponse, TransactionID, (ushort)WriteSingleCoilResponse.Length, ID, WRITESINGLECOIL_FUNCTIONCODE);
        }

        /**
         * @brief Sets StartingAddress field to WriteSingleCoilResponse message frame
         * @param[in] address  - Coil address where write will start
         */
        public void WriteSingleCoilResponse_SetStartingAddress(ushort address)
        {
            // The address is written high byte first, as Modbus.GetBytes does.
            // WriteSingleCoilResponse_GetStartingAddress reads it back the same way.
            SetValue(ref WriteSingleCoilResponse, Modbus.GetBytes(address), WRITESINGLECOILRESPONSE_STARTINGADDRESS_SHIFT, WRITESINGLECOILRESPONSE_STARTINGADDRESS_LENGTH);
        }
        /**
         * @brief Sets Value field to WriteSingleCoilResponse message frame
         * @param[in] value    - Value written or to be written on the specified Coil
         */
        public void WriteSingleCoilResponse_SetValue(byte value)
        {
            // Only exactly 1 maps to FF 00. Every other input, including 0xFF itself, maps to 00 00.
            ushort value_ = (ushort)((value == 0x01) ? 0xFF00 : 0x00);

            SetValue(ref WriteSingleCoilResponse, Modbus.GetBytes(value_), WRITESINGLECOILRESPONSE_VALUE_SHIFT, WRITESINGLECOILRESPONSE_VALUE_LENGTH);
        }


        //Message Getters
        /**
         * @brief Gets StartingAddress field of the WriteSingleCoilResponse message frame
         * @return address value encoded in WriteSingleCoilResponse message frame
         */
        public ushort WriteSingleCoilResponse_GetStartingAddress()
        {
            byte[] raw_data = GetValue(WriteSingleCoilResponse, WRITESINGLECOILRESPONSE_STARTINGADDRESS_SHIFT, WRITESINGLECOILRESPONSE_STARTINGADDRESS_LENGTH);
            return Modbus.ToUInt16(raw_data, 0);
        }
        /**
         * @brief Gets Value field of the WriteSingleCoilResponse message frame
         * @return value encoded in WriteSingleCoilResponse message frame
         */
        public byte WriteSingleCoilResponse_GetValue()
        {
            byte value;
            byte[] raw_data = GetValue(WriteSingleCoilResponse, WRITESINGLECOILRESPONSE_VALUE_SHIFT, WRITESINGLECOILRESPONSE_VALUE_LENGTH);
            // This is the inverse of WriteSingleCoilResponse_SetValue: 0xFF gives 1, and anything
            // else gives 0.
            if (raw_data[0] == WRITESINGLECOILRESPONSE_VALUE_TRUE)
            {
                value = 0x01;
            }
            else
            {
                value = 0x00;
            }

            return value;
        }

        //Message creator
        /**
         * @brief Creates the Response frame for WriteSingleCoil Function code
         * @param[in] TransactionID    - Modbus connection identifier
         * @param[in] ID           - Modbus Meter identifier
         * @param[in] address  - Target Coil address where write will start
         * @param[in] value    - Value written or to be written on the specified Coil
         * @return WriteSingleCoilResponse Data Response PDU
         */
        public byte[] WriteSingleCoilResponse_Build(ushort TransactionID, byte ID, ushort address, byte value)
        {
            // The reply has a fixed size, so nothing is derived from the inputs. The order of the
            // steps matches the other builders.
            ushort ArrayLength = WRITESINGLECOILRESPONSE_LENGTH;
            WriteSingleCoilResponse = new byte[ArrayLength];
            WriteSingleCoilResponse_SetModbusValues(TransactionID, ID);
            WriteSingleCoilResponse_SetStartingAddress(address);
            WriteSingleCoilResponse_SetValue(value);
            return WriteSingleCoilResponse;
        }
        /**
         * @brief Creates a custom Response frame for WriteSingleCoil Function code
         * @param[in] ResponseFrame    - Data Response PDU
         */
        public void WriteSingleCoilResponse_Set(byte[] ResponseFrame)
        {
            // The frame is copied as given, with no checks.
            WriteSingleCoilResponse = new byte[ResponseFrame.Length];
            Array.Copy(ResponseFrame, WriteSingleCoilResponse, ResponseFrame.Length);
        }
        #endregion
        #region WriteSingleRegister
        /* WriteSingleRegister */
        //Message Setters
        /**
         * @brief Sets Modbus Values to WriteSingleRegisterResponse message frame
         * @param[in] TransactionID    - Modbus Connection identifier
         * @param[in] ID           - Modbus Meter identifier
         */
        public void WriteSingleRegisterResponse_SetModbusValues(ushort TransactionID, byte ID)
        {
            // The 12-byte frame gives a length field of 6.
            Modbus.Modbus_SetModbusValues(ref WriteSingleRegisterResponse, TransactionID, (ushort)WriteSingleRegisterResponse.Length, ID, WRITESINGLEREGISTER_FUNCTIONCODE);
        }

        /**
         * @brief Sets StartingAddress field to WriteSingleRegisterResponse message frame
         * @param[in] address  - Register address where write will start
         */
        public void WriteSingleRegisterResponse_SetStartingAddress(ushort address)
        {
            SetValue(ref WriteSingleRegisterResponse, Modbus.GetBytes(address), WRITESINGLEREGISTERRESPONSE_STARTINGADDRESS_SHIFT, WRITESINGLEREGISTERRESPONSE_STARTINGADDRESS_LENGTH);
        }
        /**
         * @brief Sets Value field to WriteSingleRegisterResponse message frame
         * @param[in] value    - Value written or to be written on the specified Register
         */
        public void WriteSingleRegisterResponse_SetValue(ushort value)
        {
            // The value is written high byte first, as Modbus.GetBytes does.
            // WriteSingleRegisterResponse_GetValue uses the same order.
            SetValue(ref WriteSingleRegisterResponse, Modbus.GetBytes(value), WRITESINGLEREGISTERRESPONSE_VALUE_SHIFT, WRITESINGLEREGISTERRESPONSE_VALUE_LENGTH);
        }


        //Message Getters
        /**
         * @brief Gets StartingAddress field of the WriteSingleRegisterResponse message frame
         * @return address value encoded in WriteSingleRegisterResponse message frame
         */
        public ushort WriteSingleRegisterResponse_GetStartingAddress()
        {
            byte[] raw_data = GetValue(WriteSingleRegisterResponse, WRITESINGLEREGISTERRESPONSE_STARTINGADDRESS_SHIFT, WRITESINGLEREGISTERRESPONSE_STARTINGADDRESS_LENGTH);
            return Modbus.ToUInt16(raw_data, 0);
        }
        /**
         * @brief Gets Value field of the WriteSingleRegisterResponse message frame
         * @return value encoded in WriteSingleRegisterResponse message frame
         */
        public ushort WriteSingleRegisterResponse_GetValue()
        {
            byte[] raw_data = GetValue(WriteSingleRegisterResponse, WRITESINGLEREGISTERRESPONSE_VALUE_SHIFT, WRITESINGLEREGISTERRESPONSE_VALUE_LENGTH);
            return Modbus.ToUInt16(raw_data, 0);
        }

        //Message creator
        /**
         * @brief Creates the Response frame for WriteSingleRegister Function code
         * @param[in] TransactionID    - Modbus connection identifier
         * @param[in] ID           - Modbus Meter identifier
         * @param[in] address  - Target Register address where write will start
         * @param[in] value    - Value written or to be written on the specified Register
         * @return WriteSingleRegisterResponse Data Response PDU
         */
        public byte[] WriteSingleRegisterResponse_Build(ushort TransactionID, byte ID, ushort address, ushort value)
        {
            // The frame is always 12 bytes, whatever the value.
            ushort ArrayLength = WRITESINGLEREGISTERRESPONSE_LENGTH;
            WriteSingleRegisterResponse = new byte[ArrayLength];
            WriteSingleRegisterResponse_SetModbusValues(TransactionID, ID);
            WriteSingleRegisterResponse_SetStartingAddress(address);
            WriteSingleRegisterResponse_SetValue(value);
            return WriteSingleRegisterResponse;
        }
        /**
         * @brief Creates a custom Response frame for WriteSingleRegister Function code
         * @param[in] ResponseFrame    - Data Response PDU
         */
        public void WriteSingleRegisterResponse_Set(byte[] ResponseFrame)
        {
            // The frame is copied as given, with no checks.
            WriteSingleRegisterResponse = new byte[ResponseFrame.Length];
            Array.Copy(ResponseFrame, WriteSingleRegisterResponse, ResponseFrame.Length);
        }
        #endregion
        #region WriteMultipleCoils
        /* WriteMultipleCoils */
        //Message Setters
        /**
         * @brief Sets Modbus Values to WriteMultipleCoilsResponse message frame
         * @param[in] TransactionID    - Modbus Connection identifier
         * @param[in] ID           - Modbus Meter identifier
         */
        public void WriteMultipleCoilsResponse_SetModbusValues(ushort TransactionID, byte ID)
        {
            // The 12-byte frame gives a length field of 6.
            Modbus.Modbus_SetModbusValues(ref WriteMultipleCoilsResponse, TransactionID, (ushort)WriteMultipleCoilsResponse.Length, ID, WRITEMULTIPLECOILS_FUNCTIONCODE);
        }

        /**
         * @brief Sets Address field to WriteMultipleCoilsResponse message frame
         * @param[in] address  - Coil address from where the write operations will start
         */
        public void WriteMultipleCoilsResponse_SetStartingAddress(ushort address)
        {
            SetValue(ref WriteMultipleCoilsResponse, Modbus.GetBytes(address), WRITEMULTIPLECOILSRESPONSE_ADDRESS_SHIFT, WRITEMULTIPLECOILSRESPONSE_ADDRESS_LENGTH);
        }
        /**
         * @brief Sets Quantity field to WriteMultipleCoilsResponse message frame
         * @param[in] quantity - Quantity of Registers to be written starting from Address
         */
        public void WriteMultipleCoilsResponse_SetQuantity(ushort quantity)
        {
            // The quantity is a 2-byte field written high byte first. No range check is made.
            SetValue(ref WriteMultipleCoilsResponse, Modbus.GetBytes(quantity), WRITEMULTIPLECOILSRESPONSE_QUANTITY_SHIFT, WRITEMULTIPLECOILSRESPONSE_QUANTITY_LENGTH);
        }


        //Message Getters
        /**
         * @brief Gets Starting Address field of the WriteMultipleCoilsResponse message frame
         * @return address encoded in WriteMultipleCoilsResponse message frame
         */
        public ushort WriteMultipleCoilsResponse_GetStartingAddress()
        {
            byte[] raw_data = GetValue(WriteMultipleCoilsResponse, WRITEMULTIPLECOILSRESPONSE_ADDRESS_SHIFT, WRITEMULTIPLECOILSRESPONSE_ADDRESS_LENGTH);
            return Modbus.ToUInt16(raw_data, 0);
        }
        /**
         * @brief Gets Quantity field of the WriteMultipleCoilsResponse message frame
         * @return quantity encoded in WriteMultipleCoilsResponse message frame
         */
        public ushort WriteMultipleCoilsResponse_GetQuantity()
        {
            byte[] raw_data = GetValue(WriteMultipleCoilsResponse, WRITEMULTIPLECOILSRESPONSE_QUANTITY_SHIFT, WRITEMULTIPLECOILSRESPONSE_QUANTITY_LENGTH);
            return Modbus.ToUInt16(raw_data, 0);
        }

        //Message creator
        /**
         * @brief Creates the Response frame for WriteMultipleCoils Function code
         * @param[in] TransactionID    - Modbus connection identifier
         * @param[in] ID           - Modbus Meter identifier
         * @param[in] address  - Coil address from where the write operations will start
         * @param[in] quantity - Quantity of Registers to be written starting from Address
         * @return WriteMultipleCoilsResponse Data Response PDU
         */
        public byte[] WriteMultipleCoilsResponse_Build(ushort TransactionID, byte ID, ushort address, ushort quantity)
        {
            // The frame size is fixed. Only the address and quantity that this builder receives
            // are echoed back.
            ushort ArrayLength = WRITEMULTIPLECOILSRESPONSE_LENGTH;
            WriteMultipleCoilsResponse = new byte[ArrayLength];
            WriteMultipleCoilsResponse_SetModbusValues(TransactionID, ID);
            WriteMultipleCoilsResponse_SetStartingAddress(address);
            WriteMultipleCoilsResponse_SetQuantity(quantity);
            return WriteMultipleCoilsResponse;
        }
        /**
         * @brief Creates a custom Response frame for WriteMultipleCoils Function code
         * @param[in] ResponseFrame    - Data Response PDU
         */
        public void WriteMultipleCoilsResponse_Set(byte[] ResponseFrame)
        {
            // The frame is copied as given, with no checks.
            WriteMultipleCoilsResponse = new byte[ResponseFrame.Length];
            Array.Copy(ResponseFrame, WriteMultipleCoilsResponse, ResponseFrame.Length);
        }
        #endregion
        #region WriteMultipleRegisters
        /* WriteMultipleRegisters */
        //Message Setters
        /**
         * @brief Sets Modbus Values to WriteMultipleRegistersResponse message frame
         * @param[in] TransactionID    - Modbus Connection identifier
         * @param[in] ID           - Modbus Meter identifier
         */
        public void WriteMultipleRegistersResponse_SetModbusValues(ushort TransactionID, byte ID)
        {
            // The 12-byte frame gives a length field of 6.
            Modbus.Modbus_SetModbusValues(ref WriteMultipleRegistersResponse, TransactionID, (ushort)WriteMultipleRegistersResponse.Length, ID, WRITEMULTIPLEREGISTERS_FUNCTIONCODE);
        }

        /**
         * @brief Sets Starting Address field to WriteMultipleRegistersResponse message frame
         * @param[in] address  - Register address from where the write operations will start
         */
        public void WriteMultipleRegistersResponse_SetStartingAddress(ushort address)
        {
            SetValue(ref WriteMultipleRegistersResponse, Modbus.GetBytes(address), WRITEMULTIPLEREGISTERSRESPONSE_ADDRESS_SHIFT, WRITEMULTIPLEREGISTERSRESPONSE_ADDRESS_LENGTH);
        }
        /**
         * @brief Sets Quantity field to WriteMultipleRegistersResponse message frame
         * @param[in] quantity - Quantity of Registers to be written starting from Address
         */
        public void WriteMultipleRegistersResponse_SetQuantity(ushort quantity)
        {
            // The quantity is written high byte first, with no range check.
            SetValue(ref WriteMultipleRegistersResponse, Modbus.GetBytes(quantity), WRITEMULTIPLEREGISTERSRESPONSE_QUANTITY_SHIFT, WRITEMULTIPLEREGISTERSRESPONSE_QUANTITY_LENGTH);

        }


        //Message Getters
        /**
         * @brief Gets Starting Address field of the WriteMultipleRegistersResponse message frame
         * @return address encoded in WriteMultipleRegistersResponse message frame
         */
        public ushort WriteMultipleRegistersResponse_GetStartingAddress()
        {
            byte[] raw_data = GetValue(WriteMultipleRegistersResponse, WRITEMULTIPLEREGISTERSRESPONSE_ADDRESS_SHIFT, WRITEMULTIPLEREGISTERSRESPONSE_ADDRESS_LENGTH);
            return Modbus.ToUInt16(raw_data, 0);
        }
        /**
         * @brief Gets Quantity field of the WriteMultipleRegistersResponse message frame
         * @return quantity encoded in WriteMultipleRegistersResponse message frame
         */
        public ushort WriteMultipleRegistersResponse_GetQuantity()
        {
            byte[] raw_data = GetValue(WriteMultipleRegistersResponse, WRITEMULTIPLEREGISTERSRESPONSE_QUANTITY_SHIFT, WRITEMULTIPLEREGISTERSRESPONSE_QUANTITY_LENGTH);
            return Modbus.ToUInt16(raw_data, 0);
        }

        //Message creator
        /**
         * @brief Creates the Response frame for WriteMultipleRegisters Function code
         * @param[in] TransactionID    - Modbus connection identifier
         * @param[in] ID           - Modbus Meter identifier
         * @param[in] address  - Register address from where the write operations will start
         * @param[in] quantity - Quantity of Registers to be written starting from Address
         * @return WriteMultipleRegistersResponse Data Response PDU
         */
        public byte[] WriteMultipleRegistersResponse_Build(ushort TransactionID, byte ID, ushort address, ushort quantity)
        {
            // The frame is always 12 bytes, whatever the quantity.
            ushort ArrayLength = WRITEMULTIPLEREGISTERSRESPONSE_LENGTH;
            WriteMultipleRegistersResponse = new byte[ArrayLength];
            WriteMultipleRegistersResponse_SetModbusValues(TransactionID, ID);
            WriteMultipleRegistersResponse_SetStartingAddress(address);
            WriteMultipleRegistersResponse_SetQuantity(quantity);
            return WriteMultipleRegistersResponse;
        }
        /**
         * @brief Creates a custom Response frame for WriteMultipleRegisters Function code
         * @param[in] ResponseFrame    - Data Response PDU
         */
        public void WriteMultipleRegistersResponse_Set(byte[] ResponseFrame)
        {
            // The frame is copied as given, with no checks.
            WriteMultipleRegistersResponse = new byte[ResponseFrame.Length];
            Array.Copy(ResponseFrame, WriteMultipleRegistersResponse, ResponseFrame.Length);
        }
        #endregion
        #region ReadWriteMultipleRegisters
        /* ReadWriteMultipleRegisters */
        //Message Setters
        /**
        * @brief Sets Modbus Values to ReadWriteMultipleRegistersResponse message frame
        * @param[in] TransactionID    - Modbus Connection identifier
        * @param[in] ID           - Modbus Meter identifier
        */
        public void ReadWriteMultipleRegistersResponse_SetModbusValues(ushort TransactionID, byte ID)
        {
            // The header length is derived from the array Build allocated.
            Modbus.Modbus_SetModbusValues(ref ReadWriteMultipleRegistersResponse, TransactionID, (ushort)ReadWriteMultipleRegistersResponse.Length, ID, READWRITEMULTIPLEREGISTERS_FUNCTIONCODE);
        }

        /**
        * @brief Sets Count field to ReadWriteMultipleRegistersResponse message frame
        * @param[in] count    - Number of Registers data bytes encoded in Values field of the message
        */
        public void ReadWriteMultipleRegistersResponse_SetCount(byte count)
        {
            // Only the low byte of the short is written on a little-endian host.
            SetValue(ref ReadWriteMultipleRegistersResponse, BitConverter.GetBytes((short)count), READWRITEMULTIPLEREGISTERSRESPONSE_COUNT_SHIFT, READWRITEMULTIPLEREGISTERSRESPONSE_COUNT_LENGTH);
        }
        /**
         * @brief Sets Values field to ReadWriteMultipleRegistersResponse message frame
         * @param[in] values   - Register response values to return in the response
         */
        public void ReadWriteMultipleRegistersResponse_SetValues(ushort[] values)
        {
            // Registers are written high byte first, 2 bytes each.
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < values.Length; ++i)
            {
                byte[] temp = Modbus.GetBytes(values[i]);
                bytes.AddRange(temp);
            }

            byte[] Holding = bytes.ToArray();

            SetValuesArray(ref ReadWriteMultipleRegistersResponse, Holding, READWRITEMULTIPLEREGISTERSRESPONSE_VALUES_SHIFT);
        }

        //Message Getters
        /**
         * @brief Gets Count field of the ReadWriteMultipleRegistersResponse message frame
         * @return count   - Number of Registers response encoded in Values field of the message
         */
        public ushort ReadWriteMultipleRegistersResponse_GetCount()
        {
            // The count byte is widened to ushort, so the result ranges from 0 to 255.
            byte[] raw_data = GetValue(ReadWriteMultipleRegistersResponse, READWRITEMULTIPLEREGISTERSRESPONSE_COUNT_SHIFT, READWRITEMULTIPLEREGISTERSRESPONSE_COUNT_LENGTH);
            return raw_data[0];
        }
        /**
         * @brief Gets Values field of the ReadWriteMultipleRegistersResponse message frame
         * @param[in] quantity   - Number of Holding Registers response encoded in Response field of the message
         * @return    values encoded in ReadWriteMultipleRegistersResponse message frame
         */
        public ushort[] ReadWriteMultipleRegistersResponse_GetValues(int quantity)
        {
            byte[] raw_data = GetValuesArray(ReadWriteMultipleRegistersResponse, READWRITEMULTIPLEREGISTERSRESPONSE_VALUES_SHIFT);

            ushort[] response = new ushort[quantity];
            // quantity * 2 must not exceed the number of bytes after the count byte, or ToUInt16
            // throws.
            for (int i = 0; i < quantity * 2; i = i + 2)
            {
                response[i / 2] = Modbus.ToUInt16(raw_data, i);
            }

            return response;
        }
        //Message creator
        /**
        * @brief Creates the Response frame for ReadWriteMultipleRegisters Function code
        * @param[in] TransactionID        - Modbus connection identifier
        * @param[in] ID               - Modbus Meter identifier
        * @return ReadWriteMultipleRegistersResponse Data Response PDU
        */
        public byte[] ReadWriteMultipleRegistersResponse_Build(ushort TransactionID, byte ID, ushort[] values)
        {
            // Each register takes 2 bytes. The count byte wraps beyond 127 registers.
            byte byteCount = (byte)(values.Length * 2);
            // For example, 4 registers give 9 + 8 = 17 bytes, and the length field then holds 11.
            ushort ArrayLength = (ushort)(READWRITEMULTIPLEREGISTERSRESPONSE_LENGTH + byteCount);
            ReadWriteMultipleRegistersResponse = new byte[ArrayLength];
            ReadWriteMultipleRegistersResponse_SetModbusValues(TransactionID, ID);
            ReadWriteMultipleRegistersResponse_SetCount(byteCount);
            ReadWriteMultipleRegistersResponse_SetValues(values);
            return ReadWriteMultipleRegistersResponse;
        }
        /**
        * @brief Creates a custom Response frame for ReadWriteMultipleRegisters Function code
        * @param[in] ResponseFrame    - Data Response PDU
        */
        public void ReadWriteMultipleRegistersResponse_Set(byte[] ResponseFrame)
        {
            // The frame is copied as given, with no checks.
            ReadWriteMultipleRegistersResponse = new byte[ResponseFrame.Length];
            Array.Copy(ResponseFrame, ReadWriteMultipleRegistersResponse, ResponseFrame.Length);
        }
        #endregion
        #region Setters and Getters
        /// <summary>
        /// This copies the first length bytes of Value to offset shift. ConstrainedCopy throws, and
        /// leaves Message unchanged, if either range is out of bounds.
        /// </summary>
        public void SetValue(ref byte[] Message, byte[] Value, int shift, int length)
        {
            Array.ConstrainedCopy(Value, 0, Message, shift, length);
        }
        /// <summary>
        /// This returns a new array, so changes to it do not reach the frame. It throws if shift +
        /// length passes the end of the frame.
        /// </summary>
        public byte[] GetValue(byte[] Message, int shift, int length)
        {
            byte[] data = new byte[length];
            Array.ConstrainedCopy(Message, shift, data, 0, length);
            return data;
        }

        /// <summary>
        /// The whole of Value is copied. It must fit between shift and the end of Message.
        /// </summary>
        public void SetValuesArray(ref byte[] Message, byte[] Value, int shift)
        {
            Array.ConstrainedCopy(Value, 0, Message, shift, Value.Length);
        }
        /// <summary>
        /// Everything from shift to the end is returned. When shift equals the frame length, the
        /// result is an empty array.
        /// </summary>
        public byte[] GetValuesArray(byte[] Message, int shift)
        {
            int values_size = Message.Length - shift;
            byte[] Vect = new byte[values_size];
            Array.ConstrainedCopy(Message, shift, Vect, 0, values_size);
            return Vect;
        }
        #endregion
    }
}
