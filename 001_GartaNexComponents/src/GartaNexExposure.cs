/*
 * Decides whether components that use HiddenByDefault appear on the Grasshopper ribbon by reading
 * an UnstableComponentsVisible key from GartaNex.ini, which sits beside the assembly. The first
 * read is cached in a static field, so later edits to the file are not picked up.
 */
using System;
using System.IO;
using Grasshopper.Kernel;

namespace GartaNex.Components
{
    static class GartaNexExposure
    {
        static bool? _visible;

        public static GH_Exposure HiddenByDefault => IsUnstableVisible ? GH_Exposure.primary : GH_Exposure.hidden;

        static bool IsUnstableVisible
        {
            get
            {
                // ReadIni runs on first access, and its true or false result is stored so that
                // later calls skip the file.
                return _visible ?? (_visible = ReadIni()).Value;
            }
        }

        static bool ReadIni()
        {
            try
            {
                string dir = Path.GetDirectoryName(typeof(GartaNexExposure).Assembly.Location);
                if (dir == null) return false;
                string path = Path.Combine(dir, "GartaNex.ini");
                if (File.Exists(path) == false) return false;
                foreach (var line in File.ReadAllLines(path))
                {
                    var t = line.Trim();
                    if (t.StartsWith("#") || t.StartsWith(";") || t.Length == 0) continue;
                    int i = t.IndexOf('=');
                    // Skips lines with no '=' and lines whose key is empty, such as "=true".
                    if (i <= 0) continue;
                    if (string.Equals(t.Substring(0, i).Trim(), "UnstableComponentsVisible", StringComparison.OrdinalIgnoreCase))
                    {
                        bool v;
                        // The value may be quoted, so UnstableComponentsVisible = "True" gives
                        // true. An unparsable value gives false and ends the scan, because the
                        // first matching key wins.
                        return bool.TryParse(t.Substring(i + 1).Trim().Trim('"'), out v) ? v : false;
                    }
                }
            }
            catch { }
            // A missing directory, missing file, missing key or any I/O exception yields false,
            // which means hidden.
            return false;
        }
    }
}
