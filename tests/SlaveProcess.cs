/*
 * Starts the built communication program under mono as a separate process, in a temp working
 * directory named after its Modbus port. It then waits until that port accepts TCP connections.
 * Tests connect with Connect and send Modbus TCP frames through Exchange, which reads each reply
 * in full using the header's length. Standard output is collected in the background for Output.
 * Dispose stops the process and removes its directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// The program as its Main joins it, started as a process of its own (its Remoting channels
// register once a process): memory server, Modbus slave and PLC, on free loopback ports.
public class SlaveProcess : IDisposable
{
    public readonly int port;
    public readonly string work_dir;
    readonly Process _process;
    readonly StringBuilder _output = new StringBuilder();

    public SlaveProcess(string code_type, string code_param, int modbus_port = 0)
    {
        // A port of zero or less makes the process use a freshly chosen free port.
        port = modbus_port > 0 ? modbus_port : RemotingTests.FreePort();
        work_dir = Path.Combine(Path.GetTempPath(), "slave" + port);
        Directory.CreateDirectory(work_dir);
        _process = Process.Start(new ProcessStartInfo
        {
            WorkingDirectory = work_dir,
            FileName = "mono",
            Arguments = "\"" + RunnerTests.OutputFile("calmeDorCommunication.exe") + "\" " + port + " 127.0.0.1 "
                + RemotingTests.FreePort() + " 1 50 " + code_type + " \"" + code_param + "\"",
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        });
        // Output lines arrive on another thread, so appends and reads share this lock.
        _process.OutputDataReceived += (sender, line) => { lock (_output) _output.AppendLine(line.Data); };
        _process.BeginOutputReadLine();

        // The port is polled every 100 ms for roughly 30 seconds. If the process has already
        // exited, the error is rethrown at once instead of waiting.
        for (int tries = 0; ; tries++)
        {
            try
            {
                Connect().Close();
                return;
            }
            catch (SocketException)
            {
                if (tries > 300 || _process.HasExited)
                    throw;
                Thread.Sleep(100);
            }
        }
    }

    // What the program has written to the screen so far.
    public string Output()
    {
        lock (_output)
            return _output.ToString();
    }

    public TcpClient Connect()
    {
        TcpClient client = new TcpClient("127.0.0.1", port);
        // A reply that never comes fails the read after 10 seconds instead of hanging the test.
        client.ReceiveTimeout = 10000;
        return client;
    }

    // Sends one frame and reads the reply that its length field frames.
    public static byte[] Exchange(TcpClient client, byte[] frame)
    {
        NetworkStream stream = client.GetStream();
        stream.Write(frame, 0, frame.Length);
        byte[] header = ReadBytes(stream, 6);
        // The length that Modbus_GetFrameLength takes from the header is used as the count of
        // bytes still to read after it.
        byte[] reply = new byte[6 + calmeDor.Communication.Messages.Modbus.Modbus_GetFrameLength(header)];
        header.CopyTo(reply, 0);
        ReadBytes(stream, reply.Length - 6).CopyTo(reply, 6);
        return reply;
    }

    public static byte[] ReadBytes(NetworkStream stream, int count)
    {
        byte[] buffer = new byte[count];
        for (int read = 0; read < count; )
        {
            // A read can return fewer bytes than asked for, so the loop continues until all count
            // bytes arrive. A return of 0 means the peer closed the connection.
            int n = stream.Read(buffer, read, count - read);
            if (n == 0)
                throw new IOException("Connection closed");
            read += n;
        }
        return buffer;
    }

    public void Dispose()
    {
        // Standard input is closed first, and the process is killed only if it has not exited
        // within 10 seconds.
        _process.StandardInput.Close();
        if (!_process.WaitForExit(10000))
            _process.Kill();
        // This wait makes sure the process is gone before its working directory is deleted.
        _process.WaitForExit();
        Directory.Delete(work_dir, true);
    }
}
