/*
 * Carries one supervision-distribution message: a raw byte payload, a message type, an XML string,
 * a client file descriptor and an optional exception. SerializationInit stores the peer's
 * serialization version before reading or writing. Read and write then clamp that version to the
 * local SerializationVersion into serialVersion and process the five fields in one fixed order.
 * Each step returns null on success or an error text naming the failing field, stopping at the
 * first failure.
 */
using SyviRo.Loader.CommunicationCore.Tcp.Server;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;
using SyviRo.Loader.CommunicationCore;

namespace SyviRo.Loader.CommunicationCore
{
	/// <summary>
	/// Message body for the supervision-distribution contract. FromTaltatiaByteArray and
	/// ToTaltatiaByteArray must keep the same field order: content bytes, MessageType, CommXml,
	/// ClientFileInfo, MsgException. Changing one side alone breaks every peer.
	/// </summary>
	public class SuperVisionDistributionCommData : ITaltatiaByteArraySerializable, ITaltatiaByteArraySerializableInit
	{
		/// <summary>
		/// Highest format version this side understands; used as the upper bound when clamping the
		/// peer's version.
		/// </summary>
		public const int SerializationVersion = 3;
		/// <summary>
		/// Version announced by the other side, set through SerializationInit; it stays 0 if no int
		/// is supplied.
		/// </summary>
		public int ExternSerializationVersion;

		public string MessageType;
		/// <summary>
		/// Negotiated version, the lower of ExternSerializationVersion and SerializationVersion;
		/// the field reads and writes below do not consult it.
		/// </summary>
		private int serialVersion;
		public byte[] DistributionByteContent;

		public ResponseMessageException MsgException;

		public string CommXml;
		public ClientFileInfo ClientFileInfo;

		public SuperVisionDistributionCommData()
		{}

		public string FromTaltatiaByteArray(TaltatiaByteArray byteData)
		{
			// For example, a peer version of 2 gives 2, while a peer version of 5 is capped at 3.
			if (ExternSerializationVersion >= SerializationVersion)
			{ serialVersion = SerializationVersion; }
			else
			{ serialVersion = ExternSerializationVersion; }

			string exceptionText;

			// Each read assigns the public field directly, so after a failure the fields read so
			// far already hold the new values.
			if ((exceptionText = byteData.ReadByteArray(out DistributionByteContent)) != null)
			{ return TaltatiaTcpShared.FailExt(exceptionText, "SuperVisionDistributionCommData FromTaltatiaByteArray failed - DistributionByteContent"); }

			if ((exceptionText = byteData.ReadString(out MessageType)) != null)
			{ return TaltatiaTcpShared.FailExt(exceptionText, "SuperVisionDistributionCommData FromTaltatiaByteArray failed - MessageType"); }

			if ((exceptionText = byteData.ReadString(out CommXml)) != null)
			{ return TaltatiaTcpShared.FailExt(exceptionText, "SuperVisionDistributionCommData FromTaltatiaByteArray failed - CommXml"); }

			if ((exceptionText = byteData.ReadTaltatiaByteArraySerializable(out ClientFileInfo)) != null)
			{ return TaltatiaTcpShared.FailExt(exceptionText, "LoaderCommData FromTaltatiaByteArray failed - ClientFileInfo"); }

			if ((exceptionText = byteData.ReadTaltatiaByteArraySerializable(out MsgException)) != null)
			{ return TaltatiaTcpShared.FailExt(exceptionText, "SuperVisionDistributionCommData FromTaltatiaByteArray failed - MsgException"); }

			return null;
		}


		/// <summary>
		/// Writes in exactly the order FromTaltatiaByteArray reads.
		/// </summary>
		public string ToTaltatiaByteArray(TaltatiaByteArray byteData)
		{
			if (ExternSerializationVersion >= SerializationVersion)
			{ serialVersion = SerializationVersion; }
			else
			{ serialVersion = ExternSerializationVersion; }

			string exceptionText;

			if ((exceptionText = byteData.WriteByteArray(DistributionByteContent)) != null)
			{ return TaltatiaTcpShared.FailExt(exceptionText, "SuperVisionDistributionCommData ToTaltatiaByteArray failed - DistributionByteContent"); }

			if ((exceptionText = byteData.WriteString(MessageType)) != null)
			{ return TaltatiaTcpShared.FailExt(exceptionText, "SuperVisionDistributionCommData ToTaltatiaByteArray failed - MessageType"); }

			if ((exceptionText = byteData.WriteString(CommXml)) != null)
			{ return TaltatiaTcpShared.FailExt(exceptionText, "SuperVisionDistributionCommData ToTaltatiaByteArray failed - CommXml"); }

			if ((exceptionText = byteData.WriteTaltatiaByteArraySerializable(ClientFileInfo)) != null)
			{ return TaltatiaTcpShared.FailExt(exceptionText, "LoaderCommData ToTaltatiaByteArray failed - ClientFileInfo"); }

			if ((exceptionText = byteData.WriteTaltatiaByteArraySerializable(MsgException)) != null)
			{ return TaltatiaTcpShared.FailExt(exceptionText, "SuperVisionDistributionCommData ToTaltatiaByteArray failed - MsgException"); }

			return null;
		}


		public override string ToString()
		{
			// Prints only the payload length, or "null", instead of its bytes.
			return string.Format("SuperVisionDistributionCommData MessageType=[{0}] DistributionByteContent=[{1}]", this.MessageType, this.DistributionByteContent != null ? this.DistributionByteContent.Length.ToString() : "null");
		}

		#region ITaltatiaByteArraySerializableInit implementation

		/// <summary>
		/// Any value other than a boxed int is ignored, leaving the previous
		/// ExternSerializationVersion in place.
		/// </summary>
		public void SerializationInit(object initData)
		{
			if (initData is int)
			{
				var extVer = (int)initData;
				this.ExternSerializationVersion = extVer;
			}
		}

		#endregion
	}
}
