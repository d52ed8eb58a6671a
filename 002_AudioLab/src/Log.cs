/*
 * Appends timestamped, level-tagged lines to a UTF-8 file under the user's roaming application
 * data folder. All three public entry points funnel into Write. Write serializes writers with one
 * lock and deletes the file once it passes 512 KB, which keeps it small.
 */
using System;
using System.IO;
using System.Text;

namespace AudioLab
{
    public static class Log
    {
        private static readonly object Gate = new object();
        private static string _path;

        /// <summary>
        /// Resolved lazily on first use, creating the folder if needed; later calls return the
        /// cached path.
        /// </summary>
        public static string Path
        {
            get
            {
                if (_path == null)
                {
                    string dir = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "AudioLab");
                    Directory.CreateDirectory(dir);
                    _path = System.IO.Path.Combine(dir, "audiolab.log");
                }
                return _path;
            }
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message)
        {
            Write("WARN", message);
        }

        public static void Error(string message, Exception ex)
        {
            Write("ERROR", ex == null ? message : (message + " :: " + ex));
        }

        /// <summary>
        /// Every failure is swallowed, so logging never throws to its caller. The size check runs
        /// before appending: a 600 KB file is deleted, and the new line starts a fresh file.
        /// </summary>
        private static void Write(string level, string message)
        {
            try
            {
                lock (Gate)
                {
                    FileInfo fi = new FileInfo(Path);
                    if (fi.Exists && fi.Length > 512 * 1024)
                    {
                        try { File.Delete(Path); } catch { }
                    }
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") +
                                  " [" + level + "] " + message + Environment.NewLine;
                    File.AppendAllText(Path, line, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }
}
