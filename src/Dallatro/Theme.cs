using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Dallatro
{
    /// <summary>The colours and type used everywhere, so every surface looks like one product.</summary>
    internal static class Theme
    {
        /// <summary>
        /// These colours are shared by every surface, so changing one here restyles the whole
        /// application at once.
        /// </summary>
        public static readonly Color Background = Color.FromArgb(18, 20, 26);
        public static readonly Color Panel = Color.FromArgb(26, 29, 38);
        public static readonly Color Border = Color.FromArgb(50, 55, 70);
        public static readonly Color Text = Color.FromArgb(200, 205, 215);
        public static readonly Color Key = Color.FromArgb(110, 115, 130);
        public static readonly Color Gold = Color.FromArgb(222, 190, 60);
        public static readonly Color Muted = Color.FromArgb(120, 125, 140);

        /// <summary>
        /// These fonts are static and shared by every control that uses them, so disposing one from
        /// any control would break every other surface drawn with it.
        /// </summary>
        public static readonly Font Body = new Font("Segoe UI", 9F);
        public static readonly Font BodySemi = new Font("Segoe UI Semibold", 9F);
        public static readonly Font Title = new Font("Segoe UI Semibold", 15F);
        public static readonly Font Headline = new Font("Segoe UI Semibold", 12F);
        public static readonly Font Mono = new Font("Consolas", 8.5F);
        public static readonly Font MonoSmall = new Font("Consolas", 8F);

        /// <summary>How much larger the display is being drawn than its standard 96 DPI.</summary>
        public static float Scale = 1f;

        /// <summary>Scales a length drawn at the standard 96 DPI to suit the display being used.</summary>
        public static int S(int px) { return (int)Math.Round(px * Scale); }

        /// <summary>
        /// Each side is rounded on its own with the default to-even rounding; at Scale 1.25, S(110,
        /// 30) gives 138 by 38, from 137.5 and 37.5.
        /// </summary>
        public static Size S(int width, int height) { return new Size(S(width), S(height)); }

        /// <summary>Works out how much the display is enlarged.</summary>
        public static void UseDisplayScale()
        {
            // If the display DPI cannot be read, the layout keeps its 96 DPI sizes instead of the
            // failure reaching the caller.
            try
            {
                // A Graphics for the null window handle reads the desktop's DPI; at 144 DPI Scale
                // becomes 1.5.
                using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                    Scale = graphics.DpiX / 96f;
            }
            catch (Exception)
            {
                // Scale is read at each call of S, so only controls built after this point pick up
                // the new value.
                Scale = 1f;
            }
        }

        /// <summary>
        /// The transparent back colour lets the parent's colour show through, and AutoSize fits the
        /// label to its text and font.
        /// </summary>
        public static Label Label(string text, Font font, Color colour)
        {
            return new Label
            {
                Text = text,
                Font = font,
                ForeColor = colour,
                BackColor = Color.Transparent,
                AutoSize = true
            };
        }

        /// <summary>A button matching the site: gold for the main action, quiet dark for the rest.</summary>
        public static Button Button(string text, bool primary)
        {
            // Width and height go through S when the button is built, so UseDisplayScale has to
            // run first or buttons keep their 96 DPI size.
            Button button = new Button
            {
                Text = text,
                Font = BodySemi,
                FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Gold : Panel,
                ForeColor = primary ? Background : Text,
                Height = S(30),
                Width = S(110),
                Cursor = Cursors.Hand
            };
            // The primary button's border is the same gold as its fill, so it shows no separate
            // outline; the others get the quieter border colour.
            button.FlatAppearance.BorderColor = primary ? Gold : Border;
            button.FlatAppearance.BorderSize = 1;
            return button;
        }

        public static Panel Divider()
        {
            return new Panel { Height = S(1), BackColor = Border, Dock = DockStyle.Top };
        }

        /// <summary>A thin gold rule docked to the top of a window.</summary>
        public static Panel GoldBar()
        {
            return new Panel { Height = S(3), BackColor = Gold, Dock = DockStyle.Top };
        }

        private static Icon _appIcon;

        /// <summary>The application icon from the embedded resource, or the system default.</summary>
        public static Icon AppIcon()
        {
            // The icon is cached after the first call, so every window shares one Icon instance
            // and the resource is read only once.
            if (_appIcon != null) return _appIcon;
            try
            {
                // GetManifestResourceStream returns null when no resource has this name, which the
                // null check below handles.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dallatro.Resources.dallatro.ico"))
                {
                    if (stream != null) _appIcon = new Icon(stream);
                }
            }
            catch (Exception) { }
            // A missing or unreadable resource falls back to the system icon, so this method never
            // returns null.
            if (_appIcon == null) _appIcon = SystemIcons.Application;
            return _appIcon;
        }
    }

    /// <summary>
    /// The standard checkbox draws its own indicator with fixed colours and a white interior,
    /// which is what made it look out of place on the dark window. This one draws its own box
    /// so its size, colour and border match the rest of the application everywhere.
    /// </summary>
    internal sealed class TickBox : CheckBox
    {
        /// <summary>
        /// Both lengths are in 96 DPI pixels and always pass through Theme.S before drawing or
        /// measuring.
        /// </summary>
        private const int BoxSize = 14;
        private const int Gap = 8;

        private bool _hover;

        public TickBox()
        {
            // UserPaint hands the drawing to OnPaint, double buffering stops flicker while
            // repainting, and ResizeRedraw repaints on resize because the box is centred
            // vertically.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // AutoSize is off, so the size comes from GetPreferredSize when the text changes, not
            // from the base checkbox's own measuring.
            AutoSize = false;
            Cursor = Cursors.Hand;
            Font = Theme.Body;
            BackColor = Theme.Panel;
            ForeColor = Theme.Muted;
            FlatStyle = FlatStyle.Flat;
        }

        public override Size GetPreferredSize(Size proposed)
        {
            Size text = TextRenderer.MeasureText(Text, Font);
            // Width is box, gap and text; height is the taller of box and text. At Scale 1 with
            // text measuring 60 by 15, this gives 82 by 15.
            return new Size(Theme.S(BoxSize) + Theme.S(Gap) + text.Width, Math.Max(Theme.S(BoxSize), text.Height));
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            if (!AutoSize) Size = GetPreferredSize(Size.Empty);
        }

        /// <summary>
        /// Hovering changes the border and the text colour, so each change repaints.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            graphics.Clear(BackColor);

            int size = Theme.S(BoxSize);
            // The box is centred vertically: in a control 20 pixels high at Scale 1, it starts at
            // y 3.
            Rectangle box = new Rectangle(0, (ClientSize.Height - size) / 2, size, size);

            Color border = Checked || _hover ? Theme.Gold : Theme.Border;
            using (SolidBrush fill = new SolidBrush(Checked ? Theme.Gold : Theme.Background))
            using (Pen edge = new Pen(border))
            {
                graphics.FillRectangle(fill, box);
                // DrawRectangle covers one pixel more than the given width and height, so one is
                // taken off each side to keep the edge inside the fill.
                graphics.DrawRectangle(edge, box.X, box.Y, box.Width - 1, box.Height - 1);
            }

            if (Checked)
            {
                // A tick drawn in the dark colour on the gold fill, instead of a white check.
                using (Pen tick = new Pen(Theme.Background, Math.Max(2f, size / 7f)))
                {
                    // Round caps soften the ends of a pen a seventh of the box wide, never under 2
                    // pixels: 2 for a 14-pixel box, 3 for a 21-pixel one.
                    tick.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    tick.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    // The points are fractions of the box size, so the tick scales with the
                    // display just as the box does.
                    graphics.DrawLines(tick, new[]
                    {
                        new PointF(box.X + size * 0.24f, box.Y + size * 0.52f),
                        new PointF(box.X + size * 0.43f, box.Y + size * 0.71f),
                        new PointF(box.X + size * 0.77f, box.Y + size * 0.29f)
                    });
                }
            }

            int textLeft = size + Theme.S(Gap);
            Rectangle textArea = new Rectangle(textLeft, 0, ClientSize.Width - textLeft, ClientSize.Height);
            // NoPrefix shows an ampersand as itself instead of underlining the next letter.
            TextRenderer.DrawText(graphics, Text, Font, textArea,
                _hover ? Theme.Text : ForeColor,
                TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            // The focus rectangle surrounds the whole control, box and text, and is drawn over
            // everything else.
            if (Focused) ControlPaint.DrawFocusRectangle(graphics, ClientRectangle);
        }
    }
}
