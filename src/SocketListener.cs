/*
 * Runs a TCP server on all IPv4 interfaces. Start queues Listening onto the thread pool, and
 * Listening accepts connections one at a time by pairing BeginAccept with the allDone event. Each
 * accepted socket gets one BeginReceive into a StateObject, and a non-empty read is handed to the
 * ISocketListener. Send writes a serialized SocketData asynchronously, and its callback then shuts
 * down and closes that connection. Dispose closes the listening socket and releases the waiting
 * loop.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace HARecFileRecoveryService
{
    public class SocketListener
    {
        public int PORT;

        private ISocketListener iListner;
        private Socket listener;
        
        /// <summary>
        /// Reset before each accept and set by AcceptCallback or Dispose, so only one accept is
        /// pending at a time.
        /// </summary>
        public ManualResetEvent allDone = new ManualResetEvent(false);


        public SocketListener()
        {
        }

        public void Dispose()
        {
            if (null != listener)
            {
                listener.Close();
                listener = null;
            }
            // Setting the event wakes the accept loop. With the socket closed or cleared, the
            // loop's next BeginAccept throws and the catch ends the loop.
            allDone.Set();
        }

        public void Start(ISocketListener listner, int port)
        {
            // A port of zero or less leaves the listener unstarted.
            if (port <= 0) return;
		
            this.PORT = port;
            this.iListner = listner;

            ThreadPool.QueueUserWorkItem(new WaitCallback(ThreadProc));
        }

        private void ThreadProc(Object stateInfo)
        {
            Listening();
        }

        public void Listening()
        {

            IPEndPoint localEndPoint = new IPEndPoint(IPAddress.Any, PORT);


            listener = new Socket( AddressFamily.InterNetwork,SocketType.Stream, ProtocolType.Tcp );
            
            try
            {
                listener.Bind(localEndPoint);

                listener.Listen(100);

                while (true)
                {
                    allDone.Reset();

                    listener.BeginAccept(
                        new AsyncCallback(AcceptCallback),
                        listener);

                    allDone.WaitOne();
                }

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        public void AcceptCallback(IAsyncResult ar)
        {
            // Set first, so the loop posts the next accept while this connection is being handled.
            allDone.Set();

			Socket listener = (Socket)ar.AsyncState;
            Socket handler;
            try
            {
                handler = listener.EndAccept(ar);
            }
            catch (Exception)
            {
                return;
            }
    
            StateObject state = new StateObject();
            state.workSocket = handler;
            // Only one receive is posted per connection; ReadCallback does not post another.
            handler.BeginReceive(state.buffer, 0, state.buffer.Length, 0, new AsyncCallback(ReadCallback), state);
        }

        public void ReadCallback(IAsyncResult ar)
        {
			StateObject state = (StateObject)ar.AsyncState;

            Socket handler = state.workSocket;

            int bytesRead;
            try
            {
                bytesRead = handler.EndReceive(ar);
            }
            catch (Exception)
            {
                handler.Close();
                return;
            }

            // Zero bytes means the peer closed its side, so the socket is closed. Otherwise the
            // state, with the received bytes in state.buffer, goes to the listener.
            if (bytesRead > 0)
            {
                if (iListner != null)
                {
                    iListner.OnReceiveSocketListener(state);
                }
            }
            else
            {
                handler.Close();
			}
        }

        /// <summary>
        /// Returns an empty string when the send is started and the exception text when starting
        /// fails. Errors during the send itself only reach the console, from SendCallback.
        /// </summary>
        public String Send(Socket handler, SocketData data)
        {
            string content = string.Empty;

            byte[] byteData = data.Serialize();

            try
            {
                handler.BeginSend(byteData, 0, byteData.Length, 0, new AsyncCallback(SendCallback), handler);
            }
            catch (Exception ex)
            {
                content = ex.ToString();
            }
            return content;
        }

        public void SendCallback(IAsyncResult ar)
        {
            try
            {
                Socket handler = (Socket)ar.AsyncState;

                handler.EndSend(ar);

                handler.Shutdown(SocketShutdown.Both);
                handler.Close();

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }
    }
}
