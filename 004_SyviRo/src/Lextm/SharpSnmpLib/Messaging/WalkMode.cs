using System;

namespace Lextm.SharpSnmpLib.Messaging;

/// <summary>
/// Walk Mode.
/// </summary>
[Serializable]
public enum WalkMode
{
	/// <summary>
	/// Default.
	/// </summary>
	Default = 0,
	
	/// <summary>
	/// Walks till last object under a node.
	/// </summary>
	/// <remarks><c>RFC 3416</c> Section 4.2.3: For GetNextRequest-PDUs, stop when responses
	/// are received for all variables outside the subtree, or when all variables
	/// have been legitimately bound.</remarks>
	WithinSubtree = 1,
}
