using System;
using System.Diagnostics;
using System.Threading;
using calmeDor.Communication;
using calmeDor.Communication.Messages;
using Xunit;

public class ConnectionTests : IClassFixture<ExampleProgram>
{
    readonly ExampleProgram _program;

    public ConnectionTests(ExampleProgram program)
    {
        _program = program;
    }

    static ConnectionCommunication Start(int port)
    {
        ConnectionCommunication cc = new ConnectionCommunication();
        cc.nLengthShift = Modbus.MODBUS_FRAMELENGTH_SHIFT;
        cc.initialize(1, new int[] { port }, new byte[] { 127, 0, 0, 1 });
        return cc;
    }

    // The links' threads loop for ever: end them so that the test run ends. They are aborted
    // before the socket closes, while they sleep or wait in Receive.
    static void Stop(ConnectionCommunication cc)
    {
        foreach (Thread thread in new[] { cc.CommunicatorThread, cc.SenderThreads[0], cc.ReceiverThreads[0] })
        {
            if (thread != null)
            {
                thread.Abort();
                thread.Join();
            }
        }
        cc.oSockets[0].Close();
    }

    static byte[] SendAndReceive(ConnectionCommunication cc, byte[] frame)
    {
        cc.Message_Send(0, frame);
        byte[] reply = null;
        Stopwatch watch = Stopwatch.StartNew();
        while (!cc.Message_Receive(0, ref reply))
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "no reply");
            Thread.Sleep(50);
        }
        return reply;
    }

    static void AssertReadsWhatWasWritten(ConnectionCommunication cc, ushort address)
    {
        SendAndReceive(cc, new MsgRequest().WriteMultipleRegistersRequest_Build(1, 1, address, 2, new ushort[] { 40, 41 }));
        MsgResponse response = new MsgResponse();
        response.ReadHoldingRegistersResponse_Set(SendAndReceive(cc, new MsgRequest().ReadHoldingRegistersRequest_Build(2, 1, address, 2)));
        Assert.Equal(new ushort[] { 40, 41 }, response.ReadHoldingRegistersResponse_GetValues(2));
    }

    [Fact]
    public void ALinkCarriesFramesToTheSlaveAndBack()
    {
        ConnectionCommunication cc = Start(_program.port);
        try
        {
            AssertReadsWhatWasWritten(cc, 200);
        }
        finally
        {
            Stop(cc);
        }
    }

    [Fact]
    public void TheSupervisorConnectsABrokenLinkOnceTheSlaveListens()
    {
        int port = RemotingTests.FreePort();
        ConnectionCommunication cc = Start(port);
        SlaveProcess program = null;
        try
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!cc.SocketError[0])
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "no socket error");
                Thread.Sleep(50);
            }
            program = new SlaveProcess("PLCGen", "none", port);
            AssertReadsWhatWasWritten(cc, 210);
        }
        finally
        {
            Stop(cc);
            if (program != null)
                program.Dispose();
        }
    }
}
