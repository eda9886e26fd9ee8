/*
 * Writes received file chunks to one output file through a stream and a writer held in static
 * fields shared by every instance. Callers run Init to close any previous file, Open to create the
 * target, then Write for each chunk.
 */
using System;
using HAUtility.DataDefinition;
using System.IO;

namespace HARecFileRecoveryService
{
    public class RecvFileController
    {
        private readonly log4net.ILog LOG = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region - Singleton -
        public static readonly RecvFileController Inst = new RecvFileController();
        private static FileStream fileStream = null;
        private static BinaryWriter binaryWriter = null;
        #endregion

        public RecvFileController() { }

        public void Init()
        {
            if (fileStream != null)
            {
                // Flushing and closing here pushes any still-buffered bytes of the previous file
                // to disk.
                fileStream.Flush();
                fileStream.Close();
                fileStream = null;
            }

            if (binaryWriter != null)
            {
                binaryWriter.Close();
                binaryWriter = null;
            }
        }

        public bool Open(string file)
        {
            try
            {
                // FileMode.Create truncates an existing file. Any failure, such as a missing
                // directory, makes Open return false.
                fileStream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.Write);
                binaryWriter = new BinaryWriter(fileStream);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public string Write(RecFileTranslationData buff)
        {
            // An empty string means success; otherwise the exception message is returned.
            string result = "";
            try
            {
                binaryWriter.Write(buff.buff, 0, buff.buffSize);
            }
            catch(Exception e)
            {
                result = e.Message;
                return result;
            }

            return result;
        }
    }
}
