/*
 * Builds Modbus request frames as byte arrays for the read, single-write, multiple-write and
 * read/write-multiple function codes, and decodes fields back out of a stored frame. Each kind of
 * request keeps its own array field. A Build method allocates that array at its final size, calls
 * Modbus.Modbus_SetModbusValues with the transaction ID, the frame length, ID and function code,
 * and then copies each field in at its SHIFT offset through SetValue or SetValuesArray. A _Set
 * method instead copies an existing frame into the field, and the Get methods then decode from it
 * through GetValue or GetValuesArray. Every setter and getter works on whatever frame the field
 * currently holds, so one of that kind's Build or _Set methods must run first.
 */
using System;
using System.Collections.Generic;

namespace calmeDor.Communication.Messages
{
    public class MsgRequest
    {
        /// <summary>
        /// Each group below gives a function code, then a byte offset (SHIFT) and a width (LENGTH)
        /// for each field, and a base frame size. No field here sits below offset 8.
        /// </summary>
        public const byte READCOILS_FUNCTIONCODE = 0x01;                    // Modbus Function code for read coils
        public const byte READDISCRETEINPUTS_FUNCTIONCODE = 0x02;           // Modbus Function code for read discrete inputs
        public const byte READHOLDINGREGISTERS_FUNCTIONCODE = 0x03;         // Modbus Function code for read hold registers
        public const byte READINPUTREGISTERS_FUNCTIONCODE = 0x04;           // Modbus Function code for read input registers
        public const byte READREQUEST_ADDRESS_LENGTH = 2;                   // Starting Address
        public const byte READREQUEST_ADDRESS_SHIFT = 8;
        public const byte READREQUEST_QUANTITY_LENGTH = 2;                  // Quantity to Read
        public const byte READREQUEST_QUANTITY_SHIFT = 10;
        /// <summary>
        /// This is the size of every read frame: 8 leading bytes, plus 2 for the address at 8-9 and
        /// 2 for the quantity at 10-11.
        /// </summary>
        public const byte READREQUEST_LENGTH = 12;

        public const byte WRITESINGLECOIL_FUNCTIONCODE = 0x05;              // Modbus Function code for write single coil
        public const byte WRITESINGLECOILREQUEST_ADDRESS_LENGTH = 2;        // Starting Address
        public const byte WRITESINGLECOILREQUEST_ADDRESS_SHIFT = 8;
        public const byte WRITESINGLECOILREQUEST_VALUE_LENGTH = 2;          // Value to write
        public const byte WRITESINGLECOILREQUEST_VALUE_SHIFT = 10;
        /// <summary>
        /// The frame has a fixed 12 bytes: the address is at 8-9 and the coil pattern at 10-11.
        /// </summary>
        public const byte WRITESINGLECOILREQUEST_LENGTH = 12;

        public const byte WRITESINGLEREGISTER_FUNCTIONCODE = 0x06;          // Modbus Function code for write single register
        public const byte WRITESINGLEREGISTERREQUEST_ADDRESS_LENGTH = 2;    // Starting Address
        public const byte WRITESINGLEREGISTERREQUEST_ADDRESS_SHIFT = 8;
        public const byte WRITESINGLEREGISTERREQUEST_VALUE_LENGTH = 2;      // Value to write
        public const byte WRITESINGLEREGISTERREQUEST_VALUE_SHIFT = 10;
        /// <summary>
        /// The layout matches the single-coil frame, but the register value fills bytes 10 and 11
        /// as given.
        /// </summary>
        public const byte WRITESINGLEREGISTERREQUEST_LENGTH = 12;

        public const byte WRITEMULTIPLECOILS_FUNCTIONCODE = 0x0F;           // Modbus Function code for write multiple coils
        public const byte WRITEMULTIPLECOILSREQUEST_ADDRESS_LENGTH = 2;     // Starting Address
        public const byte WRITEMULTIPLECOILSREQUEST_ADDRESS_SHIFT = 8;
        public const byte WRITEMULTIPLECOILSREQUEST_QUANTITY_LENGTH = 2;    // Quantity of coils to write
        public const byte WRITEMULTIPLECOILSREQUEST_QUANTITY_SHIFT = 10;
        public const byte WRITEMULTIPLECOILSREQUEST_COUNT_LENGTH = 1;       // Byte count
        public const byte WRITEMULTIPLECOILSREQUEST_COUNT_SHIFT = 12;
        /// <summary>
        /// Values start right after the one-byte count. The base length equals this offset, so
        /// Build adds the packed byte count to 13 to size the frame.
        /// </summary>
        public const byte WRITEMULTIPLECOILSREQUEST_VALUE_SHIFT = 13;
        public const byte WRITEMULTIPLECOILSREQUEST_LENGTH = 13;

        public const byte WRITEMULTIPLEREGISTERS_FUNCTIONCODE = 0x10;       // Modbus Function code for write multiple registers
        public const byte WRITEMULTIPLEREGISTERSREQUEST_ADDRESS_LENGTH = 2; // Starting Address
        public const byte WRITEMULTIPLEREGISTERSREQUEST_ADDRESS_SHIFT = 8;
        public const byte WRITEMULTIPLEREGISTERSREQUEST_QUANTITY_LENGTH = 2;// Quantity of registers to write
        public const byte WRITEMULTIPLEREGISTERSREQUEST_QUANTITY_SHIFT = 10;
        public const byte WRITEMULTIPLEREGISTERSREQUEST_COUNT_LENGTH = 1;   // Byte count
        public const byte WRITEMULTIPLEREGISTERSREQUEST_COUNT_SHIFT = 12;
        public const byte WRITEMULTIPLEREGISTERSREQUEST_VALUE_SHIFT = 13;
        /// <summary>
        /// The layout is the same as for multiple coils, but each value takes two bytes, so the
        /// frame is 13 plus twice the register count.
        /// </summary>
        public const byte WRITEMULTIPLEREGISTERSREQUEST_LENGTH = 13;

        public const byte READWRITEMULTIPLEREGISTERS_FUNCTIONCODE = 0x17;   // Modbus Function code for read and write multiple registers
        public const byte READWRITEMULTIPLEREGISTERSREQUEST_ADDRESS_LENGTH = 2; // Starting Address
        public const byte READWRITEMULTIPLEREGISTERSREQUEST_ADDRESS_SHIFT = 8;
        public const byte READWRITEMULTIPLEREGISTERSREQUEST_QUANTITY_LENGTH = 2;// Quantity of registers to Read
        public const byte READWRITEMULTIPLEREGISTERSREQUEST_QUANTITY_SHIFT = 10;
        public const byte READWRITEMULTIPLEREGISTERSREQUEST_WADDRESS_LENGTH = 2;// Starting Address
        /// <summary>
        /// The write address and write quantity follow the read pair at 12-13 and 14-15. This
        /// pushes the count to offset 16 and the values to 17, which is also the base frame size.
        /// </summary>
        public const byte READWRITEMULTIPLEREGISTERSREQUEST_WADDRESS_SHIFT = 12;
        public const byte READWRITEMULTIPLEREGISTERSREQUEST_WQUANTITY_LENGTH = 2;// Quantity of registers to write
        public const byte READWRITEMULTIPLEREGISTERSREQUEST_WQUANTITY_SHIFT = 14;
        public const byte READWRITEMULTIPLEREGISTERSREQUEST_COUNT_LENGTH = 1;   // Byte count
        public const byte READWRITEMULTIPLEREGISTERSREQUEST_COUNT_SHIFT = 16;
        public const byte READWRITEMULTIPLEREGISTERSREQUEST_VALUE_SHIFT = 17;
        public const byte READWRITEMULTIPLEREGISTERSREQUEST_LENGTH = 17;

        /// <summary>
        /// Each field holds one frame of its kind and stays null until a Build or _Set call. Each
        /// later Build or _Set replaces it. The four read function codes all share ReadRequest.
        /// </summary>
        byte[] ReadRequest;
        byte[] WriteSingleCoilRequest;
        byte[] WriteSingleRegisterRequest;
        byte[] WriteMultipleCoilsRequest;
        byte[] WriteMultipleRegistersRequest;
        byte[] ReadWriteMultipleRegistersRequest;

        /// <summary>
        /// This reads ReadRequest.Length, so the frame must already be allocated at full size. On a
        /// null field that access throws NullReferenceException.
        /// </summary>
        public void ReadCoilsRequest_SetModbusValues(ushort TransactionID, byte ID)
        {
            Modbus.Modbus_SetModbusValues(ref ReadRequest, TransactionID, (ushort)ReadRequest.Length, ID, READCOILS_FUNCTIONCODE);
        }

        /// <summary>
        /// The four read kinds differ only in the function code passed here. All of them write into
        /// the shared ReadRequest.
        /// </summary>
        public void ReadDiscreteInputsRequest_SetModbusValues(ushort TransactionID, byte ID)
        {
            Modbus.Modbus_SetModbusValues(ref ReadRequest, TransactionID, (ushort)ReadRequest.Length, ID, READDISCRETEINPUTS_FUNCTIONCODE);
        }

        public void ReadHoldingRegistersRequest_SetModbusValues(ushort TransactionID, byte ID)
        {
            Modbus.Modbus_SetModbusValues(ref ReadRequest, TransactionID, (ushort)ReadRequest.Length, ID, READHOLDINGREGISTERS_FUNCTIONCODE);
        }

        public void ReadInputRegistersRequest_SetModbusValues(ushort TransactionID, byte ID)
        {
            Modbus.Modbus_SetModbusValues(ref ReadRequest, TransactionID, (ushort)ReadRequest.Length, ID, READINPUTREGISTERS_FUNCTIONCODE);
        }

        public void ReadRequest_SetStartingAddress(ushort address)
        {
            // Modbus.GetBytes writes the high byte first, as the protocol does, and the getters
            // read with Modbus.ToUInt16.
            SetValue(ref ReadRequest, Modbus.GetBytes(address), READREQUEST_ADDRESS_SHIFT, READREQUEST_ADDRESS_LENGTH);
        }

        /// <summary>
        /// Reads offsets 8 and 9 of the current read frame, whichever of the four read kinds or
        /// ReadRequest_Set produced it.
        /// </summary>
        public ushort ReadRequest_GetStartingAddress()
        {
            byte[] value = GetValue(ReadRequest, READREQUEST_ADDRESS_SHIFT, READREQUEST_ADDRESS_LENGTH);
            return Modbus.ToUInt16(value, 0);
        }

        /// <summary>
        /// Writes offsets 10 and 11. Together with the address, these fill the 12-byte frame
        /// exactly.
        /// </summary>
        public void ReadRequest_SetQuantity(ushort quantity)
        {
            SetValue(ref ReadRequest, Modbus.GetBytes(quantity), READREQUEST_QUANTITY_SHIFT, READREQUEST_QUANTITY_LENGTH);
        }

        /// <summary>
        /// Reads back offsets 10 and 11. It needs a frame of at least 12 bytes, or
        /// Array.ConstrainedCopy throws.
        /// </summary>
        public ushort ReadRequest_GetQuantity()
        {
            byte[] value = GetValue(ReadRequest, READREQUEST_QUANTITY_SHIFT, READREQUEST_QUANTITY_LENGTH);
            return Modbus.ToUInt16(value, 0);
        }

        /// <summary>
        /// Allocates a fresh 12-byte frame before the header step, because that step takes the
        /// array length. For example, address 100 and quantity 10 give 00 64 at 8-9 and 00 0A at
        /// 10-11. The returned array is the stored field itself, so caller changes to it show in
        /// later getters.
        /// </summary>
        public byte[] ReadCoilsRequest_Build(ushort TransactionID, byte ID, ushort address, ushort quantity)
        {
            ReadRequest = new byte[READREQUEST_LENGTH];
            ReadCoilsRequest_SetModbusValues(TransactionID, ID);
            ReadRequest_SetStartingAddress(address);
            ReadRequest_SetQuantity(quantity);
            return ReadRequest;
        }

        /// <summary>
        /// Same steps as ReadCoilsRequest_Build, with only the function code changed. The new frame
        /// replaces any earlier read frame in the shared field.
        /// </summary>
        public byte[] ReadDiscreteInputsRequest_Build(ushort TransactionID, byte ID, ushort address, ushort quantity)
        {
            ReadRequest = new byte[READREQUEST_LENGTH];
            ReadDiscreteInputsRequest_SetModbusValues(TransactionID, ID);
            ReadRequest_SetStartingAddress(address);
            ReadRequest_SetQuantity(quantity);
            return ReadRequest;
        }

        public byte[] ReadHoldingRegistersRequest_Build(ushort TransactionID, byte ID, ushort address, ushort quantity)
        {
            ReadRequest = new byte[READREQUEST_LENGTH];
            ReadHoldingRegistersRequest_SetModbusValues(TransactionID, ID);
            ReadRequest_SetStartingAddress(address);
            ReadRequest_SetQuantity(quantity);
            return ReadRequest;
        }

        public byte[] ReadInputRegistersRequest_Build(ushort TransactionID, byte ID, ushort address, ushort quantity)
        {
            ReadRequest = new byte[READREQUEST_LENGTH];
            ReadInputRegistersRequest_SetModbusValues(TransactionID, ID);
            ReadRequest_SetStartingAddress(address);
            ReadRequest_SetQuantity(quantity);
            return ReadRequest;
        }

        /// <summary>
        /// Copies the given frame, so later changes to the caller's array don't reach the getters.
        /// A frame shorter than 12 bytes makes the address and quantity getters throw
        /// ArgumentException from Array.ConstrainedCopy.
        /// </summary>
        public void ReadRequest_Set(byte[] RequestFrame)
        {
            ReadRequest = new byte[RequestFrame.Length];
            Array.Copy(RequestFrame, ReadRequest, RequestFrame.Length);
        }

        /// <summary>
        /// Like the read header step, this reads the field's Length, so it needs the frame already
        /// allocated.
        /// </summary>
        public void WriteSingleCoilRequest_SetModbusValues(ushort TransactionID, byte ID)
        {
            Modbus.Modbus_SetModbusValues(ref WriteSingleCoilRequest, TransactionID, (ushort)WriteSingleCoilRequest.Length, ID, WRITESINGLECOIL_FUNCTIONCODE);
        }

        public void WriteSingleCoilRequest_SetStartingAddress(ushort address)
        {
            SetValue(ref WriteSingleCoilRequest, Modbus.GetBytes(address), WRITESINGLECOILREQUEST_ADDRESS_SHIFT, WRITESINGLECOILREQUEST_ADDRESS_LENGTH);
        }

        /// <summary>
        /// Reads offsets 8 and 9 of the stored single-coil frame.
        /// </summary>
        public ushort WriteSingleCoilRequest_GetStartingAddress()
        {
            byte[] value = GetValue(WriteSingleCoilRequest, WRITESINGLECOILREQUEST_ADDRESS_SHIFT, WRITESINGLECOILREQUEST_ADDRESS_LENGTH);
            return Modbus.ToUInt16(value, 0);
        }

        public void WriteSingleCoilRequest_SetValue(byte value)
        {
            // The protocol's patterns go to offsets 10 and 11: 1 gives FF 00 (on), anything else
            // 00 00 (off).
            SetValue(ref WriteSingleCoilRequest, Modbus.GetBytes((ushort)(value == 1 ? 0xFF00 : 0)), WRITESINGLECOILREQUEST_VALUE_SHIFT, WRITESINGLECOILREQUEST_VALUE_LENGTH);
        }

        /// <summary>
        /// Because only the exact value 1 produces the on pattern, a frame built with 0 or with 2
        /// both read back as 0 here.
        /// </summary>
        public byte WriteSingleCoilRequest_GetValue()
        {
            byte[] value = GetValue(WriteSingleCoilRequest, WRITESINGLECOILREQUEST_VALUE_SHIFT, WRITESINGLECOILREQUEST_VALUE_LENGTH);
            // Only offset 10 is read: FF (on) gives 1, anything else 0.
            return (byte)(value[0] == 0xFF ? 1 : 0);
        }

        /// <summary>
        /// Allocates the fixed 12-byte frame before the header step, which takes its length, then
        /// writes the address and the coil pattern. The stored field is what gets returned.
        /// </summary>
        public byte[] WriteSingleCoilRequest_Build(ushort TransactionID, byte ID, ushort address, byte value)
        {
            WriteSingleCoilRequest = new byte[WRITESINGLECOILREQUEST_LENGTH];
            WriteSingleCoilRequest_SetModbusValues(TransactionID, ID);
            WriteSingleCoilRequest_SetStartingAddress(address);
            WriteSingleCoilRequest_SetValue(value);
            return WriteSingleCoilRequest;
        }

        /// <summary>
        /// The copied frame is read as is. A frame from elsewhere with 00 FF at 10-11 still reads
        /// as 0, because only offset 10 is checked.
        /// </summary>
        public void WriteSingleCoilRequest_Set(byte[] RequestFrame)
        {
            WriteSingleCoilRequest = new byte[RequestFrame.Length];
            Array.Copy(RequestFrame, WriteSingleCoilRequest, RequestFrame.Length);
        }

        public void WriteSingleRegisterRequest_SetModbusValues(ushort TransactionID, byte ID)
        {
            Modbus.Modbus_SetModbusValues(ref WriteSingleRegisterRequest, TransactionID, (ushort)WriteSingleRegisterRequest.Length, ID, WRITESINGLEREGISTER_FUNCTIONCODE);
        }

        public void WriteSingleRegisterRequest_SetStartingAddress(ushort address)
        {
            SetValue(ref WriteSingleRegisterRequest, Modbus.GetBytes(address), WRITESINGLEREGISTERREQUEST_ADDRESS_SHIFT, WRITESINGLEREGISTERREQUEST_ADDRESS_LENGTH);
        }

        /// <summary>
        /// Reads offsets 8 and 9 of the stored single-register frame.
        /// </summary>
        public ushort WriteSingleRegisterRequest_GetStartingAddress()
        {
            byte[] value = GetValue(WriteSingleRegisterRequest, WRITESINGLEREGISTERREQUEST_ADDRESS_SHIFT, WRITESINGLEREGISTERREQUEST_ADDRESS_LENGTH);
            return Modbus.ToUInt16(value, 0);
        }

        /// <summary>
        /// The whole 16-bit value goes to bytes 10 and 11, unlike the coil frame's fixed patterns.
        /// For example, 500 becomes 01 F4.
        /// </summary>
        public void WriteSingleRegisterRequest_SetValue(ushort value)
        {
            SetValue(ref WriteSingleRegisterRequest, Modbus.GetBytes(value), WRITESINGLEREGISTERREQUEST_VALUE_SHIFT, WRITESINGLEREGISTERREQUEST_VALUE_LENGTH);
        }

        public ushort WriteSingleRegisterRequest_GetValue()
        {
            byte[] value = GetValue(WriteSingleRegisterRequest, WRITESINGLEREGISTERREQUEST_VALUE_SHIFT, WRITESINGLEREGISTERREQUEST_VALUE_LENGTH);
            return Modbus.ToUInt16(value, 0);
        }

        /// <summary>
        /// Same order as the other builds: allocate 12 bytes, write the header (which takes the
        /// length), then the address and value.
        /// </summary>
        public byte[] WriteSingleRegisterRequest_Build(ushort TransactionID, byte ID, ushort address, ushort value)
        {
            WriteSingleRegisterRequest = new byte[WRITESINGLEREGISTERREQUEST_LENGTH];
            WriteSingleRegisterRequest_SetModbusValues(TransactionID, ID);
            WriteSingleRegisterRequest_SetStartingAddress(address);
            WriteSingleRegisterRequest_SetValue(value);
            return WriteSingleRegisterRequest;
        }

        public void WriteSingleRegisterRequest_Set(byte[] RequestFrame)
        {
            WriteSingleRegisterRequest = new byte[RequestFrame.Length];
            Array.Copy(RequestFrame, WriteSingleRegisterRequest, RequestFrame.Length);
        }

        /// <summary>
        /// Requires the frame to exist at its final size, which Build sets from the packed value
        /// count before calling this.
        /// </summary>
        public void WriteMultipleCoilsRequest_SetModbusValues(ushort TransactionID, byte ID)
        {
            Modbus.Modbus_SetModbusValues(ref WriteMultipleCoilsRequest, TransactionID, (ushort)WriteMultipleCoilsRequest.Length, ID, WRITEMULTIPLECOILS_FUNCTIONCODE);
        }

        public void WriteMultipleCoilsRequest_SetStartingAddress(ushort address)
        {
            SetValue(ref WriteMultipleCoilsRequest, Modbus.GetBytes(address), WRITEMULTIPLECOILSREQUEST_ADDRESS_SHIFT, WRITEMULTIPLECOILSREQUEST_ADDRESS_LENGTH);
        }

        public ushort WriteMultipleCoilsRequest_GetStartingAddress()
        {
            byte[] value = GetValue(WriteMultipleCoilsRequest, WRITEMULTIPLECOILSREQUEST_ADDRESS_SHIFT, WRITEMULTIPLECOILSREQUEST_ADDRESS_LENGTH);
            return Modbus.ToUInt16(value, 0);
        }

        /// <summary>
        /// The quantity is stored as given. Nothing here compares it with the count or the values.
        /// </summary>
        public void WriteMultipleCoilsRequest_SetQuantity(ushort quantity)
        {
            SetValue(ref WriteMultipleCoilsRequest, Modbus.GetBytes(quantity), WRITEMULTIPLECOILSREQUEST_QUANTITY_SHIFT, WRITEMULTIPLECOILSREQUEST_QUANTITY_LENGTH);
        }

        public ushort WriteMultipleCoilsRequest_GetQuantity()
        {
            byte[] value = GetValue(WriteMultipleCoilsRequest, WRITEMULTIPLECOILSREQUEST_QUANTITY_SHIFT, WRITEMULTIPLECOILSREQUEST_QUANTITY_LENGTH);
            return Modbus.ToUInt16(value, 0);
        }

        /// <summary>
        /// BitConverter.GetBytes on an Int16 gives two bytes in machine order, and only the first
        /// is copied to offset 12. On a little-endian machine that first byte is count itself.
        /// </summary>
        public void WriteMultipleCoilsRequest_SetCount(byte count)
        {
            SetValue(ref WriteMultipleCoilsRequest, BitConverter.GetBytes((Int16)count), WRITEMULTIPLECOILSREQUEST_COUNT_SHIFT, WRITEMULTIPLECOILSREQUEST_COUNT_LENGTH);
        }

        /// <summary>
        /// Returns offset 12 as it stands, with no comparison against the bytes that follow.
        /// </summary>
        public byte WriteMultipleCoilsRequest_GetCount()
        {
            byte[] value = GetValue(WriteMultipleCoilsRequest, WRITEMULTIPLECOILSREQUEST_COUNT_SHIFT, WRITEMULTIPLECOILSREQUEST_COUNT_LENGTH);
            return value[0];
        }

        /// <summary>
        /// Packs one value per bit, least significant bit first, into (n+7)/8 bytes starting at
        /// offset 13. For example, {1,0,1,1} sets bits 0, 2 and 3 to give 0x0D, and 9 values need 2
        /// bytes. Each value is shifted unmasked, so only 0 and 1 stay within their own bit.
        /// </summary>
        public void WriteMultipleCoilsRequest_SetValues(byte[] values)
        {
            byte nbBytes = (byte)(((values.Length + 7)/8));
            byte[] byteValues = new byte[nbBytes];
            for (int i = 0; i < values.Length; i++)
            {
                byteValues[i / 8] |= (byte)(values[i] << (i % 8));
            }

            // The frame needs room for all packed bytes after offset 13, which Build ensures by
            // sizing from the same count. If it is too short, ConstrainedCopy throws and leaves
            // the frame unchanged.
            SetValuesArray(ref WriteMultipleCoilsRequest, byteValues, WRITEMULTIPLECOILSREQUEST_VALUE_SHIFT);
        }

        /// <summary>
        /// Unpacks the first quantity bits after offset 13, low bit first. quantity comes from the
        /// caller, for example from WriteMultipleCoilsRequest_GetQuantity, and more than eight
        /// times the bytes after offset 13 makes the indexing throw. For example, byte 0x0D with
        /// quantity 4 gives {1,0,1,1}.
        /// </summary>
        public byte[] WriteMultipleCoilsRequest_GetValues(int quantity)
        {
            byte[] byteValues = GetValuesArray(WriteMultipleCoilsRequest, WRITEMULTIPLECOILSREQUEST_VALUE_SHIFT);
            byte[] values = new byte[quantity];
            for (int i = 0; i < quantity; i++)
            {
                values[i] = (byte)((byteValues[i / 8] >> (i % 8)) & 1);
            }

            return values;
        }

        /// <summary>
        /// Count and frame size come from values alone, while quantity is written exactly as given.
        /// The two are independent here.
        /// </summary>
        public byte[] WriteMultipleCoilsRequest_Build(ushort TransactionID, byte ID, ushort address, ushort quantity, byte[] values)
        {
            // The count and the frame size follow the packed bytes, eight values a byte. For
            // example, 10 values give count 2 and a 15-byte frame.
            byte count = (byte)((values.Length + 7) / 8);
            ushort messLength = (ushort)(WRITEMULTIPLECOILSREQUEST_LENGTH + count);
            WriteMultipleCoilsRequest = new byte[messLength];
            
            // The header goes first on the new array because it takes the final length. The fields
            // then follow in frame order.
            WriteMultipleCoilsRequest_SetModbusValues(TransactionID, ID);
            WriteMultipleCoilsRequest_SetStartingAddress(address);
            WriteMultipleCoilsRequest_SetQuantity(quantity);
            WriteMultipleCoilsRequest_SetCount(count);
            WriteMultipleCoilsRequest_SetValues(values);

            return WriteMultipleCoilsRequest;
        }

        /// <summary>
        /// Copies the frame so the getters can decode it. How far GetValues can read depends on
        /// this frame's length past offset 13.
        /// </summary>
        public void WriteMultipleCoilsRequest_Set(byte[] RequestFrame)
        {
            WriteMultipleCoilsRequest = new byte[RequestFrame.Length];
            Array.Copy(RequestFrame, WriteMultipleCoilsRequest, RequestFrame.Length);
        }

        /// <summary>
        /// Reads the current frame length, so Build must have allocated the array first.
        /// </summary>
        public void WriteMultipleRegistersRequest_SetModbusValues(ushort TransactionID, byte ID)
        {
            Modbus.Modbus_SetModbusValues(ref WriteMultipleRegistersRequest, TransactionID, (ushort)WriteMultipleRegistersRequest.Length, ID, WRITEMULTIPLEREGISTERS_FUNCTIONCODE);
        }

        public void WriteMultipleRegistersRequest_SetStartingAddress(ushort address)
        {
            SetValue(ref WriteMultipleRegistersRequest, Modbus.GetBytes(address), WRITEMULTIPLEREGISTERSREQUEST_ADDRESS_SHIFT, WRITEMULTIPLEREGISTERSREQUEST_ADDRESS_LENGTH);
        }

        public ushort WriteMultipleRegistersRequest_GetStartingAddress()
        {
            byte[] value = GetValue(WriteMultipleRegistersRequest, WRITEMULTIPLEREGISTERSREQUEST_ADDRESS_SHIFT, WRITEMULTIPLEREGISTERSREQUEST_ADDRESS_LENGTH);
            return Modbus.ToUInt16(value, 0);
        }

        public void WriteMultipleRegistersRequest_SetQuantity(ushort quantity)
        {
            SetValue(ref WriteMultipleRegistersRequest, Modbus.GetBytes(quantity), WRITEMULTIPLEREGISTERSREQUEST_QUANTITY_SHIFT, WRITEMULTIPLEREGISTERSREQUEST_QUANTITY_LENGTH);
        }

        public ushort WriteMultipleRegistersRequest_GetQuantity()
        {
            byte[] value = GetValue(WriteMultipleRegistersRequest, WRITEMULTIPLEREGISTERSREQUEST_QUANTITY_SHIFT, WRITEMULTIPLEREGISTERSREQUEST_QUANTITY_LENGTH);
            return Modbus.ToUInt16(value, 0);
        }

        /// <summary>
        /// Same single-byte copy as the coil count, written at offset 12.
        /// </summary>
        public void WriteMultipleRegistersRequest_SetCount(byte count)
        {
            SetValue(ref WriteMultipleRegistersRequest, BitConverter.GetBytes((Int16)count), WRITEMULTIPLEREGISTERSREQUEST_COUNT_SHIFT, WRITEMULTIPLEREGISTERSREQUEST_COUNT_LENGTH);
        }

        public byte WriteMultipleRegistersRequest_GetCount()
        {
            byte[] value = GetValue(WriteMultipleRegistersRequest, WRITEMULTIPLEREGISTERSREQUEST_COUNT_SHIFT, WRITEMULTIPLEREGISTERSREQUEST_COUNT_LENGTH);
            return value[0];
        }

        /// <summary>
        /// Writes the registers back to back from offset 13. The frame must hold two bytes per
        /// register after that offset, or the copy throws.
        /// </summary>
        public void WriteMultipleRegistersRequest_SetValues(ushort[] values)
        {
            byte[] byteValues;
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < values.Length; i++)
            {
                // Each register becomes two bytes, high byte first, in array order, so
                // register k occupies offsets 13+2k and 14+2k.
                byteValues = Modbus.GetBytes(values[i]);
                bytes.AddRange(byteValues);
            }

            SetValuesArray(ref WriteMultipleRegistersRequest, bytes.ToArray(), WRITEMULTIPLEREGISTERSREQUEST_VALUE_SHIFT);
        }

        /// <summary>
        /// Decodes quantity registers from offset 13 on, each from two consecutive bytes through
        /// Modbus.ToUInt16. quantity times 2 must not exceed the bytes after offset 13.
        /// </summary>
        public ushort[] WriteMultipleRegistersRequest_GetValues(int quantity)
        {
            byte[] values = GetValuesArray(WriteMultipleRegistersRequest, WRITEMULTIPLEREGISTERSREQUEST_VALUE_SHIFT);
            ushort[] ushortValues = new ushort[quantity];
            for (int i = 0; i < quantity*2; i+=2)
            {
                ushortValues[i / 2] = Modbus.ToUInt16(values, i);
            }

            return ushortValues;
        }

        /// <summary>
        /// Two values give count 4 and a 17-byte frame. The frame size is computed from
        /// values.Length in ushort rather than from count, so it keeps the full size even where
        /// count wraps.
        /// </summary>
        public byte[] WriteMultipleRegistersRequest_Build(ushort TransactionID, byte ID, ushort address, ushort quantity, ushort[] values)
        {
            byte count = (byte)((values.Length)*2);

            // The count wraps from 128 registers, past the protocol's 123.
            ushort messLength = (ushort)(WRITEMULTIPLEREGISTERSREQUEST_LENGTH + (values.Length) * 2);
            WriteMultipleRegistersRequest = new byte[messLength];

            // The header needs the final length, so it runs only after the allocation above.
            WriteMultipleRegistersRequest_SetModbusValues(TransactionID, ID);
            WriteMultipleRegistersRequest_SetStartingAddress(address);
            WriteMultipleRegistersRequest_SetQuantity(quantity);
            WriteMultipleRegistersRequest_SetCount(count);
            WriteMultipleRegistersRequest_SetValues(values);

            return WriteMultipleRegistersRequest;
        }

        /// <summary>
        /// Copies the given frame into the multiple-register field, replacing any earlier one.
        /// </summary>
        public void WriteMultipleRegistersRequest_Set(byte[] RequestFrame)
        {
            WriteMultipleRegistersRequest = new byte[RequestFrame.Length];
            Array.Copy(RequestFrame, WriteMultipleRegistersRequest, RequestFrame.Length);
        }

        /// <summary>
        /// Needs the frame allocated first, because its Length is passed on as the frame length.
        /// </summary>
        public void ReadWriteMultipleRegistersRequest_SetModbusValues(ushort TransactionID, byte ID)
        {
            Modbus.Modbus_SetModbusValues(ref ReadWriteMultipleRegistersRequest, TransactionID, (ushort)ReadWriteMultipleRegistersRequest.Length, ID, READWRITEMULTIPLEREGISTERS_FUNCTIONCODE);
        }

        public void ReadWriteMultipleRegistersRequest_SetStartingAddress(ushort address)
        {
            SetValue(ref ReadWriteMultipleRegistersRequest, Modbus.GetBytes(address), READWRITEMULTIPLEREGISTERSREQUEST_ADDRESS_SHIFT, READWRITEMULTIPLEREGISTERSREQUEST_ADDRESS_LENGTH);
        }

        public ushort ReadWriteMultipleRegistersRequest_GetStartingAddress()
        {
            byte[] value = GetValue(ReadWriteMultipleRegistersRequest, READWRITEMULTIPLEREGISTERSREQUEST_ADDRESS_SHIFT, READWRITEMULTIPLEREGISTERSREQUEST_ADDRESS_LENGTH);
            return Modbus.ToUInt16(value, 0);
        }

        public void ReadWriteMultipleRegistersRequest_SetQuantity(ushort quantity)
        {
            SetValue(ref ReadWriteMultipleRegistersRequest, Modbus.GetBytes(quantity), READWRITEMULTIPLEREGISTERSREQUEST_QUANTITY_SHIFT, READWRITEMULTIPLEREGISTERSREQUEST_QUANTITY_LENGTH);
        }

        public ushort ReadWriteMultipleRegistersRequest_GetQuantity()
        {
            byte[] value = GetValue(ReadWriteMultipleRegistersRequest, READWRITEMULTIPLEREGISTERSREQUEST_QUANTITY_SHIFT, READWRITEMULTIPLEREGISTERSREQUEST_QUANTITY_LENGTH);
            return Modbus.ToUInt16(value, 0);
        }

        /// <summary>
        /// The write start address goes to offsets 12-13, apart from the read address at 8-9.
        /// </summary>
        public void ReadWriteMultipleRegistersRequest_SetWAddress(ushort w_address)
        {
            SetValue(ref ReadWriteMultipleRegistersRequest, Modbus.GetBytes(w_address), READWRITEMULTIPLEREGISTERSREQUEST_WADDRESS_SHIFT, READWRITEMULTIPLEREGISTERSREQUEST_WADDRESS_LENGTH);
        }

        /// <summary>
        /// Reads offsets 12 and 13 of the stored read/write frame.
        /// </summary>
        public ushort ReadWriteMultipleRegistersRequest_GetStartingWAddress()
        {
            byte[] value = GetValue(ReadWriteMultipleRegistersRequest, READWRITEMULTIPLEREGISTERSREQUEST_WADDRESS_SHIFT, READWRITEMULTIPLEREGISTERSREQUEST_WADDRESS_LENGTH);
            return Modbus.ToUInt16(value, 0);
        }

        /// <summary>
        /// The write quantity counts registers and goes to offsets 14-15.
        /// </summary>
        public void ReadWriteMultipleRegistersRequest_SetWQuantity(ushort w_quantity)
        {
            SetValue(ref ReadWriteMultipleRegistersRequest, Modbus.GetBytes(w_quantity), READWRITEMULTIPLEREGISTERSREQUEST_WQUANTITY_SHIFT, READWRITEMULTIPLEREGISTERSREQUEST_WQUANTITY_LENGTH);
        }

        public ushort ReadWriteMultipleRegistersRequest_GetWQuantity()
        {
            byte[] value = GetValue(ReadWriteMultipleRegistersRequest, READWRITEMULTIPLEREGISTERSREQUEST_WQUANTITY_SHIFT, READWRITEMULTIPLEREGISTERSREQUEST_WQUANTITY_LENGTH);
            return Modbus.ToUInt16(value, 0);
        }

        /// <summary>
        /// Same single-byte copy from the BitConverter result as the other counts, at offset 16.
        /// </summary>
        public void ReadWriteMultipleRegistersRequest_SetCount(byte count)
        {
            SetValue(ref ReadWriteMultipleRegistersRequest, BitConverter.GetBytes((Int16)count), READWRITEMULTIPLEREGISTERSREQUEST_COUNT_SHIFT, READWRITEMULTIPLEREGISTERSREQUEST_COUNT_LENGTH);
        }

        public byte ReadWriteMultipleRegistersRequest_GetCount()
        {
            byte[] value = GetValue(ReadWriteMultipleRegistersRequest, READWRITEMULTIPLEREGISTERSREQUEST_COUNT_SHIFT, READWRITEMULTIPLEREGISTERSREQUEST_COUNT_LENGTH);
            return value[0];
        }

        /// <summary>
        /// Writes two bytes per register from offset 17, in array order.
        /// </summary>
        public void ReadWriteMultipleRegistersRequest_SetValues(ushort[] values)
        {
            byte[] byteValues;
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < values.Length; i++)
            {
                byteValues = Modbus.GetBytes(values[i]);
                bytes.AddRange(byteValues);
            }

            SetValuesArray(ref ReadWriteMultipleRegistersRequest, bytes.ToArray(), READWRITEMULTIPLEREGISTERSREQUEST_VALUE_SHIFT);
        }

        /// <summary>
        /// Uses the same decoding as the multiple-register getter, but from offset 17. Only the
        /// written registers travel in the frame, and Build stores their number at 14-15, which
        /// ReadWriteMultipleRegistersRequest_GetWQuantity returns.
        /// </summary>
        public ushort[] ReadWriteMultipleRegistersRequest_GetValues(int quantity)
        {
            byte[] values = GetValuesArray(ReadWriteMultipleRegistersRequest, READWRITEMULTIPLEREGISTERSREQUEST_VALUE_SHIFT);
            ushort[] ushortValues = new ushort[quantity];
            for (int i = 0; i < quantity * 2; i += 2)
            {
                ushortValues[i / 2] = Modbus.ToUInt16(values, i);
            }

            return ushortValues;
        }

        /// <summary>
        /// Three values give count 6 and a 23-byte frame. The size is 17 plus count, so the values
        /// exactly fill the tail.
        /// </summary>
        public byte[] ReadWriteMultipleRegistersRequest_Build(ushort TransactionID, byte ID, ushort address, ushort quantity, ushort[] values)
        {
            byte count = (byte)((values.Length) * 2);
            ushort messLength = (ushort)(READWRITEMULTIPLEREGISTERSREQUEST_LENGTH + count);
            ReadWriteMultipleRegistersRequest = new byte[messLength];

            // The values are written from the same address that is read, one register each.
            ReadWriteMultipleRegistersRequest_SetModbusValues(TransactionID, ID);
            ReadWriteMultipleRegistersRequest_SetStartingAddress(address);
            ReadWriteMultipleRegistersRequest_SetQuantity(quantity);
            ReadWriteMultipleRegistersRequest_SetWAddress(address);
            // The write quantity is the number of values in registers, while the count at offset
            // 16 holds the same amount in bytes.
            ReadWriteMultipleRegistersRequest_SetWQuantity((ushort)values.Length);
            ReadWriteMultipleRegistersRequest_SetCount(count);
            ReadWriteMultipleRegistersRequest_SetValues(values);

            return ReadWriteMultipleRegistersRequest;
        }

        /// <summary>
        /// Copies the frame so the read/write getters can decode it. Offsets up to 16 must exist
        /// for the fixed fields.
        /// </summary>
        public void ReadWriteMultipleRegistersRequest_Set(byte[] RequestFrame)
        {
            ReadWriteMultipleRegistersRequest = new byte[RequestFrame.Length];
            Array.Copy(RequestFrame, ReadWriteMultipleRegistersRequest, RequestFrame.Length);
        }

        /// <summary>
        /// Copies the first length bytes of Value to offset shift in the existing array. Value may
        /// be longer, as with the two-byte BitConverter result used for counts.
        /// </summary>
        public void SetValue(ref byte[] Message, byte[] Value, int shift, int length)
        {
            // If Value or Message is too short, Array.ConstrainedCopy throws ArgumentException and
            // leaves Message unchanged.
            Array.ConstrainedCopy(Value, 0, Message, shift, length);
        }

        /// <summary>
        /// Copies all of Value, so Message must hold Value.Length bytes from shift on.
        /// </summary>
        public void SetValuesArray(ref byte[] Message, byte[] Value, int shift)
        {
            Array.ConstrainedCopy(Value, 0, Message, shift, Value.Length);
        }

        /// <summary>
        /// Returns a new array, so changing the result doesn't touch the stored frame.
        /// </summary>
        public byte[] GetValue(byte[] Message, int shift, int length)
        {
            byte[] buffer = new byte[length];
            Array.ConstrainedCopy(Message, shift, buffer, 0, length);
            return buffer;
        }

        /// <summary>
        /// Returns everything from shift to the end of the frame. When shift equals the length it
        /// returns an empty array, and past that the negative size throws OverflowException.
        /// </summary>
        public byte[] GetValuesArray(byte[] Message, int shift)
        {
            int length = Message.Length - shift;
            byte[] buffer = new byte[length];
            Array.ConstrainedCopy(Message, shift, buffer, 0, length);
            return buffer;
        }
    }
}
