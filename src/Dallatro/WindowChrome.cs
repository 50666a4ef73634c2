/*
 * Sets DWM attributes on a form's window: dark mode under two attribute numbers, then caption,
 * border and caption-text colours from Theme. Each call's return value and any exception are
 * ignored, so a system lacking an attribute keeps its default look for that part.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Dallatro
{
    /// <summary>Asks the window manager for a dark title bar in the application's colours.</summary>
    internal static class WindowChrome
    {
        private const int UseImmersiveDarkMode = 20;
        private const int UseImmersiveDarkModeBefore20H1 = 19;
        private const int BorderColour = 34;
        private const int CaptionColour = 35;
        private const int TextColour = 36;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        public static void Apply(Form form)
        {
            // Does nothing until the form has a window handle.
            if (form == null || !form.IsHandleCreated) return;
            IntPtr window = form.Handle;
            Set(window, UseImmersiveDarkMode, 1);
            Set(window, UseImmersiveDarkModeBefore20H1, 1);
            Set(window, CaptionColour, ToColourRef(Theme.Panel));
            Set(window, BorderColour, ToColourRef(Theme.Background));
            Set(window, TextColour, ToColourRef(Theme.Text));
        }

        private static void Set(IntPtr window, int attribute, int value)
        {
            // 4 is the byte size of the int passed by reference.
            try { DwmSetWindowAttribute(window, attribute, ref value, 4); }
            catch (Exception) { }
        }

        /// <summary>
        /// COLORREF puts red in the low byte, so Theme.Panel (26, 29, 38) becomes 0x261D1A.
        /// </summary>
        private static int ToColourRef(Color colour) { return colour.R | (colour.G << 8) | (colour.B << 16); }
    }
}
