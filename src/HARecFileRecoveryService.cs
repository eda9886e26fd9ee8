/*
 * Hosts the recovery work as a Windows service. Construction registers an event-log source.
 * OnStart hands control to the shared recovery controller on a background task, and OnStop
 * disposes that same controller.
 */
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading.Tasks;
using System.IO;
using System.Reflection;
using log4net;

namespace HARecFileRecoveryService
{
	/**
	@class HARecFileRecoveryService
	@brief Recovery File 서비스 main class.
	 */
    public partial class HARecFileRecoveryService : ServiceBase
    {
        public HARecFileRecoveryService()
        {
            InitializeComponent();

            // The source is created only when it is missing; after that, eventLog1 writes its
            // entries under that source name and log name.
            if (!EventLog.SourceExists("HAClientFileManagerService"))
            {
                EventLog.CreateEventSource(
                    "HAClientFileManagerService", "HAClientFileManagerService");
            }
            eventLog1.Source = "HAClientFileManagerService";
            eventLog1.Log = "HAClientFileManagerService";
        }
		/**
		@brief 서비스 시작.
		 */
        protected override void OnStart(string[] args)
        {
		
			var LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            LOG.Debug("OnStart--------------");
            eventLog1.WriteEntry("In OnStart");

            // Start runs on a thread-pool task, so OnStart returns without waiting for it to
            // finish.
            Task.Factory.StartNew(() =>
            {
                RecFileRecoveryController.Inst.Start();
            });
        }
		/**
		@brief 서비스 중지.
		 */
        protected override void OnStop()
        {
		
            eventLog1.WriteEntry("In onStop.");

            RecFileRecoveryController.Inst.Dispose();
        }
    }
}
