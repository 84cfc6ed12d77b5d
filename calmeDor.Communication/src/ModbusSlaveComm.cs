/*
 * Runs a MODBUS/TCP slave that accepts masters on a local port and serves each request by reading
 * or writing PLC memory through a .NET Remoting proxy to a remote server. initialize connects the
 * proxy, builds and registers a PLCCode instance, and starts a listener thread. run accepts
 * connections and starts one handler thread per client. HandleClientComm loops over readFrame,
 * Request parsing, generateResponse and a write of the built response until the client leaves or
 * an error occurs. Every proxy call is made under a lock on the shared proxy object, so requests
 * from all connected clients reach the remote server one at a time; destroy stops the listener,
 * joins its thread and tears down the PLCCode.
 */
using System;
using System.Collections;
using System.Linq;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting;
using System.IO;

using calmeDor.Communication.Messages;
using PLCBase;

namespace calmeDor.Communication
{
    /// <summary>
    /// One instance owns one listener port and one remote proxy, and serves any number of
    /// simultaneous master connections, each on its own thread. Those threads share _remote_object,
    /// _id, _plc_id and the two traffic counters.
    /// </summary>
    public class ModbusSlaveComm
    {
        /// <summary>
        /// Copied from DataStore so the exception-status handler reads exactly this many coils,
        /// starting at coil 0 whatever the request says.
        /// </summary>
        public const int _num_exception_status_coils = DataStore.num_exception_status_coils;
        /// <summary>
        /// Number of bytes in the diagnostic register, one byte per bit, read and cleared from
        /// index 0 to this value minus one.
        /// </summary>
        public const int _num_diagnostic_register_bits = DataStore.num_diagnostic_register_bits;
        /// <summary>
        /// Counters are numbered from 0 to _num_counters - 1; the clear sub-function resets every
        /// one of them.
        /// </summary>
        public const int _num_counters = DataStore.num_counters;

        //----------------------------------------------------------
        // Local variables
        //----------------------------------------------------------
        int _local_modbusserver_port;               // local -> global 
        string _remote_rpc_server_address;          // remote -> locale
        int _remote_rpc_server_port;
        /// <summary>
        /// _plc_id is the decimal text of the byte id, so id 3 becomes "3". The text is the key
        /// passed to every remote read and write, while the byte goes to PLCCode and into every
        /// Response built here.
        /// </summary>
        string _plc_id;
        byte _id;
        /// <summary>
        /// Only forwarded to the PLCCode constructor.
        /// </summary>
        double _get_wait; 

        // To listen TCP/IP for ModbusMaster
        TcpListener _tcp_listener;

        // Thread
        Thread _thread;
        /// <summary>
        /// Written by destroy on another thread, hence volatile so the listener loop sees the
        /// change. The loop is usually blocked in AcceptTcpClient, so it is stopping the listener
        /// that actually ends it.
        /// </summary>
        volatile bool _should_run;

        /// <summary>
        /// Request and response totals shared by all handler threads, changed only through
        /// Interlocked.Increment so concurrent connections don't lose counts.
        /// </summary>
        long _ctr_sent = 0;
        long _ctr_rcvd = 0;

        // Remote object
        IPLCRemoting _remote_object;

        // PLC
        PLCCode _plc_code;
        /// <summary>
        /// Code type and parameter are kept only to build PLCCode in initialize.
        /// </summary>
        string _code_type;
        string _code_param;

        /// <summary>
        /// Only stores settings; no channel, proxy, socket or thread exists until initialize runs.
        /// </summary>
        public ModbusSlaveComm(int local_modbusserver_port, string remote_rpc_server_address, int remote_rpc_server_port, byte plc_id,
                                double get_wait, string code_type, string code_param)
        {
            _local_modbusserver_port = local_modbusserver_port;
            _remote_rpc_server_address = remote_rpc_server_address;
            _remote_rpc_server_port = remote_rpc_server_port;
            _plc_id = plc_id.ToString();
            _id = plc_id;

            _ctr_sent = 0;
            _ctr_rcvd = 0;

            _get_wait = get_wait;

            _code_type = code_type;
            _code_param = code_param;
        }

        /////////////////////////////////////////////////////////////////////////////////////
        // [C] initialize：Initialize
        /////////////////////////////////////////////////////////////////////////////////////
        public bool initialize()
        {
            // A non-null listener means an earlier call got as far as creating it, so a second
            // call returns false instead of opening the same port again.
            if (_tcp_listener != null)
            {
                return false;
            }

            // サーバアドレスの設定
            string remote_path = "tcp://";
            remote_path += _remote_rpc_server_address;
            remote_path += ":";
            remote_path += _remote_rpc_server_port;

            remote_path += "/PLCMemoryRemoting";

            // Channel Registered
            IDictionary prop = new Hashtable();
            // The channel is registered process-wide under the name channelRPLC. ChannelServices
            // refuses a second channel with the same name, so this registration can succeed only
            // once per process.
            prop["name"] = "channelRPLC";
            TcpChannel tcp_channel = new TcpChannel(prop, null, null);
            ChannelServices.RegisterChannel(tcp_channel, false);

            Type requested_type = typeof(IPLCRemoting);
            // Activator.GetObject only builds a proxy for the URL and sends nothing. An
            // unreachable server therefore shows up later, as RemotingException inside
            // generateResponse, where each call is retried.
            _remote_object = (IPLCRemoting)Activator.GetObject(requested_type, remote_path);
            
            // PLC Code
            _plc_code = new PLCCode(_remote_object, _id, _get_wait, _code_type, _code_param);
            // If PLCCode cannot initialize, no listener or thread exists yet, so there is nothing
            // to stop before returning false.
            if (!_plc_code.initialize())
            {
                return false;
            }

            // Registered with the PLCRemotingSV singleton before the listener exists, so it is in
            // place before the first master can connect.
            PLCRemotingSV.instance.registerInstance(_plc_code);

            // Start listener
            _tcp_listener = new TcpListener(IPAddress.Any, _local_modbusserver_port);

            // Create the thread object. This does not start the thread.
            _thread = new Thread(new ThreadStart(run));
            // Set before Start so the first check of the loop condition on the new thread sees
            // true.
            _should_run = true;

            // The listener is only constructed above. run calls its Start on the new thread, so
            // the port is bound there, and a bind failure is raised on that thread, not here.
            try
            {
                // Start the thread.
                _thread.Start();
            }
            catch (Exception)
            {
                // If the thread has not been started properly, the Thread object is set
                // back to null when the exception is thrown, so the code can try to 
                // start the thread again.
                _thread = null;
                // _tcp_listener stays set, so later calls of initialize return false at the first
                // check.
                return false;
            }

            // true means the listener thread has been started; it may not have bound the port yet.
            return true;
        }

        /////////////////////////////////////////////////////////////////////////////////////
        // [C] destroy：Destroy
        /////////////////////////////////////////////////////////////////////////////////////
        public void destroy()
        {
            // This stops the thread.
            _should_run = false;

            // Stop Async Accept
            if (_tcp_listener != null)
            {
                // Stopping the listener makes a blocked AcceptTcpClient throw, which is how run
                // leaves its loop; clearing _should_run alone would not wake it.
                _tcp_listener.Stop();
            }

            // Wait until the thread has terminated.
            if (_thread != null)
            {
                // Join waits for the listener thread only. Handler threads started in run are not
                // tracked here and keep serving their clients until those connections end.
                _thread.Join();
                _thread = null;
            }

            // PLC Code
            if (_plc_code != null)
            {
                // PLCCode is torn down after the listener thread has finished, so no new
                // connection is accepted while it goes away.
                _plc_code.destroy();
            }
        }


        /// <summary>
        /// Body of the listener thread started by initialize. It binds the port, then accepts
        /// clients one at a time and hands each to a new thread, so a slow client never holds up
        /// acceptance of the next one.
        /// </summary>
        private void run()
        {
            // Listenerスレッド開始
            PLCBase.MessageLogger.instance.logMessage("Started listener thread (port " + _local_modbusserver_port + ")", true);
            // Binding happens here, on the listener thread.
            _tcp_listener.Start();
            
            // _should_run is checked only between accepts, never while AcceptTcpClient is blocked.
            while (_should_run)
            {
                // Wait for a client to connect
                TcpClient tmp_client = null;
                try
                {
                    // Blocks until a master connects or the listener is stopped.
                    tmp_client = _tcp_listener.AcceptTcpClient();
                }
                /////////////////////////////////////////////////////////////
                // 未接続で_tcp_listener.Stop();が実行されると，例外が発生 
                /////////////////////////////////////////////////////////////
                catch (Exception)
                {
                    // Any accept failure, including the one raised when destroy stops the
                    // listener, ends the loop; the thread then logs and exits.
                    break;
                }

                if (tmp_client != null)
                {
                    // ConsoleにClientの情報出力
                    MessageLogger.instance.logMessage("Connected to " + ((IPEndPoint)tmp_client.Client.RemoteEndPoint).Address.ToString()
                        + ":" + ((IPEndPoint)tmp_client.Client.RemoteEndPoint).Port, true);

                    // 接続してきたクライアントとデータ交換するためのスレッドを生成
                    Thread t = new Thread(new ParameterizedThreadStart(HandleClientComm));
                    // The TcpClient is the thread's argument; that thread owns it from here on and
                    // closes it when its loop ends.
                    t.Start(tmp_client);
                }
            }

            // Listenerスレッド終了
            MessageLogger.instance.logMessage("Ended listener thread (port " + _local_modbusserver_port + ")", true);
        }

        /// <summary>
        /// Serves one master connection until it closes or fails: read one frame, parse it, answer,
        /// repeat. Requests on one connection are answered strictly in order; requests on different
        /// connections run in parallel and meet only at the lock on _remote_object.
        /// </summary>
        private void HandleClientComm(object client)
        {
            TcpClient tcp_client = (TcpClient)client;
            NetworkStream network_stream = tcp_client.GetStream();

            // The endpoint is captured up front so the disconnect message can still name it after
            // the socket is closed or broken.
            string address = ((IPEndPoint)tcp_client.Client.RemoteEndPoint).Address.ToString();
            int port = ((IPEndPoint)tcp_client.Client.RemoteEndPoint).Port;
            string port_str = port.ToString();

            // dt marks the start of the current rate window and ctr counts the requests on this
            // connection within it.
            DateTime dt = DateTime.Now;
            TimeSpan ts = System.TimeSpan.Zero;
            int ctr = 0;
            while (true)
            {

                // Receive MODBUS/TCP: Request
                Request req = new Request();
                try
                {
                    // readFrame throws IOException when the peer closes; that, and any parse
                    // error, lands in the catch below.
                    byte[] frame = readFrame(network_stream);
                    req.parseMessage(frame);

                    // Shared counter, incremented atomically because other handler threads update
                    // it too.
                    Interlocked.Increment(ref this._ctr_rcvd);
                    ctr++;

                    ts = DateTime.Now - dt;
                    // The rate line is printed only when a request arrives after the window is at
                    // least a second old, so the count covers the whole elapsed window. Fifty
                    // requests, a three-second pause and one more request print 51.
                    if (ts.TotalMilliseconds >= 1000)
                    {
                        dt = DateTime.Now;
                        Console.WriteLine("Request received, total/sec: " + ctr);
                        ctr = 0;
                    }

                }
                catch
                {
                    // A read or parse failure closes the connection; no exception response is sent
                    // for a frame that could not be read or parsed.
                    break;
                }

                // IF기능코드=0x08, 서브기능코드=0x04 이면 이를 받은 슬레이브는 자신을 강제종료함.
                if (req.function_code == (byte)FUNCTION_CODE.DIAGNOSTICS && req.sub_function_code == (ushort)SUBFUNCTION_CODE.FORCE_LISTEN_ONLY_MODE)
                {
                    // FORCE_LISTEN_ONLY_MODE drops the connection without any answer.
                    // generateResponse returns null for this sub-function, so this check must stay
                    // ahead of it, or buildMessageFrame would be called on null.
                    break;
                }
                
                // Generate Response
                Response resp=null;
                try
                {
                    // Any exception thrown while building the answer becomes an exception response
                    // instead of closing the connection.
                    resp = generateResponse(req);
                }
                catch
                {
                    // The exception response adds 0x80 to the function code, so 0x03 becomes 0x83,
                    // with ILLEGAL_DATA_VALUE as the reason.
                    resp = new Response(req.transactionID, _id, (byte)(req.function_code + 0x80), (byte)EXCEPTION_CODE.ILLEGAL_DATA_VALUE);
                }

                // Send MODBUS/TCP : Response
                byte[] frame2 = resp.buildMessageFrame();
                try
                {
                    // A write failure ends the loop and the client is closed below. _ctr_sent
                    // counts only responses whose write returned.
                    network_stream.Write(frame2, 0, frame2.Length);
                    Interlocked.Increment(ref this._ctr_sent);
                }
                catch
                {
                    break;
                }
            }

            MessageLogger.instance.logMessage("The Address[" + address + ":" + port_str + "] is disconnected", true);
            // Closing the TcpClient also releases the NetworkStream taken from it.
            tcp_client.Close();
        }

        /***********************************************
        * Tcp通信にてMODBUSのフレームが送られてくることを前提に、
        * MODBUSフレームを受信ストリームから切り出すもの
        * 初めの6バイトを取出して、残数の13,14バイトから取得した
        * 数値分読み出し続ける。
        ***********************************************/
        private byte[] readFrame(NetworkStream network_stream)
        {
            // Assembles one MODBUS/TCP frame: first the fixed header of MODBUS_LENGTH_OFFSET
            // bytes, then as many bytes as the header's length field announces. Everything is
            // collected in this 1024-byte buffer, and a copy of exactly the received length is
            // returned.
            byte[] temp = new byte[1024];
            int total_len = 0;

            // --- Read Modbus Header (first 6 bytes) ---
            while (total_len < Modbus.MODBUS_LENGTH_OFFSET)
            {
                byte[] rcvbuf = new byte[8];
                // NetworkStream.Read may return fewer bytes than asked for, so each pass asks only
                // for what is still missing. The count asked for never exceeds the 8-byte rcvbuf
                // while the header length stays within 8.
                int length = network_stream.Read(rcvbuf, 0, Modbus.MODBUS_LENGTH_OFFSET - total_len);

                if (length == 0)
                {
                    // Read returning 0 means the peer closed the connection; the IOException ends
                    // HandleClientComm's loop.
                    throw new IOException("Connection closed");
                }

                for (int i = 0; i < length; i++)
                {
                    temp[total_len + i] = rcvbuf[i];
                }

                total_len += length;
            }

            // 残り長さ
            ushort len = Modbus.ToUInt16(temp, Modbus.MODBUS_FRAMELENGTH_SHIFT);
            // The length field is read from the header at MODBUS_FRAMELENGTH_SHIFT; in the
            // MODBUS/TCP header it counts the bytes that follow it. A length that would not fit in
            // the rest of the 1024-byte buffer is refused before any body byte is read.
            if (len > temp.Length - total_len)
            {
                throw new IOException("Frame length exceeds buffer size");
            }

            // Read bytes
            int remained = 0;
            // With len 0 this loop doesn't run and the header alone is returned. A
            // read-holding-registers request has 6 header bytes and length 6: unit id, function
            // code, two address bytes and two quantity bytes. total_len therefore ends at 12.
            while (remained < len)
            {
                byte[] rcvbuf2 = new byte[len];
                // Each pass asks only for the bytes still missing, so a body split across several
                // TCP segments is joined correctly. Bytes after this frame stay in the stream for
                // the next call.
                int length = network_stream.Read(rcvbuf2, 0, len - remained);

                if (length == 0)
                {
                    throw new IOException("Connection closed");
                }

                for (int i = 0; i < length; i++)
                {
                    temp[total_len + i] = rcvbuf2[i];
                }

                total_len += length;
                remained += length;
            }

            // The caller gets a copy sized to the frame, so Request.parseMessage sees only this
            // header and body.
            byte[] ret = new byte[total_len];
            for (int i = 0; i < total_len; ++i)
                ret[i] = temp[i];
            return ret;

        }

        // Reference :
        // -> MODBUS MESSAGING ON TCPIP IMPLEMENTATION GUIDE P.18
        private Response generateResponse(Request r)
        {
            // Maps one parsed request to a Response by calling the matching IPLCRemoting method
            // for _plc_id. Each remote call sits in a loop that sleeps one second and tries again
            // after every RemotingException, without a limit. The loop runs inside
            // lock(_remote_object), so while one request waits for the server, every other
            // connection's request waits too. Exceptions of other types pass up to
            // HandleClientComm, which turns them into an ILLEGAL_DATA_VALUE reply.
            Response resp = null;

            byte[] v = null;
            ushort[] vu = null;
            bool f;
            double[] d;
            switch (r.function_code)
            {
                case (byte)FUNCTION_CODE.ReadCoils:
                    {
                        lock (_remote_object)
                        {
                            f = false;
                            while (!f)
                            {
                                try
                                {
                                    // The remote read takes an inclusive end address, start +
                                    // quantity - 1, so start 100 and quantity 10 read addresses
                                    // 100 to 109.
                                    v = _remote_object.readCoils(_plc_id, r.starting_address, r.starting_address + r.quantity - 1);
                                    f = true;
                                }
                                catch (RemotingException)
                                {
                                    f = false;
                                    System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                }

                            }
                        }
    
                        // The coil bytes from the remote read are handed to Response as they came
                        // back.
                        resp = new Response(r.transactionID, _id, r.function_code, v);
                        break;
                    }

                case (byte)FUNCTION_CODE.ReadDiscreteInputs:
                    {
                        // リモートオブジェクトからの読み込み
                        lock (_remote_object)
                        {
                            f = false;
                            while (!f)
                            {
                                try
                                {
                                    // Same inclusive range rule as ReadCoils, applied to the
                                    // discrete inputs.
                                    v = _remote_object.readDiscreteInputs(_plc_id, r.starting_address, r.starting_address + r.quantity - 1);
                                    f = true;
                                }
                                catch (RemotingException)
                                {
                                    f = false;
                                    System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                }

                            }
                        }
                        
                        resp = new Response(r.transactionID, _id, r.function_code, v);
                        break;
                    }

                case (byte)FUNCTION_CODE.ReadHoldingRegisters:
                    {
                        // リモートオブジェクトからの読み込み
                        lock (_remote_object)
                        {
                            f = false;
                            while (!f)
                            {
                                try
                                {
                                    // Same inclusive range; holding registers come back as ushort
                                    // and need no conversion.
                                    vu = _remote_object.readHoldingRegisters(_plc_id, r.starting_address, r.starting_address + r.quantity - 1);
                                    f = true;
                                }
                                catch (RemotingException)
                                {
                                    f = false;
                                    System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                }
                            }
                        }

                        resp = new Response(r.transactionID, _id, r.function_code, vu);
                        break;
                    }

                case (byte)FUNCTION_CODE.ReadGeneralRegisters:
                    {
                        // リモートオブジェクトからの読み込み
                        d = new double[1];
                        // General registers are stored as doubles; the one-element array above is
                        // only a placeholder that the remote result replaces.
                        lock (_remote_object)
                        {
                            f = false;
                            while (!f)
                            {
                                try
                                {
                                    d = _remote_object.readGeneralRegisters(_plc_id, r.starting_address, r.starting_address + r.quantity - 1);
                                    f = true;
                                }
                                catch (RemotingException)
                                {
                                    f = false;
                                    System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                }
                            }

                            vu = new ushort[d.Length];
                            for (int i = 0; i < d.Length; ++i)
                            {
                                // Each double is cast to ushort, dropping the fraction, so 12.7
                                // becomes 12. Values outside 0 to 65535 don't fit a register, and
                                // this cast gives them no reliable result.
                                vu[i] = (ushort)d[i];
                            }
                        }

                        resp = new Response(r.transactionID, _id, r.function_code, vu);
                        break;
                    }

                case (byte)FUNCTION_CODE.ReadInputRegisters:
                    {
                        // リモートオブジェクトからの読み込み
                        lock (_remote_object)
                        {
                            f = false;
                            while (!f)
                            {
                                try
                                {
                                    // Input registers use the same inclusive range and are passed
                                    // to Response as ushort.
                                    vu = _remote_object.readInputRegisters(_plc_id, r.starting_address, r.starting_address + r.quantity - 1);
                                    f = true;
                                }
                                catch (RemotingException)
                                {
                                    f = false;
                                    System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                }
                            }
                        }

                        resp = new Response(r.transactionID, _id, r.function_code, vu);
                        break;
                    }
 
                case (byte)FUNCTION_CODE.WriteSingleCoil:
                    {
                        // bool to byte[]
                        v = new byte[1];
                        // A single coil is written as a one-element byte array holding the
                        // request's first bool_value entry.
                        v[0] = r.bool_value[0];

                        // リモートオブジェクトへの書き込み
                        lock (_remote_object)
                        {
                            f = false;
                            while (!f)
                            {
                                try
                                {
                                    _remote_object.writeCoils(_plc_id, r.starting_address, v);
                                    f = true;
                                }
                                catch (RemotingException)
                                {
                                    f = false;
                                    System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                }

                            }
                        }

                        // The reply echoes the address and the value written.
                        resp = new Response(r.transactionID, _id, r.function_code, r.starting_address, r.bool_value);
                        break;
                    }

                case (byte)FUNCTION_CODE.WriteSingleRegister:
                    {
                        // ushort to ushort[]
                        vu = new ushort[1];
                        // A single register is written as a one-element array holding the
                        // request's first short_value entry.
                        vu[0] = r.short_value[0];

                        // リモートオブジェクトへの書き込み
                        lock (_remote_object)
                        {
                            f = false;
                            while (!f)
                            {
                                try
                                {
                                    _remote_object.writeHoldingRegisters(_plc_id, r.starting_address, vu);
                                    f = true;
                                }
                                catch (RemotingException)
                                {
                                    f = false;
                                    System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                }

                            }
                        }   
                        // The reply echoes the address and the register value written.
                        resp = new Response(r.transactionID, _id, r.function_code, r.starting_address, r.short_value);
                        break;
                    }

                case (byte)FUNCTION_CODE.ReadExceptionStatus:
                    {
                        // リモートオブジェクトからの読み込み
                        lock (_remote_object)
                        {
                            f = false;
                            while (!f)
                            {
                                try
                                {
                                    // ReadExceptionStatus takes no address from the request: it
                                    // reads coils 0 through _num_exception_status_coils - 1.
                                    v = _remote_object.readExceptionStatusCoils(_plc_id, 0, _num_exception_status_coils-1);
                                    f = true;
                                }
                                catch (RemotingException)
                                {
                                    f = false;
                                    System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                }
                            }
                        }

                        resp = new Response(r.transactionID, _id, r.function_code, v);
                        break;
                    }

                case (byte)FUNCTION_CODE.DIAGNOSTICS:
                    {
                        // Each handled sub-function answers with its sub-function code and one
                        // value. Any sub-function not listed gets an ILLEGAL_DATA_VALUE exception
                        // response.
                        switch (r.sub_function_code)
                        {
                            // サブ機能コード = 0x04
                            case (ushort)SUBFUNCTION_CODE.FORCE_LISTEN_ONLY_MODE:
                                {
                                    // 接続を強制切断するため，ここで返却すると，
                                    // SFコードにより，マスターから接続が強制切断され，
                                    // 応答がマスターに届かず，エラーになるため，
                                    // 何も返却しない

                                    break;
                                }
                                
                            // サブ機能コード = 0x00
                            case (ushort)SUBFUNCTION_CODE.RETURN_QUERY_DATA:
                                {
                                    // RETURN_QUERY_DATA echoes the request's data back unchanged.
                                    resp = new Response(r.transactionID, _id, r.function_code, r.sub_function_code, r.data);
                                    break;
                                }

                            // サブ機能コード = 0x01
                            case (ushort)SUBFUNCTION_CODE.RESTART_COMMUNICATION_OPTION:
                                {
                                    // RESTART_COMMUNICATION_OPTION is acknowledged with value 0
                                    // only; nothing is restarted in this method.
                                    resp = new Response(r.transactionID, _id, r.function_code, r.sub_function_code, (ushort)0);
                                    break;
                                }

                            
                            // サブ機能コード = 0x02
                            case (ushort)SUBFUNCTION_CODE.RETURN_DIAGNOSTIC_REGISTER:
                                {
                                    // リモートオブジェクトからの読み込み
                                    lock (_remote_object)
                                    {
                                        f = false;
                                        while (!f)
                                        {
                                            try
                                            {
                                                // The diagnostic register is stored one byte per
                                                // bit, at indices 0 to _num_diagnostic_register_bits
                                                // - 1; any nonzero byte counts as a set bit.
                                                v = _remote_object.readDiagnosticRegisters(_plc_id, 0, _num_diagnostic_register_bits - 1);
                                                f = true;
                                            }
                                            catch (RemotingException)
                                            {
                                                f = false;
                                                System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                            }
                                        }
                                    }

                                    // 1ビット1バイトの診断レジスタを16ビット値に変換
                                    BitArray bits = new BitArray(v.Select(b => b != 0).ToArray());
                                    // BitArray.CopyTo puts bit i into byte i / 8 at position i %
                                    // 8, and BitConverter reads the two bytes in the machine's
                                    // byte order, low byte first on little-endian hosts. Bytes
                                    // {1,0,1,0,...} give bits 0 and 2, so reg_bytes[0] is 0x05 and
                                    // reg is 5. The two-byte target holds at most 16 bits; more
                                    // would make CopyTo throw, and HandleClientComm turns that
                                    // into an exception response.
                                    byte[] reg_bytes = new byte[2];
                                    bits.CopyTo(reg_bytes, 0);
                                    ushort reg = BitConverter.ToUInt16(reg_bytes, 0);

                                    resp = new Response(r.transactionID, _id, r.function_code, r.sub_function_code, reg);
                                    break;
                                }

                            // サブ機能コード = 0x0A
                            case (ushort)SUBFUNCTION_CODE.CLEAR_COUNTER_AND_DIAGNOSTIC_REGISTER:
                                {
                                    // The whole reset runs under one lock, so no other request can
                                    // read the register or the counters half cleared.
                                    lock (_remote_object)
                                    {
                                        // 診断レジスタの値を全て 0 にして初期化
                                        v = new byte[_num_diagnostic_register_bits];
                                        for (int i = 0; i < _num_diagnostic_register_bits; ++i)
                                        {
                                            v[i] = 0;
                                        }

                                        f = false;
                                        while (!f)
                                        {
                                            try
                                            {
                                                // Zeroes every diagnostic bit in one call, then each
                                                // counter from 0 to _num_counters - 1 in turn, each
                                                // with its own retry loop.
                                                _remote_object.writeDiagnosticRegisters(_plc_id, 0, v);
                                                f = true;
                                            }
                                            catch (RemotingException)
                                            {
                                                f = false;
                                                System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                            }
                                        }

                                        for (int i = 0; i < _num_counters; ++i)
                                        {
                                            f = false;
                                            while (!f)
                                            {
                                                try
                                                {
                                                    _remote_object.writeCounter(_plc_id, i, 0);
                                                    f = true;
                                                }
                                                catch (RemotingException)
                                                {
                                                    f = false;
                                                    System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                                }
                                            }
                                        }
                                    }

                                    // The clear is acknowledged with value 0 once every write has
                                    // succeeded.
                                    resp = new Response(r.transactionID, _id, r.function_code, r.sub_function_code, (ushort)0);
                                    break;
                                }
                            
                            // サブ機能コード = 0x0B
                            case (ushort)SUBFUNCTION_CODE.RETURN_BUS_MESSAGE_COUNT:
                                {
                                    ushort v16 = 0;
                                    lock (_remote_object)
                                    {
                                        f = false;
                                        while (!f)
                                        {
                                            try
                                            {
                                                // Counter indices used by the diagnostic reads: 0
                                                // bus messages, 1 bus communication errors, 2 bus
                                                // exception errors, 3 slave messages, 4 slave
                                                // no-response, 5 slave NAK, 6 slave busy and 7 bus
                                                // character overrun.
                                                v16 = _remote_object.readCounter(_plc_id, 0);
                                                f = true;
                                            }
                                            catch (RemotingException)
                                            {
                                                f = false;
                                                System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                            }
                                        }
                                    }
                                    // The counter value is returned as the sub-function's single
                                    // data word.
                                    resp = new Response(r.transactionID, _id, r.function_code, r.sub_function_code, v16);
                                    break;
                                }

                            // サブ機能コード = 0x0C
                            case (ushort)SUBFUNCTION_CODE.RETURN_BUS_COMM_ERROR_COUNT:
                                {
                                    ushort v16 = 0;
                                    lock (_remote_object)
                                    {
                                        f = false;
                                        while (!f)
                                        {
                                            try
                                            {
                                                // Same read as above, for counter 1.
                                                v16 = _remote_object.readCounter(_plc_id, 1);
                                                f = true;
                                            }
                                            catch (RemotingException)
                                            {
                                                f = false;
                                                System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                            }
                                        }
                                    }
                                    resp = new Response(r.transactionID, _id, r.function_code, r.sub_function_code, v16);
                                    break;
                                }

                            // サブ機能コード = 0x0D
                            case (ushort)SUBFUNCTION_CODE.RETURN_BUS_EXCEPTION_ERROR_COUNT:
                                {
                                    ushort v16 = 0;
                                    lock (_remote_object)
                                    {
                                        f = false;
                                        while (!f)
                                        {
                                            try
                                            {
                                                // Same read, for counter 2.
                                                v16 = _remote_object.readCounter(_plc_id, 2);
                                                f = true;
                                            }
                                            catch (RemotingException)
                                            {
                                                f = false;
                                                System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                            }
                                        }
                                    }
                                    resp = new Response(r.transactionID, _id, r.function_code, r.sub_function_code, v16);
                                    break;
                                }

                            // サブ機能コード = 0x0E
                            case (ushort)SUBFUNCTION_CODE.RETURN_SLAVE_MESSAGE_COUNT:
                                {
                                    ushort v16 = 0;
                                    lock (_remote_object)
                                    {
                                        f = false;
                                        while (!f)
                                        {
                                            try
                                            {
                                                // Same read, for counter 3.
                                                v16 = _remote_object.readCounter(_plc_id, 3);
                                                f = true;
                                            }
                                            catch (RemotingException)
                                            {
                                                f = false;
                                                System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                            }
                                        }
                                    }
                                    resp = new Response(r.transactionID, _id, r.function_code, r.sub_function_code, v16);
                                    break;
                                }

                            // サブ機能コード = 0x0F
                            case (ushort)SUBFUNCTION_CODE.RETURN_SLAVE_NO_RESPONSE_COUNT:
                                {
                                    ushort v16 = 0;
                                    lock (_remote_object)
                                    {
                                        f = false;
                                        while (!f)
                                        {
                                            try
                                            {
                                                // Same read, for counter 4.
                                                v16 = _remote_object.readCounter(_plc_id, 4);
                                                f = true;
                                            }
                                            catch (RemotingException)
                                            {
                                                f = false;
                                                System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                            }
                                        }
                                    }
                                    resp = new Response(r.transactionID, _id, r.function_code, r.sub_function_code, v16);
                                    break;
                                }

                            // サブ機能コード = 0x10
                            case (ushort)SUBFUNCTION_CODE.RETURN_SLAVE_NAK_COUNT:
                                {
                                    ushort v16 = 0;
                                    lock (_remote_object)
                                    {
                                        f = false;
                                        while (!f)
                                        {
                                            try
                                            {
                                                // Same read, for counter 5.
                                                v16 = _remote_object.readCounter(_plc_id, 5);
                                                f = true;
                                            }
                                            catch (RemotingException)
                                            {
                                                f = false;
                                                System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                            }
                                        }
                                    }
                                    resp = new Response(r.transactionID, _id, r.function_code, r.sub_function_code, v16);
                                    break;
                                }

                            // サブ機能コード = 0x11
                            case (ushort)SUBFUNCTION_CODE.RETURN_SLAVE_BUSY_COUNT:
                                {
                                    ushort v16 = 0;
                                    lock (_remote_object)
                                    {
                                        f = false;
                                        while (!f)
                                        {
                                            try
                                            {
                                                // Same read, for counter 6.
                                                v16 = _remote_object.readCounter(_plc_id, 6);
                                                f = true;
                                            }
                                            catch (RemotingException)
                                            {
                                                f = false;
                                                System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                            }
                                        }
                                    }
                                    resp = new Response(r.transactionID, _id, r.function_code, r.sub_function_code, v16);
                                    break;
                                }

                            // サブ機能コード = 0x12
                            case (ushort)SUBFUNCTION_CODE.RETURN_BUS_CHARACTER_OVERRUN_COUNT:
                                {
                                    ushort v16 = 0;
                                    lock (_remote_object)
                                    {
                                        f = false;
                                        while (!f)
                                        {
                                            try
                                            {
                                                // Counter 7 is also the one that
                                                // CLEAR_OVERRUN_COUNTER_AND_FLAG resets below.
                                                v16 = _remote_object.readCounter(_plc_id, 7);
                                                f = true;
                                            }
                                            catch (RemotingException)
                                            {
                                                f = false;
                                                System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                            }
                                        }
                                    }
                                    resp = new Response(r.transactionID, _id, r.function_code, r.sub_function_code, v16);
                                    break;
                                }

                            // サブ機能コード = 0x14
                            case (ushort)SUBFUNCTION_CODE.CLEAR_OVERRUN_COUNTER_AND_FLAG:
                                {
                                    lock (_remote_object)
                                    {
                                        f = false;
                                        while (!f)
                                        {
                                            try
                                            {
                                                // Only counter 7 is reset; the diagnostic register
                                                // and the other counters are left as they are.
                                                _remote_object.writeCounter(_plc_id, 7, 0);
                                                f = true;
                                            }
                                            catch (RemotingException)
                                            {
                                                f = false;
                                                System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                            }
                                        }
                                    }
                                    resp = new Response(r.transactionID, _id, r.function_code, r.sub_function_code, (ushort)0);
                                    break;
                                }

                            default:
                                {
                                    // Unknown sub-function: the code gets 0x80 added, so 0x08
                                    // becomes 0x88.
                                    resp = new Response(r.transactionID, _id, (byte)(r.function_code + 0x80), (byte)EXCEPTION_CODE.ILLEGAL_DATA_VALUE);
                                    break;
                                }
                        }
                        // Leaves the DIAGNOSTICS case; for FORCE_LISTEN_ONLY_MODE, resp is still
                        // null at this point.
                        break;
                    }

                case (byte)FUNCTION_CODE.WriteMultipleCoils:
                    {
                        // bool[] to byte[]
                        v = new byte[r.quantity];
                        // Copies exactly quantity entries of bool_value, one byte per coil, so
                        // bool_value must hold at least quantity entries.
                        for (int i = 0; i < r.quantity; ++i)
                        {
                            v[i] = r.bool_value[i];
                        }

                        // リモートオブジェクトへの書き込み
                        lock (_remote_object)
                        {
                            f = false;
                            while (!f)
                            {
                                try
                                {
                                    _remote_object.writeCoils(_plc_id, r.starting_address, v);
                                    f = true;
                                }
                                catch (RemotingException)
                                {
                                    f = false;
                                    System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                }

                            }
                        }
                        // The reply confirms the start address and quantity, not the written
                        // values.
                        resp = new Response(r.transactionID, _id, r.function_code, r.starting_address, r.quantity);
                        break;
                    }

                case (byte)FUNCTION_CODE.WriteMultipleRegisters:
                    {
                        // copy ushort[]
                        vu = new ushort[r.quantity];
                        // Copies exactly quantity register values; short_value must hold at least
                        // that many.
                        for (int i = 0; i < r.quantity; ++i)
                        {
                            vu[i] = r.short_value[i];
                        }

                        // リモートオブジェクトへの書き込み
                        lock (_remote_object)
                        {
                            f = false;
                            while (!f)
                            {
                                try
                                {
                                    _remote_object.writeHoldingRegisters(_plc_id, r.starting_address, vu);
                                    f = true;
                                }
                                catch (RemotingException)
                                {
                                    f = false;
                                    System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                }

                            }
                        }    
                        // The reply confirms the start address and quantity.
                        resp = new Response(r.transactionID, _id, r.function_code, r.starting_address, r.quantity);
                        break;
                    }

                case (byte)FUNCTION_CODE.WriteandReadMultipleRegisters:
                    {
                        // copy ushort[]
                        vu = new ushort[r.quantity];
                        // The values to write are copied before the write, in the same way as for
                        // WriteMultipleRegisters.
                        for (int i = 0; i < r.quantity; ++i)
                        {
                            vu[i] = r.short_value[i];
                        }
                        
                        // リモートオブジェクトへの書き込み
                        lock (_remote_object)
                        {
                            f = false;
                            while (!f)
                            {
                                try
                                {
                                    _remote_object.writeHoldingRegisters(_plc_id, r.starting_address, vu);
                                    f = true;
                                }
                                catch (RemotingException)
                                {
                                    f = false;
                                    System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                }

                            }
                        }

                        // リモートオブジェクトからの読み込み
                        lock (_remote_object)
                        {
                            // The write and the read-back use the same start address and quantity
                            // but separate locks, so another connection's request can run between
                            // them. The reply carries whatever this read returned.
                            f = false;
                            while (!f)
                            {
                                try
                                {
                                    vu = _remote_object.readHoldingRegisters(_plc_id, r.starting_address, r.starting_address + r.quantity - 1);
                                    f = true;
                                }
                                catch (RemotingException)
                                {
                                    f = false;
                                    System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                }
                            }
                        }

                        // The reply carries the starting address and the read-back values.
                        resp = new Response(r.transactionID, _id, r.function_code, r.starting_address, vu);
                        break;
                    }

                case (byte)FUNCTION_CODE.WriteGeneralRegisters:
                    {
                        // ushort[] to double[]
                        d = new double[r.short_value.Length];
                        // The length comes from short_value.Length rather than quantity. Each
                        // ushort widens to double exactly, so 65535 stays 65535.0.
                        for (int i = 0; i < r.short_value.Length; ++i)
                        {
                            d[i] = r.short_value[i];
                        }

                        // リモートオブジェクトへの書き込み
                        lock (_remote_object)
                        {
                            f = false;
                            while (!f)
                            {
                                try
                                {
                                    _remote_object.writeGeneralRegisters(_plc_id, r.starting_address, d);
                                    f = true;
                                }
                                catch (RemotingException)
                                {
                                    f = false;
                                    System.Threading.Thread.Sleep(1000);    // Wait for 1 second
                                }

                            }
                        }    
                        // The reply echoes the start address and the request's quantity.
                        resp = new Response(r.transactionID, _id, r.function_code, r.starting_address, r.quantity);
                        break;
                    }

                default:
                    // Any function code without a case is answered with ILLEGAL_FUNCTION, again
                    // with 0x80 added, so 0x41 becomes 0xC1. The console text is only a trace.
                    Console.Write("Default!!!");
                    resp = new Response(r.transactionID, _id, (byte)(r.function_code + 0x80), (byte)EXCEPTION_CODE.ILLEGAL_FUNCTION);
                    break;
            }

            // resp is null only for FORCE_LISTEN_ONLY_MODE, which HandleClientComm never passes
            // here.
            return resp;
        }
    }
}
