using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Dallatro.Core
{
    /// <summary>
    /// What the app knows about its seat, persisted between runs.
    ///
    /// <para>The app's job is to keep presenting a record the server will keep honouring, and to
    /// say when it could not.</para>
    /// </summary>
    public sealed class SeatState
    {
        /// <summary>Stable per-PC identifier the server keys the seat on. Independent of build.</summary>
        public string PcId { get; set; }

        /// <summary>Friendly host name, for the devices list only.</summary>
        public string PcLabel { get; set; }

        /// <summary>UTC, "yyyy-MM-ddTHH:mm:ssZ". Last time a renewal was attempted.</summary>
        public string LastAttemptUtc { get; set; }

        /// <summary>UTC, "yyyy-MM-ddTHH:mm:ssZ". Last time a renewal returned a valid record.</summary>
        public string LastSuccessUtc { get; set; }

        /// <summary>What happened the last time an attempt failed.</summary>
        public string LastError { get; set; }

        /// <summary>Seconds since the epoch, as reported by the server. Null until first success.</summary>
        public long? PaidUntil { get; set; }

        /// <summary>The key's seat limit, so the app does not have to ask to show this.</summary>
        public int SeatLimit { get; set; }

        /// <summary>The last seat list from the server.</summary>
        public IList<SeatInfo> Seats { get; set; }

        /// <summary>
        /// Hash of the sorted terminal ids. If this changes (platform installed or
        /// uninstalled) the next renewal fires immediately rather than waiting.
        /// </summary>
        public string TerminalHash { get; set; }

        /// <summary>
        /// Seats starts empty so a newly created state never has a null list.
        /// </summary>
        public SeatState() { Seats = new List<SeatInfo>(); }

        /// <summary>
        /// ScriptIgnore keeps these derived values out of seat.json. They are recomputed from the
        /// stored fields.
        /// </summary>
        [ScriptIgnore]
        public DateTime? LastSuccessDate { get { return Parse(LastSuccessUtc); } }

        [ScriptIgnore]
        public DateTime? LastAttemptDate { get { return Parse(LastAttemptUtc); } }

        [ScriptIgnore]
        public DateTime? PaidUntilDate
        {
            get
            {
                if (PaidUntil == null) return null;
                var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                // Seconds are added to the Unix epoch in UTC. A value outside DateTime's range
                // throws.
                return epoch.AddSeconds(PaidUntil.Value);
            }
        }

        /// <summary>Format a time as UTC: "yyyy-MM-ddTHH:mm:ssZ".</summary>
        public static string Format(DateTime? value)
        {
            if (value == null) return null;
            DateTime utc = value.Value;
            // ToUniversalTime treats an Unspecified kind as local time, so pass UTC or Local
            // values.
            if (utc.Kind != DateTimeKind.Utc) utc = utc.ToUniversalTime();
            // InvariantCulture keeps the digits and separators fixed whatever the user's locale.
            return utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }

        private static DateTime? Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;
            DateTime value;
            // AssumeUniversal with AdjustToUniversal reads a string with no zone as UTC and
            // returns Kind Utc.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
                return value;
            // Unparseable text reads as null, which IsDue treats as never having succeeded.
            return null;
        }
    }

    /// <summary>One seat as the server reports it.</summary>
    public sealed class SeatInfo
    {
        public string Id { get; set; }
        public string PcId { get; set; }
        public string Label { get; set; }
        public string LastRenewAt { get; set; }
    }

    /// <summary>
    /// Everything the app keeps across runs.
    ///
    /// <para>Two files, because two different things need protecting differently.</para>
    /// <para><b>licence.key</b> is a credential, so it is encrypted for this Windows user with
    /// <see cref="System.Security.Cryptography.ProtectedData"/>.
    /// <b>seat.json</b> is diagnostics, so it is plain JSON.</para>
    /// </summary>
    public static class SeatStore
    {
        public const string KeyFile = "licence.key";
        public const string StateFile = "seat.json";

        // Bound into the blob as additional entropy, so the blob is tied to this app as well as
        // to the Windows user.
        private static readonly byte[] Entropy = Encoding.ASCII.GetBytes("Dallatro.LicenceKey.v1");

        /// <summary>
        /// Both paths sit under AppState.StoreFolder. Neither method creates that folder.
        /// </summary>
        public static string KeyPath { get { return Path.Combine(AppState.StoreFolder, KeyFile); } }
        public static string StatePath { get { return Path.Combine(AppState.StoreFolder, StateFile); } }

        /// <summary>
        /// The stored key, or null when there is none. "Cannot be read" and "never written" are
        /// the same answer deliberately: either way there is nothing to renew with.
        /// </summary>
        public static string ReadKey()
        {
            try
            {
                if (!File.Exists(KeyPath)) return null;
                string text = File.ReadAllText(KeyPath, Encoding.ASCII).Trim();
                if (text.Length == 0) return null;

                // The file holds the protected blob as Base64. Trim removes the trailing newline
                // that SaveKey writes.
                byte[] blob = Convert.FromBase64String(text);
                // CurrentUser scope: another Windows user, or this user on another PC, gets a
                // CryptographicException and so null.
                byte[] plain = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);

                string key = Encoding.ASCII.GetString(plain).Trim();
                return key.Length == 0 ? null : key;
            }
            catch (CryptographicException) { return null; }   // different user/machine, or tampered blob
            catch (FormatException) { return null; }          // not Base64
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        /// <summary>True when a key can be read back. Does not say whether the key is any good.</summary>
        public static bool HasKey { get { return ReadKey() != null; } }

        public static void SaveKey(string key)
        {
            // A null key throws before anything is written. Non-ASCII characters are saved as '?'.
            byte[] plain = Encoding.ASCII.GetBytes(key.Trim());      // ASCII, the same as the key file
            byte[] blob = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            // The same Entropy must be used here and in ReadKey, or saved keys can no longer be
            // read back.
            AtomicFile.Write(KeyPath, Convert.ToBase64String(blob) + "\n", Encoding.ASCII);
        }

        public static void DeleteKey() { TryDelete(KeyPath); }

        /// <summary>Tolerant of a missing, empty, or corrupt file - all of which mean "start again".</summary>
        public static SeatState Load()
        {
            try
            {
                if (!File.Exists(StatePath)) return new SeatState();
                string text = File.ReadAllText(StatePath, Encoding.UTF8);
                // A JSON null deserialises to null, which also becomes a fresh state.
                return Json.Deserialize<SeatState>(text) ?? new SeatState();
            }
            catch (Exception)
            {
                // Any failure, including an oversized file rejected by Json, gives a fresh state.
                // The next Save then overwrites the old file.
                return new SeatState();
            }
        }

        public static void Save(SeatState state)
        {
            AtomicFile.Write(StatePath, Json.Serialize(state), Encoding.UTF8);
        }

        public static void Delete() { TryDelete(StatePath); }

        /// <summary>
        /// Hash of the sorted terminal ids. A platform install or removal changes this, which
        /// the caller treats as a reason to renew immediately rather than on the normal schedule.
        /// </summary>
        public static string TerminalHash(IList<Terminal> terminals)
        {
            var ids = new List<string>();
            // A null list throws here. IsDue rules that out before calling this.
            foreach (var terminal in terminals) ids.Add(terminal.MachineId);
            // Sorted ordinally so the order terminals were found in does not change the hash.
            ids.Sort(StringComparer.Ordinal);

            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.ASCII.GetBytes(string.Join(",", ids)));
                string hex = MachineId.ToHex(hash);
                // Keeps the first 16 hex characters, which is 64 bits. It is only compared for
                // change, never used as an identifier.
                return hex.Substring(0, 16);
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
