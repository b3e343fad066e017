namespace SyviRo.Utils;

public enum TaltatiaExternProcessMode
{
	/// <summary>
	/// RunAndWait is 0, so it is default(TaltatiaExternProcessMode).
	/// </summary>
	RunAndWait=0,
	Shell = 1,
	WinExec = 2
}
