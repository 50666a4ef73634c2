using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Dallatro.Core
{
    /// <summary>
    /// A stable identifier for this PC that does not depend on which MetaTrader build is installed.
    ///
    /// <para>This is deliberately a different thing from <see cref="MachineId"/>. MachineId hashes a
    /// terminal's data path, so several builds on one PC produce several ids; the server keys a
    /// seat on one id per PC.</para>
    ///
    /// <para>This reads the OS-held machine GUID first, and only falls back to a value this app
    /// wrote itself on PCs where that cannot be read. The value is sent as a bare lower-case GUID.</para>
    /// </summary>
    public static class PcIdentity
    {
        private const string MachineGuidKey = @"SOFTWARE\Microsoft\Cryptography";
        private const string MachineGuidValue = "MachineGuid";
        private const string FallbackFile = "pcid.txt";

        /// <summary>
        /// Static and never cleared, so the first value found stays in use for the rest of the
        /// process.
        /// </summary>
        private static string _cached;

        /// <summary>The stable identifier, generated and persisted on first use.</summary>
        public static string Id
        {
            get
            {
                if (_cached == null)
                    _cached = ReadMachineGuid() ?? ReadFallback() ?? CreateFallback();
                return _cached;
            }
        }

        /// <summary>Friendly host name for the devices page. Not part of the identity.</summary>
        public static string Label
        {
            get
            {
                string host = Environment.MachineName;
                // An empty or whitespace host name falls back to a fixed label.
                return string.IsNullOrWhiteSpace(host) ? "This PC" : host;
            }
        }

        private static string ReadMachineGuid()
        {
            try
            {
                // Explicit 64-bit view: HKLM\SOFTWARE is redirected to Wow6432Node in a 32-bit
                // process even from a 64-bit OS, which would read a different value than other
                // apps on the machine see.
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var key = baseKey.OpenSubKey(MachineGuidKey))
                {
                    if (key == null) return null;
                    // A missing or non-string value reads as null, so the fallback is used.
                    return Normalise(key.GetValue(MachineGuidValue) as string);
                }
            }
            catch (Exception)
            {
                // Locked-down PCs may not allow this, which is why the fallback below exists.
                return null;
            }
        }

        private static string ReadFallback()
        {
            try
            {
                if (!File.Exists(FallbackPath)) return null;
                string text = File.ReadAllText(FallbackPath, Encoding.ASCII).Trim();
                // A blank file counts as absent, so a new fallback is created.
                return text.Length == 0 ? null : Normalise(text);
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
        }

        private static string CreateFallback()
        {
            // The "D" format has no braces, so Normalise only trims and lower-cases it.
            string id = Guid.NewGuid().ToString("D");
            try
            {
                // If this write fails, the id lasts only for this process and the next run creates
                // a different one.
                AtomicFile.Write(FallbackPath, id + "\n", Encoding.ASCII);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            // Deliberately returned even when the write failed: the value just will not stick,
            // which is recoverable, whereas returning null here would leave Id without a value.
            return Normalise(id);
        }

        /// <summary>Lower-case, trimmed, and free of the brace form some APIs return.</summary>
        private static string Normalise(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            // Trims before removing braces, so whitespace outside the braces does not stop them
            // being removed.
            return value.Trim().Trim('{', '}').ToLowerInvariant();
        }

        private static string FallbackPath
        {
            get { return Path.Combine(AppState.StoreFolder, FallbackFile); }
        }
    }
}
