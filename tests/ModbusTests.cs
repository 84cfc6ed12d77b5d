using System.Net.Sockets;
using System.Threading;
using calmeDor.Communication.Messages;
using Xunit;

public class ExampleProgram : SlaveProcess
{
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
    public static void AssertServesLogic(SlaveProcess program, ushort value)
    {
        using (TcpClient client = program.Connect())
        {
            MsgResponse response = new MsgResponse();
            response.WriteSingleRegisterResponse_Set(SlaveProcess.Exchange(client,
                new MsgRequest().WriteSingleRegisterRequest_Build(1, 1, 0, value)));
            Assert.Equal(value, response.WriteSingleRegisterResponse_GetValue());

            Thread.Sleep(500);
            response.ReadHoldingRegistersResponse_Set(SlaveProcess.Exchange(client,
                new MsgRequest().ReadHoldingRegistersRequest_Build(2, 1, 0, 2)));
            Assert.Equal(new ushort[] { value, (ushort)(value * 2) }, response.ReadHoldingRegistersResponse_GetValues(2));
        }
    }

    [Fact]
    public void TheProgramServesItsLogicOverModbus()
    {
        AssertServesLogic(_program, 21);
    }

    [Fact]
    public void AnUnknownFunctionCodeGetsTheExceptionReply()
    {
        byte[] frame = new MsgRequest().ReadHoldingRegistersRequest_Build(3, 1, 0, 1);
        Modbus.Modbus_SetFunctionCode(ref frame, 99);
        using (TcpClient client = _program.Connect())
        {
            byte[] reply = SlaveProcess.Exchange(client, frame);
            Assert.Equal(99 + 0x80, Modbus.Modbus_GetFunctionCode(reply));
            Assert.Equal((byte)EXCEPTION_CODE.ILLEGAL_FUNCTION, reply[Modbus.MODBUS_LENGTH]);
        }
    }
}
