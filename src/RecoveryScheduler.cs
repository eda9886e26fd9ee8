/*
 * Holds the state shared by a recovery scheduler: the current SchedulerStep with its data, a
 * schedule timer, a resume timer and a cycle length read from an ini file. Start, Stop and
 * OnSchedule are left as virtual hooks. Step changes go through SetStep, which logs them and
 * reports them to RecFileRecoveryController.Inst. Every call to Action rearms the resume timer
 * while the step is past IDLE. If no further action comes within SocketDef.TIMEOUT, OnTimerResume
 * sends RECOVERY_RESUME back through the controller. Error turns an error string into a
 * SchedulerError and hands it to the controller's ERROR_ACTION.
 */
using System;
using System.Threading;
using System.Reflection;
using System.Collections.Generic;
using System.IO;
using HAUtility;
using HAUtility.DataDefinition;
using System.Windows.Forms;

using log4net;

namespace HARecFileRecoveryService
{
    public class RecoveryScheduler
    {
        public enum SchedulerMode
        {
            Active = 0,
            Standby,
            None
        }

        /// <summary>
        /// Requests and their responses come in _REQ/_RES pairs, followed by the recovery lifecycle
        /// actions, numbered from 0 in declaration order.
        /// </summary>
        public enum SchedulerAction
        {
            RECOVERY_START = 0,
            RECFILES_INFO_REQ,
            RECFILES_INFO_RES,
            RECFILE_REQ,
            RECFILE_RES,
            RECFILE_TRANSLATION_REQ,
            RECFILE_TRANSLATION_RES,
            RECFILE_SUCCESS_REQ,
            RECFILE_SUCCESS_RES,
            RECOVERY_COMPLETE,
            RECOVERY_DOSTOP,
            RECOVERY_DONESTOP,
            RECOVERY_RESUME
        }

        /// <summary>
        /// NONE and IDLE are the two steps with no transfer under way, and Action and OnTimerResume
        /// arm or fire the resume timer only for the other three.
        /// </summary>
        public enum SchedulerStep
        {
            NONE = 0,
            IDLE,
            RECFILES_INFO_REQ,
            RECFILE_REQ,
            RECFILE_TRANLATION            
        }

        public enum SchedulerState
        {
            Active = 0,
            Disable,
            Standby,
            FakeActive,
        }

        public enum SchedulerError
        {
            ERR_NOTEXIST_FILE = 0,
            ERR_NOTEXIST_FILES,
            ERR_FILE_OPEN,
            ERR_FILE_DELETE,
            ERR_FILE_CREATE,
            ERR_DRIVE_SETTINGINFO,
            ERR_NOTEXIST_DRIVE,
            ERR_HDD_FULL,
            ERR_TRANSLATION_DISCONNECTED,
            ERR_NO_RESPONSE,
            ERR_ETC        
        }

        public delegate void dele_SetStep(Object data = null);
        public delegate void dele_Action(Object data = null, string extra = null);
        public delegate void dele_ErrorAction(Object data = null, string extra = null);

        /// <summary>
        /// The five entries line up by position with the five SchedulerStep values: NONE gives
        /// "Stop", IDLE and RECFILES_INFO_REQ give "Ready", and RECFILE_REQ and RECFILE_TRANLATION
        /// give "Running".
        /// </summary>
        public static string[] WebStep = new string[] { "Stop", "Ready", "Ready", "Running", "Running" };  
  
        protected SocketController socketController;

        protected SchedulerStep schedulerStep;
        protected Object stepData;
        
        protected System.Threading.Timer timerRecoverySchedule;
        /// <summary>
        /// Acts as a watchdog for a stalled transfer: Action rearms it, and OnTimerResume disarms
        /// it when it fires.
        /// </summary>
        protected System.Threading.Timer timerResume;
        /// <summary>
        /// The constructor reads this from the ini file, and it stays 10000 when the key is missing
        /// or empty.
        /// </summary>
        public int SCHEDULER_CYCLE = 10000;
        protected HAUtility.DataDefinition.HAClientState mode;
        protected HAUtility.Configuration.ClientConfigurations configuration;
        protected readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod()
            .DeclaringType);

        #region
        /// <summary>
        /// These are static, so every scheduler instance shares them, and this class leaves them
        /// null.
        /// </summary>
        protected static Dictionary<SchedulerStep, dele_SetStep> stepFunc = null;
        protected static Dictionary<SchedulerAction, dele_Action> actionFunc = null;
        protected static Dictionary<SchedulerError, dele_ErrorAction> errorActionFunc = null;
        #endregion

        #region options
        public static readonly string DEF_EXTRA_STEALTH = "STEALTH";
        public static readonly string DEF_EXTRA_STEALTH_ENABLE = "STEALTH_ENABLE";
        public static readonly string DEF_EXTRA_STEALTH_DISABLE = "STEALTH_DISABLE";
        public static readonly string DEF_EXTRA_STEALTH_FAILOVER = "STEALTH_FAILOVER";
        public static readonly string DEF_EXTRA_STEALTH_FAILBACK = "STEALTH_FAILBACK";
        #endregion

        public RecoveryScheduler()
        {
            // Each timer is created with only a callback, so neither fires until a Change call
            // gives it a due time.
            timerRecoverySchedule = new System.Threading.Timer(new TimerCallback(OnSchedule));
            timerResume = new System.Threading.Timer(new TimerCallback(OnTimerResume));

            string setupPath = Application.StartupPath;
            DirectoryInfo dir = Directory.GetParent(setupPath);
            // The ini file sits in a ConfigFile folder beside the startup folder, not inside it: a
            // startup path of C:\App\bin gives C:\App\ConfigFile\HARecFileRecovery.ini.
            string iniPath = dir.ToString() + "\\ConfigFile\\HARecFileRecovery.ini";

            iniLoader loader = new iniLoader(iniPath);
            string strVal = loader.Get("HA Client Rec File Recovery", "SCHEDULER_CYCLE");
            if (false == string.IsNullOrEmpty(strVal))
            {
                // Convert.ToInt32 throws on a value that is not a whole number, and that exception
                // leaves the constructor.
                SCHEDULER_CYCLE = Convert.ToInt32(strVal);
            }            
            configuration = HAUtility.Configuration.ClientConfigurations.GetInstance();
        }

        #region dispose
        public virtual void Dispose()
        {           
            // Assigned directly rather than through SetStep, so Dispose neither logs the change
            // nor reports it to the controller.
            schedulerStep = SchedulerStep.NONE;            
            if (null != socketController)
            {
                socketController.Dispose();
            }

            socketController = null;
            stepData = null;
            
            // Disarmed before disposal so that no further OnSchedule callback is queued.
            timerRecoverySchedule.Change(Timeout.Infinite, Timeout.Infinite);
            timerRecoverySchedule.Dispose();
            timerRecoverySchedule = null;
        }
        #endregion

        public HAUtility.DataDefinition.HAClientState GetMode()
        {
            return mode;
        }
     
        #region Scheduler Start & Stop
        public virtual void SchedulerStart(bool bUseDueTime = false)
        {
        }

        public virtual void SchedulerStop()
        {
        }
        #endregion

        #region Step Functions              
        public virtual void SetStep(SchedulerStep step, Object data = null, string extra = null)
        {
            // Logging and the Redis state update happen only on a real change, so setting the
            // current step again only replaces stepData.
            if (schedulerStep != step)
            {
                LOG.Debug("[RecoveryScheduler][SetStep] " + step);
                RecFileRecoveryController.Inst.UpdateRedisRecoveryState(step);
                this.schedulerStep = step;
            }
            // Replaced on every call, even when the step is unchanged, so a null data clears the
            // previous value.
            this.stepData = data;
        }

        public virtual SchedulerStep GetStep()
        {
            return schedulerStep;
        }

        public virtual Object GetStepData()
        {
            return stepData;
        }
        #endregion
      
        #region Received Function               
        public virtual void Action(SchedulerAction action, Object data = null, string extra = null)
        {
            // Each action disarms the resume timer. While a transfer step is active, it restarts
            // the timer from zero, so the timer fires only after SocketDef.TIMEOUT passes with no
            // action at all. In NONE or IDLE the timer stays off.
            timerResume.Change(Timeout.Infinite, Timeout.Infinite);
            if ((SchedulerStep.NONE != GetStep()) &&
                (SchedulerStep.IDLE != GetStep()))
            {
                timerResume.Change(SocketDef.TIMEOUT, SocketDef.TIMEOUT);
            }

            // While the step is RECFILE_TRANLATION, only the two stop actions are logged. In every
            // other step, every action is logged.
            if (SchedulerStep.RECFILE_TRANLATION != schedulerStep 
                || SchedulerAction.RECOVERY_DOSTOP == action || SchedulerAction.RECOVERY_DONESTOP == action)
            {
                LOG.Debug("[RecoveryScheduler][Action] " + action);
            }
        }

        /// <summary>
        /// Matching is case-insensitive. A string that equals none of the eleven
        /// HARecFileRecoveryServiceErrorString values is ignored without a log. A match goes to the
        /// controller's ERROR_ACTION rather than straight to ErrorAction on this object.
        /// </summary>
        public void Error(string error, Object data = null, string extra = null)
        {
            if (string.Compare(HARecFileRecoveryServiceErrorString.ERR_NOTEXIST_FILE, error, true) == 0)
            {
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_NOTEXIST_FILE, data, extra);
            }
            else if (string.Compare(HARecFileRecoveryServiceErrorString.ERR_NOTEXIST_FILES, error, true) == 0)
            {
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_NOTEXIST_FILES, data, extra);
            }
            else if (string.Compare(HARecFileRecoveryServiceErrorString.ERR_FILE_OPEN, error, true) == 0)
            {
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_FILE_OPEN, data, extra);
            }
            else if (string.Compare(HARecFileRecoveryServiceErrorString.ERR_FILE_DELETE, error, true) == 0)
            {
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_FILE_DELETE, data, extra);
            }
            else if (string.Compare(HARecFileRecoveryServiceErrorString.ERR_FILE_CREATE, error, true) == 0)
            {
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_FILE_CREATE, data, extra);
            }
            else if (string.Compare(HARecFileRecoveryServiceErrorString.ERR_DRIVE_SETTINGINFO, error, true) == 0)
            {
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_DRIVE_SETTINGINFO, data, extra);
            }
            else if (string.Compare(HARecFileRecoveryServiceErrorString.ERR_NOTEXIST_DRIVE, error, true) == 0)
            {
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_NOTEXIST_DRIVE, data, extra);
            }
            else if (string.Compare(HARecFileRecoveryServiceErrorString.ERR_HDD_FULL, error, true) == 0)
            {
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_HDD_FULL, data, extra);
            }
            else if (string.Compare(HARecFileRecoveryServiceErrorString.ERR_TRANSLATION_DISCONNECTED, error, true) == 0)
            {
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_TRANSLATION_DISCONNECTED, data, extra);
            }
            else if (string.Compare(HARecFileRecoveryServiceErrorString.ERR_NO_RESPONSE, error, true) == 0)
            {
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_NO_RESPONSE, data, extra);
            }
            else if (string.Compare(HARecFileRecoveryServiceErrorString.ERR_ETC, error, true) == 0)
            {
                RecFileRecoveryController.Inst.ERROR_ACTION(SchedulerError.ERR_ETC, data, extra);
            }
        }

        /// <summary>
        /// The base version only logs, and overrides carry the actual handling.
        /// </summary>
        public virtual void ErrorAction(SchedulerError error, Object data = null, string extra = null)
        {
            LOG.Debug("[RecoveryScheduler][ErrorAction] " + error);
        }
        #endregion

        #region Timer Function
        /// <summary>
        /// Callback of timerRecoverySchedule; it is empty here, so the schedule timer does nothing
        /// unless a subclass overrides it.
        /// </summary>
        protected virtual void OnSchedule(Object status)
        {
        }

        public void OnTimerResume(Object status)
        {
            // Although Action sets a period, the first tick disarms the timer, so it fires once
            // per silent interval. The step is checked again because it may have returned to NONE
            // or IDLE since the timer was armed. RECOVERY_RESUME goes through the controller, and
            // if that reaches Action, the timer is armed again.
            timerResume.Change(Timeout.Infinite, Timeout.Infinite);
            if ((SchedulerStep.NONE != GetStep()) &&
                (SchedulerStep.IDLE != GetStep()))
            {
                RecFileRecoveryController.Inst.ACTION(SchedulerAction.RECOVERY_RESUME, null, null);
            }
        }
        #endregion        
    }
}
