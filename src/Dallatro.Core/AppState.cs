/*
 * Builds a snapshot of licence state from three sources: the terminals found on this PC, the
 * stored seat and key, and the licence record kept in the per-user store folder. Load works out
 * the LicenceState in this order: no record, unreadable record, expired, and then whether any
 * terminal's machine is covered. Only Load sets the instance properties. ApplyRecord and
 * ApplyKeyAsync act on storage and the server, returning an error message or null. Distribute
 * copies a record's raw text to each covered terminal's record path, and Clear deletes the store
 * file, terminal copies, key and seat.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dallatro.Core
{
    /// <summary>Loads licence state and places a new record on every covered terminal.</summary>
    public sealed class AppState
    {
        /// <summary>
        /// Private, so instances come only from Load.
        /// </summary>
        private AppState()
        {
        }

        /// <summary>Folder holding licence records — %APPDATA%\Dallatro, per user.</summary>
        public static string StoreFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dallatro"); }
        }

        public static string StorePath { get { return Path.Combine(StoreFolder, "dallatro.dat"); } }

        public string StoredRaw { get; private set; }
        public LicenceRecord Record { get; private set; }
        public string Error { get; private set; }
        public LicenceState State { get; private set; }

        /// <summary>The stored seat state for this PC.</summary>
        public SeatState Seat { get; private set; }

        public bool HasKey { get; private set; }

        public IList<Terminal> Terminals { get; private set; }
        public IList<Terminal> Covered { get; private set; }
        public IList<Terminal> Uncovered { get; private set; }

        public static AppState Load()
        {
            AppState state = new AppState
            {
                Terminals = TerminalFinder.Find(),
                Covered = new List<Terminal>(),
                Uncovered = new List<Terminal>(),
                Seat = SeatStore.Load(),
                HasKey = SeatStore.HasKey
            };

            // A null or empty read means no licence has been stored.
            state.StoredRaw = RecordStore.Read(StorePath);

            if (string.IsNullOrEmpty(state.StoredRaw))
            {
                // With no record, finding no terminals gives NoTerminals and otherwise
                // NotActivated. Every terminal counts as uncovered.
                state.State = state.Terminals.Count == 0 ? LicenceState.NoTerminals : LicenceState.NotActivated;
                state.Uncovered = state.Terminals;
                return state;
            }

            string error;
            state.Record = LicenceRecord.Parse(state.StoredRaw, out error);
            if (state.Record == null)
            {
                state.Error = error;
                state.State = LicenceState.Invalid;
                state.Uncovered = state.Terminals;
                return state;
            }

            // Expired is decided first and is kept even when terminals are covered. Covered and
            // Uncovered are still filled below.
            if (state.Record.IsExpired(DateTime.UtcNow)) state.State = LicenceState.Expired;

            foreach (Terminal t in state.Terminals)
            {
                if (state.Record.CoversMachine(t.MachineId)) state.Covered.Add(t);
                else state.Uncovered.Add(t);
            }

            // For an unexpired record with two terminals, neither covered gives WrongMachine and
            // one covered gives Licensed.
            if (state.State != LicenceState.Expired)
            {
                if (state.Terminals.Count == 0) state.State = LicenceState.NoTerminals;
                else if (state.Covered.Count == 0) state.State = LicenceState.WrongMachine;
                else state.State = LicenceState.Licensed;
            }
            return state;
        }

        /// <summary>A licence pasted in by the buyer into the window.</summary>
        public string ApplyRecord(string raw)
        {
            string error;
            LicenceRecord parsed = LicenceRecord.Parse(raw, out error);
            // The parser's error text goes straight back to the caller.
            if (parsed == null) return error;

            if (parsed.IsExpired(DateTime.UtcNow))
                return "That licence expired on " + parsed.EntitlementUntilUtc.ToLocalTime().ToString("d MMMM yyyy") + ".";

            IList<Terminal> now = TerminalFinder.Find();
            // If no terminals are found, the record is accepted without a machine check. If some
            // are found, at least one must be covered.
            if (now.Count > 0 && !now.Any(delegate(Terminal t) { return parsed.CoversMachine(t.MachineId); }))
                return "That licence was issued to a different PC. Send us the machine ID below and we will move it.";

            Directory.CreateDirectory(StoreFolder);
            // The store copy is written before the terminal copies. The count Distribute returns
            // is not used here.
            RecordStore.Write(StorePath, raw);
            Distribute(parsed, now);
            return null;
        }

        /// <summary>A key pasted in by the buyer. The server decides what kind of licence it is.</summary>
        public async Task<string> ApplyKeyAsync(string key)
        {
            string cleaned = key == null ? string.Empty : key.Trim();
            // Keys shorter than 16 characters after trimming, or containing '|', are rejected
            // before anything is stored.
            if (cleaned.Length < 16 || cleaned.IndexOf('|') >= 0)
                return "That does not look like a licence key. Keys begin with mntm_ and are a single word.";

            Directory.CreateDirectory(StoreFolder);
            // The earlier key is read first so that a rejected key can be undone.
            string previous = SeatStore.ReadKey();

            try { SeatStore.SaveKey(cleaned); }
            catch (Exception ex) { return "The licence key could not be stored: " + ex.Message; }

            RenewalOutcome outcome = await LicenceClient.ClaimAsync(cleaned, TerminalFinder.Find());
            if (!outcome.Succeeded)
            {
                // Do not keep a key the server does not recognise; the key stored before it stays.
                if (outcome.Status == ApiStatus.Unauthorized)
                {
                    // With no earlier key, or the same key entered again, the key is removed;
                    // otherwise the earlier key is put back. Other failures, such as Unreachable,
                    // leave the new key stored.
                    if (previous == null || previous == cleaned) SeatStore.DeleteKey();
                    else SeatStore.SaveKey(previous);
                }
                return outcome.Message;
            }
            return null;
        }

        /// <summary>
        /// Returns how many terminal copies were written. A write failing with IOException or
        /// UnauthorizedAccessException is skipped and not counted, so three covered terminals with
        /// one locked file give 2.
        /// </summary>
        public static int Distribute(LicenceRecord record, IList<Terminal> terminals)
        {
            int written = 0;
            foreach (Terminal t in terminals)
            {
                if (!record.CoversMachine(t.MachineId)) continue;
                try
                {
                    RecordStore.Write(t.RecordPath, record.Raw);
                    written++;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return written;
        }

        /// <summary>Removes the stored record, its copies on the terminals, the stored key and the seat.</summary>
        public void Clear()
        {
            RecordStore.Delete(StorePath);
            // Terminals are searched again here, so copies are removed from the terminals found
            // now rather than those seen at Load.
            foreach (Terminal t in TerminalFinder.Find()) RecordStore.Delete(t.RecordPath);
            SeatStore.DeleteKey();
            SeatStore.Delete();
        }
    }
}
