using System;
using System.Collections.Generic;
using System.IO;

namespace Dallatro.Core
{
    /// <summary>
    /// Finds the MetaTrader installations under the user's profile. MetaTrader keeps each one's
    /// data in a folder under %APPDATA%\MetaQuotes\Terminal; a portable install is not found.
    /// </summary>
    public static class TerminalFinder
    {
        public static IList<Terminal> Find()
        {
            var terminals = new List<Terminal>();
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MetaQuotes", "Terminal");
            if (!Directory.Exists(root)) return terminals;

            string[] folders = Directory.GetDirectories(root);
            Array.Sort(folders, StringComparer.Ordinal);
            foreach (string folder in folders)
            {
                if (Directory.Exists(Path.Combine(folder, "MQL5"))) terminals.Add(new Terminal(folder, Platform.MT5));
                else if (Directory.Exists(Path.Combine(folder, "MQL4"))) terminals.Add(new Terminal(folder, Platform.MT4));
            }
            return terminals;
        }
    }
}
