/*
 * Checks that MachineId normalises a data path before deriving the id, that its hex parser refuses
 * bad input, and that SeatStore.TerminalHash depends on the set of terminals, not their order.
 */
using Dallatro.Core;
using Xunit;

namespace Dallatro.Tests
{
    public class MachineIdTests
    {
        [Fact]
        public void TrailingSeparatorsSlashesAndAsciiCaseGiveOneId()
        {
            // Trailing separators, forward slashes and upper-case ASCII all give the same id.
            // AsciiLower lowers only ASCII letters and leaves Ä as it is.
            string id = MachineId.FromDataPath(@"C:\Path");

            Assert.Equal(id, MachineId.FromDataPath(@"C:\Path\\"));
            Assert.Equal(id, MachineId.FromDataPath("c:/path/"));
            Assert.Equal(@"c:\ärger\Ärger", MachineId.AsciiLower(@"C:\ärger\Ärger"));
        }

        [Fact]
        public void TryFromHexRefusesOddLengthAndNonHex()
        {
            byte[] bytes;
            // Hex digits of either case parse, two to a byte, while an odd count or a non-hex
            // digit returns false.
            Assert.True(MachineId.TryFromHex("0aFf", out bytes));
            Assert.Equal(new byte[] { 0x0a, 0xff }, bytes);
            Assert.False(MachineId.TryFromHex("0af", out bytes));
            Assert.False(MachineId.TryFromHex("0g", out bytes));
        }

        [Fact]
        public void TerminalHashIgnoresOrder()
        {
            var a = new Terminal("/profile/MetaQuotes/Terminal/A", Platform.MT5);
            var b = new Terminal("/profile/MetaQuotes/Terminal/B", Platform.MT4);

            // Swapping the order keeps the hash, but adding a terminal changes it.
            Assert.Equal(SeatStore.TerminalHash(new[] { a, b }), SeatStore.TerminalHash(new[] { b, a }));
            Assert.NotEqual(SeatStore.TerminalHash(new[] { a }), SeatStore.TerminalHash(new[] { a, b }));
        }
    }
}
