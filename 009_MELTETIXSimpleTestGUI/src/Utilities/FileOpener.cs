namespace MELTETIX.SimpleTestGUI.Utilities
{
    /// <summary>Opens a file in the program the system associates with it (LocalUtils.OpenFile).</summary>
    public static class FileOpener
    {
        public static void OpenFile(string path) => LocalUtils.OpenFile(path);
    }
}
