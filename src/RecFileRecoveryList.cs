using System.Collections.Generic;
using System.Reflection;
using HAUtility.DataDefinition;
using log4net;

namespace HARecFileRecoveryService
{
    /// <summary>
    /// Recovery windows still to be recovered, oldest first. The first entry is the one being
    /// worked on: Pop returns it and leaves it in place until RemoveCurrentInfo or ProcSuccess.
    /// </summary>
    public class RecFileRecoveryList
    {
        public static readonly RecFileRecoveryList Inst = new RecFileRecoveryList();
        private readonly ILog LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private readonly List<RecoveryInfo> list = new List<RecoveryInfo>();

        /// <summary>Adds the window from failTime to recoveryTime served by the standby ip.</summary>
        public void Add(string ip, string failTime, string recoveryTime, int n)
        {
            lock (list)
            {
                list.Add(new RecoveryInfo() { ip = ip, sDate = failTime, eDate = recoveryTime });
                LOG.Debug("[RecFileRecoveryList][Add] Ip:" + ip + ", " + failTime + " ~ " + recoveryTime);
            }
        }

        /// <summary>Takes a window that the HA system has written to Redis since the last look.</summary>
        public void RefreshList()
        {
            RecFileRecoveryController.Inst.UpdateRedisRecoveryInfo();
        }

        public int GetCount()
        {
            lock (list)
            {
                return list.Count;
            }
        }

        public RecoveryInfo Pop()
        {
            lock (list)
            {
                return 0 < list.Count ? list[0] : null;
            }
        }

        /// <summary>Drops the current window: it has no files.</summary>
        public void RemoveCurrentInfo()
        {
            lock (list)
            {
                if (0 < list.Count) list.RemoveAt(0);
            }
        }

        /// <summary>Ends the current window: all its files are recovered.</summary>
        public void ProcSuccess()
        {
            RemoveCurrentInfo();
        }
    }
}
