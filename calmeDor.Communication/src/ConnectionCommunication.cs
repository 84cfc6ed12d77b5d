/*
 * Runs a set of TCP links, one per index, each with its own outgoing and incoming byte-array
 * queue. initialize sizes every per-link array, copies the ports and IPv4 addresses, and then
 * calls InitSockets, which creates the sockets and starts one sender thread per link plus a
 * supervisor thread. Each sender thread connects, or in server mode accepts one peer, then starts
 * that link's receiver thread and drains its send queue. The receiver splits the byte stream into
 * frames using a two-byte length field found nLengthShift bytes into each frame. Callers enqueue
 * with Message_Send and poll with Message_Receive, and each queue is locked on every access.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections.Generic;

namespace calmeDor.Communication
{
    class ConnectionCommunication
    {
        /// <summary>
        /// Direction tags passed to Log. MESSAGE_MAXSIZE also caps a whole received frame and is
        /// used as the listen backlog.
        /// </summary>
        const byte MESSAGE_SENT = 0;
        const byte MESSAGE_RECEIVED = 1;
        const int MESSAGE_MAXSIZE = 1024;
        
        /// <summary>
        /// Values for ConnectionType. InitSockets and runSender branch on them, and Log prints
        /// SERVER or CLIENT from them.
        /// </summary>
        public const int CONNECTION_SERVER = 0;
        public const int CONNECTION_CLIENT = 1;

        //connection thread
        public Thread CommunicatorThread;
        public Thread[] SenderThreads;
        public Thread[] ReceiverThreads;

        //socket
        public Socket[] oSockets;
        /// <summary>
        /// Set per link when connect, accept, send or receive fails, or when the peer closes or
        /// announces a frame longer than MESSAGE_MAXSIZE. runSender clears it only when it starts.
        /// </summary>
        public bool[] SocketError;
        /// <summary>
        /// Per-link FIFO queues, and each list is also its own lock object. Message_Send fills
        /// SenderQueue and runSender empties it. runReceiver fills ReceiverQueue and
        /// Message_Receive empties it.
        /// </summary>
        List<byte[]>[] SenderQueue;
        List<byte[]>[] ReceiverQueue;
        UInt16 TransactionID;

        //number of connections and ports
        public int nActiveConnections
        {
            get;
            set;
        }
        public IPAddress[] oConnectionAddress
        {
            get;
            set;
        }
        public int[] nConnectionPort
        {
            get;
            set;
        } 

        /// <summary>
        /// Byte offset of the two-byte length field inside each incoming frame. The frame header is
        /// taken to be this offset plus the two length bytes, and the field's value is the number
        /// of bytes that follow it.
        /// </summary>
        public UInt16 nLengthShift
        {
            get;
            set;
        }
        public int ConnectionType
        {
            get;
            set;
        }

        /**
         * TCP Modbus : 
         * Initialize sockets
         */
        public void InitSockets(int inConnectionType)
        {
             // initialize must have allocated every per-link array first. In server mode the
             // configured address is replaced by loopback and the socket is bound here. Listening
             // and accepting happen in the sender thread, so this call does not block.
             this.ConnectionType = inConnectionType;
             for (int i=0 ; i<nActiveConnections ; i++)
             {
                 if (ConnectionType == CONNECTION_SERVER)
                     oConnectionAddress[i] = IPAddress.Loopback;
                 IPEndPoint oIPE = new IPEndPoint(oConnectionAddress[i], nConnectionPort[i]);

                 oSockets[i] = new Socket(oIPE.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                 if (ConnectionType == CONNECTION_SERVER)
                     oSockets[i].Bind(oIPE);

                 // The link index is passed as the thread argument, so runSender and runReceiver
                 // each work on their own array slots.
                 SenderThreads[i] = new Thread(new ParameterizedThreadStart(runSender));
                 SenderThreads[i].Start(i);
             }
             CommunicatorThread = new Thread(new ThreadStart(new ConnectionSupervisor(this).runSupervisor));
             CommunicatorThread.Start();
        }

        /**
         * Sender thread.
         * Opens connection to server 
         * runs receiver thread
         * Xmits all messages in the SenderQueue
         */ 
        public void runSender(object data)
        {
            // Resets the error flag, then blocks until the link is up. A server listens on the
            // bound socket, accepts one peer, puts the accepted socket into the array slot and
            // closes the listener, so later sends and receives use the peer socket.
            int i = (int)data;
            SocketError[i] = false;
            try
            {
                if (ConnectionType == CONNECTION_SERVER)
                {
                    Socket listener = oSockets[i];
                    listener.Listen(MESSAGE_MAXSIZE);
                    oSockets[i] = listener.Accept();
                    listener.Close();
                }
                else
                    oSockets[i].Connect(oConnectionAddress[i], nConnectionPort[i]);
            }
            catch (Exception)
            {
                // After a failed connect or accept the thread ends without starting a receiver or
                // sending anything for this link.
                SocketError[i] = true;
            }
            if (!SocketError[i])
            {
                ReceiverThreads[i] = new Thread(new ParameterizedThreadStart(runReceiver));
                ReceiverThreads[i].Start(i);
                // Polls the queue every 100 ms while it is empty. The count is read without the
                // lock, which holds up because only this loop removes items, so a nonzero count
                // stays nonzero until the locked removal.
                while (true)
                {
                    if (SenderQueue[i].Count > 0)
                    {
                        byte[] Message;
                        lock (SenderQueue[i])
                        {
                            Message = SenderQueue[i][0];
                            SenderQueue[i].RemoveAt(0);
                        }
                        try
                        {
                            // A send failure only sets the error flag. The message has already
                            // been dequeued, it is still logged, and the loop keeps going.
                            oSockets[i].Send(Message);
                        }
                        catch
                        {
                            SocketError[i] = true;
                        }
                        Log(MESSAGE_SENT, i, Message);
                    }
                    else
                        Thread.Sleep(100);
                }
            }
        }

        /**
         * Receiver thread.
         * Receives all messages.
         */
        void runReceiver(object data)
        {
            byte[] localBuf;
            int bytesRec;
            int bytesTotal;
            int LengthNeed;
            bool bLengthFound;
            int headerLen;
            int i = (int)data;
            while (true)
            {
                // Each frame is read in two stages: first headerLen bytes, then the rest announced
                // by the length field. Example: with nLengthShift 4, headerLen is 6; if bytes 4
                // and 5 decode to 6, LengthNeed becomes 12 and reading stops at exactly 12 bytes,
                // so bytes of the next frame stay in the socket.
                headerLen = nLengthShift + 2;
                bytesTotal = 0;
                LengthNeed = headerLen;
                bLengthFound = false;
                byte[] buf = new byte[MESSAGE_MAXSIZE];
                while (bytesTotal < LengthNeed)
                {
                    // receiving header first because tcp doesnot force message boundaries
                    try
                    {
                        // Asks only for the bytes still missing and writes them after those
                        // already received, because TCP may deliver a frame in pieces.
                        bytesRec = oSockets[i].Receive(buf, bytesTotal, LengthNeed - bytesTotal, SocketFlags.None);
                        if (bytesRec <= 0)
                        {
                            // The peer has closed the link.
                            SocketError[i] = true;
                            bytesTotal = 0;
                            break;
                        }
                        bytesTotal += bytesRec;
                        if ( (bytesTotal >= headerLen) && (!bLengthFound) )
                        {
                            // The length is decoded once, as soon as the header is complete, and
                            // the total is checked against the buffer size before any further
                            // read.
                            LengthNeed = headerLen + Messages.Modbus.ToUInt16(buf, nLengthShift);
                            bLengthFound = true;
                            if (LengthNeed > MESSAGE_MAXSIZE)
                            {
                                SocketError[i] = true;
                                bytesTotal = 0;
                                break;
                            }
                        }
                        if (bytesTotal <= 0)
                        {
                            break;
                        }
                    }
                    catch (Exception)
                    {
                        SocketError[i] = true;
                        bytesTotal = 0;
                        break;
                    }
                }
                // A complete frame is copied into an array of exactly its length, so callers see
                // only the frame's bytes and not the 1024-byte buffer. On any failure bytesTotal
                // is 0, nothing is queued, and the loop tries again after 1 ms.
                if (bytesTotal > 0)
                {
                    localBuf = new byte[bytesTotal];
                    Array.Copy(buf, localBuf, bytesTotal);
                    lock (ReceiverQueue[i])
                        ReceiverQueue[i].Add(localBuf);
                    Log(MESSAGE_RECEIVED, i, localBuf);
                }
                else
                    Thread.Sleep(1);
            }
        }
        
        ///now some wrapper methods
        
        /**
         * Queues a buffer for sending on the index-th connection
         */
        public void Message_Send(int nInd, byte[]buffer)
        {
            // Only queues the buffer, and runSender transmits buffers later in queue order. The
            // array is queued by reference, not copied.
            lock (SenderQueue[nInd])
                SenderQueue[nInd].Add(buffer);
        }

        /**
         * Takes the oldest received message of the index-th connection.
         */
 
        public bool Message_Receive(int nInd, ref byte[]buffer)
        {
            // Returns false and leaves buffer unchanged when the queue is empty or its head is
            // null. A null head is not removed, so later calls keep returning false. On success
            // buffer receives a new copy of the oldest frame, which is then dequeued.
            lock (ReceiverQueue[nInd])
            {
                List<byte[]> localReceiverQueue = ReceiverQueue[nInd];
                if (localReceiverQueue.Count > 0)
                {
                    if (localReceiverQueue[0] != null)
                    {
                        buffer = new byte[localReceiverQueue[0].Length];
                        localReceiverQueue[0].CopyTo(buffer, 0);
                        ReceiverQueue[nInd].RemoveAt(0);
                        return true;
                    }
                    return false;
                }
                return false;
            }
        }

       
        /// <summary>
        /// Builds a line such as "CLIENT - R - connection 0: 0 1 0 0", with each byte in decimal,
        /// and passes it to the shared logger. Any other direction value leaves only the byte list.
        /// </summary>
        void Log(byte direction, int conn, byte[] received)
        {
            String messageStr = "";
            String connType = "";
            if (ConnectionType == CONNECTION_SERVER)
                connType = "SERVER";
            else
                connType = "CLIENT";
            if (direction == MESSAGE_SENT)
                messageStr = connType + " - S - connection " + conn.ToString() + ":";
            else if (direction == MESSAGE_RECEIVED)
                messageStr = connType + " - R - connection " + conn.ToString() + ":";
            for (int i = 0; i < received.Length; i++)
                messageStr = messageStr + " " + received[i].ToString();
            PLCBase.MessageLogger.instance.logMessage(messageStr, true);
        }

        public UInt16 TransactionID_Get()
        {
            // Increments the counter and wraps to 0 on reaching 65534. Starting from 0 the
            // returned values run 1, 2, … 65533, then 0, 1, so 65534 and 65535 are never returned.
            TransactionID=(TransactionID+=1) >= 65534 ? (TransactionID=0) : TransactionID;
            return TransactionID;
        }

        /// <summary>
        /// RemoteIPAddress holds four bytes per link in order, so link 1 uses bytes 4 to 7, and
        /// ConnectionPort needs at least nConnections entries. Opens the shared log file first and
        /// always starts the links as a client.
        /// </summary>
        public void initialize(UInt16 nConnections, int[]ConnectionPort, byte[]RemoteIPAddress)
        {
            string sLogPath = "./calmeDor.log";
            PLCBase.MessageLogger.instance.initialize(sLogPath);
            int nInd;
            byte[] tmp;
            nActiveConnections = nConnections;
            SenderQueue = new List<byte[]>[nActiveConnections];
            ReceiverQueue = new List<byte[]>[nActiveConnections];
            nConnectionPort = new int[nActiveConnections];
            oConnectionAddress = new IPAddress[nActiveConnections];
            SenderThreads = new Thread[nActiveConnections];
            ReceiverThreads = new Thread[nActiveConnections];

            oSockets = new Socket[nActiveConnections];
            SocketError = new bool[nActiveConnections];
            
            for (nInd = 0; nInd < nActiveConnections; nInd++)
            {
                SenderQueue[nInd] = new List<byte[]>();
                ReceiverQueue[nInd] = new List<byte[]>();
            }
            for (nInd = 0; nInd < nActiveConnections; nInd++)
            {
                nConnectionPort[nInd] = ConnectionPort[nInd];
                tmp = new byte[4];
                Array.ConstrainedCopy(RemoteIPAddress, 4 * nInd, tmp, 0, 4);
                oConnectionAddress[nInd] = new IPAddress(tmp);
            }
            InitSockets(CONNECTION_CLIENT);
        }
    }
}
