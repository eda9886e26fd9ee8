// Stand-in for the maker's HAUtility library (not to be had): Redis access on StackExchange.Redis.
// A client keeps its values in a Redis hash named by its address. No constructor throws while
// Redis is down; the calls do, and the callers catch them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using StackExchange.Redis;

namespace HAUtility.Redis
{
    internal static class RedisConnections
    {
        private static readonly Dictionary<string, ConnectionMultiplexer> connections = new Dictionary<string, ConnectionMultiplexer>();

        /// <summary>One shared connection per host and port.</summary>
        public static ConnectionMultiplexer Get(string host, int port)
        {
            string endPoint = host + ":" + port;
            lock (connections)
            {
                ConnectionMultiplexer connection;
                if (!connections.TryGetValue(endPoint, out connection))
                {
                    ConfigurationOptions options = ConfigurationOptions.Parse(endPoint);
                    options.AbortOnConnectFail = false;
                    options.ConnectTimeout = 2000;
                    connection = ConnectionMultiplexer.Connect(options);
                    connections[endPoint] = connection;
                }
                return connection;
            }
        }
    }

    public class RedisVisitor
    {
        private readonly IDatabase db;

        public RedisVisitor(string host, int port)
        {
            db = RedisConnections.Get(host, port).GetDatabase();
        }

        public string Get(string ip, string key)
        {
            return db.HashGet(ip, key);
        }

        public bool Set(string ip, string key, string value)
        {
            db.HashSet(ip, key, value);
            return true;
        }

        /// <summary>The connection is shared, so it stays open.</summary>
        public void Dispose() { }
    }

    public class RedisFileData
    {
        public byte[] data;
    }

    /// <summary>Files kept in Redis: the file's bytes are the value of a plain key.</summary>
    public class RedisFileManager
    {
        private IDatabase db;

        public void Start(string host, int port)
        {
            db = RedisConnections.Get(host, port).GetDatabase();
        }

        public RedisFileData Read(string key)
        {
            byte[] bytes = db.StringGet(key);
            return bytes == null ? null : new RedisFileData { data = bytes };
        }

        public static void WriteFileToDisk(RedisFileData file, string path)
        {
            if (file == null) throw new FileNotFoundException("No such file in Redis", path);
            File.WriteAllBytes(path, file.data);
        }
    }

    /// <summary>Publishes strings on a channel.</summary>
    public class RedisPublisher
    {
        private readonly string host;
        private readonly int port;
        private readonly ErrorCallback onError;
        private ISubscriber subscriber;

        public ModuleStatus GetStatus { get; private set; }

        public RedisPublisher(string host, int port, ErrorCallback onError)
        {
            this.host = host;
            this.port = port;
            this.onError = onError;
        }

        public void Start()
        {
            subscriber = RedisConnections.Get(host, port).GetSubscriber();
            GetStatus = ModuleStatus.Run;
        }

        public void Stop()
        {
            GetStatus = ModuleStatus.Stop;
        }

        public bool Publish(string channel, string message)
        {
            try
            {
                subscriber.Publish(RedisChannel.Literal(channel), message);
                return true;
            }
            catch (Exception e)
            {
                if (onError != null) onError(new ErrorInfo(e.Message));
                return false;
            }
        }
    }

    /// <summary>Subscribes to channels whose messages are BinaryFormatter streams of T.</summary>
    public class RedisConsumer
    {
        private readonly string host;
        private readonly int port;
        private readonly ErrorCallback onError;
        private readonly Dictionary<string, Action<RedisValue>> subscriptions = new Dictionary<string, Action<RedisValue>>();
        private ISubscriber subscriber;

        public RedisConsumer(string host, int port, ErrorCallback onError)
        {
            this.host = host;
            this.port = port;
            this.onError = onError;
        }

        public void AddSubscription<T>(string channel, Action<T> handler) where T : class
        {
            subscriptions[channel] = value =>
            {
                try
                {
                    using (MemoryStream ms = new MemoryStream((byte[])value))
                    {
                        T message = new BinaryFormatter().Deserialize(ms) as T;
                        if (message != null) handler(message);
                    }
                }
                catch (Exception e)
                {
                    if (onError != null) onError(new ErrorInfo(e.Message));
                }
            };
        }

        public void Start()
        {
            try
            {
                subscriber = RedisConnections.Get(host, port).GetSubscriber();
                foreach (KeyValuePair<string, Action<RedisValue>> s in subscriptions)
                {
                    Action<RedisValue> handle = s.Value;
                    subscriber.Subscribe(RedisChannel.Literal(s.Key), (channel, value) => handle(value));
                }
            }
            catch (Exception e)
            {
                if (onError != null) onError(new ErrorInfo(e.Message));
            }
        }

        public void Stop()
        {
            if (subscriber == null) return;
            foreach (string channel in subscriptions.Keys)
            {
                subscriber.Unsubscribe(RedisChannel.Literal(channel));
            }
            subscriber = null;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
