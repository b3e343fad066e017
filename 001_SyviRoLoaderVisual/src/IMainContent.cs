/*
 * Describes a host exposing its content, main Grid, start arguments, skin, color scheme, terminal
 * flag and two stopwatches timing the non-visual and visual loader starts.
 */
using System.Diagnostics;
using System.Windows.Controls;

namespace SyviRo.Loader.Visual
{
    public interface IMainContent
    {
        object Content { get; set; }
        Grid MainGrid { get; }
        string[] StartArgs { get; set; }

        string SkinName { get; }
        string ColorScheme { get; }
        bool IsTerminal { get; }

        Stopwatch NonVisualLoaderStartStopwatch { get; }
        Stopwatch VisualLoaderStartStopwatch { get; }
    }
}
