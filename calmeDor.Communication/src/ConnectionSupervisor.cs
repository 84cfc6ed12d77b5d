using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace calmeDor.Communication
{
    /// <summary>
    /// Class that manages RPLC connections (TCP/IP), sender, receiver and supervisory threads.
    /// </summary>
    internal class ConnectionSupervisor
    {
        /// <summary>
        /// back reference.
        /// </summary>
        public ConnectionCommunication cc;

        /// <summary>
        /// supervisory thread.
        /// </summary>
        public Thread SupervisorThread;

        /// <summary>
        /// Initializes the RPLC manager do not launch any thread.
        /// </summary>
        /// <param name="in_cc">The owning ConnectionCommunication instance.</param>
        public ConnectionSupervisor(ConnectionCommunication in_cc)
        {
            // The supervisor only stores the reference here. Every array it uses later belongs to
            // cc.
            this.cc = in_cc;
        }

        /// <summary>
        /// This is the supervisory thread run function that detects when any sender thread
        /// declares a socket error and closes the socket among others and tries to start again.
        /// </summary>
        public void runSupervisor()
        {
            // This runs until the thread is stopped from outside.
            while (true)
            {
                // nActiveConnections is read again on each pass, so a connection added while the
                // loop runs is included on a later pass.
                for (int i = 0; i < cc.nActiveConnections; ++i)
                {
                    // The wait comes before each check. A pass over n connections therefore takes
                    // at least 5 seconds times n, and an error on the last link can wait that
                    // long.
                    Thread.Sleep(5000);
                    if (cc.SocketError[i])
                    {
                        // The threads are aborted before the socket is closed; the abort also ends
                        // a blocking call they may be making on it. Closing first left threads that
                        // crashed Mono when the process ended.
                        // Thread.Abort raises ThreadAbortException in the sender thread.
                        cc.SenderThreads[i].Abort();
                        // The receiver thread may never have been created, so it is aborted only
                        // when it exists. It is not restarted here.
                        if (cc.ReceiverThreads[i] != null) cc.ReceiverThreads[i].Abort();
                        cc.oSockets[i].Close();

                        // Create a new TCP/IP socket. 
                        IPEndPoint endPoint = new IPEndPoint(cc.oConnectionAddress[i], cc.nConnectionPort[i]);
                        // The socket is created but not connected here; a server link binds it
                        // again, as InitSockets does. The address and port are read again from the
                        // same index of cc.
                        cc.oSockets[i] = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                        if (cc.ConnectionType == ConnectionCommunication.CONNECTION_SERVER)
                            cc.oSockets[i].Bind(endPoint);
                        // The index is passed boxed through ParameterizedThreadStart, so runSender
                        // receives which connection slot it owns.
                        cc.SenderThreads[i] = new Thread(new ParameterizedThreadStart(cc.runSender));
                        cc.SenderThreads[i].Start(i);
                    }
                }
                // This short pause keeps the loop from spinning when there are no active
                // connections.
                Thread.Sleep(100);
            }
        }
    }
}
