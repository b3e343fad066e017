using System;

namespace SyviRo.Loader.CommunicationCore.Tcp.Shared
{
    /// <summary>
    /// An exception thrown on the other side of the connection. It travels as message type 3
    /// (type name, message, remote text) and is thrown again at the caller of SendWithResponse.
    /// </summary>
    public class TaltatiaTcpRemoteException : Exception
    {
        public string RemoteType { get; private set; }
        public string RemoteText { get; private set; }

        public TaltatiaTcpRemoteException(Exception e) : base(e?.Message, e)
        {
            RemoteType = e?.GetType().FullName;
            RemoteText = e?.ToString();
        }

        private TaltatiaTcpRemoteException(string remoteType, string message, string remoteText) : base(message)
        {
            RemoteType = remoteType;
            RemoteText = remoteText;
        }

        public string ToTaltatiaByteArray(out TaltatiaByteArray data)
        {
            data = TaltatiaByteArray.GetTaltatiaByteArray();
            string er;
            if ((er = data.WriteString(RemoteType)) != null) return er;
            if ((er = data.WriteString(Message)) != null) return er;
            return data.WriteString(RemoteText);
        }

        /// <summary> Reads the exception; a missing or unreadable body still gives an exception that says so. </summary>
        public static string FromTaltatiaByteArray(TaltatiaByteArray data, out TaltatiaTcpRemoteException exception)
        {
            string er = null;
            string type = null, message = null, text = null;
            if (data == null)
                er = "TaltatiaTcpRemoteException body is null";
            else if ((er = data.ReadString(out type)) == null && (er = data.ReadString(out message)) == null)
                er = data.ReadString(out text);
            if (er != null)
                message = (message ?? "Remote exception") + " (" + er + ")";
            exception = new TaltatiaTcpRemoteException(type, message, text);
            return er;
        }

        public override string ToString()
        {
            return $"TaltatiaTcpRemoteException [{RemoteType}]: {Message}\r\n--\r\n{RemoteText}";
        }
    }
}
