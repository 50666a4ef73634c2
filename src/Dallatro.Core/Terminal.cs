using System.IO;

namespace Dallatro.Core
{
    /// <summary>Which MetaTrader a terminal is.</summary>
    public enum Platform
    {
        MT4,
        MT5,
    }

    /// <summary>One MetaTrader installation, found by its data folder.</summary>
    public sealed class Terminal
    {
        public Terminal(string dataPath, Platform platform)
        {
            DataPath = dataPath;
            Platform = platform;
            MachineId = Core.MachineId.FromDataPath(dataPath);
        }

        /// <summary>The terminal's data folder.</summary>
        public string DataPath { get; private set; }

        /// <summary>The id a record names for this terminal.</summary>
        public string MachineId { get; private set; }

        public Platform Platform { get; private set; }

        /// <summary>A short name for the rows of the window and of --diag.</summary>
        public string Display
        {
            get { return (Platform == Platform.MT5 ? "MetaTrader 5" : "MetaTrader 4") + " (" + Path.GetFileName(DataPath) + ")"; }
        }

        /// <summary>The record file the indicators of this terminal read.</summary>
        public string RecordPath
        {
            get { return Path.Combine(DataPath, Platform == Platform.MT5 ? "MQL5" : "MQL4", "Files", RecordStore.FileName); }
        }

        public bool HasRecord { get { return File.Exists(RecordPath); } }
    }
}
