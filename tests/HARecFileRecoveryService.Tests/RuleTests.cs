/*
 * These facts check single rules of the service: window search, saving names, drive checks, the
 * watchdog, queue order, error mapping, SocketData and iniLoader. Most of them call the service's
 * types directly instead of waiting for the running pair. Foreign is a serializable type that no
 * part of the service uses. Its OnDeserialized hook raises a static flag, so a fact can tell
 * whether a deserializer built it or refused it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using HAUtility.DataDefinition;
using Xunit;
using static HARecFileRecoveryService.Tests.ServiceFixture;
using Step = HARecFileRecoveryService.RecoveryScheduler.SchedulerStep;
using UiType = HAUtility.DataDefinition.RECFILERECOVERY_PIPE_MESSAGE_TYPE;
using Err = HARecFileRecoveryService.HARecFileRecoveryServiceErrorString;

namespace HARecFileRecoveryService.Tests
{
    /// <summary>
    /// Foreign has no data. Its only job is to report, through Built, that it was deserialized.
    /// </summary>
    [Serializable]
    public class Foreign
    {
        /// <summary>
        /// Static, so it is shared by every fact, and each user must clear it before relying on it.
        /// </summary>
        public static bool Built;

        /// <summary>
        /// BinaryFormatter calls this once it has finished building the object, so the flag is
        /// raised only by a completed deserialization.
        /// </summary>
        [System.Runtime.Serialization.OnDeserialized]
        private void Done(System.Runtime.Serialization.StreamingContext context) { Built = true; }
    }

    public class RuleTests : ServiceTest
    {
        public RuleTests(ServiceFixture fx) : base(fx) { }

        /// <summary>
        /// Gives the standby names of the files that GetRecFiles finds on the standby's address for
        /// the window, in the order it returns them.
        /// </summary>
        private string[] Search(string from, string to)
        {
            return RecFileManager.Inst.GetRecFiles(new RecoveryInfo { ip = StandbyIp, sDate = from, eDate = to }).Select(f => f.standbyName).ToArray();
        }

        /// <summary>
        /// The text of every FAIL message the UI has received so far, in the order it arrived.
        /// </summary>
        private string[] UiFailures()
        {
            return fx.UiMessagesOf(UiType.RECFILERECOVERY_STATUS_FAIL).Select(m => m.GetMessage()).ToArray();
        }

        [Fact]
        public void WindowSearchTakesFilesByDateFolderAndNameAndTheFileThatReachesIn()
        {
            // This file ends at 23:59 on the day before, so it must be left out.
            fx.MakeNmd("scan", "20200201", "CAM01_235000000", "20200201235900", 200);
            // Named 00:05 and reaching to 00:15, this file starts before the window's 00:10 start,
            // so it is taken because it reaches in.
            string reaching = fx.MakeNmd("scan", "20200202", "CAM01_000500000", "20200202001500", 200);
            string inside1 = fx.MakeNmd("scan", "20200202", "CAM01_001000000", "20200202001900", 200);
            string inside2 = fx.MakeNmd("scan", "20200202", "CAM02_002000000", "20200202002500", 200);
            // Starts at 00:35, after the window's 00:30 end.
            fx.MakeNmd("scan", "20200202", "CAM01_003500000", "20200202003900", 200);
            // The next three files have times inside the window, but a non-digit time, a non-digit
            // date folder and a name with no prefix and underscore keep each of them out.
            fx.MakeNmd("scan", "20200202", "CAM01_00200000x", "20200202002000", 200);
            fx.MakeNmd("scan", "2020020x", "CAM01_002000000", "20200202002000", 200);
            fx.MakeNmd("scan", "20200202", "002000000", "20200202002000", 200);

            Assert.Equal(new[] { reaching, inside1, inside2 }, Search("20200202001000000", "20200202003000000"));
            // Reversed bounds give the same files, so the search puts the two bounds in order
            // itself.
            Assert.Equal(new[] { reaching, inside1, inside2 }, Search("20200202003000000", "20200202001000000"));
            // With a start of 00:19:30, "reaching" ends at 00:15 and inside1 at 00:19, so only
            // inside2 is left.
            Assert.Equal(new[] { inside2 }, Search("20200202001930000", "20200202003000000"));
        }

        [Fact]
        public void SavingNameTakesRecIdOnADriveWithRoom()
        {
            // Only the file name's first letter changes, from C to R. The folder stays as it is.
            Assert.Equal("/:/F/cam/20200101/RAM01_100000000.nmd", RecFileManager.Inst.GetSavingFullName("/:/F/cam/20200101/CAM01_100000000.nmd"));
            string msInfo = File.ReadAllText(HAUtility.HAEnvironment.PATH_MSINFO);
            try
            {
                // A RecoveryDrive of Q,/ in MSINFO gives the same saving name.
                File.WriteAllText(HAUtility.HAEnvironment.PATH_MSINFO, "[Record]\nRecoveryDrive=Q,/\n");
                Assert.Equal("/:/F/cam/20200101/RAM01_100000000.nmd", RecFileManager.Inst.GetSavingFullName("/:/F/cam/20200101/CAM01_100000000.nmd"));
            }
            finally
            {
                File.WriteAllText(HAUtility.HAEnvironment.PATH_MSINFO, msInfo);
            }

            RecoveryConfigurationHandler config = RecoveryConfigurationHandler.GetInstance();
            long room = config.MIN_HARD_SPACE;
            // No drive can have long.MaxValue bytes free, so no saving name is found and the
            // result is null. The configuration is a shared instance, so the value is put back in
            // finally.
            config.MIN_HARD_SPACE = long.MaxValue;
            try
            {
                Assert.Null(RecFileManager.Inst.GetSavingFullName("/:/F/cam/20200101/CAM01_100000000.nmd"));
            }
            finally
            {
                config.MIN_HARD_SPACE = room;
            }
        }

        /// <summary>
        /// Writes MSINFO and enables the active, which must reach IDLE and then drop to NONE within
        /// 40 s. A step that never reaches NONE means the drive check let the recovery through.
        /// </summary>
        private void Enable(string msInfo)
        {
            File.WriteAllText(HAUtility.HAEnvironment.PATH_MSINFO, msInfo);
            Assert.True(fx.HAServer.Command("enable " + ActiveIp));
            Assert.True(Wait(() => fx.Step == Step.IDLE, 10));
            Assert.True(Wait(() => fx.Step == Step.NONE, 40), "the drive check passed");
        }

        [Fact]
        public void DriveChecksStopTheRecoveryAndTellTheUiOnce()
        {
            string msInfo = File.ReadAllText(HAUtility.HAEnvironment.PATH_MSINFO);
            RecoveryConfigurationHandler config = RecoveryConfigurationHandler.GetInstance();
            long room = config.MIN_HARD_SPACE;
            // The active is disabled first, so the window below stays queued until each broken
            // drive setting is in place.
            Assert.True(fx.HAServer.Command("disable " + ActiveIp));
            Assert.True(Wait(() => fx.Step == Step.NONE, 10));
            fx.SetWindow("20200301100000000", "20200301110000000");
            try
            {
                // The same missing drive is hit twice, but it must be reported to the UI only
                // once.
                Enable("[Record]\nRecoveryDrive=Q\n");
                Enable("[Record]\nRecoveryDrive=Q\n");
                // The original drive with an impossible free-space minimum yields ERR_HDD_FULL,
                // and an empty RecoveryDrive yields ERR_DRIVE_SETTINGINFO.
                config.MIN_HARD_SPACE = long.MaxValue;
                Enable(msInfo);
                config.MIN_HARD_SPACE = room;
                Enable("[Record]\nRecoveryDrive=\n");
                Assert.Equal(new[] { Err.ERR_NOTEXIST_DRIVE, Err.ERR_HDD_FULL, Err.ERR_DRIVE_SETTINGINFO }, UiFailures());
                // The window stays queued through every drive failure.
                Assert.Equal(1, RecFileRecoveryList.Inst.GetCount());
            }
            finally
            {
                config.MIN_HARD_SPACE = room;
                File.WriteAllText(HAUtility.HAEnvironment.PATH_MSINFO, msInfo);
                fx.HAServer.Command("enable " + ActiveIp);
            }
            // No files were made for 2020-03-01, so once the settings are good the window is
            // dropped with ERR_NOTEXIST_FILES.
            Assert.True(Wait(fx.RecoveryDone, 30), "the window without files was not dropped");
            Assert.Equal(Err.ERR_NOTEXIST_FILES, UiFailures().Last());
        }

        [Fact]
        public void WatchdogResumesAStalledTransfer()
        {
            string file = fx.MakeNmd("stall", "20200105", "CAM01_100500000", "20200105101000", 60 * 1024 * 1024);
            fx.SetWindow("20200105100000000", "20200105102000000");
            Assert.True(Wait(() => fx.Step == Step.RECFILE_TRANLATION, 30), "no transfer");
            // While frozen, the standby stops answering, so the transfer stalls.
            fx.FreezeStandby(true);
            try
            {
                // Five seconds short of SocketDef.TIMEOUT the step is still the transfer. Within
                // the next 15 s the watchdog must move it on.
                Thread.Sleep(SocketDef.TIMEOUT - 5000);
                Assert.Equal(Step.RECFILE_TRANLATION, fx.Step);
                Assert.True(Wait(() => fx.Step != Step.RECFILE_TRANLATION, 15), "the watchdog did not fire");
                // Active and standby share this disk: the partial copy would be listed as a file of the window.
                File.Delete(Recovered(file));
            }
            finally
            {
                // After the standby thaws, the recovery must go on to a byte-identical copy within
                // 90 s.
                fx.FreezeStandby(false);
            }
            Assert.True(Wait(fx.RecoveryDone, 90), "the recovery did not go on");
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Recovered(file)));
        }

        [Fact]
        public void RecoveryListKeepsTheCurrentEntryUntilItEnds()
        {
            // A fresh list leaves the service's own RecFileRecoveryList.Inst untouched.
            RecFileRecoveryList list = new RecFileRecoveryList();
            list.Add("127.0.0.2", "1", "2", 0);
            list.Add("127.0.0.3", "3", "4", 0);
            list.Add("127.0.0.4", "5", "6", 0);
            // Pop does not remove the entry: it returns the current one until that entry ends.
            Assert.Same(list.Pop(), list.Pop());
            Assert.Equal("127.0.0.2", list.Pop().ip);
            // RemoveCurrentInfo and ProcSuccess each end the current entry, so the next Pop moves
            // on to the next address.
            list.RemoveCurrentInfo();
            Assert.Equal("127.0.0.3", list.Pop().ip);
            list.ProcSuccess();
            Assert.Equal("127.0.0.4", list.Pop().ip);
            list.ProcSuccess();
            // Once all three entries have ended, Pop gives null and the count is 0.
            Assert.Null(list.Pop());
            Assert.Equal(0, list.GetCount());
        }

        [Fact]
        public void ErrorStringsMapToTheirErrors()
        {
            // These nine errors must each reach the UI as a FAIL message.
            string[] shown = { Err.ERR_NOTEXIST_FILE, Err.ERR_NOTEXIST_FILES, Err.ERR_FILE_OPEN, Err.ERR_FILE_DELETE, Err.ERR_FILE_CREATE,
                               Err.ERR_DRIVE_SETTINGINFO, Err.ERR_NOTEXIST_DRIVE, Err.ERR_HDD_FULL, Err.ERR_TRANSLATION_DISCONNECTED };
            RecoveryScheduler scheduler = new RecoveryScheduler();
            // Each error is passed in lower case, yet the UI gets the constant's own text, so
            // matching ignores case. ERR_NO_RESPONSE, ERR_ETC and an unknown string add no UI
            // failure by the time the nine have arrived.
            foreach (string error in shown.Concat(new[] { Err.ERR_NO_RESPONSE, Err.ERR_ETC, "ERR_UNKNOWN" }))
            {
                scheduler.Error(error.ToLowerInvariant(), new RecFileInfo());
            }
            Assert.True(Wait(() => UiFailures().Length == shown.Length, 5));
            Assert.Equal(shown, UiFailures());
            // All eleven constants must be different strings, or the comparison above could pass
            // by chance.
            Assert.Equal(11, new[] { shown, new[] { Err.ERR_NO_RESPONSE, Err.ERR_ETC } }.SelectMany(e => e).Distinct().Count());
            // ERR_NO_RESPONSE instead sends exactly one NORESPONSE event to the HA server.
            Assert.True(Wait(() => fx.HAMessagesOf(HAUtility.HAEnvironment.HA_EVENT_RECOVERY_ACTIVE_FAIL_NORESPONSE).Count == 1, 5));
        }

        [Fact]
        public void SocketDataRoundTripsAndRefusesForeignTypes()
        {
            RecFileInfoList list = new RecFileInfoList { new RecFileInfo { standbyName = "a.nmd", fileSize = 7 } };
            list.stateInfo = StateInfo.state.STOP;
            // The round trip keeps the command byte, the list's stateInfo and its items.
            SocketData back = SocketData.Deserialize(new SocketData((byte)SocketController.SOKDET_RES_MSG.RES_RECFILES_INFO_REQ, list).Serialize());
            Assert.Equal((byte)SocketController.SOKDET_RES_MSG.RES_RECFILES_INFO_REQ, back.command);
            RecFileInfoList got = (RecFileInfoList)back.data;
            Assert.Equal(StateInfo.state.STOP, got.stateInfo);
            Assert.Equal("a.nmd", got.Single().standbyName);

            // A payload of a type the service does not know, and bytes that are no stream at all,
            // both give null rather than an exception.
            Assert.Null(SocketData.Deserialize(new SocketData(1, new Foreign()).Serialize()));
            Assert.Null(SocketData.Deserialize(new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void IniLoaderGetsSetsAndDeletes()
        {
            // The loader is given a backslash path, while the append below writes through a
            // forward-slash path, and both must reach the same file.
            string path = fx.Root.Replace('/', '\\') + "\\loader.ini";
            iniLoader ini = new iniLoader(path);
            // A missing file or key reads as an empty string.
            Assert.Equal("", ini.Get("Record", "RecoveryDrive"));

            ini.Set("Record", "RecoveryDrive", "D");
            ini.Set("Other", "RecoveryDrive", "E");
            // Section and key names match regardless of case, so F overwrites D, while the same
            // key in Other stays E.
            ini.Set("record", "RECOVERYDRIVE", "F");
            Assert.Equal("F", ini.Get("RECORD", "recoverydrive"));
            Assert.Equal("E", ini.Get("Other", "RecoveryDrive"));

            // Spaces around the key and the value are trimmed, so "  Key =  a value  " reads as "a
            // value".
            File.AppendAllText(fx.Root + "/loader.ini", "[Spaced]\n  Key =  a value  \n");
            Assert.Equal("a value", ini.Get("Spaced", "Key"));

            // Delete removes the key from its own section only.
            ini.Delete("Record", "RecoveryDrive");
            Assert.Equal("", ini.Get("Record", "RecoveryDrive"));
            Assert.Equal("E", ini.Get("Other", "RecoveryDrive"));
        }
    }
}
