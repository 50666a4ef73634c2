/*
 * Checks that AppState refuses a pasted record or a malformed key before it writes anything, and
 * that Clear removes every licence file. Each test runs in the fresh profile that Profile sets up.
 */
using System.IO;
using System.Threading.Tasks;
using Dallatro.Core;
using Xunit;

namespace Dallatro.Tests
{
    public class AppStateTests : Profile
    {
        [Fact]
        public void PastedRecordThatDoesNotVerifyIsRefusedAndNothingIsWritten()
        {
            AddTerminal("A");

            // WellFormedRecord passes the format checks but its signature does not verify, so
            // after the refusal both the store and the terminal's copy must still be absent.
            string error = AppState.Load().ApplyRecord(WellFormedRecord);

            Assert.StartsWith("The signature does not match.", error);
            Assert.False(File.Exists(AppState.StorePath));
            Assert.False(TerminalFinder.Find()[0].HasRecord);
        }

        /// <summary>
        /// One key is too short and the other holds a bar, the field separator of a record. Both
        /// must be refused before even the store folder is created.
        /// </summary>
        [Theory]
        [InlineData("mntm_short")]
        [InlineData("mntm_0123|456789abcdef")]
        public async Task KeyThatIsShortOrHoldsABarIsRefusedBeforeAnythingIsStored(string key)
        {
            AddTerminal("A");

            string error = await AppState.Load().ApplyKeyAsync(key);

            Assert.StartsWith("That does not look like a licence key.", error);
            Assert.False(Directory.Exists(AppState.StoreFolder));
        }

        [Fact]
        public void RemoveDeletesTheRecordItsCopiesTheKeyAndTheSeat()
        {
            // StoreLicence lays down the key, both copies of the record and seat.json, so each of
            // the four can be checked gone.
            string copy = StoreLicence();

            AppState.Load().Clear();

            Assert.False(File.Exists(AppState.StorePath));
            Assert.False(File.Exists(copy));
            Assert.False(File.Exists(SeatStore.KeyPath));
            Assert.False(File.Exists(SeatStore.StatePath));
        }
    }
}
