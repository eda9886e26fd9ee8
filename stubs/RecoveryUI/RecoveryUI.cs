// Stand-in for the recovery UI, which can't be had. It serves the service-to-UI pipe and prints
// each message the service sends; a line "start" or "stop" on stdin sends SCHEDULE_START or
// SCHEDULE_STOP to the service. Run it with the TMPDIR of the service it talks to.
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using HAUtility.DataDefinition;
using PipeLibrary;

namespace RecoveryUI
{
    public static class Program
    {
        private static string Summary(object data)
        {
            RecFileTranslationData chunk = data as RecFileTranslationData;
            if (chunk != null) return string.Format("{0} chunk {1}, {2}/{3} bytes", chunk.standbyName, chunk.buffIndex, chunk.translationLength, chunk.fileSize);
            RecFileInfo file = data as RecFileInfo;
            if (file != null) return string.Format("{0} -> {1} ({2} bytes){3}", file.standbyName, file.activeName, file.fileSize, file.err == null ? "" : " " + file.err);
            RecFileInfoList list = data as RecFileInfoList;
            if (list != null) return string.Format("{0} file(s): {1}", list.Count, string.Join(", ", list.Select(f => Path.GetFileName(f.standbyName))));
            RecoveryInfo window = data as RecoveryInfo;
            if (window != null) return string.Format("{0} {1} ~ {2}", window.ip, window.sDate, window.eDate);
            return data == null ? "" : data.ToString();
        }

        public static void Main(string[] args)
        {
            NiwPipe pipe = new NiwPipe(PIPE_NAME.HA_REC_FILE_RECOVERY_SERVICE_TO_UI_PIPE, false, 10);
            pipe.OnReceive += bytes =>
            {
                RECFILERECOVERY_MESSAGE message = RECFILERECOVERY_MESSAGE.Deserialize(bytes);
                Console.WriteLine(string.Format("{0} {1} {2}", message.GetMessageType(), message.GetMessage(), Summary(message.GetData())));
            };
            Console.WriteLine("Recovery UI stand-in: type start or stop");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                RECFILERECOVERY_PIPE_MESSAGE_TYPE type;
                if (line.Trim() == "start") type = RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_PMESSAGE_STATUS_SCHEDULE_START;
                else if (line.Trim() == "stop") type = RECFILERECOVERY_PIPE_MESSAGE_TYPE.RECFILERECOVERY_PMESSAGE_STATUS_SCHEDULE_STOP;
                else continue;

                MemoryStream ms = new MemoryStream();
                new BinaryFormatter().Serialize(ms, RECFILERECOVERY_PIPE_MESSAGE_MANAGER.Get(type));
                Console.WriteLine(type + ": " + NiwPipe.Send(PIPE_NAME.HA_REC_FILE_RECOVERY_UI_TO_SERVICE_PIPE, ms.ToArray()));
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
