/*
 * Shows a fixed-size modal dialog whose multiline box starts with the current key text, and hands
 * the edited text back to the caller. Ask is the only way in: it builds the form, shows it modally
 * over the owner, and reads the box only when the dialog ends with OK. Every position and size
 * goes through Theme.S, and AutoScaleMode is None.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dallatro
{
    // One box for a pasted licence key, and for changing to another one.
    internal sealed class ActivateForm : Form
    {
        private readonly TextBox _box;

        private ActivateForm(string current)
        {
            Theme.UseDisplayScale();
            Text = "Activate Dallatro";
            BackColor = Theme.Background;
            ForeColor = Theme.Text;
            Font = Theme.Body;
            Icon = Theme.AppIcon();
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = Theme.S(560, 300);
            AutoScaleMode = AutoScaleMode.None;

            // WindowChrome.Apply runs once when the window handle is created and again each time
            // the form is activated.
            HandleCreated += (s, e) => WindowChrome.Apply(this);
            Activated += (s, e) => WindowChrome.Apply(this);

            Label title = Theme.Label("Enter your licence", Theme.Title, Theme.Gold);
            title.Location = new Point(Theme.S(20), Theme.S(16));
            Controls.Add(title);

            // The help lines sit at fixed vertical offsets of 50, 66 and 88, each passed through
            // Theme.S like every other coordinate.
            AddHelp("Paste your licence key, or a licence we sent you", 50);
            AddHelp("as one long line. Keys start with mntm_.", 66);
            AddHelp("A key activates every MetaTrader on this PC at once.", 88);

            // A long single-line key wraps inside the box and scrolls vertically. A null current
            // value becomes an empty box.
            _box = new TextBox
            {
                Multiline = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                Font = Theme.MonoSmall,
                BackColor = Theme.Panel,
                ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(Theme.S(20), Theme.S(112)),
                Size = Theme.S(520, 110),
                Text = current ?? string.Empty
            };
            Controls.Add(_box);

            Button save = Theme.Button("Activate", primary: true);
            save.Location = new Point(Theme.S(440), Theme.S(250));
            // Setting DialogResult on each button closes the modal dialog with that result when it
            // is clicked, so no click handlers are needed.
            save.DialogResult = DialogResult.OK;
            Controls.Add(save);

            Button cancel = Theme.Button("Cancel", primary: false);
            cancel.Location = new Point(Theme.S(320), Theme.S(250));
            cancel.DialogResult = DialogResult.Cancel;
            Controls.Add(cancel);

            // With the multiline box not accepting Return, Enter presses Activate and Escape
            // presses Cancel.
            AcceptButton = save;
            CancelButton = cancel;
        }

        private void AddHelp(string text, int y)
        {
            Label label = Theme.Label(text, Theme.Body, Theme.Muted);
            label.Location = new Point(Theme.S(20), Theme.S(y));
            Controls.Add(label);
        }

        // Returns the trimmed text, or null if the user cancelled.
        public static string Ask(IWin32Window owner, string current)
        {
            using (var form = new ActivateForm(current))
            {
                // Closing with the title-bar button also ends the dialog as Cancel, so it returns
                // null too.
                if (form.ShowDialog(owner) != DialogResult.OK) return null;
                // The text is read inside the using block, before the form is disposed. An OK on a
                // blank box returns an empty string, not null.
                return form._box.Text.Trim();
            }
        }
    }
}
