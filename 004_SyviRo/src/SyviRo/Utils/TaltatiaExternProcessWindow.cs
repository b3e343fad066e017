namespace SyviRo.Utils;

/// <summary>
/// How the window of a started process is shown (the PowerBuilder Run window states).
/// </summary>
public enum TaltatiaExternProcessWindow
{
	/// <summary>
	/// Normal is 0 and so is the default of this enum.
	/// </summary>
	Normal = 0,
	Minimized = 1,
	Maximized = 2,
	Hidden = 3
}
