using System;
using System.Security.Cryptography;
using System.Text;

namespace Dallatro.Core
{
    /// <summary>
    /// Derives a machine identifier from a MetaTrader data path.
    ///
    /// Rules:
    ///   normalise = ASCII-lowercase the path, convert '\' to '/', then strip ALL trailing '/' characters
    ///   id        = SHA-256 of the normalised path, encoded as ASCII, lower-case hex
    ///
    /// The order matters. "C:\Path\\" must normalise to the same value as "C:\Path", or a licence
    /// issued for this PC would not match the identifier it computes locally.
    /// </summary>
    public static class MachineId
    {
        /// <summary>The value a record carries when it applies to any PC at all, rather than one machine.</summary>
        public const string AnyMachine = "*";

        /// <summary>
        /// Indexed by nibble value. Its lower-case letters are what make ToHex output lower-case.
        /// </summary>
        private const string HexDigit = "0123456789abcdef";

        /// <summary>Machine identifier for a MetaTrader data path.</summary>
        public static string FromDataPath(string dataPath)
        {
            if (string.IsNullOrWhiteSpace(dataPath))
                throw new ArgumentException("data path is empty", "dataPath");

            // Lower-casing and slash conversion come before the trim, so trailing backslashes are
            // stripped too.
            string normalised = AsciiLower(dataPath).Replace('\\', '/');
            // Example: "C:\Path\\" becomes "c:/path//" and then "c:/path", the same as "C:\Path".
            // A path of only slashes trims to empty and is still hashed.
            normalised = normalised.TrimEnd('/');

            using (var sha = SHA256.Create())
            {
                // Encoding.ASCII turns each non-ASCII character into '?', so paths that differ
                // only in such characters get the same id.
                byte[] hash = sha.ComputeHash(Encoding.ASCII.GetBytes(normalised));
                return ToHex(hash);
            }
        }

        /// <summary>
        /// Lowercase every character 'A'-'Z' and leave the rest unchanged - no culture, no Unicode.
        /// Deliberately not string.ToLowerInvariant, which would also change non-ASCII letters.
        /// </summary>
        public static string AsciiLower(string value)
        {
            var chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                char c = chars[i];
                // Adding 32 maps 'A'-'Z' onto 'a'-'z'.
                if (c >= 'A' && c <= 'Z') chars[i] = (char)(c + 32);
            }
            return new string(chars);
        }

        /// <summary>Lower-case hex, no separators.</summary>
        public static string ToHex(byte[] bytes)
        {
            var sb = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                sb[i * 2]     = HexDigit[(bytes[i] >> 4) & 0xF];
                sb[i * 2 + 1] = HexDigit[bytes[i] & 0xF];
            }
            return new string(sb);
        }

        /// <summary>Parse a hex string into bytes; returns false on any malformed input.</summary>
        public static bool TryFromHex(string hex, out byte[] bytes)
        {
            bytes = null;
            // Null input or an odd length fails. An empty string succeeds with zero bytes.
            if (hex == null || hex.Length % 2 != 0) return false;

            var result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i++)
            {
                int hi = Nibble(hex[i * 2]);
                int lo = Nibble(hex[i * 2 + 1]);
                if (hi < 0 || lo < 0) return false;
                result[i] = (byte)((hi << 4) | lo);
            }
            bytes = result;
            return true;
        }

        private static int Nibble(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
    }
}
