using System.Collections.Generic;
using System.Linq;

namespace SyviRo.Loader.CommunicationCore.NamedPipes
{
	/// <summary>
	/// Centralized Named Pipe protocol version negotiation policy.
	/// </summary>
	public static class NamedPipeProtocolVersionPolicy
	{
		/// <summary>
		/// Protocol version supported by the server.
		/// Store as constant to have single source of truth.
		/// </summary>
		public const int MinSupportedVersion = 1;
		/// <summary>
		/// IsSupported uses the set below, not this range; raising the maximum has no effect until
		/// the version is added to the set.
		/// </summary>
		public const int MaxSupportedVersion = 1;

		/// <summary>
		/// Возвращает явный набор поддерживаемых версий протокола.
		/// </summary>
		public static IReadOnlyCollection<int> SupportedVersions => SupportedVersionsSet.ToArray();

		[Utils.TaltatiaStaticConstantOK]
		private static readonly HashSet<int> SupportedVersionsSet = new HashSet<int>
		{
			MinSupportedVersion,
		};

		/// <summary>
		/// Error code for incompatible protocol version.
		/// </summary>
		public const string UnsupportedProtocolVersionErrorCode = "UNSUPPORTED_PROTOCOL_VERSION";

		/// <summary>
		/// Проверяет, поддерживается ли версия явным образом.
		/// </summary>
		public static bool IsSupported(int protocolVersion)
		{
			return SupportedVersionsSet.Contains(protocolVersion);
		}

		/// <summary>
		/// Возвращает краткое сообщение об ошибке при отклонении версии.
		/// </summary>
		public static string GetRejectionMessage(int clientProtocolVersion)
		{
			// The message lists only MinSupportedVersion, so it must be updated if more versions
			// are added to the set.
			string supportedVersionsList = MinSupportedVersion.ToString();

			return $"Named Pipe protocol version {clientProtocolVersion} is not supported by this CommunicationService. " +
				   $"Supported version(s): {supportedVersionsList}. Please update the client to a compatible version.";
		}
	}
}
