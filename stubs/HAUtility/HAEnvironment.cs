// Stand-in for the maker's HAUtility library (not to be had): the HA home, its files, and the
// names of the recovery events that the service publishes to the HA server.
using System;
using System.IO;

namespace HAUtility
{
    public static class HAEnvironment
    {
        /// <summary>The HA home folder: the environment variable HA_HOME.</summary>
        public static string HA_HOME_PATH { get { return Environment.GetEnvironmentVariable("HA_HOME") ?? string.Empty; } }

        public static readonly string CLIENT_CONFIGURATION_FILE_NAME = "HAClientConfiguration.ini";
        public static readonly string RECOVERY_CONFIGURATION_FILE_NAME = "HARecFileRecovery.ini";
        /// <summary>Appended to an address, it is the Redis key of that client's MSInfo file.</summary>
        public static readonly string FILENAME_MSINFO = "\\MSInfo.ini";

        public static string RECORDINGSERVER_FOLDER { get { return Path.Combine(HA_HOME_PATH, "RecordingServer"); } }
        public static string PATH_RECORDCONFIG { get { return Path.Combine(RECORDINGSERVER_FOLDER, "RecordConfig.ini"); } }
        public static string PATH_RECOVERY_COMPLETED { get { return Path.Combine(RECORDINGSERVER_FOLDER, "RecoveryCompleted.txt"); } }
        public static string PATH_MSINFO { get { return Path.Combine(HA_HOME_PATH, "MSInfo.ini"); } }

        public static readonly string HA_EVENT_RECOVERY_ACTIVE_REQUEST = "HA_EVENT_RECOVERY_ACTIVE_REQUEST";
        public static readonly string HA_EVENT_RECOVERY_ACTIVE_SUCCEED = "HA_EVENT_RECOVERY_ACTIVE_SUCCEED";
        public static readonly string HA_EVENT_RECOVERY_ACTIVE_STOP_USER = "HA_EVENT_RECOVERY_ACTIVE_STOP_USER";
        public static readonly string HA_EVENT_RECOVERY_ACTIVE_FAIL_DISKFULL = "HA_EVENT_RECOVERY_ACTIVE_FAIL_DISKFULL";
        public static readonly string HA_EVENT_RECOVERY_ACTIVE_FAIL_DISCONNECT = "HA_EVENT_RECOVERY_ACTIVE_FAIL_DISCONNECT";
        public static readonly string HA_EVENT_RECOVERY_ACTIVE_FAIL_NORESPONSE = "HA_EVENT_RECOVERY_ACTIVE_FAIL_NORESPONSE";
        public static readonly string HA_EVENT_RECOVERY_STANDBY_FAIL_NOTEXISTFILE = "HA_EVENT_RECOVERY_STANDBY_FAIL_NOTEXISTFILE";
        public static readonly string HA_EVENT_RECOVERY_NO_SETTING_RESTORE_DISK = "HA_EVENT_RECOVERY_NO_SETTING_RESTORE_DISK";
        public static readonly string HA_EVENT_RECOVERY_COMMON_FAIL = "HA_EVENT_RECOVERY_COMMON_FAIL";
    }

    public class ErrorInfo
    {
        public string Message;

        public ErrorInfo(string message)
        {
            Message = message;
        }
    }

    public delegate void ErrorCallback(ErrorInfo errorInfo);

    public enum ModuleStatus
    {
        Stop = 0,
        Run,
        Disposed
    }

    /// <summary>Receives the messages of the HA server's channel.</summary>
    public interface IRedisListener
    {
        void OnRedisMessage(DataDefinition.REDIS_MESSAGE message);
    }
}
