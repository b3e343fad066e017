/*
 * Carries one loader request or response and converts it to and from a TaltatiaByteArray as a
 * fixed sequence of fields. The stream has no field tags, so FromTaltatiaByteArray and
 * ToTaltatiaByteArray must handle the same fields in the same order. Both return null on success,
 * or the first error annotated with the failing field, and stop there. LoaderByteContent is capped
 * by ValidateLoaderByteContentLength on both paths. ProxyInfo is not on the wire; the TCP client
 * fills it from AppServerConnectionTag after reading a response.
 */
using System;
using System.Text;
using SyviRo.Loader.CommunicationCore;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore
{
    public class LoaderCommData : ITaltatiaByteArraySerializable
    {
        /// <summary>
        /// 16 * 1024 * 1024 = 16,777,216 bytes. Content of exactly this length is accepted; one
        /// byte more is rejected.
        /// </summary>
        public const int MaxLoaderByteContentLength = 16 * 1024 * 1024;

        /// <summary>
        /// On a response, the value "Exception" together with a non-null MsgException makes the TCP
        /// client throw instead of returning the object.
        /// </summary>
        public string MessageType;
        public string MessageInfo;
        public byte[] LoaderByteContent;
        public System.Collections.Generic.List<CommunicationConfiguration> AppServerConnectionConfig;
        /// <summary>
        /// On responses, the TCP client passes this to ProxyInfo.FromConnectionTag and then
        /// replaces it with the result of ProxyInfo.RemoveFromConnectionTag.
        /// </summary>
        public string AppServerConnectionTag;
        public ClientLoaderInfo ClientInfo;
        public ClientFileInfo ClientFileInfo;
        public ClientDownloadInfo ClientDownloadInfo;
        public string ClientVersion;
        public ResponseMessageException MsgException;
        /// <summary>
        /// Not serialized, so its value does not survive a round trip.
        /// </summary>
        public ProxyInfo ProxyInfo;

        public LoaderCommData()
        {
        }

        /// <summary>
        /// Fills this instance in place from the current read position. On error, fields read
        /// before the failure keep their new values and the rest keep their old ones.
        /// </summary>
        public string FromTaltatiaByteArray(TaltatiaByteArray byteData)
        {
            string err;

            if ((err = byteData.ReadString(out this.MessageType)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData FromTaltatiaByteArray failed - MessageType");

            if ((err = byteData.ReadString(out this.MessageInfo)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData FromTaltatiaByteArray failed - MessageInfo");

            if ((err = byteData.ReadByteArray(out this.LoaderByteContent)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData FromTaltatiaByteArray failed - LoaderByteContent");
            // The length check runs after the array has been read, so an oversized payload fails
            // deserialization under this field's context.
            if ((err = ValidateLoaderByteContentLength(this, "LoaderByteContent")) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData FromTaltatiaByteArray failed - LoaderByteContent");

            if ((err = byteData.ReadListSerializable<CommunicationConfiguration>(out this.AppServerConnectionConfig)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData FromTaltatiaByteArray failed - AppServerConnectionConfig");

            if ((err = byteData.ReadString(out this.AppServerConnectionTag)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData FromTaltatiaByteArray failed - AppServerConnectionTag");

            if ((err = byteData.ReadTaltatiaByteArraySerializable(out this.ClientInfo)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData FromTaltatiaByteArray failed - ClientInfo");

            if ((err = byteData.ReadTaltatiaByteArraySerializable(out this.ClientFileInfo)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData FromTaltatiaByteArray failed - ClientFileInfo");

            if ((err = byteData.ReadTaltatiaByteArraySerializable(out this.ClientDownloadInfo)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData FromTaltatiaByteArray failed - ClientDownloadInfo");

            if ((err = byteData.ReadString(out this.ClientVersion)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData FromTaltatiaByteArray failed - ClientVersion");

            if ((err = byteData.ReadTaltatiaByteArraySerializable(out this.MsgException)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData FromTaltatiaByteArray failed - MsgException");

            return null;
        }

        /// <summary>
        /// Adding a field means inserting it at the same position here and in
        /// FromTaltatiaByteArray, and both peers must use the same layout.
        /// </summary>
        public string ToTaltatiaByteArray(TaltatiaByteArray byteData)
        {
            string err;

            if ((err = byteData.WriteString(this.MessageType)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData ToTaltatiaByteArray failed - MessageType");

            if ((err = byteData.WriteString(this.MessageInfo)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData ToTaltatiaByteArray failed - MessageInfo");

            // The check runs before WriteByteArray, so an oversized payload never reaches the
            // buffer. Fields written earlier stay in byteData.
            if ((err = ValidateLoaderByteContentLength(this, "LoaderByteContent")) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData ToTaltatiaByteArray failed - LoaderByteContent");
            if ((err = byteData.WriteByteArray(this.LoaderByteContent)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData ToTaltatiaByteArray failed - LoaderByteContent");

            if ((err = byteData.WriteListSerializable<CommunicationConfiguration>(this.AppServerConnectionConfig)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData ToTaltatiaByteArray failed - AppServerConnectionConfig");

            if ((err = byteData.WriteString(this.AppServerConnectionTag)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData ToTaltatiaByteArray failed - AppServerConnectionTag");

            if ((err = byteData.WriteTaltatiaByteArraySerializable(this.ClientInfo)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData ToTaltatiaByteArray failed - ClientInfo");

            if ((err = byteData.WriteTaltatiaByteArraySerializable(this.ClientFileInfo)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData ToTaltatiaByteArray failed - ClientFileInfo");

            if ((err = byteData.WriteTaltatiaByteArraySerializable(this.ClientDownloadInfo)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData ToTaltatiaByteArray failed - ClientDownloadInfo");

            if ((err = byteData.WriteString(this.ClientVersion)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData ToTaltatiaByteArray failed - ClientVersion");

            if ((err = byteData.WriteTaltatiaByteArraySerializable(this.MsgException)) != null) return TaltatiaTcpShared.FailExt(err, "LoaderCommData ToTaltatiaByteArray failed - MsgException");

            return null;
        }

        /// <summary>
        /// A null LoaderCommData counts as valid and yields null.
        /// </summary>
        public static string ValidateLoaderByteContentLength(LoaderCommData data, string context)
        {
            if (data == null)
            {
                return null;
            }

            return ValidateLoaderByteContentLength(data.LoaderByteContent, context);
        }

        /// <summary>
        /// Null or in-limit content yields null. Otherwise the result is a message such as
        /// "LoaderByteContent exceeds the safety limit of 16777216 bytes (16777217 bytes).", where
        /// a blank context falls back to "LoaderByteContent".
        /// </summary>
        public static string ValidateLoaderByteContentLength(byte[] loaderByteContent, string context)
        {
            if (loaderByteContent == null || loaderByteContent.Length <= MaxLoaderByteContentLength)
            {
                return null;
            }

            string safeContext = String.IsNullOrWhiteSpace(context) ? "LoaderByteContent" : context;
            return String.Format("{0} exceeds the safety limit of {1} bytes ({2} bytes).", safeContext, MaxLoaderByteContentLength, loaderByteContent.Length);
        }

        /// <summary>
        /// LoaderByteContent prints as its array type name, not its bytes. Configuration entries
        /// are joined as Item0=[...]Item1=[...] with no separator, and a null list prints empty.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sbAppServerConnectionConfig = new StringBuilder();
            if (this.AppServerConnectionConfig != null)
            {
                for (int i = 0; i < this.AppServerConnectionConfig.Count; i++)
                {
                    sbAppServerConnectionConfig.Append("Item");
                    sbAppServerConnectionConfig.Append(i);
                    sbAppServerConnectionConfig.Append("=[");
                    sbAppServerConnectionConfig.Append(this.AppServerConnectionConfig[i]);
                    sbAppServerConnectionConfig.Append("]");
                }
            }

            return String.Format("LoaderCommData MessageType=[{0}] MessageInfo=[{1}] LoaderByteContent=[{2}] AppServerConnectionConfig=[{3}] AppServerConnectionTag=[{4}] ClientInfo=[{5}] ClientFileInfo=[{6}] ClientDownloadInfo=[{7}] ClientVersion=[{8}] MsgException=[{9}] ProxyInfo=[{10}]",
                this.MessageType,
                this.MessageInfo,
                this.LoaderByteContent,
                sbAppServerConnectionConfig,
                this.AppServerConnectionTag,
                this.ClientInfo,
                this.ClientFileInfo,
                this.ClientDownloadInfo,
                this.ClientVersion,
                this.MsgException,
                this.ProxyInfo);
        }
    }
}
