using System;
using System.IO;

namespace Rhino.Inside.AutoCAD.Interop
{
    // Production debug logging for gartaNex. It writes to
    // %APPDATA%\Grasshopper\AlneVia\pick-debug.log only while a flag exists:
    //   - environment variable GARTANEX_DEBUG=1, or
    //   - file %APPDATA%\Grasshopper\AlneVia\debug.flag
    // Create the folder and an empty file named debug.flag to arm it;
    // delete the flag when finished. While it is absent, Log/Clear do nothing,
    // so the log stays empty and costs no file I/O.
    public static class GartaNexLogGate
    {
        public static bool Enabled => _enabled.Value;

        /// <summary>
        /// Evaluated once per process on first use, so arming or disarming takes effect only after
        /// a restart.
        /// </summary>
        private static readonly Lazy<bool> _enabled = new Lazy<bool>(() =>
        {
            // Any failure reading the environment or file system leaves logging off.
            try
            {
                // Only the exact value "1" arms logging.
                if (string.Equals(Environment.GetEnvironmentVariable("GARTANEX_DEBUG"), "1", StringComparison.OrdinalIgnoreCase))
                    return true;

                var folder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper"), "AlneVia");
                return File.Exists(Path.Combine(folder, "debug.flag"));
            }
            catch { return false; }
        });
    }

    internal static class CurveUpdateLog
    {
        public static void Write(string message)
        {
            if (!GartaNexLogGate.Enabled)
                return;

            // Write failures are dropped so logging never interrupts the caller.
            try
            {
                string folder = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper"), "AlneVia");
                // The folder is created on each write in case it was removed. This does nothing if
                // it already exists.
                Directory.CreateDirectory(folder);
                // Each entry is one line with a local time to the millisecond, for example
                // "[14:03:07.215] CurveUpdate: message".
                File.AppendAllText(Path.Combine(folder, "pick-debug.log"),
                    string.Format("[{0:HH:mm:ss.fff}] CurveUpdate: {1}\r\n", DateTime.Now, message));
            }
            catch { }
        }
    }

    /// <summary>
    /// Public entry to the internal writer, gated the same way.
    /// </summary>
    public static class CurveUpdateLogPublic
    {
        public static void Write(string message) => CurveUpdateLog.Write(message);
    }
}
