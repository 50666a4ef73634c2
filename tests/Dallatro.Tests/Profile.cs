using System;
using System.IO;
using Dallatro.Core;
using Xunit;

// One process-wide XDG_CONFIG_HOME, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dallatro.Tests
{
    /// <summary>
    /// Points XDG_CONFIG_HOME (Mono's ApplicationData) at a fresh folder for each test, so the
    /// real profile is never touched.
    /// </summary>
    public abstract class Profile : IDisposable
    {
        /// <summary>
        /// xUnit builds a fresh instance for each test, so each test gets its own folder and sees
        /// no other test's files.
        /// </summary>
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "dallatro-" + Guid.NewGuid().ToString("N"));

        protected Profile()
        {
            Directory.CreateDirectory(Root);
            // Environment variables are shared by the whole process, which is why parallel tests
            // are off for this assembly.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        }

        /// <summary>Seven fields and 512 hex digits of signature, which no key in this build verifies.</summary>
        protected static readonly string WellFormedRecord =
            "M2|lic-1|*|1760000000|4102444800|auto-adx,auto-rsi|" + new string('a', 512);

        /// <summary>
        /// The local checks accept this key and only the test server refuses it.
        /// </summary>
        protected const string Key = "mntm_0123456789abcdef";

        /// <summary>Makes a MetaTrader data folder holding the given MQL folder.</summary>
        protected string AddTerminal(string name, string mql = "MQL5")
        {
            string path = Path.Combine(Root, "MetaQuotes", "Terminal", name);
            // A data folder counts as a terminal only through its MQL4 or MQL5 folder.
            Directory.CreateDirectory(Path.Combine(path, mql));
            return path;
        }

        /// <summary>
        /// An activated PC as far as the disk goes: one terminal, the stored key, the record in the
        /// store and beside the terminal, and seat.json. Returns the terminal's copy.
        /// </summary>
        protected string StoreLicence()
        {
            AddTerminal("A");
            // The copy's path comes from the finder, so it is exactly where the application would
            // write it.
            string copy = TerminalFinder.Find()[0].RecordPath;
            SeatStore.SaveKey(Key);
            RecordStore.Write(AppState.StorePath, WellFormedRecord);
            RecordStore.Write(copy, WellFormedRecord);
            SeatStore.Save(new SeatState { PcId = "this-pc", SeatLimit = 2 });
            return copy;
        }

        /// <summary>Runs a console command as Program.Main hands it on, and returns what it printed.</summary>
        protected static string Console(params string[] args)
        {
            var output = new StringWriter();
            TextWriter previous = System.Console.Out;
            // Output is always restored, even when the assertion fails, so later tests print to
            // the real console.
            System.Console.SetOut(output);
            try { Assert.True(Dallatro.Diagnostics.Handled(args)); }
            finally { System.Console.SetOut(previous); }
            return output.ToString();
        }

        public virtual void Dispose()
        {
            // The variable is cleared before the folder is deleted, so nothing run after the test
            // resolves paths into the removed folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Directory.Delete(Root, true);
        }
    }
}
