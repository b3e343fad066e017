/*
 * Holds a proxy host and port and serializes them for the byte-array protocol, host string first,
 * then the int port. It also stores and recovers them as PROXY_HOST and PROXY_PORT directives
 * inside a connection tag string through ClientHelper.
 */
using System;
using System.Globalization;
using SyviRo.Loader.CommunicationCore.Tcp.Shared;

namespace SyviRo.Loader.CommunicationCore;

public class ProxyInfo : ITaltatiaByteArraySerializable
{
	private const string HostDirective = "PROXY_HOST";

	private const string PortDirective = "PROXY_PORT";

	public string Host;

	public int Port;

	/// <summary>
	/// A proxy counts as usable only with a non-blank host and a port above zero.
	/// </summary>
	public bool IsValid
	{
		get
		{
			if (!string.IsNullOrWhiteSpace(Host))
			{
				return Port > 0;
			}
			return false;
		}
	}

	/// <summary>
	/// Fields are read in the same order ToTaltatiaByteArray writes them; a non-null return is the
	/// error text.
	/// </summary>
	public string FromTaltatiaByteArray(TaltatiaByteArray byteData)
	{
		string text;
		if ((text = byteData.ReadString(out Host, 0)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ProxyInfo FromTaltatiaByteArray failed - Host");
		}
		if ((text = byteData.ReadInt(out Port)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ProxyInfo FromTaltatiaByteArray failed - Port");
		}
		return null;
	}

	public string ToTaltatiaByteArray(TaltatiaByteArray byteData)
	{
		string text;
		if ((text = byteData.WriteString(Host, 0)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ProxyInfo ToTaltatiaByteArray failed - Host");
		}
		if ((text = byteData.WriteInt(Port)) != null)
		{
			return TaltatiaTcpShared.FailExt(text, "ProxyInfo ToTaltatiaByteArray failed - Port");
		}
		return null;
	}

	public override string ToString()
	{
		return $"{Host}:{Port}";
	}

	/// <summary>
	/// A null or invalid proxy leaves the tag as given, null included. Otherwise a null tag is
	/// treated as empty, and the port is written in invariant culture so FromConnectionTag can
	/// parse it back.
	/// </summary>
	public static string AppendToConnectionTag(string connectionTag, ProxyInfo proxyInfo)
	{
		if (proxyInfo == null || !proxyInfo.IsValid)
		{
			return connectionTag;
		}
		string value = proxyInfo.Port.ToString(CultureInfo.InvariantCulture);
		return (connectionTag ?? string.Empty) + ClientHelper.ToDirective(proxyInfo.Host, "PROXY_HOST") + ClientHelper.ToDirective(value, "PROXY_PORT");
	}

	/// <summary>
	/// Returns null unless the host directive is non-blank and the port directive parses as a
	/// positive integer, the same rule IsValid applies.
	/// </summary>
	public static ProxyInfo FromConnectionTag(string connectionTag)
	{
		if (string.IsNullOrWhiteSpace(connectionTag))
		{
			return null;
		}
		string directive = ClientHelper.GetDirective(connectionTag, "PROXY_HOST", StringComparison.Ordinal);
		string directive2 = ClientHelper.GetDirective(connectionTag, "PROXY_PORT", StringComparison.Ordinal);
		if (string.IsNullOrWhiteSpace(directive))
		{
			return null;
		}
		if (!int.TryParse(directive2, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) || result <= 0)
		{
			return null;
		}
		return new ProxyInfo
		{
			Host = directive,
			Port = result
		};
	}

	/// <summary>
	/// Strips both directives; a null or empty tag comes back unchanged.
	/// </summary>
	public static string RemoveFromConnectionTag(string connectionTag)
	{
		if (string.IsNullOrEmpty(connectionTag))
		{
			return connectionTag;
		}
		return ClientHelper.RemoveDirective(ClientHelper.RemoveDirective(connectionTag, "PROXY_HOST"), "PROXY_PORT");
	}
}
