/*
 * Holds shared socket constants and the per-connection state object whose buffer the receive
 * handler deserializes.
 */
using System;
using System.Net.Sockets;

namespace HARecFileRecoveryService
{
    public class SocketDef
    {
        public SocketDef() { }

        public static readonly int SOCKETBUFFER_SIZE = 102400;          /* Socket Buffer Size 100KB */
        /// <summary>
        /// There are four ports, one per direction for socket traffic and one per direction for
        /// stream traffic. Request sends on PORT_SOCKET_ACTIVETOSTANDBY.
        /// </summary>
        public static readonly int PORT_SOCKET_ACTIVETOSTANDBY = 57001;
        public static readonly int PORT_SOCKET_STANDBYTOACTIVE = 57002;
        public static readonly int PORT_STREM_ACTIVETOSTANDBY = 57003;
        public static readonly int PORT_STREM_STANDBYTOACTIVE = 57004;
        public static readonly int REPEAT_COUNT = 3;                    /* 반복 횟수 */
        public static readonly int TIMEOUT = 30000;                     /* 제한 시간 */
    }
#region - Socket StateObject Class -
    public class StateObject
    {
        public Socket workSocket;
        /// <summary>
        /// The buffer is twice the socket buffer size, 204800 bytes, and OnReceiveSocketSender
        /// hands this whole array to SocketData.Deserialize.
        /// </summary>
        public byte[] buffer = new byte[SocketDef.SOCKETBUFFER_SIZE * 2];
        public long sumLength;

        public StateObject()
        {
        }
    }
#endregion
}
