/*
 * Ways to wait for an external process; FileWaitWindow is 0 and is the default.
 */
namespace SyviRo.Utils;

public enum TaltatiaExternProcessWaitMode
{
	FileWaitWindow=0,
	WaitWindow=1,
	WaitModel=2,
	Normal=3
}
