/*
 * One-shot TCP client for the recovery link: the public Send connects to a given address, writes
 * one serialized SocketData and then waits for the reply asynchronously. Failures come back as
 * message strings instead of exceptions, and the reply reaches the ISocketListener given to the
 * constructor through OnReceiveSocketSender.
 */
using System;
using System.Reflection;
using System.Net;
using System.Net.Sockets;
using HAUtility;
using log4net;

namespace HARecFileRecoveryService
{
    public class SocketSender
    {
        private readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod()
            .DeclaringType);

        /// <summary>
        /// This is an IPv4 TCP socket, created with the object and set to null by DisConnect, so an
        /// instance carries out one exchange.
        /// </summary>
        private Socket sender = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        private ISocketListener iListner;

        public SocketSender(ISocketListener listner)
        {
            iListner = listner;
        }

        ~SocketSender()
        {
        }

        private string Connect(string IP, int Port)
        {
            // IPAddress.Parse sits outside the try, so a malformed address throws out of Send
            // instead of coming back as a string.
            IPAddress ipAddress = IPAddress.Parse(IP);
            IPEndPoint ipEndPoint = new IPEndPoint(ipAddress, Port);

            try
            {
                sender.Connect(ipEndPoint);
                // Null means connected, and callers test the result with IsNullOrEmpty.
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        private void DisConnect()
        {
            // Shutdown runs only on a connected socket, since Shutdown on an unconnected one
            // throws, while Close runs in both cases.
            if (sender.Connected) sender.Shutdown(SocketShutdown.Both);
            sender.Close();

            sender = null;
        }

        private string Send(byte[] bMSG)
        {
            try
            {
                sender.Send(bMSG);

                return null;
            }
            catch (ArgumentNullException e)
            {
                // Each failure returns the full exception text, stack trace included, which the
                // public Send passes straight to its caller.
                return e.ToString();
            }
            catch (SocketException e)
            {
                return e.ToString();
            }
            catch (Exception e)
            {
                return e.ToString();
            }
        }

        /// <summary>
        /// Connect, send and start one asynchronous receive, stopping at the first failure, where
        /// the socket is closed. A null or empty result only means the receive was started; the
        /// reply reaches the listener later through ReadCallback, which then closes the socket.
        /// </summary>
        public string Send(string IP, int Port, SocketData data)
        {
            string strRes = string.Empty;

            strRes = Connect(IP, Port);
            if (false == string.IsNullOrEmpty(strRes))
            {
                DisConnect();
                return strRes;
            }

            // Serialize yields the whole message as one array, which a single Socket.Send call
            // writes.
            byte[] bMSG = data.Serialize();
            strRes = Send(bMSG);

            if (false == string.IsNullOrEmpty(strRes))
            {
                DisConnect();
                return strRes;
            }

            try
            {
                StateObject state = new StateObject();
                state.workSocket = sender;
                state.workSocket.ReceiveTimeout = 3000;

                sender.BeginReceive(state.buffer, 0, state.buffer.Length, 0,
                    new AsyncCallback(ReadCallback), state);
            }
            catch (Exception e)
            {
                LOG.Error("[HARecFileRecovery][ActiveSocket][BeginReceive] Fail : " + e.ToString());
                DisConnect();
                return e.ToString();
            }
            return strRes;
        }

        /// <summary>
        /// Each read appends at offset sumLength, so the buffer fills up across several callbacks.
        /// The listener is notified once, when the peer closes (sumLength is what arrived) or a
        /// receive fails (sumLength 0), and the socket is closed after it.
        /// </summary>
        private void ReadCallback(IAsyncResult ar)
        {
            // The same state object carries the buffer, the running sumLength and the socket
            // through every callback of one exchange.
            StateObject stateObject = (StateObject)ar.AsyncState;
            Socket workSocket = stateObject.workSocket;
            int read = 0;

            try
            {
                read = workSocket.EndReceive(ar);
            }
            catch
            {
                if (iListner != null)
                {
                    stateObject.sumLength = 0;
                    iListner.OnReceiveSocketSender(stateObject);
                }
                DisConnect();
                return;
            }

            if (read > 0)
            {
                stateObject.sumLength += read;

                if (stateObject.sumLength > stateObject.buffer.Length)
                {
                    //buffer Over
                    return;
                }

                // length to receive
                try
                {
                    // Example: after a first read of 100 bytes, the next receive starts at offset
                    // 100 and may take buffer.Length - 100 bytes, and a later zero-length read
                    // then reports sumLength 100.
                    workSocket.BeginReceive(stateObject.buffer, (int)stateObject.sumLength,
                        stateObject.buffer.Length - (int)stateObject.sumLength, 
                        SocketFlags.None, new AsyncCallback(ReadCallback), stateObject);
                }
                catch (Exception e)
                {
                    LOG.Error("[HARecFileRecovery][ActiveSocket][BeginReceive] Fail : " + e.ToString());
                    if (iListner != null)
                    {
                        stateObject.sumLength = 0;
                        iListner.OnReceiveSocketSender(stateObject);
                    }
                    DisConnect();
                }
            }
            else
            {
                if (iListner != null)
                {
                    iListner.OnReceiveSocketSender(stateObject);
                }
                DisConnect();
            }
        }
    }
}
