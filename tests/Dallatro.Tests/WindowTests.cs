/*
 * Drives StatusForm, the licence calls behind its buttons and the autostart setting. It checks
 * what the window shows and what each action leaves in seat.json, the key file, the records and
 * the registry. Each window is built and disposed inside its own test, and the registry value is
 * restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dallatro.Core;
using Microsoft.Win32;
using Xunit;

namespace Dallatro.Tests
{
    /// <summary>What the window and the tray do, through the calls their buttons make.</summary>
    public class WindowTests : Profile
    {
        [Fact]
        public void WindowSaysNotActivatedAndShowsTheTerminalsMachineId()
        {
            string terminal = AddTerminal("A");

            // With one terminal and no record, the window is NotActivated, and the terminal's
            // machine id appears in the text of some control.
            using (var window = new StatusForm())
            {
                Assert.Equal(LicenceState.NotActivated, window.State);
                Assert.Contains(MachineId.FromDataPath(terminal), TextsOf(window));
            }
        }

        [Fact]
        public void ReloadDrawsTheHeadlineWithTheSameFontInsteadOfANewOne()
        {
            // Reload must reuse the headline's Font object; Assert.Same checks identity, not just
            // equal size or family.
            using (var window = new StatusForm())
            {
                Font before = HeadlineOf(window).Font;
                window.Reload();
                Assert.Same(before, HeadlineOf(window).Font);
            }
        }

        [Fact]
        public void RefreshReportsTheRefusalInSeatJsonAndKeepsTheKey()
        {
            AddTerminal("A");
            SeatStore.SaveKey(Key);

            string message;
            // RenewIfDueAsync(true) forces a renewal, which the server refuses for Key. The
            // returned message must also be written to seat.json as LastError with an attempt time
            // near now, and the stored key must stay.
            using (var window = new StatusForm())
            {
                // The window's thread pumps its messages, as Application.Run does in the tray app.
                Task<string> refresh = window.RenewIfDueAsync(true);
                while (!refresh.IsCompleted) Application.DoEvents();
                // The loop has already seen the task complete, so reading Result does not block
                // the thread that pumps the window's messages.
                message = refresh.Result;
            }

            Assert.Contains("not recognised by the licensing server", message);
            SeatState seat = SeatStore.Load();
            Assert.Equal(message, seat.LastError);
            // One minute of slack allows for the time the renewal took.
            Assert.InRange(DateTime.UtcNow - seat.LastAttemptDate.Value, TimeSpan.Zero, TimeSpan.FromMinutes(1));
            Assert.Equal(Key, SeatStore.ReadKey());
        }

        [Fact]
        public async Task ReleasingAnotherPcIsRefusedAndChangesNothingHere()
        {
            string copy = StoreLicence();
            string seatJson = File.ReadAllText(SeatStore.StatePath);

            // Releasing a PC id other than the stored one comes back Unauthorized. The key, both
            // record copies and seat.json must still match what StoreLicence wrote.
            var result = await LicenceClient.ReleaseAsync(SeatStore.ReadKey(), "another-pc");

            Assert.False(result.Ok);
            Assert.Equal(ApiStatus.Unauthorized, result.Status);
            Assert.Equal(Key, SeatStore.ReadKey());
            Assert.True(File.Exists(AppState.StorePath));
            Assert.True(File.Exists(copy));
            Assert.Equal(seatJson, File.ReadAllText(SeatStore.StatePath));
        }

        [Fact]
        public void StartWithWindowsOffStaysOffUntilTurnedOn()
        {
            // The test writes to the user's real Run key, so it saves the Dallatro value first.
            // The finally block restores that value, or deletes it if there was none.
            const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            string marker = Path.Combine(AppState.StoreFolder, "no-autostart");
            object before;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(runKey)) before = key.GetValue("Dallatro");
            try
            {
                // Turning autostart off leaves a no-autostart marker in the store folder, and
                // EnsureDefault keeps it off. Turning autostart on removes the marker.
                Autostart.Set(false);
                Autostart.EnsureDefault();
                Assert.False(Autostart.IsEnabled);
                Assert.True(File.Exists(marker));

                Autostart.Set(true);
                Assert.True(Autostart.IsEnabled);
                Assert.False(File.Exists(marker));
            }
            finally
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(runKey))
                {
                    if (before == null) key.DeleteValue("Dallatro", false);
                    else key.SetValue("Dallatro", before);
                }
            }
        }

        private static Control HeadlineOf(StatusForm window)
        {
            // The headline is the first control whose text equals the headline for the window's
            // current state.
            return AllOf(window).First(c => c.Text == LicenceStateInfo.Headline(window.State));
        }

        private static IEnumerable<Control> AllOf(Control parent)
        {
            // Walks the control tree depth first, yielding each control before its children.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllOf(c)));
        }

        private static IEnumerable<string> TextsOf(Control parent)
        {
            return AllOf(parent).Select(c => c.Text);
        }
    }
}
