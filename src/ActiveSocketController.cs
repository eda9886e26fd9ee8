/*
 * Turns response messages from the standby side into recovery-scheduler actions, and sends request
 * commands to it. A received buffer is deserialized into SocketData. Its command byte is looked up
 * in a static map of response handlers, and the matching handler forwards the payload to
 * RecFileRecoveryController.Inst.ACTION with a scheduler action. Request wraps a command and
 * payload in SocketData and sends it to connectIP on the active-to-standby port. The map is built
 * by the constructor, cleared by Dispose and shared by every instance.
 */
using System.Collections.Generic;

namespace HARecFileRecoveryService
{
    public class ActiveSocketController : SocketController, ISocketListener 
    {
        #region - Variables -
        private readonly log4net.ILog LOG = log4net.LogManager.GetLogger( System.Reflection.MethodBase.GetCurrentMethod().DeclaringType );
        #endregion

        #region - Dictionary -
        public delegate void dele_ReceiveSocketSender(object data = null);
        /// <summary>
        /// Static, so every instance shares one map. Each constructor replaces it with a fresh one,
        /// and Dispose on any instance empties it for all of them.
        /// </summary>
        private static Dictionary<SOKDET_RES_MSG, dele_ReceiveSocketSender> receiveSocketSenderFunc = null;
        #endregion

        #region - Constructor -
        public ActiveSocketController() : base()
        {
            createReceiveSocketSenderFunctionDictionary();
        }
        public override void Dispose()
        {
            base.Dispose();
            if(receiveSocketSenderFunc != null)
            {
                receiveSocketSenderFunc.Clear(); 
            }
            // After this, GetReceiveSocketSenderFunc returns null for every message, so
            // OnReceiveSocketSender drops all responses until a new instance is constructed.
            receiveSocketSenderFunc = null;
        }
        #endregion

        #region - Socket -
        public void OnReceiveSocketListener(StateObject stateObject)
        {
        }

        public void OnReceiveSocketSender(StateObject stateObject)
        {
            // Deserialize returns null both for unreadable bytes and for payloads that contain
            // types its binder rejects.
            SocketData sokData = SocketData.Deserialize(stateObject.buffer);
            if(sokData == null)
            {
                LOG.Debug("[ActiveSocketController][OnReceiveSocketSender] Fail : SocketData is NULL");
                return;
            }

            // The command byte is cast straight to the response enum. A value with no registered
            // handler yields null, and the message is ignored without logging.
            dele_ReceiveSocketSender funcCallBack = GetReceiveSocketSenderFunc((SOKDET_RES_MSG)sokData.command);
            if(funcCallBack == null)
            {
                return;
            }
            funcCallBack(sokData.data);
        }

        private void Received_RES_RECFILES_INFO_REQ(object data)
        {
            RecFileRecoveryController.Inst.ACTION(RecoveryScheduler.SchedulerAction.RECFILES_INFO_RES, data, null);
        }

        private void Received_RES_RECFILE_REQ(object data)
        {
            RecFileRecoveryController.Inst.ACTION(RecoveryScheduler.SchedulerAction.RECFILE_RES, data, null);
        }

        private void Received_RES_RECFILE_TRANSLATION(object data)
        {
            RecFileRecoveryController.Inst.ACTION(RecoveryScheduler.SchedulerAction.RECFILE_TRANSLATION_RES, data, null);
        }

        private void Received_RES_RECFILE_SUCCESS(object data)
        {
            RecFileRecoveryController.Inst.ACTION(RecoveryScheduler.SchedulerAction.RECFILE_SUCCESS_RES, data, null);
        }

        private void Received_RES_RECFILE_DISCONNECTED(object data)
        {
        }

        private void Received_RES_RECOVERY_COMPLETE(object data)
        {
        }

        private void Received_RES_RECOVERY_STOP(object data)
        {
        }

        private void Received_RES_RECOVERY_BUSY(object data)
        {
            // A busy response passes no payload to the scheduler; it asks the scheduler to resume
            // with null data.
            RecFileRecoveryController.Inst.ACTION(RecoveryScheduler.SchedulerAction.RECOVERY_RESUME, null, null);
        }


        public override string Request(SOKDET_REQ_MSG cmd, object data)
        {
            // Without a target address nothing is sent, and the caller gets this text back in
            // place of the sender's result.
            if (string.IsNullOrEmpty(connectIP))
                return "Stadnby Ip is Null";

            // Every command except translation requests is logged.
            if(SOKDET_REQ_MSG.REQ_RECFILE_TRANSLATION != cmd)
            {
                string logStr = string.Format("IP:{0}, CMD:{1}", connectIP, cmd.ToString());
                LOG.Debug("[ActiveSocketController][Request] - " + logStr);
            }

            SocketSender sender = new SocketSender(this);
            // The command enum is stored as a single byte in SocketData.
            return sender.Send(connectIP, SocketDef.PORT_SOCKET_ACTIVETOSTANDBY, new SocketData((byte)cmd, data));
        }
        #endregion

        #region - Dictionary -
        public dele_ReceiveSocketSender GetReceiveSocketSenderFunc(SOKDET_RES_MSG msg)
        {
            dele_ReceiveSocketSender func = null;
            // Covers the time after Dispose, when the map has been set to null.
            if (receiveSocketSenderFunc == null) return func;
            receiveSocketSenderFunc.TryGetValue(msg, out func);
            return func;
        }

        private void createReceiveSocketSenderFunctionDictionary()
        {
            receiveSocketSenderFunc = new Dictionary<SOKDET_RES_MSG, dele_ReceiveSocketSender>();
            receiveSocketSenderFunc.Add(SOKDET_RES_MSG.RES_RECFILES_INFO_REQ, Received_RES_RECFILES_INFO_REQ);
            receiveSocketSenderFunc.Add(SOKDET_RES_MSG.RES_RECFILE_REQ, Received_RES_RECFILE_REQ);
            receiveSocketSenderFunc.Add(SOKDET_RES_MSG.RES_RECFILE_TRANSLATION, Received_RES_RECFILE_TRANSLATION);
            receiveSocketSenderFunc.Add(SOKDET_RES_MSG.RES_RECFILE_SUCCESS, Received_RES_RECFILE_SUCCESS);
            receiveSocketSenderFunc.Add(SOKDET_RES_MSG.RES_RECFILE_DISCONNECTED, Received_RES_RECFILE_DISCONNECTED);
            receiveSocketSenderFunc.Add(SOKDET_RES_MSG.RES_RECOVERY_COMPLETE, Received_RES_RECOVERY_COMPLETE);
            receiveSocketSenderFunc.Add(SOKDET_RES_MSG.RES_RECOVERY_STOP, Received_RES_RECOVERY_STOP);
            receiveSocketSenderFunc.Add(SOKDET_RES_MSG.RES_RECOVERY_BUSY, Received_RES_RECOVERY_BUSY);
        }
        #endregion
    }
}
