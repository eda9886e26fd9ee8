using System.IO;
using System.Reflection;
using HAUtility;
using log4net;

namespace HARecFileRecoveryService
{
    /// <summary>
    /// Settings of the recovery, read from the recovery configuration file in the HA home.
    /// </summary>
    public class RecoveryConfigurationHandler
    {
        private static readonly string SECTION = "Recovery";
        private static RecoveryConfigurationHandler instance = null;
        private readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>Recording folder under each drive.</summary>
        public string RECVERY_FOLDER_NAME = string.Empty;
        /// <summary>Comma list of recording file extensions, e.g. nmd,nmt.</summary>
        public string RECFILE_EXTENSION = string.Empty;
        /// <summary>Replaces the first character of a recovered file's name.</summary>
        public string RECID = string.Empty;
        /// <summary>Bytes a drive must have free to take recovered files.</summary>
        public long MIN_HARD_SPACE = 0;

        public static RecoveryConfigurationHandler GetInstance()
        {
            if (null == instance)
            {
                instance = new RecoveryConfigurationHandler();
            }
            return instance;
        }

        /// <summary>Reads the file again; the flag is not used.</summary>
        public void Load(bool flag)
        {
            iniLoader loader = new iniLoader(Path.Combine(HAEnvironment.HA_HOME_PATH, HAEnvironment.RECOVERY_CONFIGURATION_FILE_NAME));
            RECVERY_FOLDER_NAME = loader.Get(SECTION, "RECVERY_FOLDER_NAME");
            RECFILE_EXTENSION = loader.Get(SECTION, "RECFILE_EXTENSION");
            RECID = loader.Get(SECTION, "RECID");
            long.TryParse(loader.Get(SECTION, "MIN_HARD_SPACE"), out MIN_HARD_SPACE);

            LOG.Debug("[RecoveryConfigurationHandler][Load] Folder:" + RECVERY_FOLDER_NAME + ", Extension:" + RECFILE_EXTENSION + ", RecID:" + RECID + ", MinHardSpace:" + MIN_HARD_SPACE);
        }
    }
}
