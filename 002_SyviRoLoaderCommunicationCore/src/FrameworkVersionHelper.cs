namespace SyviRo.Loader.CommunicationCore
{
    /// <summary> Version of the running .NET, reported in the client info. </summary>
    public static class FrameworkVersionHelper
    {
        public static string GetFrameworkVersion() => System.Environment.Version.ToString();
    }
}
