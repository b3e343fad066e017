using System;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore
{
    /// <summary>
    /// An exception of the server side handed back in a response (<see cref="LoaderCommData.MsgException" />):
    /// its message and full text.
    /// </summary>
    public class ResponseMessageException : ITaltatiaByteArraySerializable
    {
        public string Message;
        public string ExceptionString;

        public ResponseMessageException()
        {
        }

        public ResponseMessageException(Exception ex)
        {
            Message = ex?.Message;
            ExceptionString = ex?.ToString();
        }

        public string FromTaltatiaByteArray(TaltatiaByteArray byteData)
        {
            string err;
            if ((err = byteData.ReadString(out Message)) != null) return TaltatiaTcpShared.FailExt(err, "ResponseMessageException FromTaltatiaByteArray failed - Message");
            if ((err = byteData.ReadString(out ExceptionString)) != null) return TaltatiaTcpShared.FailExt(err, "ResponseMessageException FromTaltatiaByteArray failed - ExceptionString");
            return null;
        }

        public string ToTaltatiaByteArray(TaltatiaByteArray byteData)
        {
            string err;
            if ((err = byteData.WriteString(Message)) != null) return TaltatiaTcpShared.FailExt(err, "ResponseMessageException ToTaltatiaByteArray failed - Message");
            if ((err = byteData.WriteString(ExceptionString)) != null) return TaltatiaTcpShared.FailExt(err, "ResponseMessageException ToTaltatiaByteArray failed - ExceptionString");
            return null;
        }

        public override string ToString() => $"ResponseMessageException [{Message}]";
    }
}
