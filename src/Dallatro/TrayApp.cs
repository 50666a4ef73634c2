/*
 * Runs the application from the notification area. The constructor checks the startup default,
 * creates the status window, shows a tray icon with a menu and starts two timers that call Check:
 * once 5 seconds after start, then every 10 minutes. Check asks the window to renew when due and
 * shows any returned message as a balloon. The window's Changed event redraws the tray icon and
 * tooltip from its LicenceState. The Quit item ends the message loop, and Dispose hides and
 * releases the icon, its current image and both timers.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Dallatro.Core;

namespace Dallatro
{
    /// <summary>Lives in the system tray. Closing the window keeps it running.</summary>
    internal sealed class TrayApp : ApplicationContext
    {
        private readonly NotifyIcon _tray;
        private readonly StatusForm _window;
        private readonly System.Windows.Forms.Timer _startupCheck;
        private readonly System.Windows.Forms.Timer _poll;
        private Icon _current;
        /// <summary>
        /// True only while Check awaits a renewal. Timer ticks and the resumed await both run on
        /// the UI thread, so a plain bool is enough.
        /// </summary>
        private bool _checking;

        public TrayApp(bool startHidden)
        {
            // Any failure is swallowed inside EnsureDefault, so start-up carries on.
            Autostart.EnsureDefault();

            _window = new StatusForm();
            // Each change to the window's licence state updates the tray image and tooltip.
            _window.Changed += delegate { RefreshIcon(); };

            _tray = new NotifyIcon { ContextMenuStrip = BuildMenu(), Visible = true };
            _tray.DoubleClick += delegate { ShowWindow(); };
            _tray.MouseClick += OnTrayClick;
            // Sets the icon and tooltip from the window's starting state before any check has run.
            RefreshIcon();

            // Created now so the window's handle belongs to this thread and calls can be marshalled to it.
            IntPtr handle = _window.Handle;

            // Fires once, 5 seconds after start. Its handler stops and disposes the timer before
            // checking.
            _startupCheck = new System.Windows.Forms.Timer { Interval = 5000 };
            _startupCheck.Tick += delegate { _startupCheck.Stop(); _startupCheck.Dispose(); Check(); };
            _startupCheck.Start();

            // The tray app outlives any single sale, so a licence granted after start-up still renews.
            _poll = new System.Windows.Forms.Timer { Interval = (int)TimeSpan.FromMinutes(10).TotalMilliseconds };
            // Ticks every 600000 ms. A tick that arrives while a check is still running returns at
            // once.
            _poll.Tick += delegate { Check(); };
            _poll.Start();

            if (!startHidden) ShowWindow();
        }

        private async void Check()
        {
            if (_checking) return;
            _checking = true;
            try
            {
                // A null message means there is nothing to tell the user.
                string message = await _window.RenewIfDueAsync(false);
                if (message != null)
                    _tray.ShowBalloonTip(5000, "Dallatro", message, ToolTipIcon.Warning);
            }
            catch (Exception) { }
            finally { _checking = false; }
        }

        /// <summary>For arriving through the Start menu while already running, on any thread.</summary>
        public void ShowWindowFromAnyThread()
        {
            // BeginInvoke queues ShowWindow on the window's thread. If the handle is gone it
            // throws InvalidOperationException, which is ignored.
            if (_window.IsDisposed) return;
            try { _window.BeginInvoke(new Action(ShowWindow)); }
            catch (InvalidOperationException) { }
        }

        public void ShowWindow()
        {
            _window.Show();
            // Show alone does not restore a minimised window.
            if (_window.WindowState == FormWindowState.Minimized) _window.WindowState = FormWindowState.Normal;
            _window.Activate();
            _window.BringToFront();
        }

        private ContextMenuStrip BuildMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip
            {
                BackColor = Theme.Panel,
                ForeColor = Theme.Text,
                Renderer = new ToolStripProfessionalRenderer(new DarkColours()),
                ShowImageMargin = false
            };

            ToolStripMenuItem open = new ToolStripMenuItem("Open Dallatro") { Font = Theme.BodySemi };
            open.Click += delegate { ShowWindow(); };
            menu.Items.Add(open);

            ToolStripMenuItem activate = new ToolStripMenuItem("Activate…");
            // The window is shown before activation starts, so activation runs with the window
            // visible.
            activate.Click += async delegate { ShowWindow(); await _window.ActivateAsync(); };
            menu.Items.Add(activate);

            ToolStripMenuItem refresh = new ToolStripMenuItem("Refresh now");
            refresh.Click += async delegate
            {
                // A non-null message from RefreshAsync is shown in a warning dialog rather than a
                // balloon.
                string message = await _window.RefreshAsync();
                if (message != null)
                    MessageBox.Show(message, "Dallatro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            };
            menu.Items.Add(refresh);

            menu.Items.Add(new ToolStripSeparator());

            ToolStripMenuItem quit = new ToolStripMenuItem("Quit");
            // ExitThread ends this context's message loop.
            quit.Click += delegate { ExitThread(); };
            menu.Items.Add(quit);

            return menu;
        }

        private void OnTrayClick(object sender, MouseEventArgs e)
        {
            // Only the left button opens the window; the right button is left to the context menu.
            if (e.Button == MouseButtons.Left) ShowWindow();
        }

        private void RefreshIcon()
        {
            LicenceState state = _window.State;
            string resource = LicenceStateInfo.IconResource(state);
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    // A missing resource keeps the previous image, but the tooltip below is still
                    // updated.
                    if (stream == null) return;
                    using (Icon source = new Icon(stream))
                    {
                        // Pick the small frame explicitly. Clone fetches the largest frame and lets the tray downscale it.
                        Icon small = new Icon(source, SystemInformation.SmallIconSize);
                        // The new icon is assigned before the old one is disposed, so the tray
                        // never holds a disposed icon.
                        Icon old = _current;
                        _current = small;
                        _tray.Icon = small;
                        if (old != null) old.Dispose();
                    }
                }
            }
            catch (Exception) { }

            // NotifyIcon.Text accepts at most 63 characters, so longer text is cut to exactly 63.
            _tray.Text = Truncate("Dallatro: " + LicenceStateInfo.Headline(state), 63);
        }

        private static string Truncate(string value, int max)
        {
            return value.Length <= max ? value : value.Substring(0, max);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Hiding first takes the icon out of the notification area at once.
                if (_tray != null) { _tray.Visible = false; _tray.Dispose(); }
                if (_current != null) _current.Dispose();
                if (_poll != null) _poll.Dispose();
                if (_startupCheck != null) _startupCheck.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>The tray menu in the site palette instead of raw Windows grey.</summary>
        private sealed class DarkColours : ProfessionalColorTable
        {
            /// <summary>
            /// Hover background for menu items, a little lighter than the panel.
            /// </summary>
            public override Color MenuItemSelected { get { return Color.FromArgb(45, 49, 62); } }
            public override Color MenuItemBorder { get { return Theme.Gold; } }
            public override Color ToolStripDropDownBackground { get { return Theme.Panel; } }
            public override Color ImageMarginGradientBegin { get { return Theme.Panel; } }
            public override Color ImageMarginGradientMiddle { get { return Theme.Panel; } }
            public override Color ImageMarginGradientEnd { get { return Theme.Panel; } }
            public override Color SeparatorDark { get { return Theme.Border; } }
            public override Color SeparatorLight { get { return Theme.Border; } }
        }
    }
}
