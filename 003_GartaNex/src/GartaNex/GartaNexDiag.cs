/*
 * Appends timestamped diagnostic lines to a log file under the user's roaming application-data
 * folder, and swallows any exception so that logging cannot fail the caller.
 */
using System;

namespace GartaNex
{
    internal static class GartaNexDiag
    {
        private static readonly object _lock = new object();
        public static void Log(string step)
        {
            try {
                string home = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(
                        System.Environment.SpecialFolder.ApplicationData),
                    "Grasshopper", "AlneVia");
                System.IO.Directory.CreateDirectory(home);
                // The shared lock keeps threads in this process from appending to the file at the
                // same time.
                lock (_lock) {
                    System.IO.File.AppendAllText(
                        System.IO.Path.Combine(home, "pick-debug.log"),
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [DIAG] {step}{System.Environment.NewLine}");
                }
            } catch {}
        }
    }
}
