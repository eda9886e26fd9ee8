/*
 * Wraps two named pipes. The constructor listens on the UI-to-service pipe and routes each
 * received byte message to the given listener's OnPipeMessage. Send serializes a message with
 * BinaryFormatter and writes it to the service-to-UI pipe.
 */
using System.Linq;
using PipeLibrary;
using HAUtility.DataDefinition;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace HARecFileRecoveryService
{
    public class PipeHandler
    {
        NiwPipe pipeFromUI = null;
        public PipeHandler(IPipeListener listener)
        {
            pipeFromUI = new NiwPipe(HAUtility.DataDefinition.PIPE_NAME.HA_REC_FILE_RECOVERY_UI_TO_SERVICE_PIPE, false, 10);
            pipeFromUI.OnReceive += new NiwPipe.ByteHandler(listener.OnPipeMessage);
        }
        public PipeErrCode Send(RECFILERECOVERY_MESSAGE msg,  bool reTry = true)
        {
            BinaryFormatter bf = new BinaryFormatter();
            var ms = new MemoryStream();
            bf.Serialize(ms, msg);

            PipeErrCode result = PipeErrCode.SUCCESS;

            // With reTry true, the loop makes up to five attempts (counts 0 to 4), each after a 10
            // ms pause, and stops at the first SUCCESS. With reTry false it makes one attempt. The
            // result of the last attempt is returned.
            int nTryCount = 0;
            do
            {
                System.Threading.Thread.Sleep(10);
                result = NiwPipe.Send(HAUtility.DataDefinition.PIPE_NAME.HA_REC_FILE_RECOVERY_SERVICE_TO_UI_PIPE, ms.ToArray());
                if (result == PipeErrCode.SUCCESS)
                {
                    break;
                }
                if (nTryCount >= 4)
                {
                    break;
                }
                nTryCount++;
            } while (reTry);

            ms.Dispose();
            ms = null;
            bf = null;

            return result;
        }
    }
}
