using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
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
        // One link, index 0 in every per-link array the helpers read, to the given port.
        cc.initialize(1, new int[] { port }, new byte[] { 127, 0, 0, 1 });
        return cc;
    }

    // The links' threads loop for ever: end them so that the test run ends. They are aborted
    // before the socket closes, while they sleep or wait in Receive; each is read once the one
    // that starts it has ended.
    static void Stop(ConnectionCommunication cc)
    {
        Abort(cc.CommunicatorThread);
        Abort(cc.SenderThreads[0]);
        Abort(cc.ReceiverThreads[0]);
        cc.oSockets[0].Close();
    }

    static void Abort(Thread thread)
    {
        // A thread that was never started is null and is skipped; Join waits until the abort has
        // taken effect.
        if (thread != null)
        {
            thread.Abort();
            thread.Join();
        }
    }

    static byte[] SendAndReceive(ConnectionCommunication cc, byte[] frame)
    {
        // Message_Send only queues the frame; Receive polls for the reply.
        cc.Message_Send(0, frame);
        return Receive(cc);
    }

    static byte[] Receive(ConnectionCommunication cc)
    {
        byte[] reply = null;
        Stopwatch watch = Stopwatch.StartNew();
        // Message_Receive returns false until a reply has arrived; polling every 50 ms, the test
        // fails after 20 s.
        while (!cc.Message_Receive(0, ref reply))
        {
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "no reply");
            Thread.Sleep(50);
        }
        return reply;
    }

    static void AssertReadsWhatWasWritten(ConnectionCommunication cc, ushort address)
    {
        // With address 200, this writes 40 and 41 to registers 200 and 201 as transaction 1, then
        // reads them back as transaction 2 from unit 1.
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
        // Nothing listens on this port yet, so the link's connect fails and SocketError[0] turns
        // true.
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
            // The slave comes up on the port the link keeps trying; the read-back shows the link
            // reconnected.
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

    [Fact]
    public void ALinkTakesFramesThatArriveTogetherOneByOneAndReconnectsWhenTheDeviceCloses()
    {
        // Port 0 lets the system pick a free port, which the link is pointed at.
        TcpListener device = new TcpListener(IPAddress.Loopback, 0);
        device.Start();
        ConnectionCommunication cc = Start(((IPEndPoint)device.LocalEndpoint).Port);
        try
        {
            byte[] first = new MsgResponse().WriteSingleRegisterResponse_Build(1, 1, 5, 6);
            byte[] second = new MsgResponse().WriteSingleRegisterResponse_Build(2, 1, 7, 8);
            using (TcpClient link = device.AcceptTcpClient())
                link.GetStream().Write(first.Concat(second).ToArray(), 0, first.Length + second.Length);
            Assert.Equal(first, Receive(cc));
            Assert.Equal(second, Receive(cc));

            Stopwatch watch = Stopwatch.StartNew();
            // A pending connection on the listener shows the link connected again after the device
            // closed.
            while (!device.Pending())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "no new connection");
                Thread.Sleep(50);
            }
        }
        finally
        {
            Stop(cc);
            device.Stop();
        }
    }
}
