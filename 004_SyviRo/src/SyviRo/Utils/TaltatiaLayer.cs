namespace SyviRo.Utils;

public enum TaltatiaLayer
{
    /// <summary>
    /// Application is 0, the value of an uninitialised TaltatiaLayer.
    /// </summary>
    Application = 0,
	Presentation = 1,
	PresentationHtml = 2,
	Data = 3,
	StandaloneApplication =4,
	StandalonePresentation =5,
	StandaloneTcpApplication =6,
	StandaloneTcpPresentation = 7
}
