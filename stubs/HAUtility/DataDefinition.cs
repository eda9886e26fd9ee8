// Stand-in for the maker's HAUtility library (not to be had): the data that crosses the recovery
// socket, the UI pipe and the HA server connection, and the Redis keys and channels.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace HAUtility.DataDefinition
{
    public enum HAClientState
    {
        ACTIVE = 0,
        STANDBY
    }

    public class StateInfo
    {
        public enum state
        {
            NONE = 0,
            STOP
        }
    }

    [Serializable]
    public class RecFileInfo
    {
        public string standbyName;
        public string activeName;
        public long fileSize;
        public string err;
        public StateInfo.state stateInfo;

        public RecFileInfo() { }

        public RecFileInfo(RecFileTranslationData data)
        {
            CopyFrom(data);
        }

        protected void CopyFrom(RecFileInfo info)
        {
            standbyName = info.standbyName;
            activeName = info.activeName;
            fileSize = info.fileSize;
            err = info.err;
            stateInfo = info.stateInfo;
        }
    }

    [Serializable]
    public class RecFileInfoList : List<RecFileInfo>
    {
        public StateInfo.state stateInfo;
    }

    /// <summary>One chunk of a file: buffIndex counts the chunks, -1 marks the end of the file.</summary>
    [Serializable]
    public class RecFileTranslationData : RecFileInfo
    {
        public byte[] buff;
        public int buffSize;
        public int buffIndex;
        public long translationLength;

        public RecFileTranslationData(RecFileInfo info)
        {
            CopyFrom(info);
        }

        /// <summary>Copies everything but the chunk bytes, so the copy stays small.</summary>
        public RecFileTranslationData(RecFileTranslationData data) : this((RecFileInfo)data)
        {
            buffSize = data.buffSize;
            buffIndex = data.buffIndex;
            translationLength = data.translationLength;
        }
    }

    [Serializable]
    public class RecoveryInfo
    {
        public string ip;
        public string sDate;
        public string eDate;
    }

    public enum REDIS_MESSAGE_TYPE
    {
        RECOVERY = 0,
        HA_RECOVERY_ENABLE,
        HA_RECOVERY_DISABLE,
        HA_RECOVERY_FAILOVER_SUCCESS,
        HA_RECOVERY_FAILBACK_SUCCESS
    }

    [Serializable]
    public class RECOVERY_REDIS_MESSAGE
    {
        public string type;
        public string srcKey;
        public string destKey;
        public string message;

        public override string ToString()
        {
            return string.Format("{0}|{1}|{2}|{3}", type, srcKey, destKey, message);
        }
    }

    /// <summary>A message between a client and the HA server; Id is the client address.</summary>
    [Serializable]
    public class REDIS_MESSAGE
    {
        public string Id;
        public REDIS_MESSAGE_TYPE MessageType;
        public RECOVERY_REDIS_MESSAGE recoveryMessage;

        public REDIS_MESSAGE(string id, string key, string value, REDIS_MESSAGE_TYPE messageType,
                             string srcKey, string destKey, string message, string extra)
        {
            Id = id;
            MessageType = messageType;
        }
    }

    public static class RECFILERECOVERY_REDIS_MESSAGE_MANAGER
    {
        public static RECOVERY_REDIS_MESSAGE Get(string eventType)
        {
            return new RECOVERY_REDIS_MESSAGE { type = eventType };
        }
    }

    public enum RECFILERECOVERY_PIPE_MESSAGE_TYPE
    {
        RECFILERECOVERY_PMESSAGE_STATUS_SCHEDULE_START = 0,
        RECFILERECOVERY_PMESSAGE_STATUS_SCHEDULE_STOP,
        RECFILERECOVERY_PMESSAGE_RECFILESINFO_RESPONSE,
        RECFILERECOVERY_PMESSAGE_RECFILE_RESPONSE,
        RECFILERECOVERY_PMESSAGE_RECFILEDATA_RESPONSE,
        RECFILERECOVERY_PMESSAGE_RECFILESUCCESS_RESPONSE,
        RECFILERECOVERY_PMESSAGE_STATUS_COMPLETE,
        RECFILERECOVERY_STATUS_SCHEDULE_DISCONNECTED,
        RECFILERECOVERY_STATUS_FAIL
    }

    /// <summary>A message on the pipes between the service and the recovery UI.</summary>
    [Serializable]
    public class RECFILERECOVERY_MESSAGE
    {
        private RECFILERECOVERY_PIPE_MESSAGE_TYPE type;
        private object data;
        private string message;

        public RECFILERECOVERY_MESSAGE(RECFILERECOVERY_PIPE_MESSAGE_TYPE type)
        {
            this.type = type;
        }

        public RECFILERECOVERY_PIPE_MESSAGE_TYPE GetMessageType() { return type; }
        public object GetData() { return data; }
        public void SetData(object data) { this.data = data; }
        public string GetMessage() { return message; }
        public void SetMessage(string message) { this.message = message; }

        public static RECFILERECOVERY_MESSAGE Deserialize(byte[] bytes)
        {
            using (MemoryStream ms = new MemoryStream(bytes))
            {
                return (RECFILERECOVERY_MESSAGE)new BinaryFormatter().Deserialize(ms);
            }
        }
    }

    public static class RECFILERECOVERY_PIPE_MESSAGE_MANAGER
    {
        public static RECFILERECOVERY_MESSAGE Get(RECFILERECOVERY_PIPE_MESSAGE_TYPE type)
        {
            return new RECFILERECOVERY_MESSAGE(type);
        }
    }

    public static class PIPE_NAME
    {
        public const string HA_REC_FILE_RECOVERY_UI_TO_SERVICE_PIPE = "HARecFileRecoveryUIToService";
        public const string HA_REC_FILE_RECOVERY_SERVICE_TO_UI_PIPE = "HARecFileRecoveryServiceToUI";
    }

    /// <summary>Fields of a client's Redis hash.</summary>
    public enum REDIS_KEY_DEF
    {
        FAILURE_TIME = 0,
        RECOVERY_TIME,
        REPLACE,
        RECOVERY_STATUS,
        STANDBY_STATE
    }

    public static class REDIS_CHANNEL
    {
        public const string SERVER_TO_RECFILERECOVERY = "SERVER_TO_RECFILERECOVERY";
        public const string RECFILERECOVERY_TO_SERVER = "RECFILERECOVERY_TO_SERVER";
    }
}
