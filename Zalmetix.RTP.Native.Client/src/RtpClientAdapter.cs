using System;
using System.Linq;
using Zalmetix.RTP.Native;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using Zalmetix.RTP.Native.Client;

namespace Zalmetix.RTP.Native.Client
{
    public class StateObject
    {
        // Client  socket.
        public Socket workSocket = null;
        // Size of receive buffer.
        public const int BufferSize = 1500;
        // Receive buffer.
        public byte[] buffer = new byte[BufferSize];
        // Number of bytes received.
        public int count = 0;
        // Handler
        public IConnectionHandler handler;
        // Connection token
        public IConnectionToken token;
    }

    public class RtpClientAdapter
    {
        private class RtpClientToken : IConnectionToken
        {
            public RtpClientToken(Socket socket)
            { Connection = socket; }

            /// <summary>
            /// There is a single connection per adapter, so the session id is always 0.
            /// </summary>
            public int SessionId { get { return 0; } }
            public Socket Connection { get; set; }
            public object PendingFrame { get; set; }
        }


        /// <summary>
        /// Static, so it is shared by every adapter instance; Connect resets it, and concurrent
        /// Connect calls on different adapters would signal each other.
        /// </summary>
        private static ManualResetEvent connectDone = new ManualResetEvent(false);
        private Socket clientSocket = null;
        private IConnectionHandler genericHandler = null;
        private IPEndPoint clientEndPoint;
        private IConnectionToken clientToken;
        private StateObject state;

        public RtpClientAdapter(IConnectionHandler genericHandler)
        {
            this.genericHandler = genericHandler;
            this.genericHandler.OnSendBuffer += genericHandler_OnSendBuffer;
            this.genericHandler.OnCloseConnection += GenericHandler_OnCloseConnection;
            state = new StateObject();
            state.handler = genericHandler;
        }

        #region Transmit

        private static void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket client = (Socket)ar.AsyncState;

                // Complete the connection.
                client.EndConnect(ar);

                connectDone.Set();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Closing requested by the handler runs Disconnect, which reports ConnectionClosed back to
        /// the same handler.
        /// </summary>
        private void GenericHandler_OnCloseConnection(IConnectionToken token)
        {
            try
            {
                Disconnect();
            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// The token must be an RtpClientToken; any other token type fails the cast and is only
        /// traced. The length is narrowed from long to int.
        /// </summary>
        private void genericHandler_OnSendBuffer(IConnectionToken token, byte[] buffer, int offset, long len)
        {
            try
            {
                ((RtpClientAdapter.RtpClientToken)token).Connection.Send(buffer, offset, (int)len, SocketFlags.None);

            }
            catch (Exception e)
            {
                Trace.WriteLine(e.ToString());
            }
        }
        #endregion

        #region Receive
        private static void ReceiveCallback(IAsyncResult ar)
        {
            // Retrieve the state object and the handler socket
            // from the asynchronous state object.
            StateObject state = (StateObject)ar.AsyncState;
            Socket handler = state.workSocket;

            try
            {
                // Read data- from the client socket. 
                state.count = handler.EndReceive(ar);

                // EndReceive returns 0 when the peer has closed its side: this side is shut down
                // too, as on a failure below, the connection is reported closed and no new
                // receive is started.
                if (state.count > 0)
                {
                    // The same buffer is refilled by the next BeginReceive, so the handler must
                    // consume or copy the bytes before returning.
                    state.handler.ReceiveBuffer(state.token, state.buffer, 0, state.count);
                }
                else
                {
                    handler.Shutdown(SocketShutdown.Both);
                    handler.Disconnect(false);
                    state.handler.ConnectionClosed(state.token);
                    return;
                }

                // Then start reading from the client socket again
                handler.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                    new AsyncCallback(ReceiveCallback), state);

            }
            catch (Exception e)
            {
                // Any failure while reading or restarting the read ends the connection and
                // notifies the handler through ConnectionClosed. The socket may already be closed,
                // so a failing shutdown is ignored rather than thrown on the I/O thread.
                try
                {
                    handler.Shutdown(SocketShutdown.Both);
                    handler.Disconnect(false);
                }
                catch (Exception) { }
                state.handler.ConnectionClosed(state.token);
                Trace.WriteLine(e.ToString());
            }

        }
        #endregion

        #region Connect

        /// <summary>
        /// Throws on timeout; the socket created here is then left with its connect attempt still
        /// pending.
        /// </summary>
        public void Connect(IPEndPoint endPoint, int timeoutMs)
        {

            // Connect to a remote device.
            connectDone.Reset();
            // Create a TCP/IP socket.
            clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            clientSocket.BeginConnect(endPoint, new AsyncCallback(ConnectCallback), clientSocket);


            // Waits until ConnectCallback completes EndConnect; if EndConnect throws, the event is
            // never set, so a refused connection also surfaces here as a timeout.
            bool blnSignaled = connectDone.WaitOne(timeoutMs);
            if (!blnSignaled)
            {
                // Timeout
                throw new Exception("Timeout waiting for connection");
            }
            else
            {
                clientToken = new RtpClientToken(clientSocket);
                state.token = clientToken;
                state.workSocket = clientSocket;

                genericHandler.ConnectionOpened(clientToken);
                // Receiving starts only after ConnectionOpened, so the handler sees the token
                // before any ReceiveBuffer call for it.
                clientSocket.BeginReceive(state.buffer, 0, StateObject.BufferSize, 0,
                      new AsyncCallback(ReceiveCallback), state);
            }

        }

        public void Disconnect()
        {

            this.clientSocket.Shutdown(SocketShutdown.Both);
            this.clientSocket.Disconnect(false);

            this.genericHandler.ConnectionClosed(this.clientToken);

        }
        #endregion
    }
}
