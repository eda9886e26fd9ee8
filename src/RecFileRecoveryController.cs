/*
 * Runs a recording-file recovery service around one controller instance, which holds a
 * RecoveryScheduler that is active or standby depending on the client configuration. Scheduler
 * actions and errors, pipe messages from a local UI client, and Redis messages are each looked up
 * in an enum-keyed dictionary of delegates and sent to a handler method. Action and ErrorAction
 * run the controller's handler first, which usually forwards a status to the UI pipe, and then
 * pass the same arguments to the scheduler. Redis messages arrive as binary-serialized bytes, are
 * filtered by client address, and can start or stop recovery. File watchers, network events and a
 * 5-second timer reload configuration, switch scheduler mode and restart connections under
 * lockConnect, while repeated disk and drive errors are suppressed per channel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using HARecFileRecoveryService.Handler;
using HAUtility;
using HAUtility.Configuration;
using HAUtility.DataDefinition;
using log4net;
using PipeLibrary;

namespace HARecFileRecoveryService
{
    /// <summary>
    /// Implements both listener interfaces and passes itself to PipeHandler and RedisHandler, so
    /// those handlers call back into this instance; its public delegate fields point at its own
    /// methods for collaborators to invoke.
    /// </summary>
    internal class RecFileRecoveryController : IPipeListener, IRedisListener
    {
        /// <summary>
        /// The four dele_ types are the value types of the four dispatch dictionaries; every entry
        /// wraps an instance method of this class with the matching signature.
        /// </summary>
        public delegate void dele_Action(object data = null, string extra = null);
        public delegate void dele_ErrorAction(object data = null, string extra = null);
        public delegate void dele_PipeMessage(object data);
        public delegate void dele_RedisMessage(object data);

        /// <summary>
        /// The delegate_ types are the types of the public UPDATE_UI, ACTION, ERROR_ACTION,
        /// SET_STEP and SEND_REDISMESSAGE fields, which the constructor binds to this instance's
        /// methods.
        /// </summary>
        public delegate void delegate_UpdateUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE type, object data = null, string message = null, bool reTry = true);
        public delegate void delegate_Action(RecoveryScheduler.SchedulerAction action, object data = null, string extra = null);
        public delegate void delegate_ErrorAction(RecoveryScheduler.SchedulerError error, object data = null, string extra = null);
        public delegate void delegate_SetStep(RecoveryScheduler.SchedulerStep step);
        public delegate bool delegate_SendRedisMessage(RECOVERY_REDIS_MESSAGE message, string extra = null);

        /// <summary>
        /// These tables are static but are filled by the constructor with delegates bound to the
        /// constructing instance, so each new instance replaces them; they stay null if the
        /// constructor returns early because the recording-server folder is missing.
        /// </summary>
        private static Dictionary<RecoveryScheduler.SchedulerAction, dele_Action> actionFunc = null;
        private static Dictionary<RecoveryScheduler.SchedulerError, dele_ErrorAction> errorActionFunc = null;
        private static Dictionary<RECFILERECOVERY_PIPE_MESSAGE_TYPE, dele_PipeMessage> pipeMessageFunc = null;
        private static Dictionary<REDIS_MESSAGE_TYPE, dele_RedisMessage> redisMessageFunc = null;
        public static object stepControlLock = new object();

        /// <summary>
        /// Logger
        /// </summary>
        private readonly log4net.ILog LOG = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Assigned only in the constructor after the folder check, so they remain null when that
        /// check fails.
        /// </summary>
        public delegate_UpdateUi UPDATE_UI;
        public delegate_Action ACTION;
        public delegate_ErrorAction ERROR_ACTION;
        public delegate_SetStep SET_STEP;
        public delegate_SendRedisMessage SEND_REDISMESSAGE;
        
        public bool bForceStart = false;
        /// <summary>
        /// Created lazily by Start under lockConnect and reused on later calls; UpdateHAClientUi
        /// sends every UI status through it.
        /// </summary>
        PipeHandler pipeHandler = null;
        /// <summary>
        /// Created by Start with OnReceiveRedisMessage as its receive callback;
        /// SendRedisMessageToServer publishes through it and the network handlers stop or restart
        /// its consumer.
        /// </summary>
        private Handler.HARecFileRecoveryControlHandler m_HACtrlHanlder = null;

        /// <summary>
        /// Used for the Get and Set calls on the recovery keys; several methods call its Start
        /// before reading, so each read first brings the connection up.
        /// </summary>
        private RedisHandler redisHandler = null;
        /// <summary>
        /// Watches the client configuration file; each change reloads it and may switch the
        /// scheduler mode.
        /// </summary>
        FileSystemWatcher configFileWatcher = null;
        ClientConfigurations configuration = null;
        /// <summary>
        /// Watches the recovery configuration file; each change reloads
        /// RecoveryConfigurationHandler.
        /// </summary>
        private FileSystemWatcher _recoveryConfigFileWatcher = null;
        private RecoveryConfigurationHandler _recoveryConfigHandler = null;

        /// <summary>
        /// Initialized when the type is first used, so the constructor's folder check, watchers and
        /// network subscriptions run at that point rather than in Start.
        /// </summary>
        public static readonly RecFileRecoveryController Inst = new RecFileRecoveryController();

        /// <summary>
        /// Holds an ActiveClientScheduler or StandbyClientScheduler; it is null until
        /// StartScheduler runs and after Dispose, and most methods return early while it is null.
        /// </summary>
        RecoveryScheduler scheduler = null;

        /// <summary>
        /// Last deduplicated message sent to the UI pipe and to the Redis server; a repeat equal to
        /// the stored value is dropped, and a pipe start or stop clears both.
        /// </summary>
        string prevPIPE_MESSAGE = string.Empty;
        string prevSSM_MESSAGE = string.Empty;
        System.Threading.Thread redisFailBackCheckThread;

        /// <summary>
        /// Serializes handler starts and stops between Start, the reconnect timer and the two
        /// network event handlers.
        /// </summary>
        protected object lockConnect = new object();
        /// <summary>
        /// Built without a due time, so it does not fire until Start or an address change calls
        /// Change(0, 5000), after which it fires at once and then every 5000 ms.
        /// </summary>
        protected System.Threading.Timer  timerNetworkConnect;
        /// <summary>
        /// Each tick restarts the control handler under lockConnect; the null check covers a tick
        /// that arrives before Start has created the handler.
        /// </summary>
        public void OnTimerNetworkConnect(object status)
        {
            lock (lockConnect)
            {
                if(m_HACtrlHanlder != null)
                    m_HACtrlHanlder.Start();
            }
        }

        /// <summary>
        /// Both branches dereference the handlers without a null check, so they rely on Start
        /// having created them.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            LOG.Debug("[HARecFileRecovery][NetworkChange_NetworkAvailabilityChanged] IsAvailable = " + e.IsAvailable);

            lock (lockConnect)
            {
                // When the network goes away both Redis consumers are stopped; when it returns
                // only the control handler is restarted here, and redisHandler comes back through
                // the next address change or through a method that calls its Start.
                if (!e.IsAvailable)
                {
                    m_HACtrlHanlder.RedisConsumerStop();
                    redisHandler.RedisConsumerStop();
                }
                else
                {
                    m_HACtrlHanlder.Start();
                }
            }
        }

        /// <summary>
        /// The timer is stopped first, under the lock, so no reconnect tick overlaps the restart;
        /// if no interface is available it stays stopped until another address change or Start.
        /// </summary>
        private void NetworkChange_NetworkAddressChanged(object sender, EventArgs e)
        {
            lock (lockConnect)
            {
                timerNetworkConnect.Change(Timeout.Infinite, Timeout.Infinite);
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    LOG.Debug("[HARecFileRecovery][NetworkChange_NetworkAddressChanged]");

                    m_HACtrlHanlder.Start();
                    redisHandler.Start();

                    // Resumes the reconnect loop: immediate first tick, then one every 5000 ms.
                    timerNetworkConnect.Change(0, 5000);
                }
            }
        }

        /// <summary>
        /// Ignored until a scheduler exists. The mode is switched only when IsActive disagrees with
        /// the current one, which makes repeated Changed events for a single save harmless; for
        /// example, IsActive turning false under an active scheduler calls
        /// SetSchedulerMode(STANDBY), while a second event for the same save finds STANDBY already
        /// set and does nothing.
        /// </summary>
        private void ConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            if (scheduler == null) return;

            LOG.Debug("[HARecFileRecovery][ConfigFileChanged]");

            configuration = ClientConfigurations.GetInstance();
            configuration.LoadConfiguration(false);

            if (configuration.IsActive)
            {
                if (scheduler.GetMode() != HAClientState.ACTIVE)
                {
                    SetSchedulerMode(HAClientState.ACTIVE);
                }
            }
            else
            {
                if (scheduler.GetMode() != HAClientState.STANDBY)
                {
                    SetSchedulerMode(HAClientState.STANDBY);
                }
            }
        }

        /// <summary>
        /// Ignored until a scheduler exists; otherwise reloads the recovery configuration singleton
        /// without touching the scheduler.
        /// </summary>
        private void RecoveryConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            if (scheduler == null) return;

            LOG.Debug("[HARecFileRecovery][RecoveryConfigFileChanged]");

            _recoveryConfigHandler = RecoveryConfigurationHandler.GetInstance();
            _recoveryConfigHandler.Load(false);
        }

        /// <summary>
        /// After this, scheduler is null, so Action, ErrorAction and SetStep become no-ops and
        /// GetStep reports NONE.
        /// </summary>
        public void Dispose()
        {
            if (redisFailBackCheckThread != null)
            {
                redisFailBackCheckThread.Abort();
            }

            if(scheduler != null){
                scheduler.Dispose();
            }
            scheduler = null;
        }

        /// <summary>
        /// If RECORDINGSERVER_FOLDER does not exist, the constructor returns before any setup,
        /// leaving dictionaries, delegates, watchers and timer null; Start checks the same folder
        /// and also does nothing in that case.
        /// </summary>
        public RecFileRecoveryController()
        {  
            DirectoryInfo di = new DirectoryInfo(HAEnvironment.RECORDINGSERVER_FOLDER);
            if (!di.Exists)
            {
                return;
            }

			// The tables must exist before anything dispatches through Action, ErrorAction,
			// OnPipeMessage or OnRedisMessage.
			createActionFunctionDictionary();
            createErrorActionFunctionDictionary();
            createPipeMessageFunctionDictionary();
            createRedisMessageFunctionDictionary();

            UPDATE_UI = UpdateHAClientUi;

            ACTION = Action;
            ERROR_ACTION = ErrorAction;
            SET_STEP = SetStep;
            SEND_REDISMESSAGE = SendRedisMessageToServer;

            // The filter is the exact file name, so only that file in HA_HOME_PATH raises Changed.
            configFileWatcher = new FileSystemWatcher(HAEnvironment.HA_HOME_PATH, HAEnvironment.CLIENT_CONFIGURATION_FILE_NAME);
            // Add event handlers.
            configFileWatcher.Changed += new FileSystemEventHandler(ConfigFileChanged);
            configFileWatcher.EnableRaisingEvents = true;


            _recoveryConfigFileWatcher = new FileSystemWatcher(HAEnvironment.HA_HOME_PATH, HAEnvironment.RECOVERY_CONFIGURATION_FILE_NAME);
            // Add event handlers.
            _recoveryConfigFileWatcher.Changed += new FileSystemEventHandler(RecoveryConfigFileChanged);
            _recoveryConfigFileWatcher.EnableRaisingEvents = true;

            // No due time or period is given here, so the callback stays idle until Change is
            // called.
            timerNetworkConnect = new System.Threading.Timer(new System.Threading.TimerCallback(OnTimerNetworkConnect));
            NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(NetworkChange_NetworkAddressChanged);
            NetworkChange.NetworkAvailabilityChanged += new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);

            // Loaded here so StartScheduler can read IsActive and OnRedisMessage can read
            // ClientAddress before any event arrives.
            configuration = ClientConfigurations.GetInstance();
            configuration.LoadConfiguration(false);
            _recoveryConfigHandler = RecoveryConfigurationHandler.GetInstance();
            _recoveryConfigHandler.Load(false);
        }

        /// <summary>
        /// Does nothing when the recording-server folder is missing. Handlers are created only on
        /// the first call and restarted on every call, so calling Start twice reuses the same pipe
        /// and Redis handlers but builds the scheduler path again through StartScheduler.
        /// </summary>
        public void Start()
        {
            DirectoryInfo di = new DirectoryInfo(HAEnvironment.RECORDINGSERVER_FOLDER);
            if (!di.Exists)
            {
                return;
            }
            lock (lockConnect)
            {
                if (pipeHandler == null)
                    pipeHandler = new PipeHandler(this);

                if (m_HACtrlHanlder == null)
                    m_HACtrlHanlder = new HARecFileRecoveryControlHandler(OnReceiveRedisMessage, ErrorCallback);
                
                m_HACtrlHanlder.Start();

                if (redisHandler == null)
                    redisHandler = new RedisHandler(this);

                redisHandler.Start();

                // Start Recovery
                StartScheduler();

                // Started last, after the scheduler exists: first tick immediately, then every
                // 5000 ms.
                timerNetworkConnect.Change(0, 5000);

                LOG.Debug("[HARecFileRecovery][RecFileRecoveryController] Start");
            }
        }

        /// <summary>
        /// IsActive true selects ACTIVE and false selects STANDBY. An active client first pulls the
        /// recovery window from Redis so the list is filled before the start action; the start
        /// carries the stealth extra, and since Action_RECOVERY_START is empty, only the scheduler
        /// acts on it.
        /// </summary>
        private void StartScheduler()
        {
            HAClientState sMode = HAClientState.ACTIVE; 
            if (configuration.IsActive == false)
            {
                sMode = HAClientState.STANDBY;
            }

            SetSchedulerMode(sMode);
            if (configuration.IsActive)
            {
                UpdateRedisRecoveryInfo();
            }
            Action(RecoveryScheduler.SchedulerAction.RECOVERY_START, null, RecoveryScheduler.DEF_EXTRA_STEALTH);

            LOG.Debug("[HARecFileRecovery][StartScheduler] SchedulerMode : " + sMode);
            
        }

        /// <summary>
        /// A scheduler is replaced only when the requested mode differs from its current one.
        /// Before the old one is disposed, the stop handler is called directly with the stealth
        /// extra, so the UI hears of the stop only when the step is neither NONE nor IDLE, and the
        /// old scheduler itself never receives the stop action. For example, an active scheduler at
        /// IDLE asked for STANDBY sends nothing, is disposed and is replaced by a
        /// StandbyClientScheduler; any state other than ACTIVE or STANDBY disposes and clears it.
        /// </summary>
        private void SetSchedulerMode(HAClientState state)
        {
            if (HAClientState.ACTIVE == state)
            {
                if (scheduler != null)
                {
                    if (HAClientState.ACTIVE != scheduler.GetMode())
                    {
                        Action_RECOVERY_DOSTOP(null, RecoveryScheduler.DEF_EXTRA_STEALTH);
                        scheduler.Dispose();
                        scheduler = null;
                        scheduler = new ActiveClientScheduler();
                    }
                }
                else
                {
                    scheduler = new ActiveClientScheduler();
                }
            }
            else if (HAClientState.STANDBY == state)
            {
                if (scheduler != null)
                {
                    if (HAClientState.STANDBY != scheduler.GetMode())
                    {
                        Action_RECOVERY_DOSTOP(null, RecoveryScheduler.DEF_EXTRA_STEALTH);
                        scheduler.Dispose();
                        scheduler = null;
                        scheduler = new StandbyClientScheduler();
                    }
                }
                else
                {
                    scheduler = new StandbyClientScheduler();
                }
            }
            else
            {
                scheduler.Dispose();
                scheduler = null;
            }
        }

        /// <summary>
        /// NONE stands for having no scheduler; callers treat NONE and IDLE together as not
        /// recovering.
        /// </summary>
        public RecoveryScheduler.SchedulerStep GetStep()
        {
            if (scheduler == null)
            {
                return RecoveryScheduler.SchedulerStep.NONE;
            }
            else
            {
                return scheduler.GetStep();
            }
        }

        /// <summary>
        /// Forwards the step with null data and extra; a no-op without a scheduler.
        /// </summary>
        public void SetStep(RecoveryScheduler.SchedulerStep step)
        {
            if (scheduler == null)
            {
                return;
            }

            scheduler.SetStep(step, null, null);
        }

        /// <summary>
        /// An action with no entry in actionFunc is dropped completely and never reaches the
        /// scheduler. Otherwise the controller's handler runs first, usually sending a UI status,
        /// and the scheduler receives the same action, data and extra afterwards, so a handler's
        /// step checks see the step from before the scheduler processes the action.
        /// </summary>
        public void Action(RecoveryScheduler.SchedulerAction action, object data = null, string extra = null) 
        {
            if (scheduler == null)
            {
                return;
            }

            dele_Action f = GetActionFunc(action);
            if (f == null)
            {
                return; 
            }

            f(data, extra);
            scheduler.Action(action, data, extra);
        }

        /// <summary>
        /// The empty handlers exist so that their actions pass the dictionary lookup in Action and
        /// still reach the scheduler.
        /// </summary>
        public void Action_RECOVERY_START(object data, string extra=null)
        {
        }

        public void Action_RECFILES_INFO_REQ(object data, string extra = null)
        {
        }

        /// <summary>
        /// Passes the scheduler's data unchanged to the UI as the file-list response.
        /// </summary>
        public void Action_RECFILES_INFO_RES(object data, string extra = null)
        {
            // PIPE SEND
            UpdateHAClientUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_PMESSAGE_RECFILESINFO_RESPONSE, data);
        }

        public void Action_RECFILE_REQ(object data, string extra = null)
        {
        }

        public void Action_RECFILE_RES(object data, string extra = null)
        {
            // PIPE SEND
            UpdateHAClientUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_PMESSAGE_RECFILE_RESPONSE, data);
        }

        public void Action_RECFILE_TRANSLATION_REQ(object data, string extra = null)
        {
        }

        /// <summary>
        /// Only every hundredth buffer is reported: buffIndex 0, 100 and 200 send a message and 1
        /// to 99 do not. A new RecFileTranslationData built from the received one is sent instead
        /// of the original object.
        /// </summary>
        public void Action_RECFILE_TRANSLATION_RES(object data, string extra = null)
        {
            RecFileTranslationData recFileTransData = (RecFileTranslationData)data;
            if (recFileTransData.buffIndex % 100 == 0)
            {
                RecFileTranslationData recFileTransDataForPriting = new RecFileTranslationData(recFileTransData);
                UpdateHAClientUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_PMESSAGE_RECFILEDATA_RESPONSE, recFileTransDataForPriting);
            }
        }

        public void Action_RECFILE_SUCCESS_REQ(object data, string extra = null)
        {
        }

        /// <summary>
        /// Passes the data to the UI as the per-file success response.
        /// </summary>
        public void Action_RECFILE_SUCCESS_RES(object data, string extra = null)
        {
            UpdateHAClientUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_PMESSAGE_RECFILESUCCESS_RESPONSE, data);
        }

        /// <summary>
        /// Reports the end of recovery to the UI with the scheduler's data.
        /// </summary>
        public void Action_RECOVERY_COMPLETE(object data, string extra = null)
        {
            UpdateHAClientUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_PMESSAGE_STATUS_COMPLETE, data);
        }

        /// <summary>
        /// The extra decides when a stop stays silent, compared case-insensitively: the failover
        /// extra is silent only at NONE; the stealth and stealth-disable extras are silent at NONE
        /// or IDLE; any other extra sends the disconnected status whatever the step. This lets
        /// Redis and mode changes stop an idle scheduler without a UI message.
        /// </summary>
        public void Action_RECOVERY_DOSTOP(object data, string extra = null)
        {
            if (String.Compare(RecoveryScheduler.DEF_EXTRA_STEALTH_FAILOVER, extra, true) == 0)
            {
                if (GetStep() == RecoveryScheduler.SchedulerStep.NONE)
                {
                    return;
                }
            }
            else if ((String.Compare(RecoveryScheduler.DEF_EXTRA_STEALTH, extra, true) == 0) ||
                    (String.Compare(RecoveryScheduler.DEF_EXTRA_STEALTH_DISABLE, extra, true) == 0))
            {
                if ((GetStep() == RecoveryScheduler.SchedulerStep.NONE) ||
                    (GetStep() == RecoveryScheduler.SchedulerStep.IDLE)) 
                {
                    return;
                }
            }

            UpdateHAClientUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_STATUS_SCHEDULE_DISCONNECTED, data);
        }

        /// <summary>
        /// Only the plain stealth extra suppresses the completed-stop status; stealth-disable and
        /// failover extras still send it.
        /// </summary>
        public void Action_RECOVERY_DONESTOP(object data, string extra = null)
        {
            if (String.Compare(RecoveryScheduler.DEF_EXTRA_STEALTH, extra, true) == 0)
            {
                return;
            }
            UpdateHAClientUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_STATUS_SCHEDULE_DISCONNECTED, data);
        }

        public void Action_RECOVERY_RESUME(object data, string extra = null)
        {
        }

        /// <summary>
        /// Follows the same order as Action: the controller's handler reports to the UI first, then
        /// the scheduler receives the error, and an unregistered error reaches neither.
        /// </summary>
        public void ErrorAction(RecoveryScheduler.SchedulerError error, object data = null, string extra = null) 
        {
            if (scheduler == null)
            {
                return;
            }

            dele_ErrorAction f = GetErrorActionFunc(error);
            if (f == null)
            {
                return;
            }
            f(data, extra);
            scheduler.ErrorAction(error, data, extra);
        }

        /// <summary>
        /// Each error handler sends a FAIL status whose message is a fixed error string;
        /// UpdateHAClientUi uses that string to drop repeats of the drive and disk errors.
        /// </summary>
        private void ErrorAction_ERR_NOTEXIST_FILE(object data, string extra = null)
        {
            UpdateHAClientUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_STATUS_FAIL, data, HARecFileRecoveryServiceErrorString.ERR_NOTEXIST_FILE);
        }

        private void ErrorAction_ERR_NOTEXIST_FILES(object data, string extra = null)
        {
            UpdateHAClientUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_STATUS_FAIL, data, HARecFileRecoveryServiceErrorString.ERR_NOTEXIST_FILES);
        }

        private void ErrorAction_ERR_FILE_OPEN(object data, string extra = null)
        {
            UpdateHAClientUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_STATUS_FAIL, data, HARecFileRecoveryServiceErrorString.ERR_FILE_OPEN);
        }

        private void ErrorAction_ERR_FILE_DELETE(object data, string extra = null)
        {
            UpdateHAClientUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_STATUS_FAIL, data, HARecFileRecoveryServiceErrorString.ERR_FILE_DELETE);
        }

        private void ErrorAction_ERR_FILE_CREATE(object data, string extra = null)
        {
            UpdateHAClientUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_STATUS_FAIL, data, HARecFileRecoveryServiceErrorString.ERR_FILE_CREATE);
        }

        private void ErrorAction_ERR_DRIVE_SETTINGINFO(object data, string extra = null)
        {
            UpdateHAClientUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_STATUS_FAIL, data, HARecFileRecoveryServiceErrorString.ERR_DRIVE_SETTINGINFO);
        }

        private void ErrorAction_ERR_NOTEXIST_DRIVE(object data, string extra = null)
        {
            UpdateHAClientUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_STATUS_FAIL, data, HARecFileRecoveryServiceErrorString.ERR_NOTEXIST_DRIVE);
        }

        /// <summary>
        /// One of the three messages UpdateHAClientUi deduplicates, so a full disk reported on
        /// every attempt reaches the UI only once until a different message is sent.
        /// </summary>
        private void ErrorAction_ERR_HDD_FULL(object data, string extra = null)
        {
            UpdateHAClientUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_STATUS_FAIL, data, HARecFileRecoveryServiceErrorString.ERR_HDD_FULL);
        }

        private void ErrorAction_ERR_TRANSLATION_DISCONNECTED(object data, string extra = null)
        {
            UpdateHAClientUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_STATUS_FAIL, data, HARecFileRecoveryServiceErrorString.ERR_TRANSLATION_DISCONNECTED);
        }

        /// <summary>
        /// These two are registered with empty bodies, so the scheduler still receives the error
        /// through ErrorAction while the UI gets no message.
        /// </summary>
        private void ErrorAction_ERR_NO_RESPONSE(object data, string extra = null)
        {
        }

        private void ErrorAction_ERR_ETC(object data, string extra = null)
        {
        }

        /// <summary>
        /// TryGetValue leaves f null for an action without an entry, which is what makes Action
        /// skip it.
        /// </summary>
        public dele_Action GetActionFunc(RecoveryScheduler.SchedulerAction action)
        {
            dele_Action f = null;
            actionFunc.TryGetValue(action, out f);
            return f;
        }

        /// <summary>
        /// Binds each action key to the handler method of the same name on this instance.
        /// </summary>
        void createActionFunctionDictionary()
        {
            actionFunc = new Dictionary<RecoveryScheduler.SchedulerAction, dele_Action>()
                {
                    {RecoveryScheduler.SchedulerAction.RECOVERY_START, new RecFileRecoveryController.dele_Action(this.Action_RECOVERY_START)},
                    {RecoveryScheduler.SchedulerAction.RECFILES_INFO_REQ, new RecFileRecoveryController.dele_Action(this.Action_RECFILES_INFO_REQ)},
                    {RecoveryScheduler.SchedulerAction.RECFILES_INFO_RES, new RecFileRecoveryController.dele_Action(this.Action_RECFILES_INFO_RES)},
                    {RecoveryScheduler.SchedulerAction.RECFILE_REQ, new RecFileRecoveryController.dele_Action(this.Action_RECFILE_REQ)},
                    {RecoveryScheduler.SchedulerAction.RECFILE_RES, new RecFileRecoveryController.dele_Action(this.Action_RECFILE_RES)},
                    {RecoveryScheduler.SchedulerAction.RECFILE_TRANSLATION_REQ, new RecFileRecoveryController.dele_Action(this.Action_RECFILE_TRANSLATION_REQ)},
                    {RecoveryScheduler.SchedulerAction.RECFILE_TRANSLATION_RES, new RecFileRecoveryController.dele_Action(this.Action_RECFILE_TRANSLATION_RES)},
                    {RecoveryScheduler.SchedulerAction.RECFILE_SUCCESS_REQ, new RecFileRecoveryController.dele_Action(this.Action_RECFILE_SUCCESS_REQ)},
                    {RecoveryScheduler.SchedulerAction.RECFILE_SUCCESS_RES, new RecFileRecoveryController.dele_Action(this.Action_RECFILE_SUCCESS_RES)},
                    {RecoveryScheduler.SchedulerAction.RECOVERY_COMPLETE, new RecFileRecoveryController.dele_Action(this.Action_RECOVERY_COMPLETE)},
                    {RecoveryScheduler.SchedulerAction.RECOVERY_DOSTOP, new RecFileRecoveryController.dele_Action(this.Action_RECOVERY_DOSTOP)},
                    {RecoveryScheduler.SchedulerAction.RECOVERY_DONESTOP, new RecFileRecoveryController.dele_Action(this.Action_RECOVERY_DONESTOP)},
                    {RecoveryScheduler.SchedulerAction.RECOVERY_RESUME, new RecFileRecoveryController.dele_Action(this.Action_RECOVERY_RESUME)}
                };
        }

        /// <summary>
        /// Returns null for an error without an entry, which makes ErrorAction skip it.
        /// </summary>
        public dele_ErrorAction GetErrorActionFunc(RecoveryScheduler.SchedulerError error)
        {
            dele_ErrorAction f = null;
            errorActionFunc.TryGetValue(error, out f);
            return f;
        }

        /// <summary>
        /// Binds each error key to the handler method of the same name on this instance.
        /// </summary>
        void createErrorActionFunctionDictionary()
        {
            errorActionFunc = new Dictionary<RecoveryScheduler.SchedulerError, dele_ErrorAction>()
                {
                   {RecoveryScheduler.SchedulerError.ERR_NOTEXIST_FILE, new RecFileRecoveryController.dele_ErrorAction(this.ErrorAction_ERR_NOTEXIST_FILE)},
                   {RecoveryScheduler.SchedulerError.ERR_NOTEXIST_FILES, new RecFileRecoveryController.dele_ErrorAction(this.ErrorAction_ERR_NOTEXIST_FILES)},
                   {RecoveryScheduler.SchedulerError.ERR_FILE_OPEN, new RecFileRecoveryController.dele_ErrorAction(this.ErrorAction_ERR_FILE_OPEN)},
                   {RecoveryScheduler.SchedulerError.ERR_FILE_DELETE, new RecFileRecoveryController.dele_ErrorAction(this.ErrorAction_ERR_FILE_DELETE)},
                   {RecoveryScheduler.SchedulerError.ERR_FILE_CREATE, new RecFileRecoveryController.dele_ErrorAction(this.ErrorAction_ERR_FILE_CREATE)},
                   {RecoveryScheduler.SchedulerError.ERR_DRIVE_SETTINGINFO, new RecFileRecoveryController.dele_ErrorAction(this.ErrorAction_ERR_DRIVE_SETTINGINFO)},
                   {RecoveryScheduler.SchedulerError.ERR_NOTEXIST_DRIVE, new RecFileRecoveryController.dele_ErrorAction(this.ErrorAction_ERR_NOTEXIST_DRIVE)},
                   {RecoveryScheduler.SchedulerError.ERR_HDD_FULL, new RecFileRecoveryController.dele_ErrorAction(this.ErrorAction_ERR_HDD_FULL)},
                   {RecoveryScheduler.SchedulerError.ERR_TRANSLATION_DISCONNECTED, new RecFileRecoveryController.dele_ErrorAction(this.ErrorAction_ERR_TRANSLATION_DISCONNECTED)},
                   {RecoveryScheduler.SchedulerError.ERR_NO_RESPONSE, new RecFileRecoveryController.dele_ErrorAction(this.ErrorAction_ERR_NO_RESPONSE)},
                   {RecoveryScheduler.SchedulerError.ERR_ETC, new RecFileRecoveryController.dele_ErrorAction(this.ErrorAction_ERR_ETC)}
                };
        }

        /// <summary>
        /// Returns null for a pipe message type without an entry, and OnPipeMessage then ignores
        /// it.
        /// </summary>
        public dele_PipeMessage GetPipeMessageFunc(RECFILERECOVERY_PIPE_MESSAGE_TYPE msg)
        {
            dele_PipeMessage f = null;
            pipeMessageFunc.TryGetValue(msg, out f);
            return f;
        }

        /// <summary>
        /// Only the schedule start and schedule stop types are handled; every other pipe message
        /// type is ignored.
        /// </summary>
        void createPipeMessageFunctionDictionary()
        {
            pipeMessageFunc = new Dictionary<RECFILERECOVERY_PIPE_MESSAGE_TYPE, dele_PipeMessage>()
                {
                   {RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_PMESSAGE_STATUS_SCHEDULE_START, new RecFileRecoveryController.dele_PipeMessage(this.PipeMessage_RECOVERY_START)},
                   {RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_PMESSAGE_STATUS_SCHEDULE_STOP, new RecFileRecoveryController.dele_PipeMessage(this.PipeMessage_RECOVERY_STOP)}
                };
        }

        /// <summary>
        /// Deserializes the raw pipe bytes into a message, looks up its type and passes the handler
        /// only the data payload, not the whole message.
        /// </summary>
        public void OnPipeMessage(byte[] message)
        {
            RECFILERECOVERY_MESSAGE _receivedMessage = RECFILERECOVERY_MESSAGE.Deserialize(message);

            dele_PipeMessage f = GetPipeMessageFunc(_receivedMessage.GetMessageType());
            if (f == null)
            {
                return;
            }
            f(_receivedMessage.GetData());
        }

        /// <summary>
        /// Starts only from NONE or IDLE, so a start while recovery runs is ignored. Both duplicate
        /// memories are cleared first, so a disk error that recurs in the new run is reported
        /// again; the start carries no extra.
        /// </summary>
        public void PipeMessage_RECOVERY_START(object data) 
        {
            RecoveryScheduler.SchedulerStep step = GetStep();

            LOG.Error("[RecFileRecoveryController][PipeMessage_RECOVERY_START]");

            if ((step == RecoveryScheduler.SchedulerStep.NONE) ||
                (step == RecoveryScheduler.SchedulerStep.IDLE))
            {
                prevPIPE_MESSAGE = string.Empty;
                prevSSM_MESSAGE = string.Empty;
                Action(RecoveryScheduler.SchedulerAction.RECOVERY_START);
            }
        }
        
        /// <summary>
        /// Stops only a running scheduler, with step neither IDLE nor NONE, and clears both
        /// duplicate memories so the next run reports its errors afresh.
        /// </summary>
        public void PipeMessage_RECOVERY_STOP(object data) 
        {

            RecoveryScheduler.SchedulerStep step = GetStep();

            LOG.Error("[RecFileRecoveryController][PipeMessage_RECOVERY_STOP]");
            if ((step != RecoveryScheduler.SchedulerStep.IDLE) && 
                (step != RecoveryScheduler.SchedulerStep.NONE))
            {
                prevPIPE_MESSAGE = string.Empty;
                prevSSM_MESSAGE = string.Empty;
                Action(RecoveryScheduler.SchedulerAction.RECOVERY_DOSTOP);
            }
        }

        /// <summary>
        /// Three error strings are deduplicated case-insensitively: a message equal to the last one
        /// of them is dropped, and any other message resets the memory. For example, HDD_FULL
        /// followed by HDD_FULL sends once, but HDD_FULL, then a message without one of those
        /// strings, then HDD_FULL sends both. A send failure is only logged, never thrown, and
        /// reTry is passed through to the pipe handler.
        /// </summary>
        public void UpdateHAClientUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE type, object data = null, string message = null, bool reTry = true)
        {
            if ((String.Compare(HARecFileRecoveryServiceErrorString.ERR_HDD_FULL, message, true) == 0) ||
               (String.Compare(HARecFileRecoveryServiceErrorString.ERR_DRIVE_SETTINGINFO, message, true) == 0) ||
               (String.Compare(HARecFileRecoveryServiceErrorString.ERR_NOTEXIST_DRIVE, message, true) == 0))
            {
                if (String.Compare(prevPIPE_MESSAGE, message, true) == 0)
                {
                    return;
                }
                prevPIPE_MESSAGE = message;
            }
            else
            {
                prevPIPE_MESSAGE = string.Empty;
            }

            // Takes the message for this type from the pipe message manager and fills in the data
            // and message before sending.
            RECFILERECOVERY_MESSAGE _sendMessage = RECFILERECOVERY_PIPE_MESSAGE_MANAGER.Get(type);
            _sendMessage.SetData(data);
            _sendMessage.SetMessage(message);

            PipeErrCode result = pipeHandler.Send(_sendMessage,reTry);
            if (result != PipeErrCode.SUCCESS)
            {
                LOG.Error("[RecFileRecoveryController][UpdateHAClientUi] Send Fail : " + result + "(" + _sendMessage.GetMessageType() + ")");
            }
        }

        /// <summary>
        /// Returns true without publishing for a suppressed duplicate or a stealth call, so callers
        /// cannot tell those cases apart from a successful publish. Disk-full and no-restore-disk
        /// events are deduplicated by type; a common failure is deduplicated only when its message
        /// is the missing-drive code; every other event clears the memory.
        /// </summary>
        public bool SendRedisMessageToServer(RECOVERY_REDIS_MESSAGE messge, string extra = null)
        {
            if ((String.Compare(HAEnvironment.HA_EVENT_RECOVERY_ACTIVE_FAIL_DISKFULL, messge.type, true) == 0) ||
               (String.Compare(HAEnvironment.HA_EVENT_RECOVERY_NO_SETTING_RESTORE_DISK, messge.type, true) == 0))
            {
                if (String.Compare(prevSSM_MESSAGE, messge.type, true) == 0)
                {
                    return true;
                }
                prevSSM_MESSAGE = messge.type;
            }
            else if (String.Compare(HAEnvironment.HA_EVENT_RECOVERY_COMMON_FAIL, messge.type, true) == 0)
            {
                // The missing-drive enum value is turned into its integer written in decimal and
                // compared with the message text, so only that code counts as a repeatable common
                // failure.
                if (String.Compare(((int)HARecFileRecoveryServiceCommonErrorCode.ERRCODE_COMMON_NOTEXIST_DRIVE).ToString(), messge.message, true) == 0)
                {
                    if (String.Compare(prevSSM_MESSAGE, messge.type, true) == 0)
                    {
                        return true;
                    }
                    prevSSM_MESSAGE = messge.type;
                }
                else
                {
                    prevSSM_MESSAGE = string.Empty;
                }
            }
            else
            {
                    prevSSM_MESSAGE = string.Empty;
            }


            // Checked after the duplicate memory is updated, so a stealth call still counts as the
            // previous message and can suppress the next real one.
            if (String.Compare(RecoveryScheduler.DEF_EXTRA_STEALTH, extra, true) == 0)
            {
                return true;
            }

            // The result of Publish becomes the return value.
            return m_HACtrlHanlder.Publish(messge);
        }
        #region REDIS
        public dele_RedisMessage GetRedisMessageFunc(REDIS_MESSAGE_TYPE msg)
        {
            dele_RedisMessage f = null;
            redisMessageFunc.TryGetValue(msg, out f);
            return f;
        }

        void createRedisMessageFunctionDictionary()
        {
            redisMessageFunc = new Dictionary<REDIS_MESSAGE_TYPE, dele_RedisMessage>()
                {
                   {REDIS_MESSAGE_TYPE.HA_RECOVERY_ENABLE, new RecFileRecoveryController.dele_RedisMessage(this.RedisMessage_HA_RECOVERY_ENABLE)},
                   {REDIS_MESSAGE_TYPE.HA_RECOVERY_DISABLE, new RecFileRecoveryController.dele_RedisMessage(this.RedisMessage_HA_RECOVERY_DISABLE)},
                   {REDIS_MESSAGE_TYPE.HA_RECOVERY_FAILOVER_SUCCESS, new RecFileRecoveryController.dele_RedisMessage(this.RedisMessage_HA_RECOVERY_FAILOVER_SUCCESS)},
                   {REDIS_MESSAGE_TYPE.HA_RECOVERY_FAILBACK_SUCCESS, new RecFileRecoveryController.dele_RedisMessage(this.RedisMessage_HA_RECOVERY_FAILBACK_SUCCESS)}
                };
        }

        private void ErrorCallback(ErrorInfo errorInfo)
        {
        }

        /// <summary>
        /// A null buffer is ignored. The whole buffer is deserialized through SocketDataBinder; any
        /// exception is logged at Debug level and the message is dropped, and a result that is not
        /// a REDIS_MESSAGE becomes null through the as cast and is also dropped.
        /// </summary>
        private void OnReceiveRedisMessage(Byte[] Buffer,int nReceivedLen)
        {
            if (null == Buffer)
            {
                return;
            }
            MemoryStream memstream = null;
            BinaryFormatter binFormatter = null;
            REDIS_MESSAGE _receivedMessage = null;
            try
            {
                binFormatter = new BinaryFormatter();
                binFormatter.Binder = new SocketData.SocketDataBinder();
                memstream = new MemoryStream(Buffer);
                _receivedMessage = binFormatter.Deserialize(memstream) as REDIS_MESSAGE;
            }
            catch (Exception e)
            {
                LOG.Debug("[RecFileRecoveryController][OnReceiveRedisMessage] Fail : " + e.Message);
                return;
            }
            if (null != _receivedMessage)
            {
                OnRedisMessage(_receivedMessage);
            }
        }

        /// <summary>
        /// Messages whose Id differs, case-insensitively, from this client's ClientAddress belong
        /// to other clients and are ignored; matching ones are dispatched by MessageType, and
        /// unknown types are dropped.
        /// </summary>
        public void OnRedisMessage(REDIS_MESSAGE message)
        {
            if (String.Compare(configuration.ClientAddress, message.Id, true) != 0)
            {
                return;
            }

            LOG.Debug("[RecFileRecoveryController][OnRedisMessage] " + message.MessageType + "(" + message.Id + ")");

            dele_RedisMessage f = GetRedisMessageFunc(message.MessageType);
            if (f == null)
            {
                return;
            }
            f(message);
        }

        /// <summary>
        /// Starts recovery only from NONE or IDLE; an active client first pulls the recovery window
        /// from Redis, and the start uses the stealth extra.
        /// </summary>
        public void RedisMessage_HA_RECOVERY_ENABLE(object data) 
        {
            RecoveryScheduler.SchedulerStep step = GetStep();

            if ((step == RecoveryScheduler.SchedulerStep.NONE) ||
                (step == RecoveryScheduler.SchedulerStep.IDLE))
            {
                if (configuration.IsActive)
                {
                    UpdateRedisRecoveryInfo();
                }
                Action(RecoveryScheduler.SchedulerAction.RECOVERY_START, null, RecoveryScheduler.DEF_EXTRA_STEALTH);
            }
        }

        /// <summary>
        /// Dispatched at any step except NONE, IDLE included, so the scheduler always gets the
        /// stop, while the stealth-disable extra keeps the UI silent at IDLE.
        /// </summary>
        public void RedisMessage_HA_RECOVERY_DISABLE(object data) 
        {
            RecoveryScheduler.SchedulerStep step = GetStep();

            if (step != RecoveryScheduler.SchedulerStep.NONE)
            {
                Action(RecoveryScheduler.SchedulerAction.RECOVERY_DOSTOP, null, RecoveryScheduler.DEF_EXTRA_STEALTH_DISABLE);
            }
        }

        /// <summary>
        /// Uses the stealth-disable extra rather than the failover one, so the stop is silent at
        /// IDLE as well as at NONE.
        /// </summary>
        public void RedisMessage_HA_RECOVERY_FAILOVER_SUCCESS(object data) 
        {
            RecoveryScheduler.SchedulerStep step = GetStep();

            if (step != RecoveryScheduler.SchedulerStep.NONE)
            {
                Action(RecoveryScheduler.SchedulerAction.RECOVERY_DOSTOP, null, RecoveryScheduler.DEF_EXTRA_STEALTH_DISABLE);
            }
        }

        /// <summary>
        /// An active client refreshes the recovery window and asks RecFileManager for Redis
        /// information with the configured server address, port and first target address whatever
        /// the current step; recovery is then started only from IDLE or NONE.
        /// </summary>
        public void RedisMessage_HA_RECOVERY_FAILBACK_SUCCESS(object data) 
        {
            if (configuration.IsActive)
            {
                UpdateRedisRecoveryInfo(); 
                RecFileManager.Inst.GetRedisMSInfo(configuration.ServerAddress, configuration.ServerPort, configuration.TargetAddress1);
            }

            RecoveryScheduler.SchedulerStep step = GetStep();

            if ((step == RecoveryScheduler.SchedulerStep.IDLE) ||
                (step == RecoveryScheduler.SchedulerStep.NONE))
            {
                Action(RecoveryScheduler.SchedulerAction.RECOVERY_START, null, RecoveryScheduler.DEF_EXTRA_STEALTH);
            }
        }
#endregion
    
        /// <summary>
        /// Returns false with nothing changed for a standby client or when RECOVERY_TIME,
        /// FAILURE_TIME or REPLACE is empty, checked in that order. With all three present, it adds
        /// one entry to RecFileRecoveryList and clears both time keys, so the same window is not
        /// added again on the next call; REPLACE is left in Redis.
        /// </summary>
        public bool UpdateRedisRecoveryInfo()
        {
            if (!configuration.IsActive)
            {
                return false;
            }
            redisHandler.Start();

            string strTime = redisHandler.Get(REDIS_KEY_DEF.RECOVERY_TIME.ToString());
            if (String.IsNullOrEmpty(strTime))
            {
                return false;
            }
            else
            {
                Console.WriteLine("[UpdateRedisRecoveryInfo] RECOVERY_TIME : " + strTime);
                LOG.Debug("[UpdateRedisRecoveryInfo] RECOVERY_TIME : " + strTime);
            }

            string failTime = redisHandler.Get(REDIS_KEY_DEF.FAILURE_TIME.ToString());
            if (String.IsNullOrEmpty(failTime))
            {
                Console.WriteLine("[UpdateRedisRecoveryInfo] FAILURE_TIME is Empty");
                LOG.Debug("[UpdateRedisRecoveryInfo] FAILURE_TIME is Empty");
                return false;
            }
            else
            {
                Console.WriteLine("[UpdateRedisRecoveryInfo] FAILURE_TIME : " + failTime);
                LOG.Debug("[UpdateRedisRecoveryInfo] FAILURE_TIME : " + failTime);
            }

            string replace = redisHandler.Get(REDIS_KEY_DEF.REPLACE.ToString());
            if (String.IsNullOrEmpty(replace))
            {
                Console.WriteLine("[UpdateRedisRecoveryInfo] REPLACE is Empty");
                LOG.Debug("[UpdateRedisRecoveryInfo] REPLACE is Empty");
                return false;
            }
            else
            {
                Console.WriteLine("[UpdateRedisRecoveryInfo] REPLACE : " + replace);
                LOG.Debug("[UpdateRedisRecoveryInfo] REPLACE : " + replace);
            }

            // The arguments are replace, failure time, recovery time and 0, in that order, as read
            // from Redis.
            RecFileRecoveryList.Inst.Add(replace, failTime, strTime, 0);

            UpdateRedisRecoveryTimeInitialize();

            return true;
        }

        /// <summary>
        /// Writes an empty string to FAILURE_TIME, blocks the calling thread for 500 ms, then
        /// empties RECOVERY_TIME.
        /// </summary>
        public void UpdateRedisRecoveryTimeInitialize()
        {
            string nullTime = "";
            redisHandler.Set(REDIS_KEY_DEF.FAILURE_TIME.ToString(), nullTime);

            System.Threading.Thread.Sleep(500);
            redisHandler.Set(REDIS_KEY_DEF.RECOVERY_TIME.ToString(), nullTime);
        }

        /// <summary>
        /// The step's integer value indexes WebStep, so it must fall within that array's bounds.
        /// </summary>
        public void UpdateRedisRecoveryState(RecoveryScheduler.SchedulerStep step)
        {
            redisHandler.Set(REDIS_KEY_DEF.RECOVERY_STATUS.ToString(), RecoveryScheduler.WebStep[(int)step]);
        }

        /// <summary>
        /// Reads another host's keys by ip. Busy means true: a STANDBY_STATE other than "Standby"
        /// (any case, including a missing value) is busy; an empty RECOVERY_STATUS is not busy;
        /// otherwise the host is busy unless its status equals IDLE's WebStep text. For example,
        /// "standby" with the idle text returns false.
        /// </summary>
        public bool IsBusyStandby(string ip)
        {
            redisHandler.Start();
            string standbyState = redisHandler.Get(ip, REDIS_KEY_DEF.STANDBY_STATE.ToString());
            if (String.Compare(standbyState, RecoveryScheduler.SchedulerState.Standby.ToString(), true) != 0)
            {
                return true;
            }
            else
            {
                Console.WriteLine("[IsBusyStandby] Standby State : " + standbyState);
                LOG.Debug("[IsBusyStandby] Standby State : " + standbyState);
            }

            string recoveryState = redisHandler.Get(ip, REDIS_KEY_DEF.RECOVERY_STATUS.ToString());
            if (String.IsNullOrEmpty(recoveryState))
            {
                Console.WriteLine("[IsBusyStandby] Recovery State : Null" + recoveryState);
                LOG.Debug("[IsBusyStandby] Recovery State : Null" + recoveryState);
                return false;
            }
            else
            {
                Console.WriteLine("[IsBusyStandby] Recovery State : " + recoveryState);
                LOG.Debug("[IsBusyStandby] Recovery State : " + recoveryState);
            }

            string idleState = RecoveryScheduler.WebStep[(int)RecoveryScheduler.SchedulerStep.IDLE];
            if (String.Compare(recoveryState, idleState, true) != 0)
            {
                return true;
            }
            return false;
        }

    }
}
