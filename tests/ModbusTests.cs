/*
 * Runs the slave program through SlaveProcess and checks its Modbus/TCP behaviour end to end.
 * Requests are built with MsgRequest or written byte by byte, sent over a TcpClient, and parsed
 * with MsgResponse or read at fixed offsets. ExampleProgram runs the example logic under PLCRunner
 * and is shared by the tests of a class, whose writes go to separate addresses; hr[0], which two
 * tests write, is only compared, never assumed. Two tests start no process: one checks the bytes
 * MsgRequest lays out and one checks the text Response makes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using calmeDor.Communication.Messages;
using Xunit;

public class ExampleProgram : SlaveProcess
{
    /// <summary>
    /// The fixture passes the example logic's path as code_param, so PLCRunner compiles it when the
    /// program starts.
    /// </summary>
    public ExampleProgram() : base("PLCRunner", RunnerTests.OutputFile("PLCDynamicCode.cs")) { }
}

public class ModbusTests : IClassFixture<ExampleProgram>
{
    readonly ExampleProgram _program;

    public ModbusTests(ExampleProgram program)
    {
        _program = program;
    }

    // Writes hr[0] over Modbus, waits for scans, and reads back hr[1], which the logic (the
    // example's, or the test control program's) sets to twice hr[0].
    private static void AssertServesLogic(SlaveProcess program, ushort value)
    {
        using (TcpClient client = program.Connect())
        {
            MsgResponse response = new MsgResponse();
            response.WriteSingleRegisterResponse_Set(SlaveProcess.Exchange(client,
                new MsgRequest().WriteSingleRegisterRequest_Build(1, 1, 0, value)));
            Assert.Equal(value, response.WriteSingleRegisterResponse_GetValue());

            // Leaves the scan thread time to run the logic after the write, before hr[1] is read.
            Thread.Sleep(500);
            response.ReadHoldingRegistersResponse_Set(SlaveProcess.Exchange(client,
                new MsgRequest().ReadHoldingRegistersRequest_Build(2, 1, 0, 2)));
            // With value 21, the read of hr[0] and hr[1] must give {21, 42}.
            Assert.Equal(new ushort[] { value, (ushort)(value * 2) }, response.ReadHoldingRegistersResponse_GetValues(2));
        }
    }

    [Fact]
    public void TheProgramServesItsLogicOverModbus()
    {
        AssertServesLogic(_program, 21);
    }

    [Fact]
    public void TheProgramServesNativeLogicThroughTheHelperLibrary()
    {
        // A separate process on its own port, disposed when the test ends; its native logic must
        // give the same doubling.
        using (SlaveProcess program = new SlaveProcess("PLCNativeLoader", RunnerTests.OutputFile("libcontrol.so")))
        {
            AssertServesLogic(program, 5);
        }
    }

    [Fact]
    public void TheProgramLogsToItsLogFileAndTheScreen()
    {
        string line = "Started listener thread (port " + _program.port + ")";
        // The log file is checked at once, while the screen output is polled up to 50 times at 100
        // ms, about 5 s, before its assert.
        Assert.Contains(line, File.ReadAllText(Path.Combine(_program.work_dir, "PLC_1.log")));
        for (int tries = 0; !_program.Output().Contains(line) && tries < 50; tries++)
            Thread.Sleep(100);
        Assert.Contains(line, _program.Output());
    }

    [Fact]
    public void AnUnknownFunctionCodeOrAddressGetsTheExceptionReply()
    {
        byte[] frame = new MsgRequest().ReadHoldingRegistersRequest_Build(3, 1, 0, 1);
        // A valid read frame whose function code is overwritten with 99, which no FUNCTION_CODE
        // names.
        Modbus.Modbus_SetFunctionCode(ref frame, 99);
        using (TcpClient client = _program.Connect())
        {
            byte[] reply = SlaveProcess.Exchange(client, frame);
            // An exception reply sets the high bit of the function code, 99 + 0x80 = 227, and
            // carries the exception code as the first byte after the header.
            Assert.Equal(99 + 0x80, Modbus.Modbus_GetFunctionCode(reply));
            Assert.Equal((byte)EXCEPTION_CODE.ILLEGAL_FUNCTION, reply[Modbus.MODBUS_LENGTH]);

            // The PLC has 1000 registers: a read past them is refused, and the link and the
            // PLC's scans go on.
            reply = SlaveProcess.Exchange(client, new MsgRequest().ReadHoldingRegistersRequest_Build(4, 1, 2000, 1));
            Assert.Equal(Request.read_holding_registers + 0x80, Modbus.Modbus_GetFunctionCode(reply));
            Assert.Equal((byte)EXCEPTION_CODE.ILLEGAL_DATA_VALUE, reply[Modbus.MODBUS_LENGTH]);
            Assert.Equal(new ushort[] { 7 }, ReadRegisters(client, Request.read_holding_registers, 10, 1));
        }
        AssertServesLogic(_program, 9);
    }

    // A frame of the given function code whose data is the given words; MsgRequest builds no
    // frame for function codes 7 and 8.
    static byte[] Frame(byte function_code, params ushort[] words)
    {
        // The header takes MODBUS_LENGTH bytes and each word two more; e.g. a diagnostic frame
        // with a sub-function and one data word is MODBUS_LENGTH + 4 bytes.
        byte[] frame = new byte[Modbus.MODBUS_LENGTH + 2 * words.Length];
        Modbus.Modbus_SetModbusValues(ref frame, 4, (ushort)frame.Length, 1, function_code);
        for (int i = 0; i < words.Length; i++)
            Modbus.GetBytes(words[i]).CopyTo(frame, Modbus.MODBUS_LENGTH + 2 * i);
        return frame;
    }

    static ushort Word(byte[] reply, int index)
    {
        // Word 0 is the first data word after the header; in a diagnostic reply it is the
        // sub-function and word 1 is the data.
        return Modbus.ToUInt16(reply, Modbus.MODBUS_LENGTH + 2 * index);
    }

    static byte[] WithFunctionCode(byte[] frame, byte function_code)
    {
        Modbus.Modbus_SetFunctionCode(ref frame, function_code);
        // Returns the same array so the call can wrap a builder inline.
        return frame;
    }

    static ushort[] ReadRegisters(TcpClient client, byte function_code, ushort address, ushort quantity)
    {
        MsgResponse response = new MsgResponse();
        // Input and general registers reuse the read-holding-registers frame with its function
        // code swapped, and the reply goes through the holding-register parser, whose layout these
        // replies share.
        response.ReadHoldingRegistersResponse_Set(SlaveProcess.Exchange(client,
            WithFunctionCode(new MsgRequest().ReadHoldingRegistersRequest_Build(5, 1, address, quantity), function_code)));
        return response.ReadHoldingRegistersResponse_GetValues(quantity);
    }

    static byte[] ReadCoils(TcpClient client, ushort address, ushort quantity)
    {
        MsgResponse response = new MsgResponse();
        response.ReadCoilsResponse_Set(SlaveProcess.Exchange(client, new MsgRequest().ReadCoilsRequest_Build(6, 1, address, quantity)));
        return response.ReadCoilsResponse_GetValues(quantity);
    }

    [Fact]
    public void ReadsAnswerFromThePLCMemory()
    {
        using (TcpClient client = _program.Connect())
        {
            // Coils and discrete inputs start at 1; the example logic sets hr[10] to 7 and copies
            // hr[0] to ir[0].
            Assert.Equal(new byte[] { 1, 1, 1 }, ReadCoils(client, 500, 3));

            MsgResponse response = new MsgResponse();
            response.ReadDiscreteInputsResponse_Set(SlaveProcess.Exchange(client, new MsgRequest().ReadDiscreteInputsRequest_Build(7, 1, 0, 3)));
            Assert.Equal(new byte[] { 1, 1, 1 }, response.ReadDiscreteInputsResponse_GetValues(3));

            Assert.Equal(new ushort[] { 7 }, ReadRegisters(client, Request.read_holding_registers, 10, 1));
            // hr[0] is compared rather than fixed, since other tests write it; the logic copies it
            // to ir[0] on each scan.
            Assert.Equal(ReadRegisters(client, Request.read_holding_registers, 0, 1), ReadRegisters(client, Request.read_input_registers, 0, 1));
            // No test writes registers 900 and 901, so they hold 0.
            Assert.Equal(new ushort[] { 0, 0 }, ReadRegisters(client, Request.read_general_registers, 900, 2));
        }
    }

    [Fact]
    public void WritesAreReadBack()
    {
        using (TcpClient client = _program.Connect())
        {
            MsgResponse response = new MsgResponse();
            response.WriteSingleCoilResponse_Set(SlaveProcess.Exchange(client, new MsgRequest().WriteSingleCoilRequest_Build(8, 1, 600, 0)));
            // Coil 600 is set to 0, against the coils' starting value of 1.
            Assert.Equal(600, response.WriteSingleCoilResponse_GetStartingAddress());
            response.WriteMultipleCoilsResponse_Set(SlaveProcess.Exchange(client,
                new MsgRequest().WriteMultipleCoilsRequest_Build(9, 1, 601, 3, new byte[] { 1, 0, 0 })));
            Assert.Equal(3, response.WriteMultipleCoilsResponse_GetQuantity());
            // Coil 600 is 0 from the single write, and 601 to 603 are 1, 0, 0 from the multiple
            // write.
            Assert.Equal(new byte[] { 0, 1, 0, 0 }, ReadCoils(client, 600, 4));

            SlaveProcess.Exchange(client, new MsgRequest().WriteSingleRegisterRequest_Build(10, 1, 100, 17));
            response.WriteMultipleRegistersResponse_Set(SlaveProcess.Exchange(client,
                new MsgRequest().WriteMultipleRegistersRequest_Build(11, 1, 101, 2, new ushort[] { 18, 19 })));
            Assert.Equal(2, response.WriteMultipleRegistersResponse_GetQuantity());
            // Register 100 holds the single write's value and 101 and 102 the multiple write's.
            Assert.Equal(new ushort[] { 17, 18, 19 }, ReadRegisters(client, Request.read_holding_registers, 100, 3));

            // General registers are written with the write-multiple-registers layout under the
            // general-register function code.
            response.WriteMultipleRegistersResponse_Set(SlaveProcess.Exchange(client, WithFunctionCode(
                new MsgRequest().WriteMultipleRegistersRequest_Build(12, 1, 20, 2, new ushort[] { 5, 6 }), Request.write_general_registers)));
            Assert.Equal(2, response.WriteMultipleRegistersResponse_GetQuantity());
            Assert.Equal(new ushort[] { 5, 6 }, ReadRegisters(client, Request.read_general_registers, 20, 2));

            // The most registers that one request may write (123) and read (125).
            ushort[] values = Enumerable.Range(1000, 123).Select(v => (ushort)v).ToArray();
            SlaveProcess.Exchange(client, new MsgRequest().WriteMultipleRegistersRequest_Build(14, 1, 300, 123, values));
            // Reading 125 registers also takes in 423 and 424, which no test writes, so the
            // expected list ends with two zeros.
            Assert.Equal(values.Concat(new ushort[2]), ReadRegisters(client, Request.read_holding_registers, 300, 125));

            // Function 23 writes 30 and 31 at 120 and reads 120 and 121 in one request; the reply
            // shows the new values, so the write comes before the read.
            response.ReadWriteMultipleRegistersResponse_Set(SlaveProcess.Exchange(client,
                new MsgRequest().ReadWriteMultipleRegistersRequest_Build(13, 1, 120, 2, new ushort[] { 30, 31 })));
            Assert.Equal(new ushort[] { 30, 31 }, response.ReadWriteMultipleRegistersResponse_GetValues(2));
            Assert.Equal(new ushort[] { 30, 31 }, ReadRegisters(client, Request.read_holding_registers, 120, 2));
        }
    }

    [Fact]
    public void DiagnosticsAnswer()
    {
        using (TcpClient client = _program.Connect())
        {
            // Read exception status has no data words; the reply's first data byte is the status,
            // 0.
            byte[] status = SlaveProcess.Exchange(client, Frame(Request.read_exception_status_coils));
            Assert.Equal(Request.read_exception_status_coils, Modbus.Modbus_GetFunctionCode(status));
            Assert.Equal(0, status[Modbus.MODBUS_LENGTH]);

            // Return query data echoes its sub-function and data word unchanged.
            byte[] echo = SlaveProcess.Exchange(client, Frame(Request.diagnostic, Request.return_query_data, 0x1234));
            Assert.Equal(new ushort[] { Request.return_query_data, 0x1234 }, new[] { Word(echo, 0), Word(echo, 1) });
            Assert.Equal(0, Word(SlaveProcess.Exchange(client, Frame(Request.diagnostic, Request.return_diagnostic_register, 0)), 1));

            // The counters start at their index: counter 7 (overrun, sub-function 18) at 7 and
            // counter 2 (bus exception errors, sub-function 13) at 2.
            Assert.Equal(7, Word(SlaveProcess.Exchange(client, Frame(Request.diagnostic, Request.return_bus_character_and_overrun_count, 0)), 1));
            // The clear replies with its own sub-function in word 0.
            Assert.Equal(Request.clear_overrun_counter_and_flag, Word(SlaveProcess.Exchange(client, Frame(Request.diagnostic, Request.clear_overrun_counter_and_flag, 0)), 0));
            Assert.Equal(0, Word(SlaveProcess.Exchange(client, Frame(Request.diagnostic, Request.return_bus_character_and_overrun_count, 0)), 1));
            Assert.Equal(2, Word(SlaveProcess.Exchange(client, Frame(Request.diagnostic, Request.return_bus_exception_error_count, 0)), 1));
            // Clearing all counters and the diagnostic register brings the bus exception count
            // from 2 to 0.
            SlaveProcess.Exchange(client, Frame(Request.diagnostic, Request.clear_counters_and_diagnostic_register, 0));
            Assert.Equal(0, Word(SlaveProcess.Exchange(client, Frame(Request.diagnostic, Request.return_bus_exception_error_count, 0)), 1));

            // A sub-function that SUBFUNCTION_CODE does not name gets function 8 + 0x80 with
            // ILLEGAL_DATA_VALUE.
            byte[] unknown = SlaveProcess.Exchange(client, Frame(Request.diagnostic, Request.change_ascii_input_delimiter, 0));
            Assert.Equal(Request.diagnostic + 0x80, Modbus.Modbus_GetFunctionCode(unknown));
            Assert.Equal((byte)EXCEPTION_CODE.ILLEGAL_DATA_VALUE, unknown[Modbus.MODBUS_LENGTH]);

            // Force listen only mode (8/4) closes the link without a reply.
            NetworkStream stream = client.GetStream();
            byte[] frame = Frame(Request.diagnostic, Request.force_listen_only_mode, 0);
            stream.Write(frame, 0, frame.Length);
            // Read returns 0 once the peer has closed the connection, so no reply byte arrives.
            Assert.Equal(0, stream.Read(new byte[1], 0, 1));
        }
    }

    // The frames of a master that follows the Modbus layout, 16-bit fields high byte first.
    [Fact]
    public void AStandardMasterGetsStandardReplies()
    {
        using (TcpClient client = _program.Connect())
        {
            // The request is transaction 1, protocol 0, length 6, unit 1, function 3, address 10,
            // quantity 1. The reply is length 5, byte count 2, value 0x0007: the hr[10] the
            // example logic sets.
            Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 5, 1, 3, 2, 0, 7 },
                SlaveProcess.Exchange(client, new byte[] { 0, 1, 0, 0, 0, 6, 1, 3, 0, 10, 0, 1 }));
            // Write single coil at 0x02BC = 700 with 0xFF00 for on; the reply echoes the request.
            byte[] coil_on = { 0, 2, 0, 0, 0, 6, 1, 5, 0x02, 0xBC, 0xFF, 0 };
            Assert.Equal(coil_on, SlaveProcess.Exchange(client, coil_on));
            // Reads coil 700 back: length 4, byte count 1, and 1 for on.
            Assert.Equal(new byte[] { 0, 3, 0, 0, 0, 4, 1, 1, 1, 1 },
                SlaveProcess.Exchange(client, new byte[] { 0, 3, 0, 0, 0, 6, 1, 1, 0x02, 0xBC, 0, 1 }));
            // Diagnostic sub-function 1, restart communication option, is echoed.
            byte[] restart = { 0, 4, 0, 0, 0, 6, 1, 8, 0, 1, 0, 0 };
            Assert.Equal(restart, SlaveProcess.Exchange(client, restart));
        }
    }

    [Fact]
    public void TheFrameLibraryLaysFramesOutAsModbusDoes()
    {
        MsgRequest request = new MsgRequest();
        // Address 600 is 0x0258, and a set coil is sent as 0xFF00.
        Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 6, 1, 5, 0x02, 0x58, 0xFF, 0 }, request.WriteSingleCoilRequest_Build(1, 1, 600, 1));
        // Ten coils pack eight to a byte, first coil in the lowest bit: 1,0,1,1,0,0,0,0 gives 0x0D
        // and 1,1 gives 0x03. The length 9 counts unit, function, address, quantity, byte count
        // and the 2 data bytes.
        Assert.Equal(new byte[] { 0, 2, 0, 0, 0, 9, 1, 15, 0, 20, 0, 10, 2, 0x0D, 0x03 },
            request.WriteMultipleCoilsRequest_Build(2, 1, 20, 10, new byte[] { 1, 0, 1, 1, 0, 0, 0, 0, 1, 1 }));
        // Function 23 carries the read address and quantity, then the write address and quantity,
        // a byte count of 4 and the two values; length 15 = 1 + 1 + 8 + 1 + 4.
        Assert.Equal(new byte[] { 0, 3, 0, 0, 0, 15, 1, 23, 0, 120, 0, 2, 0, 120, 0, 2, 4, 0, 30, 0, 31 },
            request.ReadWriteMultipleRegistersRequest_Build(3, 1, 120, 2, new ushort[] { 30, 31 }));
        // The most coils that one request may write fill 246 bytes.
        byte[] coils = request.WriteMultipleCoilsRequest_Build(4, 1, 0, 1968, new byte[1968]);
        // 1968 coils are 246 bytes; 13 is the 7-byte header plus function, address, quantity and
        // byte count.
        Assert.Equal(13 + 246, coils.Length);
        // The length field counts from the unit byte: unit, function, address, quantity and byte
        // count make 7.
        Assert.Equal(7 + 246, Modbus.Modbus_GetFrameLength(coils));

        byte[] reply = { 0, 5, 0, 0, 0, 7, 1, 3, 4, 0x01, 0x02, 0x03, 0x04 };
        // Length 7 is unit, function, byte count and the 4 data bytes.
        Assert.Equal(7, Modbus.Modbus_GetFrameLength(reply));
        MsgResponse response = new MsgResponse();
        response.ReadHoldingRegistersResponse_Set(reply);
        // Each register is read high byte first: 0x01, 0x02 give 0x0102.
        Assert.Equal(new ushort[] { 0x0102, 0x0304 }, response.ReadHoldingRegistersResponse_GetValues(2));
    }

    [Fact]
    public void ResponseDescribesTheValuesOfARead()
    {
        Request request = new Request();
        request.parseMessage(new MsgRequest().ReadHoldingRegistersRequest_Build(1, 1, 10, 2));
        Response response = new Response(1, 1, Request.read_holding_registers, new ushort[] { 5, 6 });
        // Each value is labelled with its holding-register address, counting up from the request's
        // start address 10.
        Assert.Equal("HR[10]=5" + Environment.NewLine + "HR[11]=6" + Environment.NewLine, response.response_string(request));
    }
}
