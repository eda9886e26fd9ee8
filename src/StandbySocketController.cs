/*
 * Standby end of the recovery link: it listens on SocketDef.PORT_SOCKET_ACTIVETOSTANDBY and turns
 * each incoming buffer into SocketData. It then looks up the request command in a table that
 * forwards the payload to RecFileRecoveryController.Inst.ACTION as a SchedulerAction. Replies go
 * back through Response on the socket of the last message received. The listener, that socket and
 * the table are static, so a second instance replaces the first one's, and Dispose on either tears
 * them down for both.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Collections.Generic;

using log4net;

namespace HARecFileRecoveryService
{
    public class StandbySocketController : SocketController, ISocketListener
    {
        #region Static Var
        private static SocketListener socketListener;
        /// <summary>
        /// Set from every received message, so it names the connection of the most recent request;
        /// Response writes to it and Dispose closes it.
        /// </summary>
        public static Socket workSocket = null;

        private readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod()
            .DeclaringType);

        #endregion

        #region Event Function
        public delegate void dele_ReceiveSocketListener(Object data = null);
        private static Dictionary<SocketController.SOKDET_REQ_MSG, dele_ReceiveSocketListener> receiveSocketListenerFunc;
        #endregion

        #region Initialize

        /// <summary>
        /// Listening starts before the dispatch table exists, so a message that arrives in between
        /// finds no function and is dropped.
        /// </summary>
        public StandbySocketController() : base()
        {
            socketListener = new SocketListener();
            socketListener.Start(this, SocketDef.PORT_SOCKET_ACTIVETOSTANDBY);

            createReceiveSocketListenerFunctionDictionary();
        }
        #endregion

        #region Workflow    
        /// <summary>
        /// Closes the reply socket before the listener so that no reply goes out after listening
        /// stops; SendCallback may have closed it already. The dispatch table becomes null, so
        /// messages that arrive afterwards find no function and are dropped.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            if (null != workSocket)
            {
                try
                {
                    workSocket.Shutdown(SocketShutdown.Both);
                }
                catch (ObjectDisposedException)
                {
                }
                workSocket.Close();
                workSocket.Dispose();
                workSocket = null;
            }

            if (null != socketListener)
            {
                socketListener.Dispose();
                socketListener = null;
            }

            if (null != receiveSocketListenerFunc)
                receiveSocketListenerFunc.Clear();
            receiveSocketListenerFunc = null;
        }

        public void OnReceiveSocketListener(StateObject stateObject)
        {
            // Stored before the message is parsed, so even a message that fails to deserialize or
            // has no handler changes where the next Response goes, and connectIP likewise becomes
            // that sender's address.
            workSocket = stateObject.workSocket;
            this.connectIP = ((IPEndPoint)workSocket.RemoteEndPoint).Address.ToString();

            // A null result means the buffer could not be read as SocketData, and the message is
            // then only logged.
            SocketData data = SocketData.Deserialize(stateObject.buffer);
            if (null == data)
            {
                LOG.Debug("[StandbySocketController][OnReceiveSocketListener] Fail : SocketData is NULL");
                return;
            }

            // The command byte is cast straight to SOKDET_REQ_MSG, so a value outside 1 to 8 has
            // no table entry and is dropped without a log.
            dele_ReceiveSocketListener deleCall = GetReceiveSocketListenerFunc((SocketController.SOKDET_REQ_MSG)data.command);
            if (null == deleCall)
                return;

            deleCall(data.data);
        }

        /// <summary>
        /// Required by ISocketListener but left empty, so any reply delivered here is ignored.
        /// </summary>
        public void OnReceiveSocketSender(StateObject stateObject)
        {
        }

        #region Received Function
        private void Received_REQ_RECFILES_INFO_REQ(Object data)
        {
            RecFileRecoveryController.Inst.ACTION(
                RecoveryScheduler.SchedulerAction.RECFILES_INFO_REQ, data, null);
        }

        private void Received_REQ_RECFILE_REQ(Object data)
        {
            RecFileRecoveryController.Inst.ACTION(
                RecoveryScheduler.SchedulerAction.RECFILE_REQ, data, null);
        }

        /// <summary>
        /// A data chunk from the active side becomes RECFILE_TRANSLATION_REQ.
        /// </summary>
        private void Received_REQ_RECFILE_TRANSLATION(Object data)
        {
            RecFileRecoveryController.Inst.ACTION(
                RecoveryScheduler.SchedulerAction.RECFILE_TRANSLATION_REQ, data, null);
        }

        /// <summary>
        /// A stop request from the peer is passed on as RECOVERY_DONESTOP, not RECOVERY_DOSTOP.
        /// </summary>
        private void Received_REQ_RECOVERY_STOP(Object data)
        {
            RecFileRecoveryController.Inst.ACTION(
                RecoveryScheduler.SchedulerAction.RECOVERY_DONESTOP, data, null);
        }

        /// <summary>
        /// BUSY, DISCONNECTED and COMPLETE have entries with empty handlers. These messages are
        /// accepted and update workSocket and connectIP, then do nothing more.
        /// </summary>
        private void Received_REQ_RECOVERY_BUSY(Object data)
        {
        }

        private void Received_REQ_RECFILE_SUCCESS(Object data)
        {
            RecFileRecoveryController.Inst.ACTION(
                RecoveryScheduler.SchedulerAction.RECFILE_SUCCESS_REQ, data, null);
        }

        private void Received_REQ_RECFILE_DISCONNECTED(Object data)
        {
        }

        private void Received_REQ_RECOVERY_COMPLETE(Object data)
        {
        }
        #endregion

        public override string Response(SocketController.SOKDET_RES_MSG cmd, object data)
        {
            // The response code goes into SocketData's command field as a byte, and whatever
            // SocketListener.Send returns is the result.
            string strRes = socketListener.Send(workSocket, new SocketData((byte)cmd, data));

            return strRes;
        }
        #endregion

        #region EventFunction dictionary

        /// <summary>
        /// TryGetValue leaves retvalue null for an unknown command, and so does a table that Dispose
        /// has cleared, so the caller only has to check for null.
        /// </summary>
        public dele_ReceiveSocketListener GetReceiveSocketListenerFunc(SOKDET_REQ_MSG msg)
        {
            dele_ReceiveSocketListener retvalue = null;
            if (null == receiveSocketListenerFunc) return retvalue;
            receiveSocketListenerFunc.TryGetValue(msg, out retvalue);
            return retvalue;
        }

        private void createReceiveSocketListenerFunctionDictionary()
        {
            // The table has one entry for each of the eight request codes. A new code needs both
            // an enum value and an entry here, or its messages are dropped.
            receiveSocketListenerFunc = new Dictionary<SocketController.SOKDET_REQ_MSG, dele_ReceiveSocketListener>()
            {
                { SOKDET_REQ_MSG.REQ_RECFILES_INFO_REQ,         new dele_ReceiveSocketListener(Received_REQ_RECFILES_INFO_REQ) },
                { SOKDET_REQ_MSG.REQ_RECFILE_REQ,               new dele_ReceiveSocketListener(Received_REQ_RECFILE_REQ) },
                { SOKDET_REQ_MSG.REQ_RECFILE_TRANSLATION,       new dele_ReceiveSocketListener(Received_REQ_RECFILE_TRANSLATION) },
                { SOKDET_REQ_MSG.REQ_RECFILE_SUCCESS,           new dele_ReceiveSocketListener(Received_REQ_RECFILE_SUCCESS) },
                { SOKDET_REQ_MSG.REQ_RECFILE_DISCONNECTED,      new dele_ReceiveSocketListener(Received_REQ_RECFILE_DISCONNECTED) },
                { SOKDET_REQ_MSG.REQ_RECOVERY_COMPLETE,         new dele_ReceiveSocketListener(Received_REQ_RECOVERY_COMPLETE) },
                { SOKDET_REQ_MSG.REQ_RECOVERY_STOP,             new dele_ReceiveSocketListener(Received_REQ_RECOVERY_STOP) },
                { SOKDET_REQ_MSG.REQ_RECOVERY_BUSY,             new dele_ReceiveSocketListener(Received_REQ_RECOVERY_BUSY) }
            };
        }

        #endregion    
    }
}
