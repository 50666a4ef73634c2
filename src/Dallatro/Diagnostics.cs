/*
 * Answers command-line requests by writing plain-text reports to the console that launched the
 * process, instead of opening the GUI. Handled looks only at the first argument. For one of four
 * commands it attaches to the parent console, runs the matching report and returns true, so the
 * caller skips the window; otherwise it returns false. Diag and Verify only read state and files.
 * Claim applies a key through AppState, and Release asks LicenceClient to free this PC. Their
 * async calls are blocked on with GetAwaiter().GetResult(), so each command finishes before
 * Handled returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Dallatro.Core;

namespace Dallatro
{
    // `--diag` prints what this PC sees, to a console.
    //
    // A Windows GUI app has no console of its own, so the first thing this
    // does is attach to the one that launched it - which is the whole point
    // of a diagnostic: the tester pastes the output back to us.
    internal static class Diagnostics
    {
        /// <summary>
        /// This is the Win32 value that tells AttachConsole to use the parent process's console.
        /// </summary>
        private const int AttachParentProcess = -1;

        /// <summary>
        /// The boolean result is ignored by AttachToParentConsole, so a failed attach is silent.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int processId);

        // Works for the console a command window gave us, and says nothing
        // when there is none, because you usually cannot see what it wrote.
        public static void AttachToParentConsole() => AttachConsole(AttachParentProcess);

        // Anything that answers the question rather than opening a window.
        public static bool Handled(string[] args)
        {
            // With no arguments the GUI starts as usual. Any arguments after the ones a command
            // reads are ignored.
            if (args.Length == 0) return false;

            // Each command accepts both a double-dash and a slash form.
            if (Is(args[0], "--diag") || Is(args[0], "/diag"))
            {
                AttachToParentConsole();
                Diag();
                return true;
            }

            if (Is(args[0], "--verify") || Is(args[0], "/verify"))
            {
                AttachToParentConsole();
                // A missing second argument reaches Verify as null, which prints the usage line.
                Verify(args.Length > 1 ? args[1] : null);
                return true;
            }

            if (Is(args[0], "--claim") || Is(args[0], "/claim"))
            {
                AttachToParentConsole();
                Claim(args.Length > 1 ? args[1] : null);
                return true;
            }

            if (Is(args[0], "--release") || Is(args[0], "/release"))
            {
                AttachToParentConsole();
                Release();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Ordinal, case-insensitive comparison, so "--DIAG" and "/Diag" both match.
        /// </summary>
        private static bool Is(string value, string expected) =>
            string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);

        // ---- what this PC knows ---------------------------------------------

        private static void Diag()
        {
            Line("Dallatro " + Version());
            Line(string.Empty);

            Line("META TRADER INSTALLATIONS");
            // State is loaded once here and reused by every section below, so all sections
            // describe the same snapshot.
            AppState state = AppState.Load();
            if (state.Terminals.Count == 0)
            {
                Line("  none found");
            }
            else
            {
                foreach (Terminal terminal in state.Terminals)
                {
                    Line("  " + terminal.Display);
                    Line("    path      : " + terminal.DataPath);
                    Line("    machine id: " + terminal.MachineId);
                    Line("    record    : " + (terminal.HasRecord ? "present" : "absent"));
                }
            }

            Line(string.Empty);
            Line("THIS PC");
            Line("  pc id     : " + PcIdentity.Id);
            Line("  pc name   : " + PcIdentity.Label);
            Line("  api       : " + ApiClient.BaseUrl);
            Line("  key       : " + (state.HasKey ? "stored" : "none"));

            SeatState seat = state.Seat;
            // A seat limit of zero or less hides the seat line entirely.
            if (seat.SeatLimit > 0)
            {
                Line("  seats     : " + seat.Seats.Count + " of " + seat.SeatLimit);
            }
            // The "u" format prints a sortable date with a trailing Z. It does not convert the
            // value to UTC first.
            if (seat.PaidUntilDate is DateTime until)
            {
                Line("  paid to   : " + until.ToString("u"));
            }
            if (seat.LastSuccessDate is DateTime last)
            {
                Line("  last ok   : " + last.ToString("u"));
            }
            if (seat.LastError != null)
            {
                Line("  last err  : " + seat.LastError);
            }

            Line(string.Empty);
            Line("LICENCE");
            Line("  state     : " + state.State.ToString());
            // The store path is always printed; the note marks a path whose file does not exist
            // yet.
            Line("  store     : " + AppState.StorePath + (File.Exists(AppState.StorePath) ? string.Empty : "  (not written yet)"));
            if (state.Error != null)
            {
                Line("  problem   : " + state.Error);
            }
            // The licence details appear only when the loaded state holds a record.
            if (state.Record is LicenceRecord record)
            {
                Line("  licence id: " + record.LicenceId);
                Line("  issued    : " + record.IssuedAtUtc.ToString("u"));
                Line("  expires   : " + record.EntitlementUntilUtc.ToString("u") + (record.IsExpired(DateTime.UtcNow) ? "  (expired)" : string.Empty));
                // A licence for any machine shows the founder text in place of a machine id.
                Line("  bound to  : " + (record.IsAnyMachine ? "any PC (founder licence)" : record.MachineId));
                Line("  covers    : " + record.Slugs.Count + " indicator(s)");
                // Slugs that are not in the catalogue are listed by name, comma-separated, and
                // only when there are some.
                IList<string> stray = record.SlugsNotInCatalogue();
                if (stray.Count > 0)
                {
                    Line("  unknown   : " + string.Join(", ", Copy(stray)));
                }
            }

            Line(string.Empty);
            Line("COVERAGE");
            if (state.Terminals.Count == 0)
            {
                Line("  nothing to cover");
            }
            else
            {
                foreach (Terminal terminal in state.Terminals)
                {
                    // A terminal is ticked when the state's Covered collection contains it.
                    Line("  " + (state.Covered.Contains(terminal) ? "[x] " : "[ ] ") + terminal.Display);
                }
            }
            Line(string.Empty);
        }

        // ---- checking a record-file before it governs anything ---------------
        //
        // --verify <path> reads a downloaded record and says what the app
        // would make of it, without touching the app or this PC's licence.
        // It is the way to test a candidate licence before trusting it.

        private static void Verify(string path)
        {
            Line("Dallatro " + Version());

            // Empty or null paths get the usage text and nothing else.
            if (string.IsNullOrEmpty(path))
            {
                Line("Usage: Dallatro.exe --verify <path to a .dat record>");
                Line(string.Empty);
                return;
            }

            if (!File.Exists(path))
            {
                Line("No such file: " + path);
                Line(string.Empty);
                return;
            }

            string contents;
            try
            {
                // Surrounding whitespace and newlines are trimmed before parsing, so a trailing
                // newline in the file does not affect the verdict.
                contents = File.ReadAllText(path).Trim();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Line("Could not read the file: " + e.Message);
                Line(string.Empty);
                return;
            }

            Line(string.Empty);
            Line("FILE      : " + path);

            string reason;
            // Parse returns null and fills reason on rejection. A non-null record is reported as
            // having a valid signature.
            LicenceRecord record = LicenceRecord.Parse(contents, out reason);
            if (record == null)
            {
                Line("VERDICT   : rejected");
                Line("REASON    : " + reason);
                Line(string.Empty);
                return;
            }

            Line("VERDICT   : signature valid");
            Line("licence id: " + record.LicenceId);
            Line("machine   : " + (record.IsAnyMachine ? "any PC (founder licence)" : record.MachineId));
            Line("issued    : " + record.IssuedAtUtc.ToString("u"));
            Line("expires   : " + record.EntitlementUntilUtc.ToString("u") + (record.IsExpired(DateTime.UtcNow) ? "  (expired)" : string.Empty));
            Line("covers    : " + record.Slugs.Count + " indicator(s)");

            IList<string> unknown = record.SlugsNotInCatalogue();
            if (unknown.Count > 0)
            {
                Line("unknown   : " + string.Join(", ", Copy(unknown)));
            }

            // How it would land on this PC right now.
            IList<Terminal> terminals = TerminalFinder.Find();
            // The per-terminal check is skipped for any-machine licences and when no terminals are
            // found. Nothing is written either way.
            if (!record.IsAnyMachine && terminals.Count > 0)
            {
                Line(string.Empty);
                Line("WOULD THIS PC ACCEPT IT");
                foreach (Terminal terminal in terminals)
                {
                    Line("  " + (record.CoversMachine(terminal.MachineId) ? "[x] " : "[ ] ") + terminal.Display);
                }
            }
            Line(string.Empty);
        }

        // ---- live: claim a registered licence key for this PC ----------------
        //
        // --claim <key> applies a licence key for every MetaTrader on this PC
        // and reports what was written.

        private static void Claim(string key)
        {
            Line("Dallatro " + Version());

            // A whitespace-only key counts as missing; a real key is trimmed before it is applied.
            if (string.IsNullOrWhiteSpace(key))
            {
                Line(string.Empty);
                Line("Usage: Dallatro.exe --claim <licence key>");
                Line(string.Empty);
                return;
            }

            Line(string.Empty);
            Line("PC        : " + PcIdentity.Id);
            Line("API       : " + ApiClient.BaseUrl);

            // Terminals are found before the key is applied. Their count is the denominator in the
            // final "written" line.
            IList<Terminal> terminals = TerminalFinder.Find();
            Line("TERMINALS : " + terminals.Count);
            foreach (Terminal terminal in terminals)
            {
                Line("  " + terminal.MachineId + "  " + terminal.Display);
            }

            Line(string.Empty);
            // ApplyKeyAsync runs on a freshly loaded state and is waited on synchronously. Null
            // means accepted; any other value is the refusal text.
            string refusal = AppState.Load().ApplyKeyAsync(key.Trim()).GetAwaiter().GetResult();
            if (refusal != null)
            {
                Line("VERDICT   : refused");
                Line("REASON    : " + refusal);
                Line(string.Empty);
                return;
            }

            // State is read again rather than reusing the instance that applied the key, so the
            // report shows what was stored.
            AppState state = AppState.Load();
            Line("VERDICT   : accepted");
            Line("state     : " + state.State.ToString());
            if (state.Record is LicenceRecord record)
            {
                Line("licence id: " + record.LicenceId);
                Line("expires   : " + record.EntitlementUntilUtc.ToString("u"));
                Line("covers    : " + record.Slugs.Count + " indicator(s)");
            }
            // For example, a key covering two of three found terminals prints "2 of 3
            // terminal(s)".
            Line("written   : " + state.Covered.Count + " of " + terminals.Count + " terminal(s)");
            Line(string.Empty);
        }

        private static void Release()
        {
            Line("Dallatro " + Version());
            Line(string.Empty);
            Line("PC        : " + PcIdentity.Id);

            // The terminal list from the loaded state is passed to the release call.
            ApiResult<ReleaseResponse> result =
                LicenceClient.ReleaseThisPcAsync(AppState.Load().Terminals).GetAwaiter().GetResult();

            // An Unauthorized reply still counts as released, with a note that only the local copy
            // was removed. Any other failure leaves the licence unchanged.
            if (result.Ok || result.Status == ApiStatus.Unauthorized)
            {
                Line("VERDICT   : released");
                if (result.Status == ApiStatus.Unauthorized)
                {
                    Line("note      : the server did not recognise the key, so");
                    Line("            only the local copy was removed.");
                }
            }
            else
            {
                Line("VERDICT   : not released");
                // When the result carries no message, the status enum name is printed instead.
                Line("REASON    : " + (result.Message ?? result.Status.ToString()));
                Line("note      : the licence on this PC is unchanged.");
            }
            Line(string.Empty);
        }

        // ---- console output ---------------------------------------------------

        private static IEnumerable<string> Copy(IList<string> source)
        {
            // Yields the items one at a time, so string.Join gets a plain sequence.
            foreach (string item in source)
            {
                yield return item;
            }
        }

        private static string Version()
        {
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            return v == null ? string.Empty : "v" + v.ToString(3);
        }

        /// <summary>
        /// When no console is attached, Console.WriteLine in a GUI process discards the text rather
        /// than throwing.
        /// </summary>
        private static void Line(string text) => Console.WriteLine(text);
    }
}
