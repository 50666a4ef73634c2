/*
 * Checks that SeatStore loads a fresh state when seat.json is missing or not JSON, and that a
 * saved state round-trips. It also checks that a key file altered by one bit reads as no key. The
 * key file holds Base64 text, which the last test decodes, changes and re-encodes.
 */
using System;
using System.IO;
using Dallatro.Core;
using Xunit;

namespace Dallatro.Tests
{
    public class SeatStoreTests : Profile
    {
        [Fact]
        public void MissingOrCorruptSeatJsonLoadsAsAFreshState()
        {
            Assert.Null(SeatStore.Load().LastSuccessUtc);

            // The store folder must exist before seat.json can be written into it.
            Directory.CreateDirectory(AppState.StoreFolder);
            File.WriteAllText(SeatStore.StatePath, "not json");
            SeatState state = SeatStore.Load();

            Assert.Null(state.LastSuccessUtc);
            Assert.Empty(state.Seats);
        }

        [Fact]
        public void SavedStateLoadsBack()
        {
            // Fields are set both on the state and on one seat, so the load must carry the top
            // level and the seat list back.
            var saved = new SeatState { LastError = "Could not reach Dallatro.", PaidUntil = 1900000000, SeatLimit = 3 };
            saved.Seats.Add(new SeatInfo { Id = "s1", PcId = "pc-1", Label = "Office", LastRenewAt = "2026-12-01T00:00:00Z" });

            SeatStore.Save(saved);
            SeatState loaded = SeatStore.Load();

            Assert.Equal(saved.LastError, loaded.LastError);
            Assert.Equal(saved.PaidUntil, loaded.PaidUntil);
            SeatInfo seat = Assert.Single(loaded.Seats);
            Assert.Equal("pc-1", seat.PcId);
            Assert.Equal("Office", seat.Label);
        }

        [Fact]
        public void TamperedKeyFileReadsAsNoKey()
        {
            SeatStore.SaveKey(Key);
            byte[] blob = Convert.FromBase64String(File.ReadAllText(SeatStore.KeyPath).Trim());
            // Flipping the low bit of the middle byte keeps the Base64 well formed. ReadKey must
            // therefore detect the change itself and return null rather than a wrong key.
            blob[blob.Length / 2] ^= 0x01;
            File.WriteAllText(SeatStore.KeyPath, Convert.ToBase64String(blob));

            Assert.Null(SeatStore.ReadKey());
        }
    }
}
