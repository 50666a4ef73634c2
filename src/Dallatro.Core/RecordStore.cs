using System;
using System.IO;
using System.Text;

namespace Dallatro.Core
{
    /// <summary>
    /// Reads and writes the licence record on disk.
    ///
    /// The record is a single line: version|licenceId|machineId|issuedAt|entitlementUntil|slugs|signature.
    /// It is not secret - the signature is what makes it trustworthy, and that does not depend on
    /// where the file sits.
    /// </summary>
    public static class RecordStore
    {
        /// <summary>The record's file name.</summary>
        public const string FileName = "dallatro.dat";

        /// <summary>
        /// ASCII for both reading and writing. Non-ASCII bytes read back as '?'.
        /// </summary>
        private static readonly Encoding Plain = Encoding.ASCII;

        /// <summary>
        /// Read the first non-empty line of the record, or null when there is none or it cannot
        /// be read.
        /// </summary>
        public static string Read(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                // Blank lines and surrounding whitespace are skipped, and only the first non-empty
                // line is used.
                foreach (string line in File.ReadAllLines(path, Plain))
                {
                    string trimmed = line.Trim();
                    if (trimmed.Length > 0) return trimmed;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }

        /// <summary>Write the record, replacing whatever is there. ASCII with a trailing newline.</summary>
        public static void Write(string path, string record)
        {
            // Trimmed before writing, so Read returns exactly the record that was written. A null
            // record throws.
            AtomicFile.Write(path, record.Trim() + "\n", Plain);
        }

        /// <summary>Delete the record. True only when a file was removed; a failure does not throw.</summary>
        public static bool Delete(string path)
        {
            try
            {
                // A missing file returns false without an error.
                if (File.Exists(path)) { File.Delete(path); return true; }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return false;
        }
    }
}
