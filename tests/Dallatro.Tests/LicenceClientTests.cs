/*
 * Checks LicenceClient.IsDue, which decides from the seat state, the terminals, the record and the
 * clock whether a renewal is due. A fixed UTC Now and one MT5 terminal keep every case repeatable.
 * SucceededAgo builds a state whose terminal hash matches that list and whose last success lies
 * the given span before Now.
 */
using System;
using System.Collections.Generic;
using Dallatro.Core;
using Xunit;

namespace Dallatro.Tests
{
    public class LicenceClientTests
    {
        private static readonly DateTime Now = new DateTime(2026, 12, 10, 12, 0, 0, DateTimeKind.Utc);
        private static readonly IList<Terminal> Terminals = new[] { new Terminal("/profile/MetaQuotes/Terminal/A", Platform.MT5) };

        private static SeatState SucceededAgo(TimeSpan ago)
        {
            // A matching TerminalHash isolates the timing rule, since a changed hash makes a
            // renewal due on its own, as the second test shows.
            return new SeatState { TerminalHash = SeatStore.TerminalHash(Terminals), LastSuccessUtc = SeatState.Format(Now - ago) };
        }

        /// <summary>No key in this build signs a record, so the tests set one's expiry directly.</summary>
        private static LicenceRecord RecordUntil(DateTime until)
        {
            // Builds the record through its non-public constructor and sets EntitlementUntil by
            // reflection, as whole seconds since the Unix epoch.
            var record = (LicenceRecord)Activator.CreateInstance(typeof(LicenceRecord), true);
            typeof(LicenceRecord).GetProperty("EntitlementUntil").SetValue(record, (long)(until - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds);
            return record;
        }

        [Fact]
        public void ForcedIsAlwaysDueAndNothingToRenewNeverIs()
        {
            // With forced true, a renewal is due even when everything is null. With nothing
            // forced, a null state or an empty terminal list is never due.
            Assert.True(LicenceClient.IsDue(null, null, null, Now, true));
            Assert.False(LicenceClient.IsDue(null, Terminals, null, Now, false));
            Assert.False(LicenceClient.IsDue(new SeatState(), new List<Terminal>(), null, Now, false));
        }

        [Fact]
        public void DueAtOnceWhenTerminalsChangedNeverSucceededOrTheClockWentBack()
        {
            // The first state's hash differs from the list's, the second has never succeeded, and
            // the third succeeded five minutes after Now, so the clock went back.
            SeatState changed = SucceededAgo(TimeSpan.Zero);
            changed.TerminalHash = "0000000000000000";
            SeatState never = SucceededAgo(TimeSpan.Zero);
            never.LastSuccessUtc = null;

            Assert.True(LicenceClient.IsDue(changed, Terminals, null, Now, false));
            Assert.True(LicenceClient.IsDue(never, Terminals, null, Now, false));
            Assert.True(LicenceClient.IsDue(SucceededAgo(TimeSpan.FromMinutes(-5)), Terminals, null, Now, false));
        }

        [Fact]
        public void RenewsEverySixHoursWhileHealthyAndHourlyCloseToExpiryOrWithoutARecord()
        {
            // Thirty days left counts as healthy and six days as close to expiry. Each pair pins
            // an interval at its edge: one second short is not due, and the full span is due. That
            // makes the interval six hours when healthy, and one hour when close to expiry or when
            // there is no record.
            LicenceRecord healthy = RecordUntil(Now.AddDays(30));
            LicenceRecord closing = RecordUntil(Now.AddDays(6));
            TimeSpan second = TimeSpan.FromSeconds(1);

            Assert.False(LicenceClient.IsDue(SucceededAgo(TimeSpan.FromHours(6) - second), Terminals, healthy, Now, false));
            Assert.True(LicenceClient.IsDue(SucceededAgo(TimeSpan.FromHours(6)), Terminals, healthy, Now, false));
            Assert.False(LicenceClient.IsDue(SucceededAgo(TimeSpan.FromHours(1) - second), Terminals, closing, Now, false));
            Assert.True(LicenceClient.IsDue(SucceededAgo(TimeSpan.FromHours(1)), Terminals, closing, Now, false));
            Assert.False(LicenceClient.IsDue(SucceededAgo(TimeSpan.FromHours(1) - second), Terminals, null, Now, false));
            Assert.True(LicenceClient.IsDue(SucceededAgo(TimeSpan.FromHours(1)), Terminals, null, Now, false));
        }
    }
}
