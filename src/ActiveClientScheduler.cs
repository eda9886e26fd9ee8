/*
 * Drives the active side of recording-file recovery as a timer-driven state machine that pulls
 * files from standby nodes. A periodic timer calls OnSchedule, which runs the function registered
 * for the current SchedulerStep under a shared lock. Most step functions stop the timer and post
 * an action through RecFileRecoveryController, and Action routes each SchedulerAction to a handler
 * from a dictionary. The normal path is IDLE, then a file-list request for one recovery entry,
 * then one RECFILE_REQ per listed file, then chunk transfers until buffIndex is -1, then a success
 * exchange and the next file. Failures go through ErrorAction, which publishes Redis events, and
 * most failure branches re-arm the timer at a step so the loop retries or moves on. The handlers
 * share m_recFileListMgr, socketController.connectIP and the step state held by the base class.
 */
using System;
using System.Collections.Generic;
using log4net;
using HAUtility;
using HAUtility.DataDefinition;
using System.Threading;
using System.IO;

namespace HARecFileRecoveryService
{
    /// <summary>
    /// Active-mode scheduler. The timer, the step and step-data storage, configuration, LOG,
    /// socketController and the three handler dictionaries are inherited and are not declared here;
    /// this class fills the dictionaries and supplies their handlers.
    /// </summary>
    public class ActiveClientScheduler : RecoveryScheduler
    {
        /// <summary>
        /// Holds the file list the standby returned for the current recovery entry.
        /// Action_RECFILES_INFO_REQ resets it for each entry, Action_RECFILES_INFO_RES fills it,
        /// and Action_RECFILE_REQ pops one file per cycle from it.
        /// </summary>
        private RecFileListManager m_recFileListMgr = new RecFileListManager();

        /// <summary>
        /// The three dictionaries are built before anything else can call Action, ErrorAction or
        /// OnSchedule. Their lookups run against these fields and would fail on null.
        /// </summary>
        public ActiveClientScheduler()
        {
            mode = HAClientState.ACTIVE;
            createStepFunctionDictionary();
            createActionFunctionDictionary();
            createErrorActionFunctionDictionary();

            InitSoket();
        }

        /// <summary>
        /// Runs the base disposal first, then drops the file list and clears the step and action
        /// tables. After this, GetStepFunc and GetActionFunc cannot be used, because their
        /// dictionaries are null.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            m_recFileListMgr = null;

            if (null != stepFunc)               stepFunc.Clear();
            stepFunc = null;
            if (null != actionFunc)             actionFunc.Clear();
            actionFunc = null;
        }

        // Init -------------------------------
        private void InitSoket()
        {
            // Disposes any controller that already exists before replacing it, so two controllers
            // are never held at once.
            if (null != socketController)
            {
                socketController.Dispose();
                socketController = null;
            }

            socketController = new ActiveSocketController();
        }

        // Scheduler --------------------------
        public override void SchedulerStart(bool bUseDueTime = false)
        {
            // By default the first tick comes after 500 ms. With bUseDueTime true it waits one
            // full SCHEDULER_CYCLE. For example, Action_RECOVERY_COMPLETE passes true, so the next
            // IDLE poll of the recovery list happens one cycle later rather than almost at once.
            int nDueTime = 500;
            if (bUseDueTime)
            {
                nDueTime = SCHEDULER_CYCLE;
            }
            // Arms the timer with a due time and a repeating period. The step function then runs
            // on every tick until one of the steps stops the timer.
            timerRecoverySchedule.Change(nDueTime, SCHEDULER_CYCLE);
        }

        /// <summary>
        /// Callers use this at the start of each active step, so no second tick can post the same
        /// request while that request is still outstanding.
        /// </summary>
        public override void SchedulerStop()
        {
            // Due time and period of Timeout.Infinite disable the timer without disposing it, so
            // SchedulerStart can re-arm it.
            timerRecoverySchedule.Change(Timeout.Infinite, Timeout.Infinite);
        }

        // Step -------------------------------
        private void Step_NONE(object data = null)
        {
            // A tick in NONE only disables the timer. Recovery stays halted until an action such
            // as RECOVERY_START or RECOVERY_RESUME sets a new step and calls SchedulerStart.
            SchedulerStop();
        }

        /// <summary>
        /// Polls the recovery list once per tick. The timer is stopped only after an entry exists,
        /// and the step then hands the work to the RECFILES_INFO_REQ action.
        /// </summary>
        private void Step_IDLE(object data = null)
        {
            RecFileRecoveryList.Inst.RefreshList();

            int count = RecFileRecoveryList.Inst.GetCount();

            // An empty list returns with the timer still running, so the next tick polls again.
            if (0 == count) return;
            // Stopping before posting the action keeps later ticks from posting another file-list
            // request while this one is pending.
            SchedulerStop();

            RecFileRecoveryController.Inst.ACTION(SchedulerAction.RECFILES_INFO_REQ, null);
        }

        /// <summary>
        /// Handlers set this step and restart the timer whenever the flow must retry a file-list
        /// request or move to the next recovery entry. The tick then stops the timer and posts the
        /// request.
        /// </summary>
        private void Step_RECFILES_INFO_REQ(object data = null)
        {
            SchedulerStop();
            RecFileRecoveryController.Inst.ACTION(SchedulerAction.RECFILES_INFO_REQ, null);
        }

        /// <summary>
        /// Handlers set this step and restart the timer to move to the next file in
        /// m_recFileListMgr, or to retry after a failure on the current file.
        /// </summary>
        private void Step_RECFILE_REQ(object data = null)
        {
            SchedulerStop();
            RecFileRecoveryController.Inst.ACTION(SchedulerAction.RECFILE_REQ, null);
        }

        /// <summary>
        /// During the chunk transfer the timer is left stopped, and progress comes only from the
        /// translation reply handlers. A tick that lands in this step does nothing.
        /// </summary>
        private void Step_RECFILE_TRANLATION(object data = null)
        {
        }

        // Action -------------------------------
        public override void Action(SchedulerAction action, object data = null, string extra = null)
        {
            // The base handling runs first. An action with no registered handler is ignored once
            // the base call returns.
            base.Action(action, data, extra);

            dele_Action method = GetActionFunc(action);
            if (null == method)
            {
                return;
            }

            method(data, extra);
        }

        /// <summary>
        /// The socket controller is created again if it is missing, and its configuration is
        /// reloaded on every start. The server, port and target address from configuration are then
        /// passed to RecFileManager.
        /// </summary>
        private void Action_RECOVERY_START(object data, string extra = null)
        {
            // Socket
            if (null == socketController)
            {
                socketController = new ActiveSocketController();
            }
            socketController.InitConfiguration();

            // Setting
            RecFileManager.Inst.GetRedisMSInfo(configuration.ServerAddress, configuration.ServerPort, configuration.TargetAddress1);
            
            // Step
            SchedulerStep curStep = GetStep();
            LOG.Debug("[Action_RECOVERY_START] Step:" + curStep.ToString());
            // Only a stopped scheduler is moved to IDLE. Any other step is kept, so a start issued
            // mid-recovery resumes at the step that was already current.
            if (SchedulerStep.NONE == curStep)
            {
                SetStep(SchedulerStep.IDLE, data, null);
            }

            // The timer is armed whatever the step is, so the current step's function runs about
            // 500 ms later.
            SchedulerStart(false);
        }

        /// <summary>
        /// Fetches the next recovery entry and sends its file-list request to that entry's standby.
        /// CheckHDDInfo can block this thread for up to about 25 seconds while it waits for drive
        /// settings.
        /// </summary>
        private void Action_RECFILES_INFO_REQ(object data, string extra = null)
        {
            // Check
            if (!CheckHDDInfo())
            {
                System.Console.WriteLine("[Action_RECFILES_INFO_REQ] CheckHDDInfo is false");
                // Setting NONE without restarting the timer halts recovery here, because the step
                // that posted this action already stopped the timer.
                SetStep(SchedulerStep.NONE);
                return;
            }

            // Set
            SetStep(SchedulerStep.RECFILES_INFO_REQ, data);
            // Clearing the list first means no file from the previous entry can be popped, even if
            // this request fails below.
            m_recFileListMgr.SetList(null);

            // Get Recovery Info
            RecoveryInfo recoveryInfo = RecFileRecoveryList.Inst.Pop();
            // A null Pop means there are no entries left. RECOVERY_COMPLETE then returns the
            // scheduler to IDLE.
            if (null == recoveryInfo)
            {
                RecFileRecoveryController.Inst.ACTION(SchedulerAction.RECOVERY_COMPLETE, null);
                return;
            }

            // When the standby is busy, the step stays RECFILES_INFO_REQ and the timer is
            // re-armed, so this action runs again on the next tick.
            if (!CheckStandbyState(recoveryInfo.ip))
            {
                System.Console.WriteLine("[Action_RECFILES_INFO_REQ] CheckStandbyState is false");
                SetStep(SchedulerStep.RECFILES_INFO_REQ);
                SchedulerStart(false);
                return;
            }

            // Connect IP
            socketController.connectIP = recoveryInfo.ip;

            // Message
            string message = string.Format("Ip:{0}, StartTime:{1}, EndTime:{2}", recoveryInfo.ip, recoveryInfo.sDate, recoveryInfo.eDate);
            LOG.Debug("[Action_RECFILES_INFO_REQ] " + message);

            // Request
            string requestErr = socketController.Request(SocketController.SOKDET_REQ_MSG.REQ_RECFILES_INFO_REQ, recoveryInfo);
            // Request returns an error text, and a null or empty result means the request was
            // sent. On success nothing more happens here: the timer stays stopped until the
            // RECFILES_INFO_RES handler continues the flow.
            if (!string.IsNullOrEmpty(requestErr))
            {
                string error = string.Format("[Action_RECFILES_INFO_REQ] Request Fail - {0}", requestErr);
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_NO_RESPONSE, recoveryInfo, error);
                SetStep(SchedulerStep.RECFILES_INFO_REQ);
                SchedulerStart(false);
            }
        }

        /// <summary>
        /// Replies are accepted only while the step is RECFILES_INFO_REQ. A reply that arrives
        /// after a stop (step NONE) or after a later step has begun is dropped.
        /// </summary>
        private void Action_RECFILES_INFO_RES(object data, string extra = null)
        {
            SchedulerStep step = GetStep();
            if (SchedulerStep.RECFILES_INFO_REQ != step) return;

            // Check
            if (null == data)
            {
                string error = "[Action_RECFILES_INFO_RES] Received Data is Null";
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_ETC, null, error);
                SetStep(SchedulerStep.RECFILES_INFO_REQ);
                SchedulerStart(false);
                return;
            }

            // data is expected to be a RecFileInfoList; any other type makes this cast throw.
            RecFileInfoList recFileInfoList = (RecFileInfoList)data;
            int nCount = recFileInfoList.Count;
            // A STOP state reported by the standby abandons this entry. The flow re-arms at
            // RECFILES_INFO_REQ, which pops the next entry.
            if (HAUtility.DataDefinition.StateInfo.state.STOP == recFileInfoList.stateInfo)
            {
                RecFileRecoveryController.Inst.ACTION(SchedulerAction.RECOVERY_DONESTOP, data);
                SetStep(SchedulerStep.RECFILES_INFO_REQ);
                SchedulerStart(false);
                return;
            }
            else if (0 >= nCount)
            {
                // With no files to send, the entry is removed from the recovery list, so it is not
                // retried, and the flow moves on to the next entry.
                string error = "[Action_RECFILES_INFO_RES] Required Files None";
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_NOTEXIST_FILES, data, error);
                RecFileRecoveryList.Inst.RemoveCurrentInfo();
                SetStep(SchedulerStep.RECFILES_INFO_REQ);
                SchedulerStart(false);
                return;
            }

            // Prepare Recovery File
            RecFileManager.Inst.SetRecoveryCompleted(false);

            // Set File List
            m_recFileListMgr.SetList(recFileInfoList);     

            // The first file request is posted directly rather than through the timer, which stays
            // stopped.
            RecFileRecoveryController.Inst.ACTION(SchedulerAction.RECFILE_REQ);
        }

        /// <summary>
        /// Prepares one local target file and asks the standby for its contents. The stream must be
        /// open before the request goes out, because the chunk replies are written into it.
        /// </summary>
        private void Action_RECFILE_REQ(object data, string extra = null)
        {
            // Receive File Open Closed
            RecvFileController.Inst.Init();

            // Get Info
            RecFileInfo recfileInfo = m_recFileListMgr.Pop();
            // An exhausted list with a count of zero marks the current recovery entry as
            // successful. Either way the flow goes back to RECFILES_INFO_REQ. For example, a list
            // of three files gives three file cycles, then a fourth Pop returns null and
            // ProcSuccess runs.
            if (null == recfileInfo)
            {
                if (0 >= m_recFileListMgr.GetCount())
                {
                    RecFileRecoveryList.Inst.ProcSuccess();                    
                }

                SetStep(SchedulerStep.RECFILES_INFO_REQ);
                SchedulerStart(false);
                return;
            }

            // Check
            if (!CheckHDDInfo())
            {
                // As in Action_RECFILES_INFO_REQ, the timer is not restarted, so recovery halts in
                // NONE.
                SetStep(SchedulerStep.NONE);
                return;
            }

            // Set File Name
            SetStep(SchedulerStep.RECFILE_REQ);
            // Maps the standby's file name to a local path. That path is used below for the
            // folder, the delete and the stream, and is carried into the chunk data.
            recfileInfo.activeName = RecFileManager.Inst.GetSavingFullName(recfileInfo.standbyName);

            // Make Folder For Receiving            
            if (!RecFileManager.Inst.MakeFolder(recfileInfo.activeName))
            {
                string error = string.Format("[Action_RECFILE_REQ] MakeFolder Fail - FileName:{0}", recfileInfo.activeName);
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_FILE_CREATE, recfileInfo, error);
                // The step stays RECFILE_REQ and the timer is re-armed. The next tick runs this
                // action again, which calls Pop again and moves to the next file rather than
                // retrying this one.
                SetStep(SchedulerStep.RECFILE_REQ);
                SchedulerStart(false);
                return;
            }

            // File Delete
            if (!RecFileManager.Inst.DeleteFile(recfileInfo.activeName))
            {
                // A false result from DeleteFile for the target path abandons this file with
                // ERR_FILE_DELETE. The stream is never opened in that case.
                string error = string.Format("[Action_RECFILE_REQ]File Delete Fail - FileName:{0}", recfileInfo.activeName);
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_FILE_DELETE, recfileInfo, error);
                SetStep(SchedulerStep.RECFILE_REQ);
                SchedulerStart(false);
                return;
            }

            // Create File Stream For Writting
            if (!RecvFileController.Inst.Open(recfileInfo.activeName))
            {
                // If the write stream cannot be opened, no request is sent for this file and the
                // flow moves to the next file.
                string error = string.Format("[Action_RECFILE_REQ] File Stream Create Fail - FileName:{0}", recfileInfo.activeName);
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_FILE_CREATE, recfileInfo, error);
                SetStep(SchedulerStep.RECFILE_REQ);
                SchedulerStart(false);
                return;
            }

            // Message
            string message = string.Format("Ip:{0}, FileName:{1}", socketController.connectIP, recfileInfo.standbyName);
            LOG.Debug("[Action_RECFILE_REQ] " + message);

            // Request
            string requestErr = socketController.Request(SocketController.SOKDET_REQ_MSG.REQ_RECFILE_REQ, recfileInfo);
            // A failed send leaves the stream opened above. Action_RECFILE_REQ calls Init at its
            // start, which closes that stream when the next file begins.
            if (!string.IsNullOrEmpty(requestErr))
            {
                string error = string.Format("[Action_RECFILE_REQ] Request Fail - {0}", requestErr);
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_NO_RESPONSE, recfileInfo, error);
                SetStep(SchedulerStep.RECFILE_REQ);
                SchedulerStart(false);
                return;
            }

            // Redis Publish
            RECOVERY_REDIS_MESSAGE redisMessage = RECFILERECOVERY_REDIS_MESSAGE_MANAGER.Get(HAEnvironment.HA_EVENT_RECOVERY_ACTIVE_REQUEST);
            if (null != redisMessage)
            {
                redisMessage.srcKey = configuration.ClientAddress;
                redisMessage.destKey = socketController.connectIP;

                RecFileRecoveryController.Inst.SEND_REDISMESSAGE(redisMessage);
            }
        }

        /// <summary>
        /// Replies are accepted only while the step is RECFILE_REQ. A STOP state or an error text
        /// from the standby ends the whole entry.
        /// </summary>
        private void Action_RECFILE_RES(object data, string extra = null)
        {
            SchedulerStep step = GetStep();
            if (SchedulerStep.RECFILE_REQ != step) return;

            // data is cast without a null check, so a null reply would throw when stateInfo is
            // read below.
            RecFileInfo recFileInfo = (RecFileInfo)data;
            if (recFileInfo.stateInfo == StateInfo.state.STOP)
            {
                RecFileRecoveryController.Inst.ACTION(SchedulerAction.RECOVERY_DONESTOP, data);
                SetStep(SchedulerStep.RECFILES_INFO_REQ);
                SchedulerStart(false);
                return;
            }
            else if (!string.IsNullOrEmpty(recFileInfo.err))
            {
                // Error - handle the error message of the recovery result received from the standby side
                Error(recFileInfo.err, data, extra);
                // Going back to RECFILES_INFO_REQ drops the files still left in this entry's list,
                // because Action_RECFILES_INFO_REQ resets m_recFileListMgr before it pops the next
                // entry.
                SetStep(SchedulerStep.RECFILES_INFO_REQ);
                SchedulerStart(false);
                return;
            }

            // Builds the first chunk request from the file info and starts the chunk loop.
            RecFileTranslationData transData = new RecFileTranslationData(recFileInfo);
            RecFileRecoveryController.Inst.ACTION(SchedulerAction.RECFILE_TRANSLATION_REQ, transData);
        }

        private void Action_RECFILE_TRANSLATION_REQ(object data, string extra = null)
        {
            SchedulerStep step = GetStep();
            // RECFILE_REQ covers the first chunk and RECFILE_TRANLATION covers later chunks. In
            // any other step, such as after a stop, the receive stream is closed and the request
            // is dropped.
            if (SchedulerStep.RECFILE_REQ != step &&
                SchedulerStep.RECFILE_TRANLATION != step)
            {
                RecvFileController.Inst.Init();
                return;
            }

            // Entering RECFILE_TRANLATION is what lets Action_RECFILE_TRANSLATION_RES accept the
            // chunk replies.
            SetStep(SchedulerStep.RECFILE_TRANLATION);

            RecFileTranslationData transData = (RecFileTranslationData)data;

            // Request
            string requestErr = socketController.Request(SocketController.SOKDET_REQ_MSG.REQ_RECFILE_TRANSLATION, data);
            // A failed send abandons this file with a disconnect error. The timer then resumes at
            // RECFILE_REQ, which moves on to the next file.
            if (!string.IsNullOrEmpty(requestErr))
            {
                string error = string.Format("[Action_RECFILE_TRANSLATION_REQ] FileName:{0}({1}) - {2}", transData.activeName, transData.buffIndex, requestErr);
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_TRANSLATION_DISCONNECTED, transData, error);
                SetStep(SchedulerStep.RECFILE_REQ);
                SchedulerStart(false);
            }
        }

        private void Action_RECFILE_TRANSLATION_RES(object data, string extra = null)
        {
            // Chunk replies count only during RECFILE_TRANLATION. One that arrives after a stop or
            // reset closes the open receive stream, as in Action_RECFILE_TRANSLATION_REQ.
            SchedulerStep step = GetStep();
            if (SchedulerStep.RECFILE_TRANLATION != step)
            {
                // Leaving the stream alone in RECFILE_REQ stops a stray reply from closing a
                // stream that Action_RECFILE_REQ may just have opened for the next file.
                if (SchedulerStep.RECFILE_REQ != step) RecvFileController.Inst.Init();
                return;
            }

            // Check
            if (null == data)
            {
                string error = "[Action_RECFILE_TRANSLATION_RES] Trans Data is Null";
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_TRANSLATION_DISCONNECTED, data, error);
                SetStep(SchedulerStep.RECFILE_REQ);
                SchedulerStart(false);
                return;
            }

            RecFileTranslationData transData = (RecFileTranslationData)data;
            // STOP ends the whole entry, as in the other reply handlers. The open stream is closed
            // the next time Action_RECFILE_REQ calls Init.
            if (transData.stateInfo == StateInfo.state.STOP)
            {
                RecFileRecoveryController.Inst.ACTION(SchedulerAction.RECOVERY_DONESTOP, data);
                SetStep(SchedulerStep.RECFILES_INFO_REQ);
                SchedulerStart(false);
                return;
            }

            RecFileInfo recInfo = null;
            // buffIndex selects the case: -1 ends the file, 0 or above carries a chunk, and
            // anything below -1 is an error. Trace: a reply with index 0 is written and index 1 is
            // requested, the reply with index 1 is written and index 2 is requested, and then a
            // reply with -1 finishes the file.
            if (-1 == transData.buffIndex)
            {
                // At the end of the file the stream is closed before the path is recorded. The
                // success exchange then runs with a RecFileInfo built from the final transfer
                // data.
                RecvFileController.Inst.Init();
                recInfo = new RecFileInfo(transData);
                RecFileManager.Inst.WriteRecoveriedFilePath(recInfo.activeName);
                RecFileRecoveryController.Inst.ACTION(SchedulerAction.RECFILE_SUCCESS_REQ, recInfo);
            }
            else if (0 <= transData.buffIndex)
            {
                // Write
                string writeErr = RecvFileController.Inst.Write(transData);
                // Write returns an error text, and a null or empty result means success.
                if (!string.IsNullOrEmpty(writeErr))
                {
                    string error = string.Format("[Action_RECFILE_TRANSLATION_RES] File Write Fail - FileName:{0}({1}) - {2}", transData.activeName, transData.buffIndex, writeErr);
                    RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_FILE_OPEN, data, error);
                    // On a failed write the stream is closed and the rest of this file is
                    // abandoned. The flow moves on to the next file.
                    RecvFileController.Inst.Init();
                    SetStep(SchedulerStep.RECFILE_REQ);
                    SchedulerStart(false);
                    return;
                }

                // Make Next Info
                RecFileTranslationData nextTransData = new RecFileTranslationData(transData);
                // The next request is a new object whose buffSize is reset to 0 and whose index is
                // one past the chunk just written.
                nextTransData.buffSize = 0;
                nextTransData.buffIndex++;

                // The next chunk request is posted straight away. The loop continues reply by
                // reply without the timer.
                RecFileRecoveryController.Inst.ACTION(SchedulerAction.RECFILE_TRANSLATION_REQ, nextTransData);
            }
            else
            {
                // An index below -1 is treated like a lost connection: this file is abandoned and
                // the flow moves to the next file.
                string error = string.Format("[Action_RECFILE_TRANSLATION_RES] {0}({1}) Buffer Index Error", transData.activeName, transData.buffIndex);
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_TRANSLATION_DISCONNECTED, data, error);
                SetStep(SchedulerStep.RECFILE_REQ);
                SchedulerStart(false);
            }
        }

        /// <summary>
        /// Reports a finished file to the standby. No step check is done here, and the stream is
        /// closed again.
        /// </summary>
        private void Action_RECFILE_SUCCESS_REQ(object data, string extra = null)
        {
            // Init is called here as well as at the end of the transfer, so the stream is closed
            // even when this action is reached some other way.
            RecvFileController.Inst.Init();

            // Redis Publish
            RECOVERY_REDIS_MESSAGE redisMessage = RECFILERECOVERY_REDIS_MESSAGE_MANAGER.Get(HAEnvironment.HA_EVENT_RECOVERY_ACTIVE_SUCCEED);
            // The succeeded event is published before the request is sent, so it goes out even if
            // the request then fails.
            if (null != redisMessage)
            {
                redisMessage.srcKey = configuration.ClientAddress;
                redisMessage.destKey = socketController.connectIP;

                RecFileRecoveryController.Inst.SEND_REDISMESSAGE(redisMessage);
            }

            // Request
            string requestErr = socketController.Request(SocketController.SOKDET_REQ_MSG.REQ_RECFILE_SUCCESS, data);
            // If the success request cannot be sent, the file is left written locally and the flow
            // moves on to the next file.
            if (!string.IsNullOrEmpty(requestErr))
            {
                string error = string.Format("[Action_RECFILE_SUCCESS_REQ] Request Fail - {0}", requestErr);
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_NO_RESPONSE, data, error);
                SetStep(SchedulerStep.RECFILE_REQ);
                SchedulerStart(false);
            }
        }

        /// <summary>
        /// Whatever the reply contains, the timer resumes at RECFILE_REQ so the next file is
        /// processed.
        /// </summary>
        private void Action_RECFILE_SUCCESS_RES(object data, string extra = null)
        {
            SetStep(SchedulerStep.RECFILE_REQ);
            SchedulerStart(false);
        }

        /// <summary>
        /// Marks recovery as completed, which Action_RECFILES_INFO_RES clears again when a new file
        /// list arrives. The full-cycle due time delays the next IDLE poll.
        /// </summary>
        private void Action_RECOVERY_COMPLETE(object data, string extra = null)
        {
            RecFileManager.Inst.SetRecoveryCompleted(true);

            SetStep(SchedulerStep.IDLE);
            SchedulerStart(true);
        }

        /// <summary>
        /// Stops recovery. The timer is not stopped directly: the next tick sees NONE and Step_NONE
        /// stops it, and if the timer is already stopped it stays stopped.
        /// </summary>
        private void Action_RECOVERY_DOSTOP(object data, string extra = null)
        {
            SchedulerStep step = GetStep();
            // The comparisons ignore case, and a null extra matches none of them. With the
            // stealth-failover extra and a step already at NONE, nothing is published or sent.
            if (string.Compare(DEF_EXTRA_STEALTH_FAILOVER, extra, true) == 0)
            {
                if (SchedulerStep.NONE == step)
                {
                    SetStep(SchedulerStep.NONE);
                    return;
                }
            }
            else if (string.Compare(DEF_EXTRA_STEALTH, extra, true) == 0 || string.Compare(DEF_EXTRA_STEALTH_DISABLE, extra, true) == 0)
            {
                // With either of the other stealth extras, NONE and IDLE return quietly. No stop
                // event is published and no stop request is sent, since no standby exchange is in
                // progress.
                if (SchedulerStep.NONE == step || SchedulerStep.IDLE == step)
                {
                    SetStep(SchedulerStep.NONE);
                    return;
                }
            }

            // Set
            SetStep(SchedulerStep.NONE);

            // Redis Publish
            RECOVERY_REDIS_MESSAGE redisMessage = RECFILERECOVERY_REDIS_MESSAGE_MANAGER.Get(HAEnvironment.HA_EVENT_RECOVERY_ACTIVE_STOP_USER);
            // The stop event and the stop request go to the current connectIP, which is the
            // standby of the last entry handled in Action_RECFILES_INFO_REQ.
            if (null != redisMessage)
            {
                redisMessage.srcKey = configuration.ClientAddress;
                redisMessage.destKey = socketController.connectIP;

                RecFileRecoveryController.Inst.SEND_REDISMESSAGE(redisMessage);
            }

            // Request
            string requestErr = socketController.Request(SocketController.SOKDET_REQ_MSG.REQ_RECOVERY_STOP, data);
            // A failed stop request is only reported. The step stays NONE either way.
            if (!string.IsNullOrEmpty(requestErr))
            {
                string error = string.Format("[Action_RECOVERY_DOSTOP] Request Fail - {0}", requestErr);
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_NO_RESPONSE, data, error);
            }
        }

        /// <summary>
        /// Handlers that see a STOP state post this action, but they set the next step themselves,
        /// so nothing is done here.
        /// </summary>
        private void Action_RECOVERY_DONESTOP(object data, string extra = null)
        {
        }

        /// <summary>
        /// Resumes from IDLE with the 500 ms default due time, so the recovery list is polled
        /// almost at once.
        /// </summary>
        private void Action_RECOVERY_RESUME(object data, string extra = null)
        {
            SetStep(SchedulerStep.IDLE);
            SchedulerStart();
        }

        // ErrorAction -------------------------------
        public override void ErrorAction(SchedulerError error, object data = null, string extra = null)
        {
            // The base handling runs first. Errors with no registered handler are neither logged
            // nor handled here; the others are logged as "[error] extra", for example
            // "[ERR_NO_RESPONSE] [Action_RECFILE_REQ] Request Fail - ...".
            base.ErrorAction(error, data, extra);

            dele_ErrorAction method = GetErrorActionFunc(error);
            if (null == method)
            {
                return;
            }

            // Log
            string message = string.Format("[{0}] {1}", error.ToString(), extra);
            LOG.Debug(message);

            // Method
            method(data, extra);
        }

        /// <summary>
        /// Each error handler publishes one Redis event from this client's address to the current
        /// connectIP. ERR_NOTEXIST_FILE and ERR_NOTEXIST_FILES publish the same event.
        /// </summary>
        private void ErrorAction_ERR_NOTEXIST_FILE(object data, string extra = null)
        {
            // Redis Publish
            RECOVERY_REDIS_MESSAGE redisMessage = RECFILERECOVERY_REDIS_MESSAGE_MANAGER.Get(HAEnvironment.HA_EVENT_RECOVERY_STANDBY_FAIL_NOTEXISTFILE);
            if (null != redisMessage)
            {
                redisMessage.srcKey = configuration.ClientAddress;
                redisMessage.destKey = socketController.connectIP;

                RecFileRecoveryController.Inst.SEND_REDISMESSAGE(redisMessage);
            }
        }

        private void ErrorAction_ERR_NOTEXIST_FILES(object data, string extra = null)
        {
            // Redis Publish
            RECOVERY_REDIS_MESSAGE redisMessage = RECFILERECOVERY_REDIS_MESSAGE_MANAGER.Get(HAEnvironment.HA_EVENT_RECOVERY_STANDBY_FAIL_NOTEXISTFILE);
            if (null != redisMessage)
            {
                redisMessage.srcKey = configuration.ClientAddress;
                redisMessage.destKey = socketController.connectIP;

                RecFileRecoveryController.Inst.SEND_REDISMESSAGE(redisMessage);
            }
        }

        /// <summary>
        /// The file and drive errors share the common-fail event and are told apart only by the
        /// numeric error code in message.
        /// </summary>
        private void ErrorAction_ERR_FILE_OPEN(object data, string extra = null)
        {
            // Redis Publish
            RECOVERY_REDIS_MESSAGE redisMessage = RECFILERECOVERY_REDIS_MESSAGE_MANAGER.Get(HAEnvironment.HA_EVENT_RECOVERY_COMMON_FAIL);
            if (null != redisMessage)
            {
                redisMessage.srcKey = configuration.ClientAddress;
                redisMessage.destKey = socketController.connectIP;
                redisMessage.message = ((int)HARecFileRecoveryServiceCommonErrorCode.ERRCODE_COMMON_FILE_OPEN).ToString();

                RecFileRecoveryController.Inst.SEND_REDISMESSAGE(redisMessage);
            }
        }

        private void ErrorAction_ERR_FILE_DELETE(object data, string extra = null)
        {
            // Redis Publish
            RECOVERY_REDIS_MESSAGE redisMessage = RECFILERECOVERY_REDIS_MESSAGE_MANAGER.Get(HAEnvironment.HA_EVENT_RECOVERY_COMMON_FAIL);
            if (null != redisMessage)
            {
                redisMessage.srcKey = configuration.ClientAddress;
                redisMessage.destKey = socketController.connectIP;
                redisMessage.message = ((int)HARecFileRecoveryServiceCommonErrorCode.ERRCODE_COMMON_FILE_DELETE).ToString();

                RecFileRecoveryController.Inst.SEND_REDISMESSAGE(redisMessage);
            }
        }

        private void ErrorAction_ERR_FILE_CREATE(object data, string extra = null)
        {
            // Redis Publish
            RECOVERY_REDIS_MESSAGE redisMessage = RECFILERECOVERY_REDIS_MESSAGE_MANAGER.Get(HAEnvironment.HA_EVENT_RECOVERY_COMMON_FAIL);
            if (null != redisMessage)
            {
                redisMessage.srcKey = configuration.ClientAddress;
                redisMessage.destKey = socketController.connectIP;
                redisMessage.message = ((int)HARecFileRecoveryServiceCommonErrorCode.ERRCODE_COMMON_FILE_CREATE).ToString();

                RecFileRecoveryController.Inst.SEND_REDISMESSAGE(redisMessage);
            }
        }

        /// <summary>
        /// A missing drive setting publishes its own event, with no error code in message.
        /// </summary>
        private void ErrorAction_ERR_DRIVE_SETTINGINFO(object data, string extra = null)
        {
            // Redis Publish
            RECOVERY_REDIS_MESSAGE redisMessage = RECFILERECOVERY_REDIS_MESSAGE_MANAGER.Get(HAEnvironment.HA_EVENT_RECOVERY_NO_SETTING_RESTORE_DISK);
            if (null != redisMessage)
            {
                redisMessage.srcKey = configuration.ClientAddress;
                redisMessage.destKey = socketController.connectIP;

                RecFileRecoveryController.Inst.SEND_REDISMESSAGE(redisMessage);
            }
        }

        private void ErrorAction_ERR_NOTEXIST_DRIVE(object data, string extra = null)
        {
            // Redis Publish
            RECOVERY_REDIS_MESSAGE redisMessage = RECFILERECOVERY_REDIS_MESSAGE_MANAGER.Get(HAEnvironment.HA_EVENT_RECOVERY_COMMON_FAIL);
            if (null != redisMessage)
            {
                redisMessage.srcKey = configuration.ClientAddress;
                redisMessage.destKey = socketController.connectIP;
                redisMessage.message = ((int)HARecFileRecoveryServiceCommonErrorCode.ERRCODE_COMMON_NOTEXIST_DRIVE).ToString();

                RecFileRecoveryController.Inst.SEND_REDISMESSAGE(redisMessage);
            }
        }

        /// <summary>
        /// A full disk publishes the active-side disk-full event. CheckHDDInfo raises it when every
        /// configured drive exists but none has room.
        /// </summary>
        private void ErrorAction_ERR_HDD_FULL(object data, string extra = null)
        {
            // Redis Publish
            RECOVERY_REDIS_MESSAGE redisMessage = RECFILERECOVERY_REDIS_MESSAGE_MANAGER.Get(HAEnvironment.HA_EVENT_RECOVERY_ACTIVE_FAIL_DISKFULL);
            if (null != redisMessage)
            {
                redisMessage.srcKey = configuration.ClientAddress;
                redisMessage.destKey = socketController.connectIP;

                RecFileRecoveryController.Inst.SEND_REDISMESSAGE(redisMessage);
            }
        }

        /// <summary>
        /// Raised for failed chunk sends, null chunk replies and invalid buffer indexes.
        /// </summary>
        private void ErrorAction_ERR_TRANSLATION_DISCONNECTED(object data, string extra = null)
        {
            // Redis Publish
            RECOVERY_REDIS_MESSAGE redisMessage = RECFILERECOVERY_REDIS_MESSAGE_MANAGER.Get(HAEnvironment.HA_EVENT_RECOVERY_ACTIVE_FAIL_DISCONNECT);
            if (null != redisMessage)
            {
                redisMessage.srcKey = configuration.ClientAddress;
                redisMessage.destKey = socketController.connectIP;

                RecFileRecoveryController.Inst.SEND_REDISMESSAGE(redisMessage);
            }
        }

        /// <summary>
        /// Raised whenever a socket Request returns an error text.
        /// </summary>
        private void ErrorAction_ERR_NO_RESPONSE(object data, string extra = null)
        {
            // Redis Publish
            RECOVERY_REDIS_MESSAGE redisMessage = RECFILERECOVERY_REDIS_MESSAGE_MANAGER.Get(HAEnvironment.HA_EVENT_RECOVERY_ACTIVE_FAIL_NORESPONSE);
            if (null != redisMessage)
            {
                redisMessage.srcKey = configuration.ClientAddress;
                redisMessage.destKey = socketController.connectIP;

                RecFileRecoveryController.Inst.SEND_REDISMESSAGE(redisMessage);
            }
        }

        /// <summary>
        /// ERR_ETC publishes nothing; it is only logged by ErrorAction.
        /// </summary>
        private void ErrorAction_ERR_ETC(object data, string extra = null)
        {
        }

        // Callback ------------------------------
        protected override void OnSchedule(object status)
        {
            // The local stepFunc hides the inherited dictionary of the same name. The lookup
            // happens before the lock, and a step with no registered function makes the tick a
            // no-op.
            base.OnSchedule(status);          

            dele_SetStep stepFunc = GetStepFunc(GetStep());
            if (null == stepFunc) return;

            // The step function runs under stepControlLock, the lock shared through
            // RecFileRecoveryController. Ticks therefore run one at a time, and they also
            // serialize with any other code that takes that lock.
            lock (RecFileRecoveryController.stepControlLock)
            {
                SchedulerStep step = GetStep();
                LOG.Debug("[ActiveClientScheduler] OnSchedule:" + step.ToString());
                object stepData = GetStepData();
                stepFunc(stepData);
            }
        }

        // Create Function Dictionary -----------------
        public dele_SetStep GetStepFunc(SchedulerStep step)
        {
            // TryGetValue leaves null for an unregistered step, and OnSchedule treats null as
            // nothing to do. The same pattern is used by GetActionFunc and GetErrorActionFunc.
            dele_SetStep retFunc = null;
            stepFunc.TryGetValue(step, out retFunc);

            return retFunc;
        }

        /// <summary>
        /// A step with no entry in this table makes every tick do nothing while that step is
        /// current.
        /// </summary>
        private void createStepFunctionDictionary()
        {
            stepFunc = new Dictionary<SchedulerStep, dele_SetStep>()
            {
                {SchedulerStep.NONE,                            this.Step_NONE},    
                {SchedulerStep.IDLE,                            this.Step_IDLE},    
                {SchedulerStep.RECFILES_INFO_REQ,               this.Step_RECFILES_INFO_REQ},   
                {SchedulerStep.RECFILE_REQ,                     this.Step_RECFILE_REQ}, 
                {SchedulerStep.RECFILE_TRANLATION,              this.Step_RECFILE_TRANLATION},                
            };
        }

        public dele_Action GetActionFunc(SchedulerAction action)
        {
            dele_Action retFunc = null;
            actionFunc.TryGetValue(action, out retFunc);

            return retFunc;
        }

        /// <summary>
        /// These entries determine which actions Action dispatches. An action missing here is
        /// dropped after the base call.
        /// </summary>
        private void createActionFunctionDictionary()
        {
            actionFunc = new Dictionary<SchedulerAction, dele_Action>()
            {
                {SchedulerAction.RECOVERY_START,                this.Action_RECOVERY_START},
                {SchedulerAction.RECFILES_INFO_REQ,             this.Action_RECFILES_INFO_REQ}, 
                {SchedulerAction.RECFILES_INFO_RES,             this.Action_RECFILES_INFO_RES},  
                {SchedulerAction.RECFILE_REQ,                   this.Action_RECFILE_REQ},
                {SchedulerAction.RECFILE_RES,                   this.Action_RECFILE_RES},
                {SchedulerAction.RECFILE_TRANSLATION_REQ,       this.Action_RECFILE_TRANSLATION_REQ},
                {SchedulerAction.RECFILE_TRANSLATION_RES,       this.Action_RECFILE_TRANSLATION_RES},
                {SchedulerAction.RECFILE_SUCCESS_REQ,           this.Action_RECFILE_SUCCESS_REQ},
                {SchedulerAction.RECFILE_SUCCESS_RES,           this.Action_RECFILE_SUCCESS_RES},
                {SchedulerAction.RECOVERY_COMPLETE,             this.Action_RECOVERY_COMPLETE},
                {SchedulerAction.RECOVERY_DOSTOP,               this.Action_RECOVERY_DOSTOP},
                {SchedulerAction.RECOVERY_DONESTOP,             this.Action_RECOVERY_DONESTOP},
                {SchedulerAction.RECOVERY_RESUME,               this.Action_RECOVERY_RESUME},
            };
        }

        public dele_ErrorAction GetErrorActionFunc(SchedulerError error)
        {
            dele_ErrorAction retFunc = null;
            errorActionFunc.TryGetValue(error, out retFunc);

            return retFunc;
        }

        /// <summary>
        /// ERR_ETC is registered with an empty handler so that ErrorAction still logs it.
        /// </summary>
        private void createErrorActionFunctionDictionary()
        {
            errorActionFunc = new Dictionary<SchedulerError, dele_ErrorAction>()
            {
                {SchedulerError.ERR_NOTEXIST_FILE,          this.ErrorAction_ERR_NOTEXIST_FILE},    
                {SchedulerError.ERR_NOTEXIST_FILES,         this.ErrorAction_ERR_NOTEXIST_FILES},   
                {SchedulerError.ERR_FILE_OPEN,              this.ErrorAction_ERR_FILE_OPEN},
                {SchedulerError.ERR_FILE_DELETE,            this.ErrorAction_ERR_FILE_DELETE},
                {SchedulerError.ERR_FILE_CREATE,            this.ErrorAction_ERR_FILE_CREATE},
                {SchedulerError.ERR_DRIVE_SETTINGINFO,      this.ErrorAction_ERR_DRIVE_SETTINGINFO},
                {SchedulerError.ERR_NOTEXIST_DRIVE,         this.ErrorAction_ERR_NOTEXIST_DRIVE},
                {SchedulerError.ERR_HDD_FULL,               this.ErrorAction_ERR_HDD_FULL},
                {SchedulerError.ERR_TRANSLATION_DISCONNECTED,           this.ErrorAction_ERR_TRANSLATION_DISCONNECTED},
                {SchedulerError.ERR_NO_RESPONSE,            this.ErrorAction_ERR_NO_RESPONSE},              
                {SchedulerError.ERR_ETC,                    this.ErrorAction_ERR_ETC},
            };
        }

        // Check HDD ----------------------------
        private bool CheckHDDInfo()
        {
            // Driver
            string driverNames = RecFileManager.Inst.GetRSDataRootDirvers();
            // An empty drive setting is read again once a second for up to 25 tries. If it appears
            // on the third retry, the loop breaks with count 2 and the check goes on. If it never
            // appears, count reaches 25 and the check fails with ERR_DRIVE_SETTINGINFO.
            if (string.IsNullOrEmpty(driverNames))
            {
                int count = 0;
                for (; 25 > count; ++count)
                {
                    System.Threading.Thread.Sleep(1000);
                    driverNames = RecFileManager.Inst.GetRSDataRootDirvers();
                    if (!string.IsNullOrEmpty(driverNames))
                    {
                        break;
                    }
                }

                if (25 <= count)
                {
                    string error = string.Format("[CheckHDDInfo] Driver Info is Null");
                    RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_DRIVE_SETTINGINFO, error);
                    return false;
                }
            }

            // The drive setting is a comma-separated list. The first configured drive that exists
            // and still has room makes the check pass.
            DriveInfo[] infos = DriveInfo.GetDrives();
            bool isExistDrives = false;
            foreach (string value in driverNames.Split(new char[] { ',' }))
            {
                // Each entry is compared with the first character of DriveInfo.Name (for example
                // "D" from "D:\\"), ignoring case. Entries therefore match only as single letters:
                // "D, E" matches, but "D:" never does.
                string driveName = value.Trim();

                foreach (DriveInfo info in infos)
                {
                    if (string.Compare(driveName, info.Name.Substring(0, 1), true) == 0)
                    {
                        isExistDrives = true;

                        // A full drive breaks out to the next configured name. For example, with
                        // "D, E" where D is full and E has room, the check passes on E.
                        if (!RecFileManager.Inst.beAbleHDD(driveName))
                        {
                            string diskFull = string.Format("{0}: Driver Disk Full", driveName);
                            LOG.Debug("[CheckHDDInfo] " + diskFull);

                            break;
                        }

                        string log = string.Format("{0}: Driver Recovery Possible", driveName);
                        LOG.Debug("[CheckHDDInfo] " + log);

                        return true;
                    }
                }
            }

            // No match at all reports a missing drive. Matches that were all full report a full
            // disk.
            if (!isExistDrives)
            {
                string error = string.Format("[CheckHDDInfo] Not Exist Driver({0}:)", driverNames);
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_NOTEXIST_DRIVE, error);
            }
            else
            {
                string error = string.Format("[CheckHDDInfo] Disk Space is Full({0}:)", driverNames);
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_HDD_FULL, error);
            }

            return false;
        }

        // Check Standby ----------------------------
        private bool CheckStandbyState(string standbyIp)
        {
            // Asks the controller whether the standby at this IP is busy. A busy standby makes
            // Action_RECFILES_INFO_REQ retry on the next tick.
            if (RecFileRecoveryController.Inst.IsBusyStandby(standbyIp))
            {
                string message = string.Format("Standby({0}) is Busy", standbyIp);
                LOG.Debug("[Action_RECFILES_INFO_REQ] " + message);
                return false;
            }

            return true;
        }
    }
}
