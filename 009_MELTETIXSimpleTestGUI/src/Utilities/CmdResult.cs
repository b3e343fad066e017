namespace MELTETIX.SimpleTestGUI.Utilities
{
    /// <summary>Count and summed duration of one command in an agent log analysis.</summary>
    public class CmdResult
    {
        public string Command { get; set; }
        public int Cnt { get; set; }
        public decimal Duration { get; set; }
    }
}
