using System.Collections.Generic;

namespace Lextm.SharpSnmpLib;

/// <summary>
/// Protocol data unit.
/// </summary>
/// <remarks>Defined per RFC 3416.</remarks>
/// <seealso href="http://tools.ietf.org/html/rfc3416">RFC 3416</seealso>
/// <seealso href="http://www.ietf.org/rfc/rfc3416.txt">RFC 3416</seealso>
public interface ISnmpPdu : ISnmpData
{
	/// <summary>
	/// Request ID.
	/// </summary>
	Integer32 RequestId { get; }

	/// <summary>
	/// Error status.
	/// </summary>
	Integer32 ErrorStatus { get; }

	/// <summary>
	/// Error status index.
	/// </summary>
	Integer32 ErrorIndex { get; }

	/// <summary>
	/// Variable bindings.
	/// </summary>
	IList<Variable> Variables { get; }
}
