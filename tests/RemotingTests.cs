using System;
using System.Net;
using System.Net.Sockets;
using PLCBase;
using Xunit;

// Both tests start the memory server of this process, so they stay in one class and run one
// after the other.
public class RemotingTests
{
    public static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static IPLCRemoting _remote;
    static int _port;

    // The server registers its channel and service once a process. It is started in statistics
    // mode, which sizes the counters for two PLCs, and then left in plain mode until a test
    // switches statistics on.
    static IPLCRemoting Server()
    {
        if (_remote == null)
        {
            _port = FreePort();
            PLCRemotingSV._stat_plc_count = 2;
            PLCRemotingSV.instance.initRemotingServer(_port);
            PLCRemotingSV._stat_plc_count = 0;
            _remote = (IPLCRemoting)Activator.GetObject(typeof(IPLCRemoting), "tcp://127.0.0.1:" + _port + "/PLCMemoryRemoting");
        }
        return _remote;
    }

    [Fact]
    public void ServesRegisteredPLCMemoryByName()
    {
        IPLCRemoting remote = Server();
        PLCRemotingSV.instance.registerInstance(new PLCGeneric.PLCGen("A", 1));
        PLCRemotingSV.instance.registerInstance(new PLCGeneric.PLCGen("B", 2));

        remote.writeHoldingRegisters("B", 5, new ushort[] { 11, 12 });
        remote.writeCoils("B", 0, new byte[] { 0 });
        Assert.Equal(new ushort[] { 11, 12 }, remote.readHoldingRegisters("B", 5, 6));
        Assert.Equal(new byte[] { 0 }, remote.readCoils("B", 0, 0));
        Assert.Equal(new ushort[] { 0, 0 }, remote.readHoldingRegisters("A", 5, 6));
        Assert.Null(remote.readHoldingRegisters("unknown", 5, 6));

        // The memory is served to this machine's 127.0.0.1 alone, not to another address.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.2", _port));
    }

    [Fact]
    public void StatisticsCountThePLCsNotReadSinceTheLastCall()
    {
        IPLCRemoting remote = Server();
        PLCRemotingSV.instance.registerInstance(new PLCGeneric.PLCGen("1", 1));
        PLCRemotingSV._stat_plc_count = 2;
        try
        {
            PLCRemotingSV.instance.getMissedCountWithReset();
            remote.readHoldingRegisters("1", 0, 0);
            Assert.Equal(1, PLCRemotingSV.instance.getMissedCountWithReset());
            Assert.Equal(2, PLCRemotingSV.instance.getMissedCountWithReset());
        }
        finally
        {
            PLCRemotingSV._stat_plc_count = 0;
        }
    }
}
