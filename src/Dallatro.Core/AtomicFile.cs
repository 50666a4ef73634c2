/*
 * Writes the text to a uniquely named temporary file beside the target and flushes it to disk. It
 * then moves that file over the target with File.Replace, or File.Move when there is no target
 * yet. The finally block deletes the temporary file if a failure left it behind.
 */
using System;
using System.IO;
using System.Text;

namespace Dallatro.Core
{
    /// <summary>Durable replace-write of a text file, so a reader never sees it half written.</summary>
    public static class AtomicFile
    {
        public static void Write(string path, string contents, Encoding encoding)
        {
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder)) Directory.CreateDirectory(folder);

            // Eight hex characters of a new GUID keep concurrent writers' temporary names apart.
            string temp = path + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            try
            {
                byte[] data = encoding.GetBytes(contents);
                // CreateNew throws rather than overwrite a file that already has this name.
                using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(data, 0, data.Length);
                    // Flush(true) pushes the bytes through to disk before the swap.
                    stream.Flush(true);
                }
                // File.Replace needs an existing target, so a first write moves the file instead.
                if (File.Exists(path)) File.Replace(temp, path, null);
                else File.Move(temp, path);
            }
            finally
            {
                try { if (File.Exists(temp)) File.Delete(temp); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
