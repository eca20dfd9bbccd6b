using System;
using System.IO;
using System.Text;

namespace Haulage
{
    /// <summary>
    /// Shared constants/helpers for the optional diagnostic log.
    /// </summary>
    public static class FileLogger
    {
        /// <summary>
        /// Rotation starts above 20 MiB. A file larger than five times this is deleted instead of
        /// being kept as a backup.
        /// </summary>
        public const long MaxBytes = 20 * 1024 * 1024;
        public const int MaxMessageChars = 1000;

        private static readonly object Gate = new object();

        public static void AppendLine(string logPath, string message)
        {
            // One lock per process keeps rotation and append from interleaving; other processes
            // are not covered, hence the ReadWrite and Delete sharing.
            lock (Gate)
            {
                try { Rotate(logPath); } catch { /* never let rotation affect the bridge */ }
                try
                {
                    // A bare file name is taken in the current folder. The null-forgiving operator
                    // fails on a root path, and the catch below swallows that, so the line is lost.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logPath))!);
                    using var stream = new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
                    var bytes = Encoding.UTF8.GetBytes(message + Environment.NewLine);
                    stream.Write(bytes, 0, bytes.Length);
                }
                catch { /* never let logging affect the bridge */ }
            }
        }

        private static void Rotate(string logPath)
        {
            var file = new FileInfo(logPath);
            if (!file.Exists || file.Length <= MaxBytes) return;

            if (file.Length > MaxBytes * 5)
            {
                file.Delete();
                return;
            }

            var backup = logPath + ".1";
            // Only one backup is kept; each rotation overwrites the previous ".1" file.
            File.Move(logPath, backup, overwrite: true);
        }

        /// <summary>
        /// Output may exceed 1000 characters because of the appended note. Example: a
        /// 1500-character message keeps its first 1000 and ends with "... [1500 chars, truncated]".
        /// </summary>
        public static string TruncateMessage(string message)
        {
            if (message.Length > MaxMessageChars)
            {
                return message.Substring(0, MaxMessageChars) + "... [" + message.Length + " chars, truncated]";
            }
            return message;
        }
    }
}
