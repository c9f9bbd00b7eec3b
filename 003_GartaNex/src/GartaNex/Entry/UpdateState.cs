using System;
using System.Collections.Generic;

namespace GartaNex.Entry
{
    /// <summary>
    /// 插件更新状态。清单详情（说明、下载地址、大小、哈希、签名）只在本进程内保留；
    /// 需跨进程保留的忽略版本、阶段与最新版本号写入 GartaNex.ini（UpdateIgnoredVersion /
    /// UpdatePhase / UpdateLatestVersion）。
    /// </summary>
    internal static class UpdateState
    {
        internal enum Phase
        {
            None,
            Available,
            ReadyToApply
        }

        private const string KeyIgnored = "UpdateIgnoredVersion";
        private const string KeyPhase = "UpdatePhase";
        private const string KeyLatest = "UpdateLatestVersion";
        private static readonly object _lock = new object();

        internal static event Action StateChanged;

        internal static string CurrentVersion => typeof(UpdateState).Assembly.GetName().Version.ToString();
        internal static string LatestVersion { get; private set; }
        internal static string IgnoredVersion { get; private set; }
        internal static string Notes { get; private set; }
        internal static string UrlPath { get; private set; }
        internal static string Sha256Hex { get; private set; }
        internal static string SignatureB64 { get; private set; }
        internal static long Size { get; private set; }
        internal static Phase CurrentPhase { get; private set; }

        /// <summary>
        /// Numeric, dot-separated comparison: "1.10" &gt; "1.9", "1.2" == "1.2.0"; a part that is
        /// not a number counts as 0.
        /// </summary>
        internal static int CompareVersions(string a, string b)
        {
            string[] pa = (a ?? string.Empty).Split('.');
            string[] pb = (b ?? string.Empty).Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                long x, y;
                // A failed parse leaves 0. So "1.2-beta" compares as 1.0, and "v1" as 0.
                long.TryParse(i < pa.Length ? pa[i].Trim() : "0", out x);
                long.TryParse(i < pb.Length ? pb[i].Trim() : "0", out y);
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        internal static void Load()
        {
            lock (_lock)
            {
                IgnoredVersion = GartaNexSettings.GetString(KeyIgnored, string.Empty);
                LatestVersion = GartaNexSettings.GetString(KeyLatest, string.Empty);
                Phase phase;
                // Unknown or empty text falls back to None.
                CurrentPhase = Enum.TryParse(GartaNexSettings.GetString(KeyPhase, string.Empty), out phase) ? phase : Phase.None;
                // Available needs the manifest's download details, which live only in the process
                // that checked; after a restart a new check offers the version again.
                if (CurrentPhase == Phase.Available && string.IsNullOrEmpty(UrlPath))
                    CurrentPhase = Phase.None;
            }
        }

        internal static void SetAvailable(string version, string notes, string url, long size, string sha256, string signature)
        {
            lock (_lock)
            {
                LatestVersion = version;
                Notes = notes;
                UrlPath = url;
                Size = size;
                Sha256Hex = sha256;
                SignatureB64 = signature;
                CurrentPhase = Phase.Available;
                // Saving inside the lock keeps the three stored keys a consistent set. Handlers
                // run after the lock is released.
                Save();
            }
            RaiseChanged();
        }

        internal static void SetReadyToApply()
        {
            lock (_lock)
            {
                CurrentPhase = Phase.ReadyToApply;
                Save();
            }
            RaiseChanged();
        }

        /// <summary>启动清理：运行中的版本已追上最新版本 → 复位为 None。</summary>
        internal static void ResetIfCaughtUp()
        {
            lock (_lock)
            {
                if (CurrentPhase == Phase.None || CompareVersions(CurrentVersion, LatestVersion) < 0) return;
                CurrentPhase = Phase.None;
                Save();
            }
            RaiseChanged();
        }

        // 忽略此版本：记住当前最新版本号，之后的检查不再提示它。
        internal static void IgnoreCurrent()
        {
            lock (_lock)
            {
                // An empty LatestVersion is stored as the ignored version too.
                IgnoredVersion = LatestVersion;
                Save();
            }
            RaiseChanged();
        }

        private static void Save()
        {
            GartaNexSettings.SaveValues(new Dictionary<string, string>
            {
                [KeyIgnored] = IgnoredVersion ?? string.Empty,
                [KeyPhase] = CurrentPhase.ToString(),
                [KeyLatest] = LatestVersion ?? string.Empty,
            });
        }

        private static void RaiseChanged()
        {
            // A handler exception is swallowed, so a failing subscriber cannot undo the state
            // change. It does stop the subscribers after it.
            try { StateChanged?.Invoke(); } catch { }
        }
    }
}
