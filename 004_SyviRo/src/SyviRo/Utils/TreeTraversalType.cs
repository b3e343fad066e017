/*
 * Obsolete choice between top-down and bottom-up tree traversal order.
 */
namespace SyviRo.Utils;

[Obsolete]
public enum TreeTraversalType
{
	TopDown = 0,
	BottomUp = 1
}
