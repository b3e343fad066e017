using System;
using System.Collections.Generic;
using System.IO;

namespace MELTETIX.SimpleTestGUI.Core
{
    /// <summary>
    /// Shared state of the call tree for the export/import code: the flat item list, the desktop
    /// folder the export files go to, and the texts shown by the guards.
    /// </summary>
    public class MainTreeService
    {
        public static MainTreeService Instance { get; } = new MainTreeService();

        public List<CallTreeItem> Items { get; set; } = new List<CallTreeItem>();

        private static readonly Dictionary<string, string> Texts = new()
        {
            ["AuthIsRequired"] = "Pro tuto akci je nutné přihlášení.",
            ["AuthRequired"] = "Vyžadováno přihlášení",
        };

        /// <summary>Null when the platform has no desktop folder.</summary>
        public string GetDesktopPath()
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            return string.IsNullOrEmpty(desktop) || !Directory.Exists(desktop) ? null : desktop;
        }

        public string GetLocalized(string key) => Texts.TryGetValue(key, out var text) ? text : key;
    }
}
