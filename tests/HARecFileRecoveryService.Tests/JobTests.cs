/*
 * These facts drive a running active and standby pair of the recovery service from outside. Reply
 * plays the active's side of the socket protocol: it sends one request to the standby through
 * SocketSender and blocks until OnReceiveSocketSender hands back the answer. The other facts set a
 * recovery window through the fixture, then poll with Wait until the scheduler step, the recovered
 * files, the Redis hashes, the HA events or the UI pipe messages show the expected outcome. Facts
 * that change shared state, such as STANDBY_STATE, a client configuration file or an HA disable,
 * put it back in a finally block so that a failed assertion does not leave it changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Reflection;
using System.Threading;
using HAUtility.DataDefinition;
using Xunit;
using static HARecFileRecoveryService.Tests.ServiceFixture;
using Step = HARecFileRecoveryService.RecoveryScheduler.SchedulerStep;
using UiType = HAUtility.DataDefinition.RECFILERECOVERY_PIPE_MESSAGE_TYPE;

namespace HARecFileRecoveryService.Tests
{
    /// <summary>Catches the one answer that SocketSender hands on, as the active's controller does.</summary>
    internal class Reply : ISocketListener
    {
        /// <summary>
        /// Set once the answer has been stored. Request waits on it for at most 10 seconds.
        /// </summary>
        private readonly ManualResetEvent done = new ManualResetEvent(false);
        private SocketData data;
        /// <summary>
        /// The StateObject's sumLength, kept so that Request can tell an empty answer from a real
        /// one.
        /// </summary>
        private long length;

        /// <summary>
        /// Only the sender-side callback carries answers in these facts, so this one does nothing.
        /// </summary>
        public void OnReceiveSocketListener(StateObject stateObject) { }

        /// <summary>
        /// data and length are stored before done is set, because Request reads them as soon as
        /// WaitOne returns.
        /// </summary>
        public void OnReceiveSocketSender(StateObject stateObject)
        {
            data = SocketData.Deserialize(stateObject.buffer);
            length = stateObject.sumLength;
            done.Set();
        }

        /// <summary>
        /// A fresh Reply for each call gives each request its own event. Send must return null or
        /// an empty string, and the answer must carry the same command byte that was sent.
        /// </summary>
        public static SocketData Request(SocketController.SOKDET_REQ_MSG cmd, object request)
        {
            Reply reply = new Reply();
            Assert.True(string.IsNullOrEmpty(new SocketSender(reply).Send(StandbyIp, SocketDef.PORT_SOCKET_ACTIVETOSTANDBY, new SocketData((byte)cmd, request))));
            Assert.True(reply.done.WaitOne(10000), "no answer to " + cmd);
            Assert.Equal((byte)cmd, reply.data.command);
            Assert.True(reply.length > 0, "the answer to " + cmd + " was handed on as nothing");
            return reply.data;
        }

        /// <summary>Whether the standby answers a list request with anything but STOP.</summary>
        public static bool StandbyServes()
        {
            // The window's contents are never looked at, because only stateInfo is read from the
            // answer.
            RecoveryInfo window = new RecoveryInfo { ip = StandbyIp, sDate = "20200101000000000", eDate = "20200101000100000" };
            // STOP is the answer of a standby that is not serving. Any other state counts as
            // serving.
            return ((RecFileInfoList)Request(SocketController.SOKDET_REQ_MSG.REQ_RECFILES_INFO_REQ, window).data).stateInfo != StateInfo.state.STOP;
        }
    }

    /// <summary>
    /// Each fact relies on helpers from the fixture: MakeNmd creates a recording on the disk the
    /// standby serves, and Recovered gives the path where the active writes its copy.
    /// </summary>
    public class JobTests : ServiceTest
    {
        public JobTests(ServiceFixture fx) : base(fx) { }

        [Fact]
        public void StandbyServesTheFilesOfAWindowInChunks()
        {
            // 250000 bytes is large enough that the loop below must receive it in exactly 3
            // chunks.
            string file = fx.MakeNmd("serve", "20200101", "CAM01_100000000", "20200101100500", 250000);

            // The file is named 10:00:00, and the window runs from 09:59 to 10:01, so exactly this
            // one file must be listed.
            RecFileInfoList list = (RecFileInfoList)Reply.Request(SocketController.SOKDET_REQ_MSG.REQ_RECFILES_INFO_REQ,
                new RecoveryInfo { ip = StandbyIp, sDate = "20200101095900000", eDate = "20200101100100000" }).data;
            Assert.Equal(new[] { file }, list.Select(f => f.standbyName));

            // A null err means the standby accepted the file. Its info then seeds the first chunk
            // request.
            RecFileInfo info = (RecFileInfo)Reply.Request(SocketController.SOKDET_REQ_MSG.REQ_RECFILE_REQ, list[0]).data;
            Assert.Null(info.err);
            RecFileTranslationData chunk = new RecFileTranslationData(info);
            MemoryStream received = new MemoryStream();
            int chunks = 0;
            while (true)
            {
                // Each request carries the previous answer with buffIndex raised by one. The
                // standby answers buffIndex -1 once nothing is left, and every other answer must
                // carry the next index, starting at 0.
                chunk = (RecFileTranslationData)Reply.Request(SocketController.SOKDET_REQ_MSG.REQ_RECFILE_TRANSLATION, new RecFileTranslationData(chunk)).data;
                if (chunk.buffIndex == -1) break;
                Assert.Equal(chunks++, chunk.buffIndex);
                // Only buffSize bytes of buff count, since the last chunk can fill less than the
                // whole buffer.
                received.Write(chunk.buff, 0, chunk.buffSize);
                chunk.buffIndex++;
            }
            Assert.Equal(3, chunks);
            Assert.Equal(File.ReadAllBytes(file), received.ToArray());

            // The success request ends the transfer, and the standby's RECOVERY_STATUS in Redis
            // goes back to Ready.
            Reply.Request(SocketController.SOKDET_REQ_MSG.REQ_RECFILE_SUCCESS, info);
            Assert.Equal("Ready", (string)fx.Redis.HashGet(StandbyIp, "RECOVERY_STATUS"));
        }

        [Fact]
        public void StandbyClosesAConnectionThatEndsBeforeARequest()
        {
            // The count of open descriptors in the standby process is taken before the connection
            // is made.
            int fds = fx.StandbyFds();
            // This connection is opened and closed without a request ever being written.
            using (new TcpClient(StandbyIp, SocketDef.PORT_SOCKET_ACTIVETOSTANDBY)) { }
            // Within 5 s the count must fall back to the earlier value or lower, and the standby
            // must still answer a real request.
            Assert.True(Wait(() => fx.StandbyFds() <= fds, 5), "the standby holds connections that ended");
            Assert.True(Reply.StandbyServes());
        }

        [Fact]
        public void ActiveRecoversAWindowFromTheStandby()
        {
            // This file is named 09:50, before the window starts at 10:00, but reaches to 10:02,
            // so it still counts as a file of the window. "after" starts at 10:30, past the
            // window's end at 10:20, and must not be copied.
            string before = fx.MakeNmd("recover", "20200102", "CAM01_095000000", "20200102100200", 3000);
            string inside = fx.MakeNmd("recover", "20200102", "CAM01_100500000", "20200102101000", 450000);
            string after = fx.MakeNmd("recover", "20200102", "CAM01_103000000", "20200102103500", 3000);

            fx.SetWindow("20200102100000000", "20200102102000000");
            // RecoveryDone alone is not enough here: the copy of the largest file must also exist
            // before the checks run.
            Assert.True(Wait(() => File.Exists(Recovered(inside)) && fx.RecoveryDone(), 60), "the window was not recovered");

            Assert.Equal(File.ReadAllBytes(before), File.ReadAllBytes(Recovered(before)));
            Assert.Equal(File.ReadAllBytes(inside), File.ReadAllBytes(Recovered(inside)));
            Assert.False(File.Exists(Recovered(after)));
            // The completed list names the recovered paths, not the standby's paths.
            string[] completed = File.ReadAllLines(HAUtility.HAEnvironment.PATH_RECOVERY_COMPLETED);
            Assert.Contains(Recovered(before), completed);
            Assert.Contains(Recovered(inside), completed);
            // A finished recovery sets HAFailBack to Y in the record configuration and clears
            // FAILURE_TIME and RECOVERY_TIME in the active's hash.
            Assert.Equal("Y", new iniLoader(HAUtility.HAEnvironment.PATH_RECORDCONFIG).Get("RECORD_CONFIG", "HAFailBack"));
            Assert.Equal("", (string)fx.Redis.HashGet(ActiveIp, "FAILURE_TIME"));
            Assert.Equal("", (string)fx.Redis.HashGet(ActiveIp, "RECOVERY_TIME"));
            Assert.Equal("Ready", (string)fx.Redis.HashGet(ActiveIp, "RECOVERY_STATUS"));
            // Two files were recovered, so two success events are expected, against one COMPLETE
            // message for the whole window.
            Assert.Equal(2, fx.HAMessagesOf(HAUtility.HAEnvironment.HA_EVENT_RECOVERY_ACTIVE_SUCCEED).Count);
            Assert.Single(fx.UiMessagesOf(UiType.RECFILERECOVERY_PMESSAGE_STATUS_COMPLETE));
        }

        [Fact]
        public void BusyStandbyGetsNoRequestAndTheEntryStays()
        {
            string file = fx.MakeNmd("busy", "20200103", "CAM01_100500000", "20200103101000", 2000);
            // With its hash marked Active, the standby counts as busy, so the active must not ask
            // it for the file list.
            fx.Redis.HashSet(StandbyIp, "STANDBY_STATE", "Active");
            try
            {
                fx.SetWindow("20200103100000000", "20200103102000000");
                // The step stays at RECFILES_INFO_REQ for 3 s with the window still queued, and no
                // file list ever reaches the UI.
                Assert.True(Wait(() => fx.Step == Step.RECFILES_INFO_REQ, 30));
                Thread.Sleep(3000);
                Assert.Equal(Step.RECFILES_INFO_REQ, fx.Step);
                Assert.Equal(1, RecFileRecoveryList.Inst.GetCount());
                Assert.Empty(fx.UiMessagesOf(UiType.RECFILERECOVERY_PMESSAGE_RECFILESINFO_RESPONSE));
            }
            finally
            {
                // Once the standby is set back to Standby, the same queued entry must go on to a
                // full recovery.
                fx.Redis.HashSet(StandbyIp, "STANDBY_STATE", "Standby");
            }
            Assert.True(Wait(() => File.Exists(Recovered(file)) && fx.RecoveryDone(), 30), "the active did not go on");
        }

        [Fact]
        public void UiStopsATransferAndStartsItAgain()
        {
            // 60 MiB keeps the scheduler in RECFILE_TRANLATION long enough for the stop to arrive
            // mid-transfer.
            string file = fx.MakeNmd("ui", "20200104", "CAM01_100500000", "20200104101000", 60 * 1024 * 1024);
            fx.SetWindow("20200104100000000", "20200104102000000");
            Assert.True(Wait(() => fx.Step == Step.RECFILE_TRANLATION, 30), "no transfer");

            // A UI stop ends the transfer: the step becomes NONE, the UI is told
            // SCHEDULE_DISCONNECTED, and the HA server gets a STOP_USER event.
            Assert.Equal(PipeLibrary.PipeErrCode.SUCCESS, fx.SendUi(UiType.RECFILERECOVERY_PMESSAGE_STATUS_SCHEDULE_STOP));
            Assert.True(Wait(() => fx.Step == Step.NONE && fx.UiMessagesOf(UiType.RECFILERECOVERY_STATUS_SCHEDULE_DISCONNECTED).Any(), 10));
            Assert.True(Wait(() => fx.HAMessagesOf(HAUtility.HAEnvironment.HA_EVENT_RECOVERY_ACTIVE_STOP_USER).Any(), 10));
            // After a further second the step must still be NONE, and the window must still be
            // queued so that START can resume it.
            Thread.Sleep(1000);
            Assert.Equal(Step.NONE, fx.Step);
            Assert.Equal(1, RecFileRecoveryList.Inst.GetCount());
            // Active and standby share this disk: the partial copy would be listed as a file of the window.
            File.Delete(Recovered(file));

            // START runs the same window again from the queue. The result must be a complete,
            // byte-identical copy.
            Assert.Equal(PipeLibrary.PipeErrCode.SUCCESS, fx.SendUi(UiType.RECFILERECOVERY_PMESSAGE_STATUS_SCHEDULE_START));
            Assert.True(Wait(() => fx.RecoveryDone(), 120), "the recovery did not start again");
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Recovered(file)));
        }

        [Fact]
        public void HAServerDisablesAndEnablesThisClientOnly()
        {
            // Disabling some other address must leave this active's scheduler IDLE.
            Assert.True(fx.HAServer.Command("disable 127.0.0.9"));
            Thread.Sleep(1000);
            Assert.Equal(Step.IDLE, fx.Step);

            // Once the active is disabled, enabling another address must not wake it. A disable
            // that comes from the HA server is not reported to the UI as a disconnect.
            Assert.True(fx.HAServer.Command("disable " + ActiveIp));
            Assert.True(Wait(() => fx.Step == Step.NONE, 10));
            Assert.True(fx.HAServer.Command("enable 127.0.0.9"));
            Thread.Sleep(1000);
            Assert.Equal(Step.NONE, fx.Step);
            Assert.Empty(fx.UiMessagesOf(UiType.RECFILERECOVERY_STATUS_SCHEDULE_DISCONNECTED));

            Assert.True(fx.HAServer.Command("enable " + ActiveIp));
            Assert.True(Wait(() => fx.Step == Step.IDLE, 10));

            // The serialized Foreign object is handed directly to the controller's private receive
            // handler by reflection, with the byte count as the second argument.
            MemoryStream foreign = new MemoryStream();
            new BinaryFormatter().Serialize(foreign, new Foreign());
            // Built is static and another fact may already have set it, so it is cleared first. It
            // turns true only if Foreign's OnDeserialized hook runs.
            Foreign.Built = false;
            typeof(RecFileRecoveryController).GetMethod("OnReceiveRedisMessage", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(RecFileRecoveryController.Inst, new object[] { foreign.ToArray(), (int)foreign.Length });
            Assert.False(Foreign.Built, "a message of a foreign type was built");
        }

        [Fact]
        public void ConfigurationChangeSwitchesTheSchedulerMode()
        {
            // The scheduler is private, so its mode is read by reflection on each poll.
            FieldInfo field = typeof(RecFileRecoveryController).GetField("scheduler", BindingFlags.NonPublic | BindingFlags.Instance);
            Func<HAClientState> mode = () => ((RecoveryScheduler)field.GetValue(RecFileRecoveryController.Inst)).GetMode();
            string config = Path.Combine(fx.ActiveHome, HAUtility.HAEnvironment.CLIENT_CONFIGURATION_FILE_NAME);
            string text = File.ReadAllText(config);
            try
            {
                // Editing the active's configuration file must switch the scheduler to STANDBY
                // within 15 s, with no restart of the service.
                File.WriteAllText(config, text.Replace("IsActive=true", "IsActive=false"));
                Assert.True(Wait(() => mode() == HAClientState.STANDBY, 15));
            }
            finally
            {
                File.WriteAllText(config, text);
            }
            Assert.True(Wait(() => mode() == HAClientState.ACTIVE, 15));
            // After the mode is back to ACTIVE, a UI START must bring the step to IDLE.
            fx.SendUi(UiType.RECFILERECOVERY_PMESSAGE_STATUS_SCHEDULE_START);
            Assert.True(Wait(() => fx.Step == Step.IDLE, 10));
        }

        [Fact]
        public void StandbyTurnedActiveLetsGoOfItsPort()
        {
            Assert.True(Reply.StandbyServes());
            string config = Path.Combine(fx.StandbyHome, HAUtility.HAEnvironment.CLIENT_CONFIGURATION_FILE_NAME);
            string text = File.ReadAllText(config);
            try
            {
                // A standby whose configuration now says it is active must stop listening on its
                // port within 15 s.
                File.WriteAllText(config, text.Replace("IsActive=false", "IsActive=true"));
                Assert.True(Wait(() => !StandbyListens(), 15), "the standby still listens");
            }
            finally
            {
                File.WriteAllText(config, text);
            }
            // Once its configuration is restored it listens again. The test enables it on the HA
            // server before expecting it to serve a list request.
            Assert.True(Wait(StandbyListens, 15), "the standby does not listen again");
            Assert.True(fx.HAServer.Command("enable " + StandbyIp));
            Assert.True(Wait(Reply.StandbyServes, 10), "the standby does not serve again");
        }
    }
}
