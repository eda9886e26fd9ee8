/*
 * Reads one file in socket-sized pieces: Init releases any open file, Open opens a file for
 * reading, and each Read call fills a RecFileTranslationData with the next chunk. The stream and
 * reader are static, so every instance, Inst included, works on the same single open file.
 */
using System;
using System.Reflection;
using System.IO;
using HAUtility.DataDefinition;
using log4net;

namespace HARecFileRecoveryService
{
    public class SendFileController
    {
        private readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod()
            .DeclaringType);

        public static readonly SendFileController Inst = new SendFileController();
           
        private static FileStream fileStream = null;
        private static BinaryReader binaryReader = null;

        public SendFileController()
        {
        }

        public void Init()
        {
            if (null != fileStream)
            {
                fileStream.Flush();
                fileStream.Close();
                fileStream = null;
            }
            if (null != binaryReader)
            {
                binaryReader.Close();
                binaryReader = null;
            }                        
        }

        public bool Open(string file)
        {
            try
            {
                // FileShare.Read lets other readers open the file at the same time but refuses
                // writers while it is open. Call Init first so that an earlier file is released.
                fileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                binaryReader = new BinaryReader(fileStream);
            }
            catch (Exception e)
            {
                LOG.Debug("[OpenFileHandler] ERROR - FileStream Create Fail : " + e.Message);
                return false;
            }
            return true;
        }

        public string Read(RecFileTranslationData dest, ref int nRead)
        {
            string res = "";
            try 
            {
                byte[] data = new byte[SocketDef.SOCKETBUFFER_SIZE];

                // Reads at most SOCKETBUFFER_SIZE bytes, and at end of file nRead is 0 and buff
                // becomes empty. Example: 300 bytes left with a larger buffer gives nRead 300, a
                // 300-byte buff and translationLength grown by 300. An empty result means success;
                // otherwise the exception message comes back, including when no file is open.
                nRead = binaryReader.Read(data, 0, data.Length);
                dest.buff = new byte[nRead];
                Buffer.BlockCopy(data, 0, dest.buff, 0, nRead);
                dest.buffSize = nRead;
                dest.translationLength += nRead;
            }
            catch (Exception e)
            {
                LOG.Debug(String.Format("[SendFileController.Read] ERROR!! Standby[{0}] Active[{1}] Err[{2}] Exception[{3}] Stack[{4}]", dest.standbyName, dest.activeName, dest.err, e.Message, e.StackTrace));
                res = e.Message;
                return res;
            }
            return res;            
        }
    }
}
