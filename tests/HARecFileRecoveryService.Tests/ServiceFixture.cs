/*
 * Sets up one shared environment for the service tests: a second process runs the standby service
 * under mono-service from its own copied home, while this process runs the active controller and
 * records what arrives on the UI pipe and at the HA server. The constructor goes in a fixed order:
 * build both homes, reset Redis, start the HA server, launch the standby, set HA_HOME, then wait
 * for the standby to be ready before starting the active. Tests then use the helpers to write NMD
 * files, set failure windows, send UI messages, read the recorded messages and freeze the standby.
 * ServiceTest waits for the active to be idle and clears the logs before each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using HAServer;
using HAUtility.DataDefinition;
using PipeLibrary;
using StackExchange.Redis;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HARecFileRecoveryService.Tests
{
    /// <summary>
    /// One service of each kind: this process runs the ACTIVE (127.0.0.1) as the service does, a
    /// second process runs the STANDBY (127.0.0.2) under mono-service. Both reach Redis and the HA
    /// server through the HA server stand-in; this process also plays the recovery UI.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// These addresses also serve as the Redis hash keys for each side.
        /// </summary>
        public const string ActiveIp = "127.0.0.1", StandbyIp = "127.0.0.2";
        public readonly string Root, ActiveHome, StandbyHome, RecordFolder;
        public readonly HAServerStandIn HAServer;
        public readonly IDatabase Redis;
        /// <summary>
        /// Callbacks add to both lists from other threads, so every access locks the list itself.
        /// </summary>
        private readonly List<RECFILERECOVERY_MESSAGE> uiMessages = new List<RECFILERECOVERY_MESSAGE>();
        private readonly List<REDIS_MESSAGE> haMessages = new List<REDIS_MESSAGE>();
        private readonly Process standby;

        public ServiceFixture()
        {
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "stubs", "home"))) repo = Path.GetDirectoryName(repo);
            // Eight hex digits of a GUID give each run its own temp root.
            Root = Path.Combine(Path.GetTempPath(), "HARecTest" + Guid.NewGuid().ToString("N").Substring(0, 8));
            string folderName = Path.GetFileName(Root);
            RecordFolder = "/:/" + folderName;
            int redisPort = int.Parse(Environment.GetEnvironmentVariable("REDIS_PORT") ?? "6379");
            // Both homes are rewritten to point at this port, so the active and the standby reach
            // the same HA server.
            int haPort = FreePort();

            ActiveHome = MakeHome(repo, "active", folderName, haPort);
            StandbyHome = MakeHome(repo, "standby", folderName, haPort);

            Redis = ConnectionMultiplexer.Connect("127.0.0.1:" + redisPort).GetDatabase();
            // Clears keys left by earlier runs, then sets the standby's STANDBY_STATE before that
            // process starts.
            Redis.KeyDelete(new RedisKey[] { ActiveIp, StandbyIp, ActiveIp + "\\MSInfo.ini" });
            Redis.HashSet(StandbyIp, "STANDBY_STATE", "Standby");

            HAServer = new HAServerStandIn("127.0.0.1", haPort, redisPort);
            // The handler is attached before Start, so no early message is lost.
            HAServer.Received += m => { lock (haMessages) haMessages.Add(m); };
            HAServer.Start();

            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(StandbyHome, "lock") + " HARecFileRecoveryService.exe")
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // HA_HOME and TMPDIR point the child at the standby home, so its config and lock file
            // are kept apart from the active's.
            start.EnvironmentVariables["HA_HOME"] = StandbyHome;
            start.EnvironmentVariables["TMPDIR"] = StandbyHome;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            standby = Process.Start(start);
            // The redirected output is read with an empty handler so the child's stdout stays
            // drained.
            standby.OutputDataReceived += (s, e) => { };
            standby.BeginOutputReadLine();

            // This must happen before StartActive is compiled (see its summary).
            Environment.SetEnvironmentVariable("HA_HOME", ActiveHome);
            Environment.SetEnvironmentVariable("TMPDIR", ActiveHome);
            // This process acts as the recovery UI, and every payload on the service-to-UI pipe is
            // deserialized into uiMessages.
            NiwPipe ui = new NiwPipe(PIPE_NAME.HA_REC_FILE_RECOVERY_SERVICE_TO_UI_PIPE, false, 10);
            ui.OnReceive += bytes => { lock (uiMessages) uiMessages.Add(RECFILERECOVERY_MESSAGE.Deserialize(bytes)); };

            try
            {
                // The active starts only after the standby reports Ready, so its first contact
                // finds a listening standby.
                Assert.True(Wait(() => Redis.HashGet(StandbyIp, "RECOVERY_STATUS") == "Ready", 30), "the standby did not start");
                StartActive();
                Assert.True(Wait(() => HAMessagesOf("REGISTER").Any(m => m.Id == ActiveIp), 15), "the active did not register");
            }
            catch
            {
                // xUnit does not dispose a fixture whose constructor threw, so this cleans up the
                // child process and folders before rethrowing.
                Dispose();
                throw;
            }
        }

        /// <summary>Apart from the constructor: Mono builds the singletons when it compiles a method
        /// that names them, and HA_HOME must be set by then.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void StartActive()
        {
            RecFileRecoveryController.Inst.Start();
        }

        private static int FreePort()
        {
            // Binding to port 0 lets the OS pick a free port, which is read back and then released
            // for the HA server.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private string MakeHome(string repo, string side, string folderName, int haPort)
        {
            string home = Path.Combine(Root, side);
            string sample = Path.Combine(repo, "stubs", "home", side);
            foreach (string file in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                // Appends the file's path relative to the sample, which keeps the subfolder
                // layout.
                string target = home + file.Substring(sample.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // For example, with haPort 41234 "ServerPort=6379" becomes "ServerPort=41234"; the
                // folder name is also swapped so the service records into RecordFolder.
                File.WriteAllText(target, File.ReadAllText(file)
                    .Replace("ServerPort=6379", "ServerPort=" + haPort)
                    .Replace("RECVERY_FOLDER_NAME=HARecordData", "RECVERY_FOLDER_NAME=" + folderName));
            }
            return home;
        }

        public static bool Wait(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The condition is polled every 100 ms and the method returns true as soon as it
            // holds. It returns false only after a failed check past the deadline.
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>Writes an NMD file whose header says it lasts until lastFrame (UTC).</summary>
        public string MakeNmd(string camera, string date, string name, string lastFrame, int size)
        {
            string folder = Path.Combine(RecordFolder, camera, date);
            Directory.CreateDirectory(folder);
            byte[] bytes = new byte[size];
            // Seeding with size makes files of equal size start with identical bytes; size must be
            // at least 16 for the CopyTo below.
            new Random(size).NextBytes(bytes);
            DateTime t = DateTime.ParseExact(lastFrame, "yyyyMMddHHmmss", null);
            // Bytes 12 to 15 receive lastFrame as seconds since 1970 in machine byte order, so
            // "19700101000100" stores 60.
            BitConverter.GetBytes((int)(t - new DateTime(1970, 1, 1)).TotalSeconds).CopyTo(bytes, 12);
            string path = Path.Combine(folder, name + ".nmd");
            File.WriteAllBytes(path, bytes);
            return path;
        }

        public static string Recovered(string path)
        {
            // Swaps the name's first character for R, so "A0001.nmd" maps to "R0001.nmd" in the
            // same folder.
            return Path.Combine(Path.GetDirectoryName(path), "R" + Path.GetFileName(path).Substring(1));
        }

        public void SetWindow(string failTime, string recoveryTime)
        {
            // Records a failure window on the active's hash and names the standby as its
            // replacement.
            Redis.HashSet(ActiveIp, new[] { new HashEntry("FAILURE_TIME", failTime), new HashEntry("RECOVERY_TIME", recoveryTime), new HashEntry("REPLACE", StandbyIp) });
        }

        public RecoveryScheduler.SchedulerStep Step { get { return RecFileRecoveryController.Inst.GetStep(); } }

        public bool RecoveryDone()
        {
            // Done only when the scheduler is idle and the recovery list is empty.
            return Step == RecoveryScheduler.SchedulerStep.IDLE && RecFileRecoveryList.Inst.GetCount() == 0;
        }

        public void ClearMessages()
        {
            lock (uiMessages) uiMessages.Clear();
            lock (haMessages) haMessages.Clear();
        }

        public List<RECFILERECOVERY_MESSAGE> UiMessagesOf(RECFILERECOVERY_PIPE_MESSAGE_TYPE type)
        {
            lock (uiMessages) return uiMessages.Where(m => m.GetMessageType() == type).ToList();
        }

        public List<REDIS_MESSAGE> HAMessagesOf(string typeOrMessage)
        {
            // Matches on either the type or the message text, and skips messages without a
            // recoveryMessage.
            lock (haMessages) return haMessages.Where(m => m.recoveryMessage != null &&
                (m.recoveryMessage.type == typeOrMessage || m.recoveryMessage.message == typeOrMessage)).ToList();
        }

        public PipeErrCode SendUi(RECFILERECOVERY_PIPE_MESSAGE_TYPE type)
        {
            MemoryStream ms = new MemoryStream();
            // The message from the manager is serialized with BinaryFormatter and sent on the
            // UI-to-service pipe, and the pipe's error code is returned.
            new BinaryFormatter().Serialize(ms, RECFILERECOVERY_PIPE_MESSAGE_MANAGER.Get(type));
            return NiwPipe.Send(PIPE_NAME.HA_REC_FILE_RECOVERY_UI_TO_SERVICE_PIPE, ms.ToArray());
        }

        public int StandbyFds()
        {
            // Counts entries under /proc/<pid>/fd, the standby's open descriptors, so this works
            // only on Linux.
            return Directory.GetFileSystemEntries("/proc/" + standby.Id + "/fd").Length;
        }

        /// <summary>Whether the standby takes a connection on its port.</summary>
        public static bool StandbyListens()
        {
            try
            {
                // Any accepted connection counts as listening, and it is closed at once.
                using (new TcpClient(StandbyIp, SocketDef.PORT_SOCKET_ACTIVETOSTANDBY)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Freezes (SIGSTOP) or thaws (SIGCONT) the standby process.</summary>
        public void FreezeStandby(bool freeze)
        {
            // Waiting for kill to exit makes the signal land before the caller continues.
            Process.Start("kill", (freeze ? "-STOP " : "-CONT ") + standby.Id).WaitForExit();
        }

        public void Dispose()
        {
            // RecordFolder lies outside Root, so it is deleted separately, and IOExceptions are
            // ignored so cleanup finishes.
            RecFileRecoveryController.Inst.Dispose();
            if (!standby.HasExited) standby.Kill();
            try { Directory.Delete(RecordFolder, true); } catch (IOException) { }
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>Each test starts with the active idle and no messages seen.</summary>
    [Collection("Service")]
    public abstract class ServiceTest
    {
        protected readonly ServiceFixture fx;

        protected ServiceTest(ServiceFixture fx)
        {
            this.fx = fx;
            // Allows up to 60 s for a previous test's recovery to drain before this one starts.
            Assert.True(ServiceFixture.Wait(fx.RecoveryDone, 60), "the active is not idle");
            fx.ClearMessages();
        }
    }

    /// <summary>
    /// Binds the "Service" collection to ServiceFixture, so all ServiceTest subclasses share one
    /// fixture instance.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
