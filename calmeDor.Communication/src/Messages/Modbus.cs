using System;

namespace calmeDor.Communication.Messages
{
    /// <summary>
    /// MODBUS class that prepares and manages Modbus interpretations for specific Modbus PDUs
    /// </summary>
    public class Modbus
    {
        #region Field lengths and Shifts
        /// <summary>
        /// The header is 8 bytes: transaction id 2, protocol 2, length 2, unit id 1 and function
        /// code 1.
        /// </summary>
        public const byte MODBUS_LENGTH                = 0x08;
        public const byte MODBUS_TRANSACTIONID_LENGTH  = 0x02;   //Field Length
        public const byte MODBUS_TRANSACTIONID_SHIFT   = 0x00;   //Field Shift
        public const byte MODBUS_PROTOCOL_LENGTH       = 0x02;   //Field Length
        public const byte MODBUS_PROTOCOL_SHIFT        = MODBUS_TRANSACTIONID_SHIFT + MODBUS_TRANSACTIONID_LENGTH;    //Field Shift
        public const byte MODBUS_FRAMELENGTH_LENGTH    = 0x02;   //Field Length
        public const byte MODBUS_FRAMELENGTH_SHIFT     = MODBUS_PROTOCOL_SHIFT + MODBUS_PROTOCOL_LENGTH;       //Field Shift
        public const byte MODBUS_ID_LENGTH             = 0x01;   //Field Length
        public const byte MODBUS_ID_SHIFT              = MODBUS_FRAMELENGTH_SHIFT + MODBUS_FRAMELENGTH_LENGTH; //Field Shift
        public const byte MODBUS_FUNCTIONCODE_LENGTH   = 0x01;   //Field Length
        public const byte MODBUS_FUNCTIONCODE_SHIFT    = MODBUS_ID_SHIFT + MODBUS_ID_LENGTH;   //Field Shift
        /// <summary>
        /// The frame length field counts the bytes after these first 6. For example, an 11-byte
        /// frame is written with a length of 5.
        /// </summary>
        public const byte MODBUS_LENGTH_OFFSET         = 6;      //TransacionID + Protocol + FrameLength
        #endregion

        #region Modbus Header functions
        //TransactionID
        public static void Modbus_SetTransactionID(ref byte[] MessageFrame, ushort TransactionID)
        {
            SetValue(ref MessageFrame, GetBytes(TransactionID), MODBUS_TRANSACTIONID_SHIFT, MODBUS_TRANSACTIONID_LENGTH);
        }
        public static ushort Modbus_GetTransactionID(byte[] MessageFrame)
        {
            return ToUInt16(GetValue(MessageFrame, MODBUS_TRANSACTIONID_SHIFT, MODBUS_TRANSACTIONID_LENGTH), 0);
        }

        //Protocol
        public static void Modbus_SetProtocol(ref byte[] MessageFrame, ushort Protocol)
        {
            SetValue(ref MessageFrame, GetBytes(Protocol), MODBUS_PROTOCOL_SHIFT, MODBUS_PROTOCOL_LENGTH);
        }
        public static ushort Modbus_GetProtocol(byte[] MessageFrame)
        {
            return ToUInt16(GetValue(MessageFrame, MODBUS_PROTOCOL_SHIFT, MODBUS_PROTOCOL_LENGTH), 0);
        }

        //FrameLength
        public static void Modbus_SetFrameLength(ref byte[] MessageFrame, ushort FrameLength)
        {
            SetValue(ref MessageFrame, GetBytes(FrameLength), MODBUS_FRAMELENGTH_SHIFT, MODBUS_FRAMELENGTH_LENGTH);
        }
        public static ushort Modbus_GetFrameLength(byte[] MessageFrame)
        {
            return ToUInt16(GetValue(MessageFrame, MODBUS_FRAMELENGTH_SHIFT, MODBUS_FRAMELENGTH_LENGTH), 0);
        }

        //ID
        public static void Modbus_SetID(ref byte[] MessageFrame, byte ID)
        {
            // Only the first of the two short bytes is copied. On a little-endian host that byte
            // is the ID.
            SetValue(ref MessageFrame, BitConverter.GetBytes((short)ID), MODBUS_ID_SHIFT, MODBUS_ID_LENGTH);
        }
        public static byte Modbus_GetID(byte[] MessageFrame)
        {
            return GetValue(MessageFrame, MODBUS_ID_SHIFT, MODBUS_ID_LENGTH)[0];
        }

        //FunctionCode
        public static void Modbus_SetFunctionCode(ref byte[] MessageFrame, byte FunctionCode)
        {
            // As with the ID, only the first byte of the short is written.
            SetValue(ref MessageFrame, BitConverter.GetBytes((short)FunctionCode), MODBUS_FUNCTIONCODE_SHIFT, MODBUS_FUNCTIONCODE_LENGTH);
        }
        public static byte Modbus_GetFunctionCode(byte[] MessageFrame)
        {
            return GetValue(MessageFrame, MODBUS_FUNCTIONCODE_SHIFT, MODBUS_FUNCTIONCODE_LENGTH)[0];
        }

        //Modbus All
        public static void Modbus_SetModbusValues(ref byte[] MessageFrame, ushort TransactionID, ushort FrameLength, byte ID, byte function_code)
        {
            // FrameLength is expected to be the full array length. A value below 6 wraps around as
            // a ushort.
            ushort FrameLength_ = (ushort)(FrameLength - MODBUS_LENGTH_OFFSET);
            Modbus_SetTransactionID(ref MessageFrame, TransactionID);
            // The protocol field is always written as 0.
            Modbus_SetProtocol(ref MessageFrame, 0);
            Modbus_SetFrameLength(ref MessageFrame, FrameLength_);
            Modbus_SetID(ref MessageFrame, ID);
            Modbus_SetFunctionCode(ref MessageFrame, function_code);
        }
        #endregion

        #region Setters and Getters
        /// <summary>
        /// Modbus sends every 16-bit field high byte first, whatever the host's byte order.
        /// </summary>
        public static byte[] GetBytes(ushort value)
        {
            return new byte[] { (byte)(value >> 8), (byte)value };
        }
        public static ushort ToUInt16(byte[] value, int index)
        {
            return (ushort)((value[index] << 8) | value[index + 1]);
        }

        /**
        * @brief Sets array values on message frame
        * @param[in] Message    - Modbus message frame
        * @param[in] Value  - value to be setted
        * @param[in] shift  - Field offset
        * @param[in] length - Field length
        */
        public static void SetValue(ref byte[] Message, byte[] Value, int shift, int length)
        {
            // ConstrainedCopy either copies all length bytes or throws and leaves Message
            // unchanged.
            Array.ConstrainedCopy(Value, 0, Message, shift, length);
        }

        /**
        * @brief Gets array values from message frame
        * @param[in] shift  - Field offset
        * @param[in] length - Field length
        * @return Array of bytes of the MODBUS message frame
        */
        public static byte[] GetValue(byte[] Message, int shift, int length)
        {
            // This returns a new array, so changes to it do not reach the frame.
            byte[] data = new byte[length];
            Array.ConstrainedCopy(Message, shift, data, 0, length);
            return data;
        }
        #endregion
    }
}
