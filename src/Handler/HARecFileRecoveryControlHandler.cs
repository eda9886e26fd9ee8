/*
 * Connects to a configured server through the HASockClient base and sends it binary-serialized
 * REDIS_MESSAGE objects of type RECOVERY. The base is built with a placeholder address and port.
 * Start reads the real server address and port from ClientConfigurations, caches them in host and
 * port, connects, and then sends a REGISTER message carrying the client address. Publish sends
 * later recovery messages over the same connection without a client address. Start,
 * RedisVisitorStart, both Get overloads and the three-argument Set stop early when the configured
 * server address fails IsValiedIP.
 */
using System;
using System.Linq;
using HAUtility;
using HAUtility.DataDefinition;
using HAUtility.Configuration;
using HAUtility.Network;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace HARecFileRecoveryService.Handler
{
    class HARecFileRecoveryControlHandler : HAUtility.Network.HASockClient
    {
        private readonly log4net.ILog LOG = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region - Variables -
        private string host;
        private int port;
        private ClientConfigurations configuration;
        #endregion

        #region - Constructor -
        public HARecFileRecoveryControlHandler(deleOnReceived onReceiveMessage, ErrorCallback onErrorStatus) :
                                base("0.0.0.0", 0, onReceiveMessage, onErrorStatus)
        {
            configuration = ClientConfigurations.GetInstance();
        }
        #endregion

        #region - Valied IP -
        private bool IsValiedIP(string ip)
        {
            if (string.IsNullOrEmpty(ip))
            {
                return false;
            }

            string[] partChars = ip.Split('.');
            if (partChars.Length != 4)
            {
                return false;
            }

            bool firstCheck = true;
            int num;
            foreach (string part in partChars)
            {
                if (false == int.TryParse(part, out num)) return false;

                if (firstCheck)
                {
                    firstCheck = false;
                    if (num <= 0) return false;
                }

                // The num < 0 test catches negative later parts such as the -1 in 10.-1.0.1, since
                // int.TryParse accepts a sign.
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

            bool result = false;

            // Called before Connect so host and port hold the current configuration.
            // RedisVisitorStart calls RefreshHost again, which then finds nothing changed.
            RefreshHost();
            RedisVisitorStart();

            // The result is true only when both the connection and the REGISTER send succeed.
            if (Connect(host, port))
            {
                if (Register())
                    result = true;
            }
            return result;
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
            RefreshHost();
        }

        private void RedisVisitorDispose()
        {
        }
        #endregion
        #region - Consumer Control -
        public void RedisConsumerStop()
        {
            Disconnect();
        }

        private void RedisConsumerDispose()
        {
            Disconnect();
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
            // The host comparison ignores case. On the first call host is null and port is 0, so
            // any configured address counts as a change.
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
            bool result = false;
            return result;
        }

        public bool Set(string ip, string key, string value)
        {
            if (false == IsValiedIP(configuration.ServerAddress))
            {
                LOG.Debug("[RedisHandler][Set] IsValiedIP Fail - configuration.ServerAddress : " + configuration.ServerAddress);
                return false;
            }

            bool result = false;
            return result;
        }

        public string Get(string key)
        {
            if (false == IsValiedIP(configuration.ServerAddress))
            {
                LOG.Debug("[RedisHandler][Get] IsValiedIP Fail - configuration.ServerAddress : " + configuration.ServerAddress);
                return null;
            }

            string result = null;

            return result;
        }

        public string Get(string ip, string key)
        {
            if (false == IsValiedIP(configuration.ServerAddress))
            {
                LOG.Debug("[RedisHandler][Get] Fail configuration.ServerAddress : " + configuration.ServerAddress);
                return null;
            }

            string result = null;
            return result;
        }
        #endregion

        public bool Register()
        {
            // The REGISTER message identifies this client to the server by
            // configuration.ClientAddress, passed as the first REDIS_MESSAGE argument.
            RECOVERY_REDIS_MESSAGE recovery_Register = new RECOVERY_REDIS_MESSAGE();
            recovery_Register.message = "REGISTER";

            REDIS_MESSAGE msg = new REDIS_MESSAGE(configuration.ClientAddress, null, null, REDIS_MESSAGE_TYPE.RECOVERY, null, null, null, null);
            msg.recoveryMessage = recovery_Register;

            BinaryFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();

            bf.Serialize(ms, msg);
            ms.Position = 0;

            // The whole serialized stream is sent as one byte array, and a failed send returns
            // false.
            if (false == Send(ms.ToArray()))
                return false;

            return true;
        }

        public bool Publish(RECOVERY_REDIS_MESSAGE msg)
        {
            // Unlike Register, the address argument is null; only the message type and the
            // recovery message are filled in.
            REDIS_MESSAGE rms = new REDIS_MESSAGE(null, null, null, REDIS_MESSAGE_TYPE.RECOVERY, null, null, null, null);
            rms.recoveryMessage = msg;

            BinaryFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();

            bf.Serialize(ms, rms);
            ms.Position = 0;

            if (false == Send(ms.ToArray()))
                return false;

            return true;
        }

        private void OnErrorStatus(ErrorInfo errorInfo)
        {
        }

        public void Dispose()
        {
            RedisVisitorDispose();
            // Disposal amounts to disconnecting the base client, the same call that
            // RedisConsumerStop makes.
            RedisConsumerDispose();
        }
    }
}
