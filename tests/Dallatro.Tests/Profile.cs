using System;
using System.IO;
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
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "dallatro-" + Guid.NewGuid().ToString("N"));

        protected Profile()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        }

        /// <summary>Makes a MetaTrader data folder holding the given MQL folder.</summary>
        protected string AddTerminal(string name, string mql = "MQL5")
        {
            string path = Path.Combine(Root, "MetaQuotes", "Terminal", name);
            Directory.CreateDirectory(Path.Combine(path, mql));
            return path;
        }

        public virtual void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Directory.Delete(Root, true);
        }
    }
}
