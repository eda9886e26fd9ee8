/*
 * Holds a RecFileInfoList and hands its entries out one at a time from the front, in list order.
 */
using System;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using HAUtility.DataDefinition;

namespace HARecFileRecoveryService
{
    [Serializable]
    public class RecFileListManager
    {
        private RecFileInfoList fileList;

        public RecFileListManager() { }

        public void SetList(RecFileInfoList list)
        {
            fileList = null;
            // Keeps the given list itself, so each Pop also removes the entry from the caller's
            // list.
            fileList = list;
        }

        public bool IsNull()
        {
            if (fileList == null)
                return true;
            else
                return false;
        }

        public int GetCount()
        {
            // A value of -1 means no list was set, as distinct from 0 for an empty list.
            if (fileList == null)
                return -1;
            return fileList.Count;
        }

        public RecFileInfo Pop()
        {
            if (fileList == null)
                return null;

            if (0 >= fileList.Count)
                return null;

            RecFileInfo fileInfo = fileList[0];
            fileList.RemoveAt(0);
            return fileInfo;
        }
    }
}
