/*
 * Turns an AutoCAD hatch pattern name into a Rhino HatchPattern by reading .pat definition files
 * found through AutoCAD's file search. GetLineDefs tries the two candidate files in unit-dependent
 * order. LoadFile locates each file and parses it at most once per full path into a shared, locked
 * cache. ParseFile turns each "*NAME" header and the numeric lines after it into line definitions,
 * which BuildPattern copies into HatchLine entries. Lookup and parse failures end in null rather
 * than an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.Inside.AutoCAD.Interop
{
  /// <summary>
  /// One parsed hatch line; Angle is already in radians because ParseFile converts the file's
  /// degrees.
  /// </summary>
  public class WbHatchLineDef
  {
    public double Angle { get; set; }
    public double BaseX { get; set; }
    public double BaseY { get; set; }
    public double OffsetX { get; set; }
    public double OffsetY { get; set; }
    public List<double> Dashes { get; } = new List<double>();
  }

  public static class AcadPatternResolver
  {
    /// <summary>
    /// Keyed by resolved full path, then by upper-cased pattern name; entries are never removed, so
    /// a .pat file edited after its first load is not reread.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, List<WbHatchLineDef>>> _cache =
      new Dictionary<string, Dictionary<string, List<WbHatchLineDef>>>();

    public static List<WbHatchLineDef> GetLineDefs(string patternName)
    {
      if (string.IsNullOrWhiteSpace(patternName)) return null;

      foreach (string fileName in GetCandidateFileNames())
      {
        try
        {
          var pats = LoadFile(fileName);
          // An exception from one file is swallowed and the next candidate is tried; the first
          // file defining the name wins.
          if (pats != null && pats.TryGetValue(patternName.ToUpperInvariant(), out var defs))
            return defs;
        }
        catch { }
      }
      return null;
    }

    public static HatchPattern BuildPattern(string patternName)
    {
      var defs = GetLineDefs(patternName);
      // A header with no valid data lines yields an empty list and is treated as not found.
      if (defs == null || defs.Count == 0) return null;

      try
      {
        var pattern = new HatchPattern { Name = patternName };
        foreach (var d in defs)
        {
          var line = new HatchLine
          {
            Angle = d.Angle,
            BasePoint = new Point2d(d.BaseX, d.BaseY),
            Offset = new Vector2d(d.OffsetX, d.OffsetY),
          };
          // A line with no dash values stays unset, giving a continuous line.
          if (d.Dashes.Count > 0) line.SetDashes(d.Dashes);
          pattern.AddHatchLine(line);
        }
        return pattern;
      }
      catch (Exception ex)
      {
        CurveUpdateLogPublic.Write($"AcadPatternResolver.BuildPattern({patternName}) 失败: {ex.GetType().Name}: {ex.Message}");
        return null;
      }
    }

    private static IEnumerable<string> GetCandidateFileNames()
    {
      // Stays metric when there is no active document or reading Measurement throws.
      bool isMetric = true;
      try
      {
        var db = Application.DocumentManager.MdiActiveDocument?.Database;
        if (db != null) isMetric = db.Measurement == MeasurementValue.Metric;
      }
      catch { }

      // For an imperial drawing the search order is acad.pat, then acadiso.pat.
      string primary = isMetric ? "acadiso.pat" : "acad.pat";
      yield return primary;
      yield return isMetric ? "acad.pat" : "acadiso.pat";
    }

    private static Dictionary<string, List<WbHatchLineDef>> LoadFile(string fileName)
    {
      string fullPath;
      try
      {
        var db = Application.DocumentManager.MdiActiveDocument?.Database;
        fullPath = HostApplicationServices.Current.FindFile(fileName, db, FindFileHint.Default);
      }
      catch { return null; }

      if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath)) return null;

      // Parsing runs while the lock is held, so other callers wait rather than parse the same file
      // twice.
      lock (_cache)
      {
        if (_cache.TryGetValue(fullPath, out var cached)) return cached;
        var parsed = ParseFile(fullPath);
        _cache[fullPath] = parsed;
        return parsed;
      }
    }

    private static Dictionary<string, List<WbHatchLineDef>> ParseFile(string path)
    {
      var patterns = new Dictionary<string, List<WbHatchLineDef>>(StringComparer.OrdinalIgnoreCase);
      List<WbHatchLineDef> current = null;

      foreach (string raw in File.ReadLines(path))
      {
        string line = raw.Trim();
        if (line.Length == 0 || line.StartsWith(";")) continue;

        if (line.StartsWith("*"))
        {
          // For "*ANSI31, ANSI Iron" the key becomes "ANSI31"; a repeated name replaces the
          // earlier list.
          string header = line.Substring(1);
          int comma = header.IndexOf(',');
          if (comma >= 0) header = header.Substring(0, comma);
          header = header.Trim().ToUpperInvariant();
          current = new List<WbHatchLineDef>();
          patterns[header] = current;
          continue;
        }

        // Data lines before the first header belong to no pattern and are ignored.
        if (current == null) continue;

        var parts = line.Split(',');
        // For "45, 0,0, 0,3.175" this gives angle 0.785 rad, base (0,0), offset (0,3.175) and no
        // dashes; shorter lines, or any unparseable first five fields, drop the whole line.
        if (parts.Length < 5) continue;

        if (!TryParse(parts[0], out double angleDeg) ||
            !TryParse(parts[1], out double baseX) ||
            !TryParse(parts[2], out double baseY) ||
            !TryParse(parts[3], out double offX) ||
            !TryParse(parts[4], out double offY))
        {
          continue;
        }

        var def = new WbHatchLineDef
        {
          Angle = angleDeg * Math.PI / 180.0,
          BaseX = baseX,
          BaseY = baseY,
          OffsetX = offX,
          OffsetY = offY,
        };

        for (int i = 5; i < parts.Length; i++)
        {
          // An unparseable dash value is dropped alone, which shifts the later values in the dash
          // list.
          if (TryParse(parts[i], out double d)) def.Dashes.Add(d);
        }
        current.Add(def);
      }
      return patterns;
    }

    private static bool TryParse(string text, out double value)
    {
      // Invariant culture keeps "3.175" parsing the same under locales that use a decimal comma.
      return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
  }
}
