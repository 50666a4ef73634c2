/*
 * Runs the --diag, --verify, --claim and --release commands through Profile.Console, then checks
 * the text they print and the files they leave. The record used fails its signature check and the
 * key is refused by the server the commands call. Each test therefore covers a refusal path and
 * what that path must not change on disk.
 */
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
            // The --diag output must list the terminal's machine id and an Invalid state with the
            // signature reason. It must also show a [ ] row for the terminal, whose folder holds
            // no record copy.
            string terminal = AddTerminal("A");
            RecordStore.Write(AppState.StorePath, WellFormedRecord);

            string output = Console("--diag");

            Assert.Contains("machine id: " + MachineId.FromDataPath(terminal), output);
            Assert.Contains("state     : Invalid", output);
            Assert.Contains("problem   : " + SignatureMismatch, output);
            Assert.Contains("[ ] MetaTrader 5 (A)", output);
        }

        [Fact]
        public void VerifyRejectsAWellFormedRecordForItsSignature()
        {
            // The candidate lives outside the store, and a rejected verify must not install it
            // into AppState.StorePath.
            string path = Path.Combine(Root, "candidate.dat");
            File.WriteAllText(path, WellFormedRecord);

            string output = Console("--verify", path);

            Assert.Contains("VERDICT   : rejected", output);
            Assert.Contains("REASON    : " + SignatureMismatch, output);
            Assert.False(File.Exists(AppState.StorePath));
        }

        [Fact]
        public void VerifyReportsAFileThatCannotBeRead()
        {
            // Write-only, even for root: a file this user may not read.
            string output = Console("--verify", "/proc/sys/vm/drop_caches");

            // Only the prefix is matched, since what follows it is not fixed here.
            Assert.Contains("Could not read the file: ", output);
        }

        // --claim and --release ask the licence server stand-in that stubs/run starts.

        [Fact]
        public void ClaimIsRefusedByTheServerAndKeepsNoKey()
        {
            AddTerminal("A");

            // No key was stored beforehand, so a refused claim must leave no key file.
            string output = Console("--claim", Key);

            Assert.Contains("VERDICT   : refused", output);
            Assert.Contains("REASON    : That licence key was not recognised by the licensing server", output);
            Assert.False(File.Exists(SeatStore.KeyPath));
        }

        [Fact]
        public void ClaimRefusedForAnotherKeyKeepsTheKeyStoredBefore()
        {
            AddTerminal("A");
            SeatStore.SaveKey(Key);

            // A different key is refused here, and the key saved before must still read back, so
            // the refused key does not replace it.
            string output = Console("--claim", "mntm_fedcba9876543210");

            Assert.Contains("VERDICT   : refused", output);
            Assert.Equal(Key, SeatStore.ReadKey());
        }

        [Fact]
        public void ReleaseClearsTheLocalLicenceWhenTheServerDoesNotKnowTheKey()
        {
            string copy = StoreLicence();

            // Release must report released and clear the key, both record copies and seat.json,
            // even when the server does not recognise the key.
            string output = Console("--release");

            Assert.Contains("VERDICT   : released", output);
            Assert.Contains("the server did not recognise the key", output);
            Assert.Null(SeatStore.ReadKey());
            Assert.False(File.Exists(AppState.StorePath));
            Assert.False(File.Exists(copy));
            Assert.False(File.Exists(SeatStore.StatePath));
        }
    }
}
