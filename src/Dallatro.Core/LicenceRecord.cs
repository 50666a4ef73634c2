using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Dallatro.Core
{
    /// <summary>
    /// A parsed licence record.
    /// </summary>
    public sealed class LicenceRecord
    {
        /// <summary>The record format version this build understands.</summary>
        public const string Version = "M2";

        /// <summary>A 2048-bit RSA signature is 256 bytes, which is 512 hex characters.</summary>
        public const int SignatureHexLength = 512;

        /// <summary>version|licenceId|machineId|issuedAt|entitlementUntil|slugs|signature</summary>
        public const int PartCount = 7;

        /// <summary>
        /// Only Parse creates instances, so every record has passed the field and signature checks.
        /// </summary>
        private LicenceRecord() { }

        public string Raw { get; private set; }
        public string LicenceId { get; private set; }
        public string MachineId { get; private set; }
        public long IssuedAt { get; private set; }          // unix seconds, UTC
        public long EntitlementUntil { get; private set; }  // unix seconds, UTC
        public IList<string> Slugs { get; private set; }
        public string Payload { get; private set; }         // the signed string, for diagnostics

        public DateTime EntitlementUntilUtc { get { return FromUnix(EntitlementUntil); } }
        public DateTime IssuedAtUtc { get { return FromUnix(IssuedAt); } }

        /// <summary>
        /// Parse a record. Returns null and sets <paramref name="error"/> if it is not a record,
        /// is of a version this build does not understand, or does not carry a valid signature.
        /// </summary>
        public static LicenceRecord Parse(string raw, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(raw)) { error = "No licence has been entered yet."; return null; }

            // The trimmed text is what Raw keeps and what is later written back to disk.
            string text = raw.Trim();
            // Split with no limit: a '|' inside any field changes the count and the record is
            // rejected.
            string[] parts = text.Split('|');

            if (parts.Length != PartCount)
            {
                error = "That does not look like a Dallatro licence. Expected " + PartCount
                      + " fields separated by |, found " + parts.Length + ".";
                return null;
            }

            if (parts[0] != Version)
            {
                error = "That licence is version \"" + parts[0] + "\" and this build expects \"" + Version + "\".";
                return null;
            }

            // Checked on the character count before decoding, so a truncated paste gets its own
            // message.
            if (parts[6].Length != SignatureHexLength)
            {
                error = "The signature is " + parts[6].Length + " characters, expected " + SignatureHexLength
                      + ". The text was probably truncated when it was copied.";
                return null;
            }

            byte[] signature;
            // 512 hex characters always decode to 256 bytes, so this fails only when a character
            // is not a hex digit.
            if (!Dallatro.Core.MachineId.TryFromHex(parts[6], out signature) || signature.Length != 256)
            {
                error = "The signature is not valid hex.";
                return null;
            }

            long entitlementUntil, issuedAt;
            // An expiry of zero or below is rejected. The issue date accepts any long value,
            // including zero or a negative one.
            if (!long.TryParse(parts[4], out entitlementUntil) || entitlementUntil <= 0)
            {
                error = "The expiry field is not a valid date.";
                return null;
            }
            if (!long.TryParse(parts[3], out issuedAt))
            {
                error = "The issue date field is not valid.";
                return null;
            }

            // The signature covers the first six fields, joined as they were written.
            string payload = string.Join("|", parts.Take(PartCount - 1));
            // Verified against the fields exactly as received, before slugs are split, so any
            // change to their text fails.
            if (!Verify(payload, signature))
            {
                error = "The signature does not match. The licence text was altered after it was issued, or copied incorrectly.";
                return null;
            }

            // Empty slug entries from ",," or a trailing comma are dropped. An empty slugs field
            // gives an empty list.
            return new LicenceRecord
            {
                Raw = text,
                LicenceId = parts[1],
                MachineId = parts[2],
                IssuedAt = issuedAt,
                EntitlementUntil = entitlementUntil,
                Slugs = parts[5].Split(',').Where(s => s.Length > 0).ToList(),
                Payload = payload,
            };
        }

        /// <summary>True once the entitlement date has passed.</summary>
        public bool IsExpired(DateTime nowUtc) { return nowUtc > EntitlementUntilUtc; }

        /// <summary>A record can be issued for any PC instead of naming one.</summary>
        public bool IsAnyMachine { get { return MachineId == "*"; } }

        /// <summary>
        /// Whether this PC is one of the machines the record was issued for.
        ///
        /// The record may hold several ids, comma-separated, so this looks for an exact member
        /// rather than comparing whole strings; the bracketing commas keep it from matching part
        /// of another id.
        /// </summary>
        public bool CoversMachine(string machineId)
        {
            // "*" must be the whole field. A list that contains "*" among other ids is matched
            // only as a literal id.
            if (IsAnyMachine) return true;
            if (string.IsNullOrEmpty(MachineId) || string.IsNullOrEmpty(machineId)) return false;
            // Example: MachineId "ab,cd" becomes ",ab,cd,". Then "cd" matches as ",cd,", but "c"
            // does not.
            return ("," + MachineId + ",").IndexOf("," + machineId + ",", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Ordinal comparison, so slug case must match exactly.
        /// </summary>
        public bool Covers(string slug) { return Slugs.Contains(slug, StringComparer.Ordinal); }

        /// <summary>
        /// Slugs the record contains that this build does not know about. Diagnostic only.
        /// </summary>
        public IList<string> SlugsNotInCatalogue() { return Entitlements.Unknown(Slugs); }

        private static bool Verify(string payload, byte[] signature)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;    // never write a key container to disk
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus  = PublicKey.Modulus,
                        Exponent = PublicKey.Exponent,
                    });
                    // Encoding.ASCII turns each non-ASCII character into '?' in the bytes that are
                    // checked.
                    return rsa.VerifyData(Encoding.ASCII.GetBytes(payload), signature,
                                          HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (CryptographicException) { return false; }
            catch (DivideByZeroException) { return false; }   // Mono, on a modulus of zeros
        }

        private static DateTime FromUnix(long seconds)
        {
            // AddSeconds throws ArgumentOutOfRangeException when the result falls outside
            // DateTime's range.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }
    }
}
