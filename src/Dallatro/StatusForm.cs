/*
 * Shows licence status in a window: a header and button bar built once, and a scrolling content
 * panel rebuilt from an AppState snapshot on every Reload. Redraw clears the panel and lays out
 * its sections top to bottom, passing a running y offset through ref parameters, then FitHeight
 * sizes the window to where that offset ended. The button handlers call the licence client or the
 * state, then Reload, which rebuilds the view and raises Changed. A shared _busy flag stops
 * refresh, activation and seat release from overlapping each other, and a close by the user only
 * hides the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Dallatro.Core;

namespace Dallatro
{
    /// <summary>
    /// The window behind the tray icon. It shows the licence, which MetaTraders it covers,
    /// where their data lives, the machine ID to quote to support, and the controls.
    ///
    /// The window is sized to its content, limited by the working area of the screen it sits on.
    /// Every control is built in code below.
    /// </summary>
    internal sealed class StatusForm : Form
    {
        /// <summary>
        /// Layout constants are in unscaled units and are passed through Theme.S wherever they are
        /// used. WindowHeight is both the starting height and the base of the minimum height (720 -
        /// 300 = 420).
        /// </summary>
        private const int WindowWidth = 720;
        private const int WindowHeight = 720;
        private const int HeaderHeight = 66;
        private const int BarHeight = 54;
        private const int ContentLeft = 20;
        /// <summary>
        /// The content runs from 20 to 700, so WrapWidth is 680 in these units, and 700 is the edge
        /// that buttons and status labels are right-aligned to.
        /// </summary>
        private const int ContentRight = 700;
        private const int SmallButtonWidth = 84;

        /// <summary>
        /// The only container that Redraw rebuilds; the header and the button bar are built once in
        /// the constructor.
        /// </summary>
        private readonly Panel _content;
        private Button _refreshButton;
        private TickBox _startWithWindows;
        /// <summary>
        /// Replaced on every Reload and read by every section, so it must exist before Redraw or
        /// any handler runs; the constructor's final Reload ensures this.
        /// </summary>
        private AppState _state;
        /// <summary>
        /// Set and cleared only on the UI thread, before the first await in each guarded action, so
        /// a second click that arrives during an await sees it set and returns.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Stops OnStartWithWindows from acting while that handler puts the tick box back itself.
        /// </summary>
        private bool _settingStartup;

        public StatusForm()
        {
            Theme.UseDisplayScale();
            Text = "Dallatro";
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Font = Theme.Body;
            Icon = Theme.AppIcon();
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = Theme.S(WindowWidth, WindowHeight);
            // With scaling set to None, WinForms does not rescale the form itself, so the sizes
            // set in code are the sizes used.
            AutoScaleMode = AutoScaleMode.None;
            HandleCreated += delegate { WindowChrome.Apply(this); };
            Activated += delegate { WindowChrome.Apply(this); };

            var header = new Panel { Dock = DockStyle.Top, Height = Theme.S(HeaderHeight), BackColor = Theme.Panel };
            header.Controls.Add(Position(Theme.Label("Dallatro", Theme.Title, Theme.Gold), Theme.S(ContentLeft), Theme.S(12)));
            var product = Theme.Label("Licence Manager", Theme.Body, Theme.Muted);
            product.Location = new Point(Theme.S(ContentLeft), Theme.S(40));
            header.Controls.Add(product);
            var version = Theme.Label(Version(), Theme.MonoSmall, Theme.Key);
            // Placed after the product label's measured text width plus a gap, so its position
            // follows the rendered length of that label.
            version.Location = new Point(Theme.S(ContentLeft) + product.PreferredWidth + Theme.S(10), Theme.S(41));
            header.Controls.Add(version);
            var rule = Theme.GoldBar();
            rule.Dock = DockStyle.Bottom;
            header.Controls.Add(rule);
            Controls.Add(header);

            // Added before the content so it takes its rows first at the bottom, which is the
            // order WinForms docking requires.
            var buttons = new Panel { Dock = DockStyle.Bottom, Height = Theme.S(BarHeight), BackColor = Theme.Panel };
            var activate = Theme.Button("Activate", true);
            activate.Location = new Point(Theme.S(ContentLeft), Theme.S(12));
            activate.Click += OnActivate;
            buttons.Controls.Add(activate);
            _refreshButton = Theme.Button("Refresh", false);
            _refreshButton.Location = new Point(Theme.S(140), Theme.S(12));
            _refreshButton.Click += OnRefresh;
            buttons.Controls.Add(_refreshButton);
            var remove = Theme.Button("Remove", false);
            remove.Location = new Point(Theme.S(260), Theme.S(12));
            remove.Click += OnRemove;
            buttons.Controls.Add(remove);
            _startWithWindows = new TickBox { Text = "Start with Windows", Checked = Autostart.IsEnabled };
            // Centres the tick box vertically in the bar: (bar height - box height) / 2.
            _startWithWindows.Location = new Point(remove.Right + Theme.S(16), (Theme.S(BarHeight) - _startWithWindows.Height) / 2);
            _startWithWindows.CheckedChanged += OnStartWithWindows;
            buttons.Controls.Add(_startWithWindows);
            var quit = Theme.Button("Quit", false);
            quit.Click += delegate { Application.Exit(); };
            buttons.Controls.Add(quit);
            // Quit is repositioned on every resize of the bar, so it stays ContentLeft away from
            // the right edge whatever the window width.
            buttons.Resize += delegate { quit.Location = new Point(buttons.ClientSize.Width - quit.Width - Theme.S(ContentLeft), Theme.S(12)); };
            Controls.Add(buttons);

            // Added last and brought to the front so that docking places the top and bottom panels
            // first and the fill panel takes only the space left between them.
            _content = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background };
            Controls.Add(_content);
            _content.BringToFront();

            // Runs last, so _state exists before the State property or any handler reads it.
            Reload();
        }

        private static Control Position(Control control, int x, int y)
        {
            control.Location = new Point(x, y);
            return control;
        }

        private static int WrapWidth { get { return Theme.S(ContentRight - ContentLeft); } }

        private static int RightEdge { get { return Theme.S(ContentRight); } }

        private static string Version()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return version != null ? "v" + version.ToString(3) : "";
        }

        /// <summary>
        /// Before any state is loaded this reports NotActivated.
        /// </summary>
        public LicenceState State { get { return _state != null ? _state.State : LicenceState.NotActivated; } }

        /// <summary>Raised after the state is reloaded so the tray icon can follow it.</summary>
        public event EventHandler Changed;

        /// <summary>
        /// Loads fresh state from storage, rebuilds the content, then notifies listeners. Changed
        /// is raised after Redraw so a listener already sees the updated window; the null check
        /// skips the call when nothing is subscribed.
        /// </summary>
        public void Reload()
        {
            _state = AppState.Load();
            Redraw();
            if (Changed != null) Changed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns an error message to show, or null. Returns null without asking the server when
        /// no check is due.
        /// </summary>
        public async Task<string> RenewIfDueAsync(bool force)
        {
            // Loads its own copy of the state rather than using _state, and does not check _busy;
            // the callers in this form set that flag.
            AppState state = AppState.Load();
            if (!state.HasKey) return null;
            // Without a key there is nothing to renew. Otherwise force is passed to IsDue together
            // with the seat, the terminals, the record and the current UTC time.
            if (!LicenceClient.IsDue(state.Seat, state.Terminals, state.Record, DateTime.UtcNow, force)) return null;

            // The seat list is fetched only after a successful renewal. Reload runs in both cases,
            // so the view is rebuilt from whatever is stored afterwards, and the message is
            // returned only on failure.
            RenewalOutcome outcome = await LicenceClient.RenewAsync(state.Terminals);
            if (outcome.Succeeded) await LicenceClient.SeatsAsync();
            Reload();
            return outcome.Succeeded ? null : outcome.Message;
        }

        /// <summary>
        /// -1 means the window has never been fitted. After each fit this holds the client height
        /// that was set, which lets FitHeight tell whether the user has resized the window since.
        /// </summary>
        private int _lastFitHeight = -1;

        /// <summary>
        /// Layout is suspended while every control is rebuilt, so the panel is laid out once at the
        /// end instead of after each addition.
        /// </summary>
        private void Redraw()
        {
            _content.SuspendLayout();
            var previous = new List<Control>();
            // The old controls are copied out before Clear, so the panel's collection is not
            // modified while it is being enumerated; they are disposed after removal so their
            // handles are released.
            foreach (Control control in _content.Controls) previous.Add(control);
            _content.Controls.Clear();
            foreach (Control control in previous) control.Dispose();

            // y is the top of the next item. Each helper adds its controls at y and moves it down
            // past them.
            int y = Theme.S(18);

            var dot = new StatusDot(LicenceStateInfo.Colour(_state.State));
            dot.Location = new Point(Theme.S(ContentLeft), y + Theme.S(4));
            _content.Controls.Add(dot);
            _content.Controls.Add(Position(Theme.Label(LicenceStateInfo.Headline(_state.State), Theme.Headline, Theme.Text), Theme.S(46), y));
            y += Theme.S(34);

            // A stored error takes the place of the usual advice text for the state.
            string advice = _state.Error ?? LicenceStateInfo.Advice(_state.State);
            _content.Controls.Add(Wrapped(advice, Theme.Body, Theme.Muted, WrapWidth, Theme.S(ContentLeft), ref y, Theme.S(22)));
            y += Theme.S(14);

            LicenceSection(ref y);
            y += Theme.S(10);
            SeatsSection(ref y);
            y += Theme.S(10);
            TerminalsSection(ref y);
            y += Theme.S(10);
            SupportSection(ref y);

            _content.ResumeLayout();
            // The final y is the bottom of the content, and the window height is derived from it.
            FitHeight(y);
        }

        /// <summary>
        /// Sets the client height to header + bar + content + 18, clamped between a minimum and the
        /// screen's working height less 60. Example in unscaled units: header + bar is 120, so
        /// content ending at 600 gives 738. Content ending at 200 gives 338, which is raised to the
        /// minimum of 420. On a working area of 400 the frame limit is 340, but the ceiling becomes
        /// max(340, 420) = 420, so the minimum wins.
        /// </summary>
        private void FitHeight(int contentBottom)
        {
            // The window follows its content until the user resizes it; after that the user's
            // size is kept.
            if (_lastFitHeight >= 0 && ClientSize.Height != _lastFitHeight) return;

            int chrome = Theme.S(HeaderHeight) + Theme.S(BarHeight);
            int minimum = Theme.S(WindowHeight - 300);

            // The window cannot outgrow the working area of the screen it sits on.
            int frame = Screen.FromControl(this).WorkingArea.Height - Theme.S(60);
            int ceiling = Math.Max(frame, minimum);

            // The extra 18 leaves a bottom margin below the last item.
            int wanted = chrome + contentBottom + Theme.S(18);
            if (wanted < minimum) wanted = minimum;
            if (wanted > ceiling) wanted = ceiling;

            int width = Theme.S(WindowWidth);
            // Minimum and maximum width are the same outer width derived from WindowWidth, so the
            // user can change only the height.
            MaximumSize = new Size(SizeFromClientSize(new Size(width, 0)).Width, ceiling);
            MinimumSize = new Size(SizeFromClientSize(new Size(width, 0)).Width, SizeFromClientSize(new Size(0, minimum)).Height);
            ClientSize = new Size(width, wanted);
            _lastFitHeight = ClientSize.Height;
        }

        /// <summary>
        /// With no record only a status row appears. Otherwise dates are shown in local time as "d
        /// MMM yyyy", and optional rows are added only when their data is present.
        /// </summary>
        private void LicenceSection(ref int y)
        {
            Section("LICENCE", ref y);
            var record = _state.Record;
            if (record == null)
            {
                Row("Status", "No licence entered", ref y, Theme.Muted);
            }
            else
            {
                Row("Licence ID", Shorten(record.LicenceId), ref y);
                Row("Issued", record.IssuedAtUtc.ToLocalTime().ToString("d MMM yyyy"), ref y);

                DateTime? paidUntil = _state.Seat.PaidUntilDate;
                if (paidUntil != null)
                {
                    // A subscription counts as ended once its paid-until moment is at or before
                    // now; it is then labelled "ended" and drawn in the expired colour.
                    bool ended = paidUntil <= DateTime.UtcNow;
                    Row("Subscription", (ended ? "ended " : "until ") + paidUntil.Value.ToLocalTime().ToString("d MMM yyyy"), ref y,
                        ended ? LicenceStateInfo.Colour(LicenceState.Expired) : (Color?)null);
                }

                Row("Record", "valid until " + record.EntitlementUntilUtc.ToLocalTime().ToString("d MMM yyyy"), ref y);

                // Shown only for a positive limit; 2 seats with a limit of 3 reads "2 of 3".
                if (_state.Seat.SeatLimit > 0)
                    Row("Seats", _state.Seat.Seats.Count + " of " + _state.Seat.SeatLimit, ref y);

                // Ago returns null when there has never been a successful check, and the row is
                // then left out. The row is muted while a last error is recorded.
                string last = Ago(_state.Seat.LastSuccessDate);
                if (last != null)
                    Row("Last checked", last, ref y, _state.Seat.LastError != null ? Theme.Muted : (Color?)null);

                if (record.IsAnyMachine)
                    Row("Bound to", "Any PC (founder licence)", ref y, Theme.Gold);

                // Counts the record's slugs that match a catalogue key against the catalogue size.
                // Slugs outside the catalogue are not counted here and are listed in the next row
                // instead.
                int entitled = record.Slugs.Count(s => Entitlements.All.Any(p => p.Key == s));
                Row("Indicators", entitled + " of " + Entitlements.All.Count + " entitled", ref y);

                var unknown = record.SlugsNotInCatalogue();
                if (unknown.Count > 0)
                    Row("Unrecognised", string.Join(", ", unknown.ToArray()), ref y, LicenceStateInfo.Colour(LicenceState.WrongMachine));
            }

            // Shown even when there is no record, so a failed check stays visible after the
            // licence is gone.
            if (_state.Seat.LastError != null)
                _content.Controls.Add(Wrapped("Last check failed: " + _state.Seat.LastError,
                    Theme.Body, Theme.Muted, WrapWidth, Theme.S(ContentLeft), ref y, Theme.S(22)));
        }

        /// <summary>
        /// Three cases: no key gives an explanation, an empty seat list gives a hint to refresh,
        /// and otherwise each seat gets one 30-unit row with its own Release button.
        /// </summary>
        private void SeatsSection(ref int y)
        {
            Section("SEATS", ref y);
            if (!_state.HasKey)
            {
                _content.Controls.Add(Wrapped("Seats appear here once you activate with a licence key. One seat covers every MetaTrader on this PC.",
                    Theme.Body, Theme.Muted, WrapWidth, Theme.S(ContentLeft), ref y, Theme.S(22)));
                return;
            }
            var seats = _state.Seat.Seats;
            if (seats.Count == 0)
            {
                _content.Controls.Add(Wrapped("No PCs are listed yet. Press Refresh to ask the server.",
                    Theme.Body, Theme.Muted, WrapWidth, Theme.S(ContentLeft), ref y, Theme.S(22)));
                return;
            }
            string self = PcIdentity.Id;
            foreach (var seat in seats)
            {
                bool isThis = string.Equals(seat.PcId, self, StringComparison.OrdinalIgnoreCase);
                _content.Controls.Add(Position(Theme.Label(isThis ? "This PC" : "Other PC", Theme.BodySemi, isThis ? Theme.Gold : Theme.Key),
                    Theme.S(ContentLeft), y));
                string label = seat.Label ?? "Unnamed PC";
                // Labels over 50 characters are cut to 47 plus "...", which makes exactly 50.
                if (label.Length > 50) label = label.Substring(0, 47) + "...";
                _content.Controls.Add(Position(Theme.Label(label, Theme.Body, Theme.Text), Theme.S(110), y));

                // The seat is stored in the button's Tag, which is how OnReleaseSeat knows which
                // seat was clicked. The button is right-aligned and raised 2 units to sit level
                // with the label text.
                var release = Theme.Button("Release", false);
                release.Size = Theme.S(SmallButtonWidth, 24);
                release.Location = new Point(RightEdge - release.Width, y - Theme.S(2));
                release.Tag = seat;
                release.Click += OnReleaseSeat;
                _content.Controls.Add(release);
                y += Theme.S(30);
            }
            _content.Controls.Add(Wrapped("Releasing a PC frees its seat. The indicators on that PC stop working the next time its licence is checked.",
                Theme.Body, Theme.Muted, WrapWidth, Theme.S(ContentLeft), ref y, Theme.S(22)));
        }

        private void TerminalsSection(ref int y)
        {
            Section("METATRADER", ref y);
            if (_state.Terminals.Count == 0)
            {
                _content.Controls.Add(Wrapped("None found. MetaTrader stores its data under your user profile and the app looks there. A portable install will not be found.",
                    Theme.Body, Theme.Muted, WrapWidth, Theme.S(ContentLeft), ref y, Theme.S(22)));
                return;
            }
            foreach (Terminal terminal in _state.Terminals)
                TerminalRow(terminal, ref y);
        }

        /// <summary>
        /// One row per terminal, showing its machine ID in a read-only borderless text box so it
        /// can be selected, with a Copy button beside it.
        /// </summary>
        private void SupportSection(ref int y)
        {
            Section("SUPPORT", ref y);
            if (_state.Terminals.Count == 0)
            {
                _content.Controls.Add(Wrapped("No machine ID to show yet.",
                    Theme.Body, Theme.Muted, WrapWidth, Theme.S(ContentLeft), ref y, Theme.S(22)));
                return;
            }
            foreach (Terminal terminal in _state.Terminals)
            {
                string id = terminal.MachineId;
                _content.Controls.Add(Position(Theme.Label(terminal.Platform == Platform.MT5 ? "MT5" : "MT4", Theme.Body, Theme.Key),
                    Theme.S(ContentLeft), y + Theme.S(2)));
                // In unscaled units the box width is 700 - 84 - 12 - 60 = 544, which leaves a
                // 12-unit gap before the Copy button.
                var box = new TextBox
                {
                    ReadOnly = true,
                    Font = Theme.MonoSmall,
                    BackColor = Theme.Background,
                    ForeColor = Theme.Text,
                    BorderStyle = BorderStyle.None,
                    Text = id,
                    Location = new Point(Theme.S(60), y),
                    Width = RightEdge - Theme.S(SmallButtonWidth) - Theme.S(12) - Theme.S(60)
                };
                _content.Controls.Add(box);

                var copy = Theme.Button("Copy", false);
                copy.Size = Theme.S(SmallButtonWidth, 24);
                copy.Location = new Point(RightEdge - copy.Width, y - Theme.S(2));
                // id is declared inside the loop, so each button copies its own terminal's ID. The
                // "Copied" caption stays until the next Redraw replaces the button.
                copy.Click += (s, e) =>
                {
                    Clipboard.SetText(id);
                    ((Button)s).Text = "Copied";
                };
                _content.Controls.Add(copy);
                y += Theme.S(30);
            }
        }

        /// <summary>
        /// Adds a caption and a 1-unit rule across the content, moving y down 22 + 12 = 34 in
        /// total.
        /// </summary>
        private void Section(string caption, ref int y)
        {
            _content.Controls.Add(Position(Theme.Label(caption, Theme.BodySemi, Theme.Key), Theme.S(ContentLeft), y));
            y += Theme.S(22);
            _content.Controls.Add(new Panel
            {
                Location = new Point(Theme.S(ContentLeft), y),
                Size = new Size(RightEdge - Theme.S(ContentLeft), Theme.S(1)),
                BackColor = Theme.Border
            });
            y += Theme.S(12);
        }

        /// <summary>
        /// The key goes at the left margin and the value at 150, one unit lower to line up the two
        /// fonts. A null colour means the normal text colour, and each row takes 22 units.
        /// </summary>
        private void Row(string key, string value, ref int y, Color? colour = null)
        {
            _content.Controls.Add(Position(Theme.Label(key, Theme.Body, Theme.Key), Theme.S(ContentLeft), y));
            _content.Controls.Add(Position(Theme.Label(value, Theme.MonoSmall, colour ?? Theme.Text), Theme.S(150), y + Theme.S(1)));
            y += Theme.S(22);
        }

        /// <summary>
        /// Each terminal takes 40 units: its name and a right-aligned coverage label on the first
        /// line, and its data path 18 units below.
        /// </summary>
        private void TerminalRow(Terminal terminal, ref int y)
        {
            // Coverage is decided by whether the terminal is in the state's Covered collection.
            bool covered = _state.Covered.Contains(terminal);
            _content.Controls.Add(Position(Theme.Label(terminal.Display, Theme.BodySemi, Theme.Text), Theme.S(ContentLeft), y));

            var status = Theme.Label(covered ? "active" : "not covered", Theme.MonoSmall,
                covered ? LicenceStateInfo.Colour(LicenceState.Licensed) : LicenceStateInfo.Colour(LicenceState.WrongMachine));
            status.Location = new Point(RightEdge - status.PreferredWidth, y + Theme.S(3));
            _content.Controls.Add(status);

            string path = terminal.DataPath;
            // Paths over 70 characters keep their last 67 after "...", so the end of the path
            // stays visible and the result is 70 characters.
            if (path.Length > 70) path = "..." + path.Substring(path.Length - 67);
            _content.Controls.Add(Position(Theme.Label(path, Theme.MonoSmall, Theme.Muted), Theme.S(ContentLeft), y + Theme.S(18)));
            y += Theme.S(40);
        }

        /// <summary>
        /// The label height is measured with word wrapping at the given width, and y advances by
        /// exactly that height, so callers add their own spacing. lineHeight only sets the two-line
        /// size that is replaced straight after.
        /// </summary>
        private Label Wrapped(string text, Font font, Color colour, int width, int x, ref int y, int lineHeight)
        {
            var label = Theme.Label(text, font, colour);
            label.AutoSize = false;
            label.Location = new Point(x, y);
            label.Size = new Size(width, lineHeight * 2);
            label.MaximumSize = new Size(width, 0);
            int height = TextRenderer.MeasureText(text, font, new Size(width, 0), TextFormatFlags.WordBreak).Height;
            label.Height = height;
            y += height;
            return label;
        }

        /// <summary>
        /// Null, empty, or up to 40 characters is returned unchanged. A longer value keeps 36
        /// characters plus an ellipsis, 37 in all.
        /// </summary>
        private static string Shorten(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= 40) return value;
            return value.Substring(0, 36) + "…";
        }

        /// <summary>
        /// Converts a UTC moment into coarse wording, or returns null when there is none.
        /// </summary>
        private static string Ago(DateTime? when)
        {
            if (when == null) return null;
            TimeSpan elapsed = DateTime.UtcNow - when.Value;
            // A future time or anything under 2 minutes reads "just now", so the minutes branch
            // never produces "1 minutes". Minutes and hours are truncated: 59m59s gives "59
            // minutes ago", 1h30m gives "1 hour ago", and a day or more gives the local date.
            if (elapsed < TimeSpan.Zero || elapsed < TimeSpan.FromMinutes(2)) return "just now";
            if (elapsed < TimeSpan.FromHours(1)) return (int)elapsed.TotalMinutes + " minutes ago";
            if (elapsed < TimeSpan.FromDays(1))
            {
                int hours = (int)elapsed.TotalHours;
                return hours + (hours == 1 ? " hour ago" : " hours ago");
            }
            return when.Value.ToLocalTime().ToString("d MMM yyyy");
        }

        /// <summary>
        /// An async void handler, so every exception is caught here. The button is disabled for the
        /// duration, and the finally block restores it and _busy even on the early return.
        /// </summary>
        private async void OnRefresh(object sender, EventArgs e)
        {
            if (_busy) return;

            _busy = true;
            _refreshButton.Enabled = false;
            try
            {
                // Without a key there is no server call; the state is only reloaded.
                if (!_state.HasKey) { Reload(); return; }

                // Calls RenewIfDueAsync directly rather than RefreshAsync, which would return null
                // straight away because _busy is already set here.
                string error = await RenewIfDueAsync(true);
                if (error != null) MessageBox.Show(this, error, "Dallatro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not refresh: " + ex.Message, "Dallatro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                _busy = false;
                _refreshButton.Enabled = true;
            }
        }

        private async void OnActivate(object sender, EventArgs e)
        {
            await ActivateAsync();
        }

        /// <summary>
        /// Asks for a key and activates it.
        /// </summary>
        public async Task ActivateAsync()
        {
            // The busy check runs before the dialog opens, but _busy is set only after input is
            // accepted.
            if (_busy) return;

            // The dialog is pre-filled with the stored key when there is one, and with StoredRaw
            // otherwise.
            string current = _state.HasKey ? SeatStore.ReadKey() : _state.StoredRaw;
            string entered = ActivateForm.Ask(this, current);
            // A null from the dialog returns silently, while an empty entry gets a message.
            if (entered == null) return;
            if (entered.Length == 0)
            {
                MessageBox.Show(this, "Nothing was entered.", "Dallatro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _busy = true;
            try
            {
                // A full licence record is applied directly, without the server.
                if (entered.StartsWith("M2|", StringComparison.Ordinal))
                {
                    string error = _state.ApplyRecord(entered);
                    Reload();
                    if (error != null) MessageBox.Show(this, error, "Dallatro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else ReportWritten();
                    return;
                }

                // A returned string is a refusal to show. Reload runs first so the window behind
                // the message already shows the new state, and ReportWritten reads the reloaded
                // state.
                string refusal = await _state.ApplyKeyAsync(entered);
                Reload();
                if (refusal != null) MessageBox.Show(this, refusal, "Dallatro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else ReportWritten();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Activation failed: " + ex.Message, "Dallatro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// The count comes from the freshly reloaded state's Covered collection, so 1 reads
        /// "installation." and 3 reads "installations.".
        /// </summary>
        private void ReportWritten()
        {
            int count = _state.Covered.Count;
            MessageBox.Show(this,
                "Licence accepted. Written to " + count + " MetaTrader " + (count == 1 ? "installation." : "installations.") +
                "\r\n\r\nRemove and re-attach an indicator to see it activate.",
                "Dallatro", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The seat comes from the Tag set in SeatsSection; a sender without a SeatInfo is ignored.
        /// The confirmation wording depends on whether the seat belongs to this PC.
        /// </summary>
        private async void OnReleaseSeat(object sender, EventArgs e)
        {
            if (_busy) return;
            var seat = ((Button)sender).Tag as SeatInfo;
            if (seat == null) return;

            bool isThis = string.Equals(seat.PcId, PcIdentity.Id, StringComparison.OrdinalIgnoreCase);
            string question = isThis
                ? "Release this PC? The indicators here will stop working until you activate again, and the licence key will be removed from this app."
                : "Release " + (seat.Label ?? "that PC") + "? The indicators there will stop working the next time their licence is checked.";
            if (MessageBox.Show(this, question, "Dallatro", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            _busy = true;
            try
            {
                if (isThis)
                {
                    ApiResult<ReleaseResponse> own = await LicenceClient.ReleaseThisPcAsync(_state.Terminals);
                    // For this PC, an Unauthorized reply is handled like success: the form reloads
                    // and reports the release. Any other failure shows the server message or a
                    // default.
                    if (!own.Ok && own.Status != ApiStatus.Unauthorized)
                    {
                        MessageBox.Show(this, own.Message ?? "Could not release this PC.", "Dallatro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    Reload();
                    MessageBox.Show(this, "Released. The licence key has been removed from this PC.", "Dallatro", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Releasing another PC needs the stored key, and without one the handler returns
                // silently. After success the seat list is fetched again before reloading, which
                // the own-PC path does not do.
                string key = SeatStore.ReadKey();
                if (key == null) return;
                ApiResult<ReleaseResponse> result = await LicenceClient.ReleaseAsync(key, seat.PcId);
                if (!result.Ok)
                {
                    MessageBox.Show(this, result.Message ?? "Could not release that PC.", "Dallatro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                await LicenceClient.SeatsAsync();
                Reload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Release failed: " + ex.Message, "Dallatro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>Forces a licence check. Returns an error message to show, or null.</summary>
        public async Task<string> RefreshAsync()
        {
            if (_busy) return null;

            _busy = true;
            try
            {
                return await RenewIfDueAsync(true);
            }
            finally
            {
                _busy = false;
            }
        }

        /// <summary>
        /// If Autostart.Set throws, the tick box is set back to the real setting. _settingStartup
        /// is held around that assignment so the CheckedChanged event it raises does not call Set
        /// again.
        /// </summary>
        private void OnStartWithWindows(object sender, EventArgs e)
        {
            if (_settingStartup) return;
            try
            {
                Autostart.Set(_startWithWindows.Checked);
            }
            catch (Exception ex)
            {
                _settingStartup = true;
                _startWithWindows.Checked = Autostart.IsEnabled;
                _settingStartup = false;
                MessageBox.Show(this, "The startup setting could not be changed: " + ex.Message, "Dallatro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Clears only the local state after confirmation, and does not check _busy.
        /// </summary>
        private void OnRemove(object sender, EventArgs e)
        {
            if (MessageBox.Show(this, "Remove the licence from this PC? The indicators will stop working until you activate again. This does not free the seat on the server; use Release for that.",
                "Dallatro", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            _state.Clear();
            Reload();
        }

        /// <summary>
        /// Closing the window hides it; the app keeps running.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only user-initiated closes are cancelled and turned into Hide. Other reasons, such
            // as the Application.Exit call from Quit, pass through and close the form.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Paints a filled circle in a colour fixed at construction. Redraw creates a new dot each
        /// time, so a state change replaces the dot rather than recolouring it. Double buffering is
        /// turned on to avoid flicker.
        /// </summary>
        private sealed class StatusDot : Control
        {
            private readonly Color _colour;

            public StatusDot(Color colour)
            {
                _colour = colour;
                Size = Theme.S(16, 16);
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Width - 1 and Height - 1 keep the anti-aliased edge inside the control's bounds.
                using (var brush = new SolidBrush(_colour)) e.Graphics.FillEllipse(brush, 0, 0, Width - 1, Height - 1);
                base.OnPaint(e);
            }
        }
    }
}
