/*
 * Checks that LicenceRecord.Parse returns null with its own reason for each fault: blank input,
 * field count, version, signature length, signature hex, expiry, issue date, and a signature that
 * does not match.
 */
using Dallatro.Core;
using Xunit;

namespace Dallatro.Tests
{
    public class LicenceRecordTests
    {
        private static readonly string Signature = new string('a', 512);

        [Theory]
        [InlineData(" ", "No licence has been entered yet.")]
        [InlineData("M2|a|*|1|2|auto-adx", "Expected 7 fields separated by |, found 6.")]
        [InlineData("M1|a|*|1|2|auto-adx|{0}", "That licence is version \"M1\" and this build expects \"M2\".")]
        [InlineData("M2|a|*|1|2|auto-adx|abcd", "The signature is 4 characters, expected 512.")]
        [InlineData("M2|a|*|1|2|auto-adx|{1}", "The signature is not valid hex.")]
        [InlineData("M2|a|*|1|0|auto-adx|{0}", "The expiry field is not a valid date.")]
        [InlineData("M2|a|*|soon|2|auto-adx|{0}", "The issue date field is not valid.")]
        [InlineData("M2|a|*|1|2|auto-adx|{0}", "The signature does not match.")]
        public void ParseRefusesEachFaultWithItsOwnReason(string raw, string reason)
        {
            string error;
            // Only the hex row uses {1}; string.Format ignores an argument that no placeholder
            // names.
            LicenceRecord record = LicenceRecord.Parse(string.Format(raw, Signature, new string('g', 512)), out error);

            Assert.Null(record);
            Assert.Contains(reason, error);
        }
    }
}
