using System.IO;
using Dallatro.Core;
using Xunit;

namespace Dallatro.Tests
{
    public class ConsoleTests : Profile
    {
        private const string SignatureMismatch = "The signature does not match.";

        [Fact]
        public void DiagReportsTerminalsAndAStoredRecordThatDoesNotVerify()
        {
            string terminal = AddTerminal("A");
            Directory.CreateDirectory(AppState.StoreFolder);
            File.WriteAllText(AppState.StorePath, WellFormedRecord + "\n");

            string output = Console("--diag");

            Assert.Contains("machine id: " + MachineId.FromDataPath(terminal), output);
            Assert.Contains("state     : Invalid", output);
            Assert.Contains("problem   : " + SignatureMismatch, output);
            Assert.Contains("[ ] MetaTrader 5 (A)", output);
        }

        [Fact]
        public void VerifyRejectsAWellFormedRecordForItsSignature()
        {
            string path = Path.Combine(Root, "candidate.dat");
            File.WriteAllText(path, WellFormedRecord);

            string output = Console("--verify", path);

            Assert.Contains("VERDICT   : rejected", output);
            Assert.Contains("REASON    : " + SignatureMismatch, output);
            Assert.False(File.Exists(AppState.StorePath));
        }
    }
}
