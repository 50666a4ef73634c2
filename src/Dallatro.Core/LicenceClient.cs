using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dallatro.Core
{
    /// <summary>
    /// Keeps the licence alive.
    ///
    /// <para>A failed cycle must simply be repeated, and a successful one changes nothing if it is
    /// repeated.</para>
    /// </summary>
    internal static class LicenceClient
    {
        /// <summary>How often to attempt a renewal while the record is healthy.</summary>
        public static readonly TimeSpan RenewEvery = TimeSpan.FromHours(6);

        /// <summary>Used after a failure, and while the record is close to leaving its own window.</summary>
        public static readonly TimeSpan RetryEvery = TimeSpan.FromHours(1);

        /// <summary>
        /// "Close to leaving its own window" means within one week of the entitlement date.
        /// </summary>
        public static readonly TimeSpan CloseToExpiry = TimeSpan.FromDays(7);

        /// <summary>
        /// Whether a renewal is due. Pure, so it can be tested without a clock or a network.
        /// </summary>
        public static bool IsDue(SeatState state, IList<Terminal> terminals,
                                 LicenceRecord record, DateTime nowUtc, bool force)
        {
            // A forced renewal skips every other check, including the null and empty guards below.
            if (force) return true;
            // With nothing to licence there is nothing to renew, unless the renewal is forced.
            if (state == null || terminals == null || terminals.Count == 0) return false;

            if (state.TerminalHash != SeatStore.TerminalHash(terminals))
                return true;                    // a platform was installed or removed

            if (state.LastSuccessDate == null)
                return true;                    // never completed a cycle

            var sinceSuccess = nowUtc - state.LastSuccessDate.Value;
            if (sinceSuccess < TimeSpan.Zero) return true;   // clock moved backwards

            // A missing record counts as close to expiry, so it is retried hourly instead of every
            // six hours. Example: entitlement ends in 3 days and the last success was 2 hours ago,
            // so a renewal is due.
            bool closeToExpiry = record == null || record.EntitlementUntilUtc - nowUtc < CloseToExpiry;
            return sinceSuccess >= (closeToExpiry ? RetryEvery : RenewEvery);
        }

        /// <summary>
        /// Attempt a renewal using the key saved on this PC. Returns the outcome.
        /// </summary>
        public static async Task<RenewalOutcome> RenewAsync(IList<Terminal> terminals)
        {
            // A key that cannot be decrypted also reads as null, so it reports Unauthorized just
            // like a key that was never stored.
            string key = SeatStore.ReadKey();
            if (key == null)
                return new RenewalOutcome { Status = ApiStatus.Unauthorized, Message = "No licence key is stored." };

            return await ClaimAsync(key, terminals).ConfigureAwait(false);
        }

        /// <summary>
        /// Claim a seat for this PC with the given key and write the record.
        /// </summary>
        public static async Task<RenewalOutcome> ClaimAsync(string key, IList<Terminal> terminals)
        {
            // Loaded first so every failure path below can still record the attempt against it.
            var state = SeatStore.Load();

            // Checked before any network call, so no seat is claimed for a PC with no terminal.
            if (terminals == null || terminals.Count == 0)
                return new RenewalOutcome
                {
                    Status = ApiStatus.BadResponse,
                    Message = "No MetaTrader installation was found, so there is nothing to licence yet.",
                    State = state,
                };

            var request = new ClaimRequest
            {
                pcId = PcIdentity.Id,
                pcLabel = PcIdentity.Label,
                terminals = BuildTerminals(terminals),
            };

            var response = await ApiClient.ClaimAsync(key, request).ConfigureAwait(false);

            if (!response.Ok)
                return RecordFailure(state, response.Status, response.Message);

            string error;
            // The server's record is verified here before anything is written. A record that fails
            // verification never replaces the one on disk.
            var record = LicenceRecord.Parse(response.Value.record, out error);
            if (record == null)
                return RecordFailure(state, ApiStatus.BadResponse,
                    "Dallatro sent a licence this app could not verify. Please contact support. " + error);

            int written;
            try
            {
                // The state file is written before the per-terminal copies. If a later step
                // throws, earlier files stay written.
                Directory.CreateDirectory(AppState.StoreFolder);
                RecordStore.Write(AppState.StorePath, record.Raw);   // the state file
                written = AppState.Distribute(record, terminals);    // beside each indicator's reader
            }
            catch (Exception ex)
            {
                // LastSuccessUtc is left unchanged here, so the cycle does not count as a success
                // even if the state file was already written.
                return RecordFailure(state, ApiStatus.BadResponse,
                    "The licence arrived but could not be saved. " + ex.Message);
            }

            // One timestamp for both fields, so the attempt and the success record the same
            // second.
            var now = DateTime.UtcNow;
            state.PcId = request.pcId;
            state.PcLabel = request.pcLabel;
            state.LastAttemptUtc = SeatState.Format(now);
            state.LastSuccessUtc = SeatState.Format(now);
            state.LastError = null;
            state.PaidUntil = response.Value.until;
            // A response without a seats block keeps the previous limit rather than resetting it
            // to zero.
            state.SeatLimit = response.Value.seats == null
                ? state.SeatLimit : response.Value.seats.limit;
            // Updated only on success, so a terminal change seen during a failed cycle keeps IsDue
            // returning true.
            state.TerminalHash = SeatStore.TerminalHash(terminals);

            // Must come before SeatsAsync, which reloads the file, updates it and saves it again.
            // The State returned below does not carry that refreshed seat list, and a failed
            // refresh does not change this outcome.
            SeatStore.Save(state);

            // Refresh the stored seat list so the next Manage view shows the seats after this claim.
            await SeatsAsync().ConfigureAwait(false);

            return new RenewalOutcome
            {
                Status = ApiStatus.Ok, Succeeded = true, Written = written,
                Message = "Licence renewed.", State = state,
            };
        }

        /// <summary>Release one seat.</summary>
        public static async Task<ApiResult<ReleaseResponse>> ReleaseAsync(string key, string pcId)
        {
            return await ApiClient.ReleaseAsync(key, pcId).ConfigureAwait(false);
        }

        /// <summary>
        /// Release this PC's seat. A record that is no longer honoured is the same state as having
        /// none, so it is treated as success.
        /// </summary>
        public static async Task<ApiResult<ReleaseResponse>> ReleaseThisPcAsync(IList<Terminal> terminals)
        {
            string key = SeatStore.ReadKey();
            if (key == null)
            {
                // No key to release with: nothing to do server-side, just clear locally.
                ClearLocal(terminals);
                return new ApiResult<ReleaseResponse>
                {
                    Status = ApiStatus.Ok,
                    Value = new ReleaseResponse { released = true },
                };
            }

            // Releases by this PC's own identifier, the same value a claim sends as pcId.
            var response = await ApiClient.ReleaseAsync(key, PcIdentity.Id).ConfigureAwait(false);

            // Clear locally on success, and also when the server says the seat/key is gone: either
            // way this PC must stop presenting the record.
            if (response.Ok || response.Status == ApiStatus.Unauthorized)
                ClearLocal(terminals);

            // Any other failure leaves the key and records in place, so the release can simply be
            // tried again.
            return response;
        }

        /// <summary>List the seats.</summary>
        public static async Task<ApiResult<SeatsResponse>> SeatsAsync()
        {
            string key = SeatStore.ReadKey();
            if (key == null)
                return new ApiResult<SeatsResponse>
                {
                    Status = ApiStatus.Unauthorized, Message = "No licence key is stored.",
                };

            var response = await ApiClient.SeatsAsync(key).ConfigureAwait(false);
            // Only a successful listing touches the saved state. A failure keeps the previous seat
            // list.
            if (response.Ok)
            {
                // Reloaded from disk rather than passed in, so this works on its own and also
                // right after a claim has saved.
                var state = SeatStore.Load();
                state.PcId = PcIdentity.Id;
                state.PcLabel = PcIdentity.Label;
                state.SeatLimit = response.Value.seatLimit;
                state.PaidUntil = response.Value.paidUntil;
                // The server's list replaces the stored one entirely. A null list becomes an empty
                // one.
                state.Seats = CopySeats(response.Value.seats);
                SeatStore.Save(state);
            }

            return response;
        }

        private static RenewalOutcome RecordFailure(SeatState state, ApiStatus status, string message)
        {
            // No local change other than the attempt marker: the PC keeps presenting whatever record
            // the seat already holds, which is what makes this safe to repeat.
            state.LastAttemptUtc = SeatState.Format(DateTime.UtcNow);
            // LastSuccessUtc is not touched, so IsDue keeps measuring from the last real success.
            state.LastError = message;
            SeatStore.Save(state);
            return new RenewalOutcome { Status = status, Message = message, State = state };
        }

        private static void ClearLocal(IList<Terminal> terminals)
        {
            // Each delete ignores a missing file, so clearing twice, or after a partial clear,
            // changes nothing more.
            RecordStore.Delete(AppState.StorePath);
            if (terminals != null)
                foreach (var terminal in terminals) RecordStore.Delete(terminal.RecordPath);
            // After this, ReadKey returns null, so RenewAsync and SeatsAsync report Unauthorized
            // until a key is saved again.
            SeatStore.DeleteKey();
            SeatStore.Delete();
        }

        /// <summary>
        /// Any platform other than MT5 is sent as "mt4".
        /// </summary>
        private static TerminalDto[] BuildTerminals(IList<Terminal> terminals)
        {
            var list = new List<TerminalDto>();
            foreach (var terminal in terminals)
                list.Add(new TerminalDto
                {
                    id = terminal.MachineId,
                    platform = terminal.Platform == Platform.MT5 ? "mt5" : "mt4",
                    label = terminal.Display,
                });
            return list.ToArray();
        }

        private static IList<SeatInfo> CopySeats(SeatDto[] seats)
        {
            var list = new List<SeatInfo>();
            // A missing seat list from the server gives an empty list, never null.
            if (seats == null) return list;
            foreach (var dto in seats)
                list.Add(new SeatInfo
                {
                    Id = dto.id, PcId = dto.pcId, Label = dto.label, LastRenewAt = dto.lastRenewAt,
                });
            return list;
        }
    }
}
