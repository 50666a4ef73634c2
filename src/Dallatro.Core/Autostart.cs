/*
 * Manages a Run entry in the current user's registry that launches the executable with --hidden.
 * It also manages a marker file in the store folder recording that the user turned startup off.
 * Set(true) writes the entry and deletes the marker; Set(false) deletes the entry and writes the
 * marker. EnsureDefault turns startup on only when there is neither a marker nor an existing
 * entry, and swallows any failure.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Dallatro.Core
{
    public static class Autostart
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "Dallatro";

        /// <summary>
        /// Whether the user has explicitly paused it. Kept beside the registry value rather than
        /// inside it, so the login command stays exactly the minimal "--hidden".
        /// </summary>
        private static string OptOutPath { get { return Path.Combine(AppState.StoreFolder, "no-autostart"); } }

        public static bool IsEnabled
        {
            get
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey))
                    {
                        if (key == null) return false;
                        // A value that is missing, not a string or blank counts as disabled, and
                        // so does any registry error.
                        return !string.IsNullOrWhiteSpace(key.GetValue(ValueName) as string);
                    }
                }
                catch (Exception) { return false; }
            }
        }

        public static void Set(bool enabled)
        {
            if (enabled)
            {
                // Quoting the path keeps an executable path that contains spaces as one argument.
                string command = "\"" + Application.ExecutablePath + "\" --hidden";
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (key == null) throw new InvalidOperationException("Windows would not allow the startup entry to be written.");
                    key.SetValue(ValueName, command, RegistryValueKind.String);
                }
                TryDeleteMarker();
            }
            else
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, true))
                {
                    // Passing false makes deleting an absent value a no-op rather than an error.
                    if (key != null) key.DeleteValue(ValueName, false);
                }
                Directory.CreateDirectory(AppState.StoreFolder);
                File.WriteAllText(OptOutPath, "Dallatro was asked not to start with Windows.\n");
            }
        }

        /// <summary>
        /// Turns starting with Windows on, unless the user has opted out or it is already on.
        /// </summary>
        public static void EnsureDefault()
        {
            try
            {
                // The marker wins over the default, so an opt-out stays in force until Set(true)
                // removes it.
                if (File.Exists(OptOutPath)) return;
                if (IsEnabled) return;
                Set(true);
            }
            catch (Exception) { }
        }

        private static void TryDeleteMarker()
        {
            // Failing to delete the marker is ignored. The registry entry is already written, and
            // IsEnabled reads only the registry.
            try { if (File.Exists(OptOutPath)) File.Delete(OptOutPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
