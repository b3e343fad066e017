using System.Collections.Concurrent;

namespace Lextm.SharpSnmpLib.Security;

/// <summary>
/// Read-only user registry.
/// </summary>
public interface IReadOnlyUserRegistry
{
	/// <summary>
	/// Finds the user name.
	/// </summary>
	/// <param name="userName">The user name.</param>
	/// <returns>Null if not found.</returns>
	IPrivacyProvider Find(OctetString userName);
}
