/*
 * Carries a download manifest: a version, a root directory, a declared total size and the list of
 * per-file descriptors. It moves the manifest to and from a TaltatiaByteArray through the
 * ITaltatiaByteArraySerializable pair. Both directions walk the fields in the same fixed order and
 * stop at the first failing field, returning its error text wrapped with the field name; null
 * means success. ToString renders the whole manifest, each file entry included, for logging.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore;

public class ClientDownloadInfo : ITaltatiaByteArraySerializable
{
	public string Version;

	public string RootDirectory;

	public long TotalSize;

	/// <summary>
	/// Serialized through ReadListSerializable and WriteListSerializable, so each entry goes
	/// through ClientFileInfo's own byte-array methods.
	/// </summary>
	public List<ClientFileInfo> FilesToClient;

	/// <summary>
	/// Read order must mirror ToTaltatiaByteArray exactly; a field added to one side must be added to
	/// the other in the same position.
	/// </summary>
	public string FromTaltatiaByteArray(TaltatiaByteArray byteData)
	{
		string text;
		if ((text = byteData.ReadString(out Version, 0)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientDownloadInfo FromTaltatiaByteArray failed - Version");
		}
		if ((text = byteData.ReadString(out RootDirectory, 0)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientDownloadInfo FromTaltatiaByteArray failed - RootDirectory");
		}
		// TotalSize uses the variable-length long encoding on both sides, so the read and the
		// write must stay paired.
		if ((text = byteData.ReadVarLong(out TotalSize)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientDownloadInfo FromTaltatiaByteArray failed - TotalSize");
		}
		if ((text = byteData.ReadListSerializable<ClientFileInfo>(out FilesToClient, null)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientDownloadInfo FromTaltatiaByteArray failed - FilesToClient");
		}
		return null;
	}

	public string ToTaltatiaByteArray(TaltatiaByteArray byteData)
	{
		string text;
		if ((text = byteData.WriteString(Version, 0)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientDownloadInfo ToTaltatiaByteArray failed - Version");
		}
		if ((text = byteData.WriteString(RootDirectory, 0)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientDownloadInfo ToTaltatiaByteArray failed - RootDirectory");
		}
		if ((text = byteData.WriteVarLong(TotalSize)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientDownloadInfo ToTaltatiaByteArray failed - TotalSize");
		}
		if ((text = byteData.WriteListSerializable(FilesToClient)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientDownloadInfo ToTaltatiaByteArray failed - FilesToClient");
		}
		return null;
	}

	public override string ToString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		// A null list prints as an empty FilesToClient=[] instead of throwing.
		if (FilesToClient != null)
		{
			foreach (ClientFileInfo item in FilesToClient)
			{
				stringBuilder.AppendFormat(" Item=[{0}]", item);
			}
		}
		return $"ClientDownloadInfo Version=[{Version}] RootDirectory=[{RootDirectory}] TotalSize=[{TotalSize}] FilesToClient=[{stringBuilder}]";
	}
}
