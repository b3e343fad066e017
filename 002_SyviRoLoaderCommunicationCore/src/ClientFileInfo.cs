/*
 * Describes one file in a download manifest: it orders entries, compares timestamps with a
 * tolerance and moves the descriptor to and from a TaltatiaByteArray. CompareTo checks folder and
 * file name for case-insensitive equality, then FileSize, then FileTime through CompareFileTime;
 * FileTag never enters the comparison. FileTag is also parsed by two static helpers that split it
 * at its first '|'.
 */
using System;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore;

[Serializable]
public class ClientFileInfo : IComparable<ClientFileInfo>, ITaltatiaByteArraySerializable
{
	public string ContentFolder;

	public string FileName;

	public long FileSize;

	public DateTime FileTime;

	public string FileTag;

	/// <summary>
	/// A null other sorts this instance after it. Names that differ only by case count as equal and
	/// the comparison moves on; otherwise ordinal, case-sensitive order decides. Times within
	/// CompareFileTime's tolerance give 0.
	/// </summary>
	public int CompareTo(ClientFileInfo other)
	{
		if (other == null)
		{
			return 1;
		}
		if (!string.Equals(ContentFolder, other.ContentFolder, StringComparison.OrdinalIgnoreCase))
		{
			return string.CompareOrdinal(ContentFolder, other.ContentFolder);
		}
		if (!string.Equals(FileName, other.FileName, StringComparison.OrdinalIgnoreCase))
		{
			return string.CompareOrdinal(FileName, other.FileName);
		}
		if (FileSize != other.FileSize)
		{
			return FileSize.CompareTo(other.FileSize);
		}
		if (!CompareFileTime(FileTime, other.FileTime))
		{
			return FileTime.CompareTo(other.FileTime);
		}
		return 0;
	}

	/// <summary>
	/// Treats two times as equal when they differ by at most two whole seconds, after dropping an
	/// hour component of one or two hours. Example: a difference of 1h 0m 1.5s has Hours=1, becomes
	/// 1.5s, truncates to 1 and gives true. A 3h difference is left alone and gives false. 2.9s
	/// truncates to 2 and passes, while 3.0s fails.
	/// </summary>
	public static bool CompareFileTime(DateTime clientTime, DateTime serverTime)
	{
		TimeSpan timeSpan = clientTime - serverTime;
		int num = Math.Abs(timeSpan.Hours);
		if (num > 0 && num <= 2)
		{
			timeSpan = timeSpan.Add(new TimeSpan(-timeSpan.Hours, 0, 0));
		}
		return Math.Abs((int)(timeSpan.TotalMilliseconds / 1000.0)) <= 2;
	}

	public ClientFileInfo Clone()
	{
		ClientFileInfo clientFileInfo = new ClientFileInfo();
		clientFileInfo.ContentFolder = ContentFolder;
		clientFileInfo.FileName = FileName;
		clientFileInfo.FileSize = FileSize;
		clientFileInfo.FileTime = FileTime;
		clientFileInfo.FileTag = FileTag;
		return clientFileInfo;
	}

	public string FromTaltatiaByteArray(TaltatiaByteArray byteData)
	{
		string text;
		if ((text = byteData.ReadString(out ContentFolder, 0)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientFileInfo FromTaltatiaByteArray failed - ContentFolder");
		}
		if ((text = byteData.ReadString(out FileName, 0)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientFileInfo FromTaltatiaByteArray failed - FileName");
		}
		if ((text = byteData.ReadVarLong(out FileSize)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientFileInfo FromTaltatiaByteArray failed - FileSize");
		}
		if ((text = byteData.ReadDateTime(out FileTime)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientFileInfo FromTaltatiaByteArray failed - FileTime");
		}
		if ((text = byteData.ReadString(out FileTag, 0)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientFileInfo FromTaltatiaByteArray failed - FileTag");
		}
		return null;
	}

	public string ToTaltatiaByteArray(TaltatiaByteArray byteData)
	{
		string text;
		if ((text = byteData.WriteString(ContentFolder, 0)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientFileInfo ToTaltatiaByteArray failed - ContentFolder");
		}
		if ((text = byteData.WriteString(FileName, 0)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientFileInfo ToTaltatiaByteArray failed - FileName");
		}
		if ((text = byteData.WriteVarLong(FileSize)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientFileInfo ToTaltatiaByteArray failed - FileSize");
		}
		if ((text = byteData.WriteDateTime(FileTime)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientFileInfo ToTaltatiaByteArray failed - FileTime");
		}
		if ((text = byteData.WriteString(FileTag, 0)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ClientFileInfo ToTaltatiaByteArray failed - FileTag");
		}
		return null;
	}

	/// <summary>
	/// Returns the trimmed text after the first '|'. It returns null when the tag is empty, has no
	/// '|', starts or ends with it, or has only whitespace after it. Example: "abc|1.2 " gives
	/// "1.2".
	/// </summary>
	public static string? ExtractVendorVersionFromFileTag(string? fileTag)
	{
		if (string.IsNullOrEmpty(fileTag))
		{
			return null;
		}
		int num = fileTag.IndexOf('|');
		if (num > 0 && num < fileTag.Length - 1)
		{
			string text = fileTag.Substring(num + 1);
			if (!string.IsNullOrWhiteSpace(text))
			{
				return text.Trim();
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the text before the first '|'. A tag with no '|' or with '|' first comes back whole,
	/// and null or empty is returned as given.
	/// </summary>
	public static string? GetMD5FromFileTag(string fileTag)
	{
		if (string.IsNullOrEmpty(fileTag))
		{
			return fileTag;
		}
		int num = fileTag.IndexOf('|');
		if (num > 0)
		{
			return fileTag.Substring(0, num);
		}
		return fileTag;
	}

	public override string ToString()
	{
		return $"ClientFileInfo ContentFolder=[{ContentFolder}] FileName=[{FileName}] FileSize=[{FileSize}] FileTime=[{FileTime}] FileTag=[{FileTag}]";
	}
}
