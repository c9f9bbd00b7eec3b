/*
 * Reads and writes plugin settings in a key=value INI file beside the assembly, and finds the
 * Rhino install folder. Every read goes through LoadIni, which parses the file once into a
 * case-insensitive dictionary kept in _iniCache; later reads never touch the disk again. Writes
 * change that cache first, then rewrite the file, keeping comments, blank lines and unknown lines
 * where they were. The Rhino root is resolved lazily on first access from the INI, then the
 * registry, then a fixed default. Failures in file or registry access are swallowed and fall back
 * to defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace GartaNex
{
    public static class GartaNexSettings
    {
        public const string DefaultRhinoRoot = @"C:\Program Files\Rhino 8";

        private const string IniFileName = "GartaNex.ini";
        /// <summary>
        /// Set once on first access and never cleared, so a later change to RhinoRoot in the INI
        /// takes effect only in a new process.
        /// </summary>
        private static string _rhinoRoot;
        /// <summary>
        /// Null until the first LoadIni; after that it is the in-memory copy of all settings,
        /// edited in place by WriteIni.
        /// </summary>
        private static Dictionary<string, string> _iniCache;

        private static string IniPath
        {
            get
            {
                // If no directory can be derived from the assembly location, the file is looked up
                // relative to the current working directory.
                string asmDir = Path.GetDirectoryName(typeof(GartaNexSettings).Assembly.Location);
                return Path.Combine(asmDir ?? ".", IniFileName);
            }
        }

        /// <summary>
        /// Returns the Rhino installation root resolved from (in order):
        /// 1. GartaNex.ini RhinoRoot key
        /// 2. Windows Registry (HKLM\SOFTWARE\McNeel\Rhinoceros\8.0\Install - InstallDir)
        /// 3. Default path
        /// </summary>
        public static string RhinoRootDirectory
        {
            get
            {
                // Whatever ResolveRhinoRoot returns is cached, including the unchecked default
                // when nothing valid is found.
                if (_rhinoRoot == null)
                    _rhinoRoot = ResolveRhinoRoot();
                return _rhinoRoot;
            }
        }

        public static bool PreviewPointXEnabled => GetBool("PreviewPointXEnabled", true);
        public static int PreviewPointSizePixels => GetInt("PreviewPointSizePixels", 10);

        public static void SavePreviewSettings(bool pointXEnabled, int pointSizePixels)
        {
            // The size is clamped on save only, so 0 is stored as "2", but a smaller value typed
            // into the file by hand is returned as is by PreviewPointSizePixels.
            WriteIni(new Dictionary<string, string>
            {
                ["PreviewPointXEnabled"] = pointXEnabled ? "true" : "false",
                ["PreviewPointSizePixels"] = Math.Max(2, pointSizePixels).ToString(),
            });
        }

        /// <summary>Whether experimental/unstable components are visible.</summary>
        public static bool UnstableComponentsVisible => GetBool("UnstableComponentsVisible", false);

        /// <summary>Persists the unstable-component visibility toggle state.</summary>
        public static void SaveUnstableVisibility(bool visible)
        {
            WriteIni(new Dictionary<string, string>
            {
                ["UnstableComponentsVisible"] = visible ? "true" : "false",
            });
        }

        /// <summary>Plain string keys of GartaNex.ini for other parts (ServerUrl, update state).</summary>
        internal static string GetString(string key, string defaultValue) => GetValue(key, defaultValue);

        /// <summary>
        /// Merges the given keys into the existing settings; keys not passed are kept, not removed.
        /// </summary>
        internal static void SaveValues(Dictionary<string, string> values) => WriteIni(values);

        private static string ResolveRhinoRoot()
        {
            var ini = GetValue("RhinoRoot", string.Empty);
            // A candidate counts only if it contains System\RhinoCommon.dll, so a stale INI path
            // falls through to the registry.
            if (IsValidRhinoRoot(ini)) return ini;

            var fromRegistry = FindRhinoFromRegistry();
            if (IsValidRhinoRoot(fromRegistry)) return fromRegistry;

            // Returned without the RhinoCommon check, so callers may get a folder that does not
            // exist.
            return DefaultRhinoRoot;
        }

        private static bool IsValidRhinoRoot(string root)
        {
            if (string.IsNullOrEmpty(root)) return false;
            // Paths that make Path.Combine or File.Exists throw, such as ones with invalid
            // characters, count as invalid.
            try { return File.Exists(Path.Combine(root, "System", "RhinoCommon.dll")); }
            catch { return false; }
        }

        private static string FindRhinoFromRegistry()
        {
            try
            {
                // The WOW6432Node key is tried only when the first key is missing or has no string
                // InstallDir.
                string idir = ReadRegistryInstallDir(@"SOFTWARE\McNeel\Rhinoceros\8.0\Install");
                if (string.IsNullOrEmpty(idir))
                    idir = ReadRegistryInstallDir(@"SOFTWARE\WOW6432Node\McNeel\Rhinoceros\8.0\Install");
                if (!string.IsNullOrEmpty(idir))
                    return NormalizeInstallDir(idir);
            }
            catch { }
            return string.Empty;
        }

        private static string ReadRegistryInstallDir(string subKey)
        {
            using (RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(subKey))
            {
                if (baseKey == null) return string.Empty;
                return baseKey.GetValue("InstallDir") as string ?? string.Empty;
            }
        }

        private static string NormalizeInstallDir(string dir)
        {
            dir = dir.Trim().TrimEnd('\\');
            // InstallDir may point at the System folder itself; for example "C:\Program
            // Files\Rhino 8\System\" loses its trailing slash, then the 7 characters of "\System",
            // leaving "C:\Program Files\Rhino 8", the form IsValidRhinoRoot expects.
            if (dir.EndsWith(@"\System", StringComparison.OrdinalIgnoreCase))
                dir = dir.Substring(0, dir.Length - 7).TrimEnd('\\');
            return dir;
        }

        // ── INI helpers ──

        private static Dictionary<string, string> LoadIni()
        {
            // The cached dictionary is returned even if the file has since changed on disk.
            if (_iniCache != null) return _iniCache;
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(IniPath))
                {
                    var lines = File.ReadAllLines(IniPath);
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string line = lines[i].Trim();
                        if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#")) continue;
                        int eq = line.IndexOf('=');
                        // Skips lines with no '=' (such as [section] headers) or an empty key.
                        // Only the first '=' splits, so "ServerUrl=a=b" gives the value "a=b".
                        if (eq <= 0) continue;
                        string key = line.Substring(0, eq).Trim();
                        string val = line.Substring(eq + 1).Trim().Trim('"');
                        // A key repeated in the file takes its last value here.
                        result[key] = val;
                    }
                }
            }
            catch { }
            // If reading throws partway, whatever was parsed so far, possibly nothing, stays
            // cached for the life of the process.
            _iniCache = result;
            return result;
        }

        private static void WriteIni(Dictionary<string, string> newValues)
        {
            try
            {
                // The cache is updated before the file is written, so readers see the new values
                // even if the write below fails.
                var cache = LoadIni();
                foreach (var kv in newValues)
                    cache[kv.Key] = kv.Value;
                // A copy, so keys can be removed as they are written, leaving only keys not yet
                // present in the file.
                var existing = new Dictionary<string, string>(cache, StringComparer.OrdinalIgnoreCase);

                var lines = new List<string>();
                if (File.Exists(IniPath))
                {
                    var orig = File.ReadAllLines(IniPath);
                    for (int i = 0; i < orig.Length; i++)
                    {
                        string line = orig[i].Trim();
                        if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#"))
                        {
                            lines.Add(orig[i]);
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        // Lines without a usable key are kept verbatim.
                        if (eq <= 0) { lines.Add(orig[i]); continue; }
                        string key = line.Substring(0, eq).Trim();
                        string val;
                        // Each key is written once, at its first place in the file. A later
                        // duplicate line is dropped because the key has already been removed from
                        // existing. A key the cache does not know (added to the file after it was
                        // read) keeps its line.
                        if (existing.TryGetValue(key, out val))
                        {
                            // The line is rebuilt as key=value, so its original spacing and
                            // surrounding quotes are lost.
                            lines.Add(key + "=" + val);
                            existing.Remove(key);
                        }
                        else if (!cache.ContainsKey(key))
                            lines.Add(orig[i]);
                    }
                }
                // Keys not found in the file are appended at its end.
                foreach (var kv in existing)
                    lines.Add(kv.Key + "=" + kv.Value);

                File.WriteAllLines(IniPath, lines);
            }
            catch { }
        }

        private static string GetValue(string key, string defaultValue)
        {
            try
            {
                string val;
                return LoadIni().TryGetValue(key, out val) ? val : defaultValue;
            }
            catch { return defaultValue; }
        }

        private static bool GetBool(string key, bool defaultValue)
        {
            bool b;
            // Only "true" or "false" in any case parse; values such as "1" or "yes" give the
            // default.
            return bool.TryParse(GetValue(key, defaultValue ? "true" : "false"), out b) ? b : defaultValue;
        }

        private static int GetInt(string key, int defaultValue)
        {
            int v;
            // Non-numeric or out-of-range text such as "abc" gives the default.
            return int.TryParse(GetValue(key, defaultValue.ToString()), out v) ? v : defaultValue;
        }
    }
}
