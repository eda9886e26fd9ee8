// Stand-in for the maker's HAUtility library (not to be had): the TCP client that connects a
// service to the HA server. Each read is handed to deleOnReceived; a lost connection is reported
// to the ErrorCallback, and the next Connect makes a new one.
using System;
using System.Net.Sockets;
using System.Threading;

namespace HAUtility.Network
{
    public delegate void deleOnReceived(byte[] buffer, int nReceivedLen);

    public class HASockClient
    {
        private readonly object sync = new object();
        private readonly deleOnReceived onReceived;
        private readonly ErrorCallback onError;
        private TcpClient client;
        private string connectedHost;
        private int connectedPort;

        public HASockClient(string host, int port, deleOnReceived onReceived, ErrorCallback onError)
        {
            connectedHost = host;
            connectedPort = port;
            this.onReceived = onReceived;
            this.onError = onError;
        }

        public bool Connect(string host, int port)
        {
            lock (sync)
            {
                if (client != null && host == connectedHost && port == connectedPort)
                {
                    return true;
                }
                Disconnect();

                TcpClient newClient = new TcpClient();
                try
                {
                    if (!newClient.ConnectAsync(host, port).Wait(3000))
                    {
                        newClient.Close();
                        return false;
                    }
                }
                catch (Exception)
                {
                    newClient.Close();
                    return false;
                }

                client = newClient;
                connectedHost = host;
                connectedPort = port;
                Thread receiver = new Thread(() => Receive(newClient));
                receiver.IsBackground = true;
                receiver.Start();
                return true;
            }
        }

        public bool Send(byte[] data)
        {
            lock (sync)
            {
                if (client == null) return false;
                try
                {
                    client.GetStream().Write(data, 0, data.Length);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public void Disconnect()
        {
            lock (sync)
            {
                if (client != null)
                {
                    client.Close();
                    client = null;
                }
            }
        }

        private void Receive(TcpClient connection)
        {
            byte[] buffer = new byte[65536];
            try
            {
                NetworkStream stream = connection.GetStream();
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    byte[] received = new byte[read];
                    Buffer.BlockCopy(buffer, 0, received, 0, read);
                    onReceived(received, read);
                }
            }
            catch (Exception)
            {
            }

            lock (sync)
            {
                if (client != connection) return;
                client.Close();
                client = null;
            }
            if (onError != null) onError(new ErrorInfo("Connection lost: " + connectedHost + ":" + connectedPort));
        }
    }
}
