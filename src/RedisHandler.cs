/*
 * Manages three Redis clients from HAUtility.Redis against the server configured in
 * ClientConfigurations. A visitor handles key Get and Set. A consumer subscribed to the
 * server-to-recovery channel delivers REDIS_MESSAGE objects to the listener. A publisher sends
 * recovery messages on the recovery-to-server channel. The server address and port are cached in
 * host and port; RefreshHost copies the configuration into them and reports whether it changed,
 * and a change causes the affected client to be rebuilt. Every public entry point except
 * RedisConsumerStop and Dispose first checks the configured address with IsValiedIP and gives up
 * with false or null when it fails. Dispose releases all three clients.
 */
using System;
using HAUtility;
using HAUtility.Redis;
using HAUtility.DataDefinition;
using HAUtility.Configuration;

namespace HARecFileRecoveryService
{
    internal class RedisHandler
    {
        private readonly log4net.ILog LOG = log4net.LogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType );

        #region - Variables -
        private string host;
        private int port;
        private ClientConfigurations configuration;
        /// <summary>
        /// Receives every message that arrives on the subscribed channel once the consumer is
        /// started.
        /// </summary>
        private IRedisListener listener;
        
        private HAUtility.Redis.RedisConsumer redisConsumer;
        private HAUtility.Redis.RedisVisitor redisVisitor;
        private HAUtility.Redis.RedisPublisher redisPublisher;
        #endregion

        #region - Constructor -
        public RedisHandler(IRedisListener listener)
        {
            this.listener = listener;
            configuration = ClientConfigurations.GetInstance();
        }
        #endregion

        #region - Valied IP -
        private bool IsValiedIP(string ip)
        {
            if(string.IsNullOrEmpty(ip))
            {
                return false;
            }

            string[] partChars = ip.Split('.');
            if(partChars.Length != 4)
            {
                return false;
            }

            bool firstCheck = true;
            int num;
            foreach(string part in partChars)
            {
                if (false == int.TryParse(part, out num)) return false;

                if(firstCheck)
                {
                    firstCheck = false;
                    if (num <= 0) return false;
                }

                if ((num < 0) || (num > 255)) return false;
            }

            return true;
        }
        #endregion

        #region - Start Redis -
        public bool Start()
        {
            if (false == IsValiedIP(configuration.ServerAddress))
            {
                LOG.Debug("[RedisHandler][Start] IsValiedIP Fail - configuration.ServerAddress : " + configuration.ServerAddress);
                return false;
            }

            // Start only brings host and port up to date and builds the visitor; the consumer and
            // the publisher are started separately.
            RefreshHost();
            RedisVisitorStart();
            return true;
        }
        #endregion
        
        #region - RedisVisitor Control -
        public bool RedisVisitorStart()
        {
            if (false == IsValiedIP(configuration.ServerAddress))
            {
                LOG.Debug("[RedisHandler][RedisVisitorStart] IsValiedIP Fail - configuration.ServerAddress : " + configuration.ServerAddress);
                return false;
            }

            RedisVisitorInit();
            return true;
        }

        private void RedisVisitorInit()
        {
            // Either branch disposes any existing visitor and builds a new one. Calling
            // RefreshHost first makes the new visitor use the current configured host and port.
            if (RefreshHost())
            {
                RedisVisitorDispose();

                redisVisitor = new RedisVisitor(host, port);
            }
            else
            {
                RedisVisitorDispose();

                redisVisitor = new RedisVisitor(host, port);
            }
        }

        private void RedisVisitorDispose()
        {
            if (redisVisitor != null)
            {
                redisVisitor.Dispose();
                redisVisitor = null;
            }
        }
        #endregion
        #region - Consumer Control -
        public bool RedisConsumerStart()
        {
            if (false == IsValiedIP(configuration.ServerAddress))
            {
                LOG.Debug("[RedisHandler][RedisConsumerStart] IsValiedIP Fail - configuration.ServerAddress : " + configuration.ServerAddress);
                return false;
            }

            RedisConsumerInit();
            return true;
        }

        /// <summary>
        /// 직접적으로 Consumer 를 Stop 시키지 말고, Redis Client를 Stop해야 한다
        /// </summary>
        public void RedisConsumerStop()
        {
            // Only stops the consumer. It stays allocated, and RedisConsumerInit can start it
            // again.
            if (redisConsumer != null)
            {
                redisConsumer.Stop();
            }
        }

        private void RedisConsumerInit()
        {
            // A changed host or port replaces the consumer with one on the new address. Otherwise
            // an existing consumer is reused, and one is created only if none exists. The
            // subscription is added whenever a consumer is created, and Start runs on every call.
            if (RefreshHost())
            {
                RedisConsumerDispose();

                redisConsumer = new RedisConsumer(host, port, new ErrorCallback(OnErrorStatus));
                redisConsumer.AddSubscription<REDIS_MESSAGE>(REDIS_CHANNEL.SERVER_TO_RECFILERECOVERY, listener.OnRedisMessage);
            }
            else if(redisConsumer == null)
            {
                redisConsumer = new RedisConsumer(host, port, new ErrorCallback(OnErrorStatus));
                redisConsumer.AddSubscription<REDIS_MESSAGE>(REDIS_CHANNEL.SERVER_TO_RECFILERECOVERY, listener.OnRedisMessage);
            }
            redisConsumer.Start();
        }

        private void RedisConsumerDispose()
        {
            if(redisConsumer != null)
            {
                redisConsumer.Stop();
                redisConsumer.Dispose();
                redisConsumer = null;
            }
        }
        #endregion
        #region - Publisher Control -
        public bool RedisPublisherStart()
        {
            if (false == IsValiedIP(configuration.ServerAddress))
            {
                LOG.Debug("[RedisHandler][RedisPublisherStart] IsValiedIP Fail - configuration.ServerAddress : " + configuration.ServerAddress);
                return false;
            }

            // No publisher: one is built. A publisher in any status other than Stop, Run or
            // Disposed is rebuilt if the host changed, or else restarted. A Disposed publisher is
            // rebuilt. A publisher in Stop or Run is left as it is. The method returns true in
            // every case once the address check passes.
            if (redisPublisher == null)
            {
                RedisPublisherInit();
            }
            else if (ModuleStatus.Stop != redisPublisher.GetStatus && ModuleStatus.Run != redisPublisher.GetStatus && ModuleStatus.Disposed != redisPublisher.GetStatus)
            {
                if (RefreshHost())
                {
                    RedisPublisherInit();
                }
                else
                {
                    redisPublisher.Start();
                }
            }
            else if (ModuleStatus.Disposed == redisPublisher.GetStatus)
            {
                RedisPublisherInit();
            }
            return true;
        }

        private void RedisPublisherInit()
        {
            // Refreshed before disposal and creation so the new publisher uses the current host
            // and port.
            RefreshHost();

            RedisPublisherDispose();

            redisPublisher = new RedisPublisher(host, port, new ErrorCallback(OnErrorStatus));
            redisPublisher.Start();
        }

        private void RedisPublisherDispose()
        {
            if(redisPublisher != null)
            {
                // The publisher is stopped and the reference is dropped; no Dispose call is made
                // on it.
                redisPublisher.Stop();
                redisPublisher = null;
            }
        }
        #endregion
        #region - RefreshHost -
        private bool RefreshHost()
        {
            if (IsChangedHost())
            {
                host = configuration.ServerAddress;
                port = configuration.ServerPort;
                return true;
            }
            return false;
        }

        private bool IsChangedHost()
        {
            // Because string.Compare ignores case here, a change only in letter case is not a host
            // change. Before the first refresh, host is null and port is 0, so the first call
            // reports a change for any valid configured address.
            if (0 != string.Compare(host, configuration.ServerAddress, true) ||
                port != configuration.ServerPort)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region - Message Send -
        public bool Set(string key, string value)
        {
            if (false == IsValiedIP(configuration.ServerAddress))
            {
                LOG.Debug("[RedisHandler][Set] IsValiedIP Fail - configuration.ServerAddress : " + configuration.ServerAddress);
                return false;
            }

            // The visitor is rebuilt when the configured server has changed or none exists yet, so
            // Set and Get follow configuration changes without a restart.
            if (IsChangedHost() || (null == redisVisitor))
            {
                RedisVisitorInit();
            }

            bool result = false;
            try
            {
                // This overload writes under the client's own configured address, and any
                // exception from the visitor becomes false.
                result = redisVisitor.Set(configuration.ClientAddress, key, value);
            }
            catch
            {
                result = false;
            }
            return result;
        }

        public bool Set(string ip, string key, string value)
        {
            if (false == IsValiedIP(configuration.ServerAddress))
            {
                LOG.Debug("[RedisHandler][Set] IsValiedIP Fail - configuration.ServerAddress : " + configuration.ServerAddress);
                return false;
            }

            if (IsChangedHost() || (null == redisVisitor))
            {
                RedisVisitorInit();
            }

            bool result = false;
            try
            {
                // Same as the two-argument Set, but the entry goes under the given ip instead of
                // this client's address.
                result = redisVisitor.Set(ip, key, value);
            }
            catch
            {
                result = false;
            }
            return result;
        }

        public string Get(string key)
        {
            if (false == IsValiedIP(configuration.ServerAddress))
            {
                LOG.Debug("[RedisHandler][Get] IsValiedIP Fail - configuration.ServerAddress : " + configuration.ServerAddress);
                return null;
            }

            if (IsChangedHost() || (null == redisVisitor))
            {
                RedisVisitorInit();
            }

            string result = null;
            try
            {
                // Reads under this client's configured address. On an exception, the key and the
                // message are logged and null is returned.
                result = redisVisitor.Get(configuration.ClientAddress, key);
            }
            catch (Exception e)
            {
                LOG.Debug("[RedisHandler][Get] Fail - " + key + " : " + e.Message);
                result = null;
            }
            return result;
        }

        public string Get(string ip, string key)
        {
            if (false == IsValiedIP(configuration.ServerAddress))
            {
                LOG.Debug("[RedisHandler][Get] Fail configuration.ServerAddress : " + configuration.ServerAddress);
                return null;
            }

            if (IsChangedHost() || (null == redisVisitor))
            {
                RedisVisitorInit();
            }

            string result = null;
            try
            {
                // Reads another client's entry by its ip; failures log both the ip and the key.
                result = redisVisitor.Get(ip, key);
            }
            catch (Exception e)
            {
                LOG.Debug("[RedisHandler][Get] Fail - " + ip + " " + key + " : " + e.Message);
                result = null;
            }
            return result;
        }

        public bool Publish(RECOVERY_REDIS_MESSAGE msg)
        {
            if (false == IsValiedIP(configuration.ServerAddress))
            {
                LOG.Debug("[RedisHandler][Publish] Fail configuration.ServerAddress : " + configuration.ServerAddress);
                return false;
            }

            // Unlike RedisPublisherStart, this rebuilds the publisher regardless of its status
            // whenever the host changed or no publisher exists.
            if (IsChangedHost() || (null == redisPublisher))
            {
                RedisPublisherInit();
            }

            // The message is sent as its ToString text, not binary-serialized.
            return redisPublisher.Publish(REDIS_CHANNEL.RECFILERECOVERY_TO_SERVER, msg.ToString());
        }
        #endregion

        private void OnErrorStatus(ErrorInfo errorInfo)
        {
        }

        public void Dispose()
        {
            // The consumer is stopped before it is disposed, inside RedisConsumerDispose.
            RedisVisitorDispose();
            RedisConsumerDispose();
            RedisPublisherDispose();
        }
    }
}
