/*
 * Wraps a one-byte command and an arbitrary payload for socket transfer, converting them to and
 * from BinaryFormatter bytes. Serialize and Deserialize both return null on failure instead of
 * throwing. Deserialize installs SocketDataBinder, which resolves each type named in the stream.
 * The binder refuses types outside a fixed set of assemblies or in excluded categories, and a
 * refusal makes the whole call return null.
 */
using System;
using System.Linq;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;

namespace HARecFileRecoveryService
{
    /// <summary>
    /// SOCKET 으로 전송할 DATA 를 담는 CLASS 로 바이너리 직렬화 한다.
    /// command 와 data 값을 할당하여 SOKETCONTROLLER 로 넘김
    /// </summary>
    [Serializable()]
    public class SocketData
    {
        public byte command;
        /// <summary>
        /// Whatever is stored here must be serializable, or Serialize returns null. It must also
        /// come from an assembly the binder allows, or Deserialize on the receiving side returns
        /// null.
        /// </summary>
        public object data;

        public SocketData()
        {
        }

        public SocketData(byte cmd, object sendData)
        {
            this.command = cmd;
            this.data = sendData;
        }

        /// <summary>
        /// 직렬화 함수
        /// </summary>
        public byte[] Serialize()
        {
            IFormatter bf = new BinaryFormatter();
            MemoryStream ms = new MemoryStream();

            try
            {
                bf.Serialize(ms, this);
            }
            catch
            {
                return null;
            }

            return ms.ToArray();
        }

        /// <summary>
        /// 역직렬화 함수
        /// </summary>
        public static SocketData Deserialize(byte[] data)
        {
            IFormatter bf = new BinaryFormatter();
            bf.Binder = new SocketDataBinder();
            MemoryStream ms = new MemoryStream(data);
            SocketData Value = null;

            try
            {
                Value = (SocketData)bf.Deserialize(ms);
            }
            catch
            {
                return null;
            }

            return Value;
        }

        internal sealed class SocketDataBinder : SerializationBinder
        {
            /// <summary>
            /// Assembly simple names are compared exactly: mscorlib, HAUtility, and the assembly
            /// that defines SocketData.
            /// </summary>
            private static readonly string[] allowedAssemblies = { "mscorlib", "HAUtility", typeof(SocketData).Assembly.GetName().Name };

            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || !IsAllowed(type))
                    throw new SerializationException("Type not allowed: " + typeName);
                return type;
            }

            /// <summary>
            /// Checks recursively. For example, int[] reduces to Int32 in mscorlib and passes.
            /// List&lt;SocketData&gt; passes because both the generic type and its argument are
            /// allowed. System.Uri fails because its assembly is not listed.
            /// </summary>
            private static bool IsAllowed(Type type)
            {
                if (type.IsArray)
                    return IsAllowed(type.GetElementType());
                if (!allowedAssemblies.Contains(type.Assembly.GetName().Name))
                    return false;
                string name = type.FullName ?? type.Name;
                if (typeof(Delegate).IsAssignableFrom(type) ||
                    name.StartsWith("System.DelegateSerializationHolder") ||
                    name.StartsWith("System.Security.") ||
                    name.StartsWith("System.Runtime.Remoting."))
                    return false;
                if (type.IsGenericType)
                    return type.GetGenericArguments().All(IsAllowed);
                return true;
            }
        }
    }
}
