// Stand-in for the maker's PipeLibrary (not to be had): named pipes over System.IO.Pipes. A pipe
// serves one message per client connection; Send connects, writes one message and closes.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace PipeLibrary
{
    public enum PipeErrCode
    {
        SUCCESS = 0,
        ERR_CONNECT,
        ERR_WRITE
    }

    public interface IPipeListener
    {
        void OnPipeMessage(byte[] message);
    }

    public class NiwPipe
    {
        public delegate void ByteHandler(byte[] message);
        public event ByteHandler OnReceive;

        private const int CONNECT_TIMEOUT = 50;
        private readonly string name;
        private readonly int maxInstances;

        /// <summary>Serves the named pipe on a background thread, unless isClient.</summary>
        public NiwPipe(string name, bool isClient, int maxInstances)
        {
            this.name = name;
            this.maxInstances = maxInstances;
            if (isClient) return;
            Thread server = new Thread(Serve);
            server.IsBackground = true;
            server.Start();
        }

        private void Serve()
        {
            NamedPipeServerStream next = new NamedPipeServerStream(name, PipeDirection.In, maxInstances);
            while (true)
            {
                byte[] message;
                using (NamedPipeServerStream pipe = next)
                using (MemoryStream ms = new MemoryStream())
                {
                    pipe.WaitForConnection();
                    // The next instance listens before this one closes, so a client that connects
                    // in between is served instead of dropped.
                    next = new NamedPipeServerStream(name, PipeDirection.In, maxInstances);
                    try { pipe.CopyTo(ms); }
                    catch (IOException) { continue; }
                    message = ms.ToArray();
                }
                ByteHandler handler = OnReceive;
                if (message.Length > 0 && handler != null)
                {
                    try { handler(message); }
                    catch (Exception e) { Console.Error.WriteLine("[NiwPipe] " + name + ": " + e.Message); }
                }
            }
        }

        public static PipeErrCode Send(string name, byte[] message)
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", name, PipeDirection.Out))
            {
                try { pipe.Connect(CONNECT_TIMEOUT); }
                catch (Exception) { return PipeErrCode.ERR_CONNECT; }
                try { pipe.Write(message, 0, message.Length); }
                catch (IOException) { return PipeErrCode.ERR_WRITE; }
            }
            return PipeErrCode.SUCCESS;
        }
    }
}
