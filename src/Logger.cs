using System;
using System.Diagnostics;
using System.IO;

namespace CalriVik.AutoCADPlugin
{
    internal static class Logger
    {
        /// <summary>
        /// Each log file rotates once it reaches 2 MiB (2,097,152 bytes). At most one ".1" backup
        /// is kept, so a log uses about 4 MiB on disk.
        /// </summary>
        private const long MaxLogBytes = 2 * 1024 * 1024;
        private static readonly object Sync = new object();

        public static string LogPath
        {
            get { return PluginPaths.MainLogPath; }
        }

        public static string ErrorLogPath
        {
            get { return PluginPaths.ErrorLogPath; }
        }

        public static void Info(string message)
        {
            Write("INFO", message, null);
        }

        public static void Trace(string message)
        {
            // 保留方法给早期诊断代码兼容，但发布版本直接禁用 I/O。
        }

        public static void Error(string message)
        {
            Write("ERROR", message, null);
        }

        public static void Error(string message, Exception ex)
        {
            Write("ERROR", message, ex);
        }

        private static void Write(string level, string message, Exception exception)
        {
            try
            {
                // The lock keeps the size check, rename and append in AppendWithRotation from
                // interleaving between threads of this process. It does not coordinate with other
                // processes writing the same file.
                lock (Sync)
                {
                    PluginPaths.EnsureRuntimeDirectories();
                    string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] ", DateTime.Now, level) +
                                  string.Format("[PID {0}] {1}", Process.GetCurrentProcess().Id, message) +
                                  (exception == null ? "" : Environment.NewLine + exception) +
                                  Environment.NewLine;
                    AppendWithRotation(LogPath, line);
                    // Errors are written to both the main log and the error log, so the main log
                    // shows them in order with the info lines.
                    if (string.Equals(level, "ERROR", StringComparison.Ordinal))
                        AppendWithRotation(ErrorLogPath, line);
                }
            }
            catch
            {
            }
        }

        private static void AppendWithRotation(string path, string entry)
        {
            // The size is checked before appending, so a file can go past 2 MiB by the length of
            // one entry before it rotates.
            if (File.Exists(path) && new FileInfo(path).Length >= MaxLogBytes)
            {
                string backup = path + ".1";
                // The old backup is deleted first because File.Move throws when the destination
                // already exists.
                if (File.Exists(backup))
                    File.Delete(backup);
                File.Move(path, backup);
            }
            File.AppendAllText(path, entry);
        }
    }
}
