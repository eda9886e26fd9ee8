/*
 * Runs the standby's half of the file recovery by turning each SchedulerAction into a call to one
 * private handler, looked up in a dictionary that the constructor fills. The step held by the base
 * class drives every handler: NONE refuses work, and any other step lets the request run and
 * records which stage is being served. A transfer moves through RECFILES_INFO_REQ (list the
 * window's files), RECFILE_REQ (open one file), repeated RECFILE_TRANSLATION_REQ (read chunks) and
 * RECFILE_SUCCESS_REQ (back to IDLE). SendFileController.Inst is the one reader shared by all of
 * these, and it is reset at each start, end or stop of a file. Failures go out through
 * RecFileRecoveryController.Inst.ERROR_ACTION, and the two error handlers here write the error
 * string into the RecFileInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HAUtility.DataDefinition;

namespace HARecFileRecoveryService
{
    /// <summary>
    /// Standby side: serves the active's requests that StandbySocketController passes on through
    /// RecFileRecoveryController.ACTION. Every request gets one Response on its connection; while
    /// stopped (step NONE) every answer carries StateInfo.state.STOP.
    /// </summary>
    public class StandbyClientScheduler : RecoveryScheduler
    {
        public StandbyClientScheduler()
        {
            mode = HAClientState.STANDBY;
            // Both dictionaries must exist before the first Action or ErrorAction call, because
            // the lookups call TryGetValue on them without a null check.
            createActionFunctionDictionary();
            createErrorActionFunctionDictionary();

            // Every reply goes through this controller, so it has to be set before a request can
            // reach a handler.
            socketController = new StandbySocketController();
        }

        public override void Dispose()
        {
            base.Dispose();

            // Resets the shared sender here as well, just as each stop and each end of a file
            // does.
            SendFileController.Inst.Init();

            if (null != actionFunc)             actionFunc.Clear();
            // Action and ErrorAction must not run after Dispose, because the lookups would then
            // use a null dictionary.
            actionFunc = null;
            if (null != errorActionFunc)        errorActionFunc.Clear();
            errorActionFunc = null;
        }

        private bool IsStopped()
        {
            // NONE is set only by RECOVERY_DOSTOP and is left only through RECOVERY_START or
            // RECOVERY_RESUME, which both set IDLE. RECOVERY_DONESTOP keeps it.
            return SchedulerStep.NONE == GetStep();
        }

        private void Response(SocketController.SOKDET_RES_MSG cmd, object data)
        {
            // An empty or null result means the reply went out. A failure is only logged, with no
            // retry, so the active gets no answer to that request.
            string responseErr = socketController.Response(cmd, data);
            if (!string.IsNullOrEmpty(responseErr))
            {
                LOG.Debug("[StandbyClientScheduler][Response] " + cmd + " Fail - " + responseErr);
            }
        }

        // Action -------------------------------
        public override void Action(SchedulerAction action, object data = null, string extra = null)
        {
            // The base part runs for every action, including actions that have no handler in this
            // class.
            base.Action(action, data, extra);

            dele_Action method = GetActionFunc(action);
            if (null == method)
            {
                // An action with no handler here gets only the base processing.
                return;
            }

            method(data, extra);
        }

        private void Action_RECOVERY_START(object data, string extra = null)
        {
            // Only makes the standby ready. No reply is sent, since this is not a socket request.
            SetStep(SchedulerStep.IDLE);
        }

        private void Action_RECFILES_INFO_REQ(object data, string extra = null)
        {
            RecFileInfoList recFileInfoList = new RecFileInfoList();
            if (IsStopped())
            {
                // When stopped, an empty list carrying STOP is sent instead of the files.
                recFileInfoList.stateInfo = StateInfo.state.STOP;
            }
            else
            {
                SetStep(SchedulerStep.RECFILES_INFO_REQ);

                RecoveryInfo recoveryInfo = (RecoveryInfo)data;
                LOG.Debug(string.Format("[StandbyClientScheduler][Action_RECFILES_INFO_REQ] Ip:{0}, StartTime:{1}, EndTime:{2}", recoveryInfo.ip, recoveryInfo.sDate, recoveryInfo.eDate));
                try
                {
                    // A null result leaves the empty list in place. If GetRecFiles throws, the
                    // assignment never happens, so the active still gets an answer showing zero
                    // files.
                    recFileInfoList = RecFileManager.Inst.GetRecFiles(recoveryInfo) ?? recFileInfoList;
                }
                catch (Exception e)
                {
                    LOG.Debug("[StandbyClientScheduler][Action_RECFILES_INFO_REQ] GetRecFiles Fail - " + e.Message);
                }
                LOG.Debug("[StandbyClientScheduler][Action_RECFILES_INFO_REQ] Files:" + recFileInfoList.Count);
            }

            Response(SocketController.SOKDET_RES_MSG.RES_RECFILES_INFO_REQ, recFileInfoList);
        }

        private void Action_RECFILE_REQ(object data, string extra = null)
        {
            // The request object is sent back as the reply, so its names and size return to the
            // active along with any err or STOP that was set on it.
            RecFileInfo recFileInfo = (RecFileInfo)data;
            if (IsStopped())
            {
                recFileInfo.stateInfo = StateInfo.state.STOP;
            }
            else
            {
                SetStep(SchedulerStep.RECFILE_REQ);
                // Resets the sender before opening, so no state from an earlier file is carried
                // over.
                SendFileController.Inst.Init();

                LOG.Debug("[StandbyClientScheduler][Action_RECFILE_REQ] FileName:" + recFileInfo.standbyName);
                // Existence is checked before Open so that a missing file and a file that cannot
                // be opened give different errors.
                if (!File.Exists(recFileInfo.standbyName))
                {
                    string error = string.Format("[Action_RECFILE_REQ] Not Exist File - FileName:{0}", recFileInfo.standbyName);
                    // The request's own RecFileInfo is passed so the error can be marked on the
                    // same object that is sent back below.
                    RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_NOTEXIST_FILE, recFileInfo, error);
                }
                else if (!SendFileController.Inst.Open(recFileInfo.standbyName))
                {
                    string error = string.Format("[Action_RECFILE_REQ] File Open Fail - FileName:{0}", recFileInfo.standbyName);
                    RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_FILE_OPEN, recFileInfo, error);
                }
            }

            Response(SocketController.SOKDET_RES_MSG.RES_RECFILE_REQ, recFileInfo);
        }

        /// <summary>
        /// Reads the next chunk into the request. At the end of the file buffIndex becomes -1, and
        /// a read error makes it less than -1.
        /// </summary>
        private void Action_RECFILE_TRANSLATION_REQ(object data, string extra = null)
        {
            RecFileTranslationData transData = (RecFileTranslationData)data;
            if (IsStopped())
            {
                transData.stateInfo = StateInfo.state.STOP;
            }
            else
            {
                SetStep(SchedulerStep.RECFILE_TRANLATION);

                int nRead = 0;
                // nRead receives the number of bytes read into transData, and a non-empty string
                // means the read failed.
                string readErr = SendFileController.Inst.Read(transData, ref nRead);
                if (!string.IsNullOrEmpty(readErr))
                {
                    // Example: a non-empty readErr gives -2, no error with nRead 0 gives -1, and
                    // any other read keeps the buffIndex that Read left.
                    transData.buffIndex = -2;
                }
                else if (0 == nRead)
                {
                    transData.buffIndex = -1;
                }
            }

            Response(SocketController.SOKDET_RES_MSG.RES_RECFILE_TRANSLATION, transData);
        }

        private void Action_RECFILE_SUCCESS_REQ(object data, string extra = null)
        {
            RecFileInfo recFileInfo = (RecFileInfo)data;
            // The sender is reset before the stop check, so the file is released even when the
            // answer is STOP.
            SendFileController.Inst.Init();
            if (IsStopped())
            {
                recFileInfo.stateInfo = StateInfo.state.STOP;
            }
            else
            {
                LOG.Debug("[StandbyClientScheduler][Action_RECFILE_SUCCESS_REQ] FileName:" + recFileInfo.standbyName);
                // Ready again before the answer, so the active does not find this standby busy.
                SetStep(SchedulerStep.IDLE);
            }

            Response(SocketController.SOKDET_RES_MSG.RES_RECFILE_SUCCESS, recFileInfo);
        }

        /// <summary>The active stopped its recovery (REQ_RECOVERY_STOP).</summary>
        private void Action_RECOVERY_DONESTOP(object data, string extra = null)
        {
            // The transfer state is cleared in every case. A standby that is stopped stays at
            // NONE, so a stop from the active does not undo a local stop.
            SendFileController.Inst.Init();
            if (!IsStopped())
            {
                SetStep(SchedulerStep.IDLE);
            }

            // The request data is sent back unchanged.
            Response(SocketController.SOKDET_RES_MSG.RES_RECOVERY_STOP, data);
        }

        /// <summary>Stop from the UI, an HA disable or a failover: requests are refused until a start.</summary>
        private void Action_RECOVERY_DOSTOP(object data, string extra = null)
        {
            // Sends no reply, unlike the socket requests. From here on every request is answered
            // with STOP.
            SetStep(SchedulerStep.NONE);
            SendFileController.Inst.Init();
        }

        private void Action_RECOVERY_RESUME(object data, string extra = null)
        {
            SendFileController.Inst.Init();
            // Clears any unfinished transfer before accepting requests again.
            SetStep(SchedulerStep.IDLE);
        }

        // ErrorAction -------------------------------
        public override void ErrorAction(SchedulerError error, object data = null, string extra = null)
        {
            // Same pattern as Action: the base runs first, and only a mapped error is logged and
            // handled.
            base.ErrorAction(error, data, extra);

            dele_ErrorAction method = GetErrorActionFunc(error);
            if (null == method)
            {
                return;
            }

            LOG.Debug(string.Format("[{0}] {1}", error.ToString(), extra));

            method(data, extra);
        }

        private void ErrorAction_ERR_NOTEXIST_FILE(object data, string extra = null)
        {
            ((RecFileInfo)data).err = HARecFileRecoveryServiceErrorString.ERR_NOTEXIST_FILE;
            // Back at IDLE, so the active can go on to its next file after this error.
            SetStep(SchedulerStep.IDLE);
        }

        private void ErrorAction_ERR_FILE_OPEN(object data, string extra = null)
        {
            ((RecFileInfo)data).err = HARecFileRecoveryServiceErrorString.ERR_FILE_OPEN;
            SetStep(SchedulerStep.IDLE);
        }

        // Create Function Dictionary -----------------
        public dele_Action GetActionFunc(SchedulerAction action)
        {
            dele_Action retFunc = null;
            // For an unmapped action, TryGetValue leaves retFunc null, and the caller then does
            // nothing more.
            actionFunc.TryGetValue(action, out retFunc);

            return retFunc;
        }

        private void createActionFunctionDictionary()
        {
            // There is one entry for each of the eight actions the standby serves; any other
            // action gets only the base processing.
            actionFunc = new Dictionary<SchedulerAction, dele_Action>()
            {
                {SchedulerAction.RECOVERY_START,                this.Action_RECOVERY_START},
                {SchedulerAction.RECFILES_INFO_REQ,             this.Action_RECFILES_INFO_REQ},
                {SchedulerAction.RECFILE_REQ,                   this.Action_RECFILE_REQ},
                {SchedulerAction.RECFILE_TRANSLATION_REQ,       this.Action_RECFILE_TRANSLATION_REQ},
                {SchedulerAction.RECFILE_SUCCESS_REQ,           this.Action_RECFILE_SUCCESS_REQ},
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

        private void createErrorActionFunctionDictionary()
        {
            // Only the two errors that Action_RECFILE_REQ raises are handled here.
            errorActionFunc = new Dictionary<SchedulerError, dele_ErrorAction>()
            {
                {SchedulerError.ERR_NOTEXIST_FILE,          this.ErrorAction_ERR_NOTEXIST_FILE},
                {SchedulerError.ERR_FILE_OPEN,              this.ErrorAction_ERR_FILE_OPEN},
            };
        }
    }
}
