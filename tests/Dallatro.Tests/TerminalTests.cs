/*
 * Checks which folders TerminalFinder reports and where each terminal keeps its record. It also
 * checks that AppState moves from NoTerminals to NotActivated once a terminal exists.
 */
using System.IO;
using Dallatro.Core;
using Xunit;

namespace Dallatro.Tests
{
    public class TerminalTests : Profile
    {
        [Fact]
        public void FindsMt4AndMt5AndSkipsAnyOtherFolder()
        {
            // B-four is made first but A-five is expected first, since Find sorts the folders
            // ordinally. Common holds no MQL folder and is skipped.
            string mt4 = AddTerminal("B-four", "MQL4");
            string mt5 = AddTerminal("A-five");
            AddTerminal("Common", "Files");

            var found = TerminalFinder.Find();

            Assert.Equal(2, found.Count);
            Assert.Equal(mt5, found[0].DataPath);
            Assert.Equal(Platform.MT5, found[0].Platform);
            Assert.Equal(Path.Combine(mt5, "MQL5", "Files", "dallatro.dat"), found[0].RecordPath);
            Assert.Equal(Platform.MT4, found[1].Platform);
            Assert.Equal(Path.Combine(mt4, "MQL4", "Files", "dallatro.dat"), found[1].RecordPath);
            Assert.Equal(MachineId.FromDataPath(mt4), found[1].MachineId);
        }

        [Fact]
        public void LoadSaysNotActivatedWithATerminalAndNoRecord()
        {
            Assert.Equal(LicenceState.NoTerminals, AppState.Load().State);

            AddTerminal("A");

            Assert.Equal(LicenceState.NotActivated, AppState.Load().State);
        }
    }
}
