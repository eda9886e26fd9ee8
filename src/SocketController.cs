/*
 * Base class for the ends of the recovery link. It holds the local address taken from
 * ClientConfigurations and the peer address, defines the byte codes of request and response
 * messages, and gives Request and Response empty-string defaults for subclasses to override.
 */
using System;
using System.Net.Sockets;
using System.Timers;
using System.Reflection;
using HAUtility;
using HAUtility.Configuration;
using log4net;

namespace HARecFileRecoveryService
{
    public class SocketController
    {
        /// <summary>
        /// Codes start at 1 and travel as a byte. Each request code has a response code with the
        /// same number: REQ_RECFILE_SUCCESS and RES_RECFILE_SUCCESS are both 4.
        /// </summary>
        public enum SOKDET_REQ_MSG : byte
        {
            REQ_RECFILES_INFO_REQ = 1,
            REQ_RECFILE_REQ,
            REQ_RECFILE_TRANSLATION,
            REQ_RECFILE_SUCCESS,      
            REQ_RECFILE_DISCONNECTED,      
            REQ_RECOVERY_COMPLETE,
            REQ_RECOVERY_STOP,
            REQ_RECOVERY_BUSY
        }

        public enum SOKDET_RES_MSG : byte
        {
            RES_RECFILES_INFO_REQ = 1,
            RES_RECFILE_REQ,
            RES_RECFILE_TRANSLATION,  
            RES_RECFILE_SUCCESS,            
            RES_RECFILE_DISCONNECTED,   
            RES_RECOVERY_COMPLETE,
            RES_RECOVERY_STOP,
            RES_RECOVERY_BUSY
        }

        #region Static Var
        private readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod()
            .DeclaringType);

        public string connectIP = string.Empty;
        /// <summary>
        /// connectIP stays empty until a subclass records a peer, while InitConfiguration fills
        /// thisIP from the configuration.
        /// </summary>
        public string thisIP = string.Empty;
        #endregion

        public SocketController()
        {
            InitConfiguration();
        }

        #region
        public virtual void Dispose()
        {
        }

        public virtual string Request(SocketController.SOKDET_REQ_MSG cmd, object data)
        {
            return string.Empty;
        }

        public virtual String Response(SocketController.SOKDET_RES_MSG cmd, object data)
        {
            return string.Empty;
        }

        /// <summary>
        /// Called from the base constructor, so an override runs before the subclass constructor
        /// body.
        /// </summary>
        public virtual void InitConfiguration()
        {
            //from Configuration     
            ClientConfigurations con = ClientConfigurations.GetInstance();
      
            this.thisIP = con.ClientAddress;
        }
        #endregion
    }
}
