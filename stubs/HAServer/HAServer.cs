// Stand-in for the HA server, which can't be had. It listens where the HA homes' ServerAddress and
// ServerPort point, where the service reaches both the HA server and Redis: a connection whose first
// byte is 0 (a BinaryFormatter stream) is an HA client, any other is relayed to redis-server.
// From HA clients it prints every REDIS_MESSAGE; a line "enable|disable|failover|failback <client
// address>" on stdin sends that command to the connected clients.
// Usage: mono HAServer.exe <address> <port> <redis port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using HAUtility.DataDefinition;

namespace HAServer
{
    public class HAServerStandIn
    {
        private static readonly Dictionary<string, REDIS_MESSAGE_TYPE> commands = new Dictionary<string, REDIS_MESSAGE_TYPE>()
        {
            { "enable", REDIS_MESSAGE_TYPE.HA_RECOVERY_ENABLE },
            { "disable", REDIS_MESSAGE_TYPE.HA_RECOVERY_DISABLE },
            { "failover", REDIS_MESSAGE_TYPE.HA_RECOVERY_FAILOVER_SUCCESS },
            { "failback", REDIS_MESSAGE_TYPE.HA_RECOVERY_FAILBACK_SUCCESS },
        };

        private readonly TcpListener listener;
        private readonly int redisPort;
        private readonly List<NetworkStream> clients = new List<NetworkStream>();

        /// <summary>Each REDIS_MESSAGE that an HA client sends.</summary>
        public event Action<REDIS_MESSAGE> Received;

        public HAServerStandIn(string address, int port, int redisPort)
        {
            listener = new TcpListener(IPAddress.Parse(address), port);
            this.redisPort = redisPort;
        }

        public void Start()
        {
            listener.Start();
            Run(() =>
            {
                while (true)
                {
                    Socket socket = listener.AcceptSocket();
                    Run(() => Serve(socket));
                }
            });
        }

        public static void Run(ThreadStart work)
        {
            new Thread(() => { try { work(); } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        private void Serve(Socket socket)
        {
            byte[] first = new byte[1];
            if (socket.Receive(first, SocketFlags.Peek) < 1) { socket.Close(); return; }
            NetworkStream stream = new NetworkStream(socket, true);
            if (first[0] != 0)
            {
                TcpClient redis = new TcpClient("127.0.0.1", redisPort);
                Run(() => redis.GetStream().CopyTo(stream));
                try { stream.CopyTo(redis.GetStream()); }
                finally { redis.Close(); stream.Close(); }
                return;
            }

            lock (clients) clients.Add(stream);
            try
            {
                BinaryFormatter bf = new BinaryFormatter();
                while (true)
                {
                    REDIS_MESSAGE message = (REDIS_MESSAGE)bf.Deserialize(stream);
                    RECOVERY_REDIS_MESSAGE recovery = message.recoveryMessage;
                    if (recovery != null && recovery.message == "REGISTER")
                        Console.WriteLine("REGISTER " + message.Id);
                    else if (recovery != null)
                        Console.WriteLine(string.Format("EVENT {0} src={1} dest={2} message={3}", recovery.type, recovery.srcKey, recovery.destKey, recovery.message));
                    Action<REDIS_MESSAGE> handler = Received;
                    if (handler != null) handler(message);
                }
            }
            finally
            {
                lock (clients) clients.Remove(stream);
                stream.Close();
            }
        }

        /// <summary>Sends a command line ("disable 127.0.0.1") to every connected HA client.</summary>
        public bool Command(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            REDIS_MESSAGE_TYPE type;
            if (words.Length != 2 || !commands.TryGetValue(words[0].ToLowerInvariant(), out type)) return false;

            MemoryStream ms = new MemoryStream();
            new BinaryFormatter().Serialize(ms, new REDIS_MESSAGE(words[1], null, null, type, null, null, null, null));
            byte[] bytes = ms.ToArray();
            lock (clients)
            {
                foreach (NetworkStream client in clients)
                {
                    try { client.Write(bytes, 0, bytes.Length); }
                    catch (IOException) { }
                }
                Console.WriteLine(string.Format("SENT {0} {1} to {2} client(s)", type, words[1], clients.Count));
            }
            return true;
        }

        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: mono HAServer.exe <address> <port> <redis port>");
                return;
            }
            HAServerStandIn server = new HAServerStandIn(args[0], int.Parse(args[1]), int.Parse(args[2]));
            server.Start();
            Console.WriteLine(string.Format("HA server stand-in on {0}:{1}, Redis relayed to 127.0.0.1:{2}", args[0], args[1], args[2]));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!server.Command(line)) Console.WriteLine("enable|disable|failover|failback <client address>");
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
