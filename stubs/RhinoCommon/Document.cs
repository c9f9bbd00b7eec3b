// Stand-in for Rhino's SDK (RhinoCommon: Rhino.RhinoDoc, Rhino.DocObjects(.Tables), Rhino.Collections, Rhino.Display): plain bookkeeping, not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
  public class RhinoDoc
  {
    public static RhinoDoc ActiveDoc { get; set; }
    // A new document becomes the active one when none is active yet.
    public static RhinoDoc Create(string modelTemplateFileName) { var d = new RhinoDoc(); if (ActiveDoc == null) ActiveDoc = d; return d; }
    RhinoDoc() { InstanceDefinitions = new InstanceDefinitionTable(); HatchPatterns = new HatchPatternTable(); }
    public InstanceDefinitionTable InstanceDefinitions { get; }
    public HatchPatternTable HatchPatterns { get; }
    public double ModelAbsoluteTolerance { get; set; } = 0.001;
  }
}

namespace Rhino.Collections
{
  public class ArchivableDictionary
  {
    Dictionary<string, object> _d = new Dictionary<string, object>();
    public bool Set(string key, string val) { if (key == null) return false; _d[key] = val; return true; }
    bool T<V>(string key, out V v) { if (key != null && _d.TryGetValue(key, out var o) && o is V x) { v = x; return true; } v = default; return false; }
    public bool TryGetString(string key, out string value) => T(key, out value);
    /// <summary>
    /// Set here only stores strings, so this never finds a value. RhinoCommon's
    /// ArchivableDictionary also has a Set overload for doubles, which this would read back.
    /// </summary>
    public bool TryGetDouble(string key, out double value) => T(key, out value);
    public string GetString(string key) => TryGetString(key, out var v) ? v : null;
    public ArchivableDictionary Clone() => new ArchivableDictionary { _d = new Dictionary<string, object>(_d) };
  }
}

namespace Rhino.DocObjects
{
  [Flags]
  public enum ObjectType : uint
  {
    None = 0, Point = 1, PointSet = 2, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Light = 0x100, Annotation = 0x200,
    InstanceDefinition = 0x800, InstanceReference = 0x1000, TextDot = 0x2000, Hatch = 0x10000, SubD = 0x40000, Extrusion = 0x40000000
  }
  public enum TextVerticalAlignment { Top = 0, MiddleOfTop = 1, BottomOfTop = 2, Middle = 3, MiddleOfBottom = 4, Bottom = 5, BottomOfBoundingBox = 6 }

  public class Font
  {
    public enum FontWeight { Unset = 0, Thin = 1, Ultralight = 2, Light = 3, Normal = 4, Medium = 5, Semibold = 6, Bold = 7, Ultrabold = 8, Heavy = 9 }
    public enum FontStyle { Unset = 0, Upright = 1, Italic = 2, Oblique = 3 }
    public Font(string familyName) : this(familyName, FontWeight.Normal, FontStyle.Upright, false, false) { }
    /// <summary>
    /// This stub drops underlined and strikethrough, while Rhino's Font keeps them as Underlined
    /// and Strikeout.
    /// </summary>
    public Font(string familyName, FontWeight weight, FontStyle style, bool underlined, bool strikethrough)
    { FamilyName = familyName ?? string.Empty; Weight = weight; Style = style; }
    public string FamilyName { get; }
    public string FaceName => FamilyName + (Bold ? " Bold" : "") + (Italic ? " Italic" : "");
    public FontWeight Weight { get; }
    public FontStyle Style { get; }
    public bool Bold => Weight >= FontWeight.Semibold;
    public bool Italic => Style == FontStyle.Italic || Style == FontStyle.Oblique;
    public override string ToString() => FaceName;
  }

  public class DimensionStyle
  {
    public enum ArrowType { None, SolidTriangle, Dot, Tick, OpenArrow, Rectangle }
    public string Name { get; set; } = string.Empty;
    public Font Font { get; set; } = new Font("Arial");
    public double TextHeight { get; set; } = 1.0;
    public TextVerticalAlignment TextVerticalAlignment { get; set; } = TextVerticalAlignment.Bottom;
    public DimensionStyle Duplicate() => (DimensionStyle)MemberwiseClone();
  }

  public class HatchLine
  {
    List<double> _d = new List<double>();
    public HatchLine() { }
    public double Angle { get; set; }
    public Point2d BasePoint { get; set; }
    public Vector2d Offset { get; set; }
    public int DashCount => _d.Count;
    public double DashAt(int index) => _d[index];
    public void SetDashes(IEnumerable<double> dashes) { _d = dashes.ToList(); }
    public bool IsValid => RhinoMath.IsValidDouble(Angle) && RhinoMath.IsValidDouble(BasePoint.X) && RhinoMath.IsValidDouble(BasePoint.Y) && RhinoMath.IsValidDouble(Offset.X) && RhinoMath.IsValidDouble(Offset.Y);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0}, {1}, {2}, {3}", RhinoMath.ToDegrees(Angle), BasePoint, Offset, string.Join(",", _d));
  }

  public class HatchPattern
  {
    List<HatchLine> _l = new List<HatchLine>();
    public HatchPattern() { }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public int Index { get; internal set; } = -1;
    public IEnumerable<HatchLine> HatchLines => _l.ToList();
    public int AddHatchLine(HatchLine line) { _l.Add(line); return _l.Count - 1; }
    // Parses a .pat file: "*NAME, description" headers, then "angle, x-origin, y-origin, delta-x, delta-y [, dashes]" lines (angles in degrees, kept in radians); text after ';' is a comment.
    // A null file name asks for the modeller's own default pattern file, which this stand-in does not ship, so it gives no patterns.
    public static HatchPattern[] ReadFromFile(string filename, bool quiet)
    {
      if (string.IsNullOrEmpty(filename) || !File.Exists(filename)) return new HatchPattern[0];
      var r = new List<HatchPattern>(); HatchPattern cur = null;
      bool D(string s, out double v) => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v);
      foreach (var raw in File.ReadLines(filename))
      {
        var line = raw; int sc = line.IndexOf(';'); if (sc >= 0) line = line.Substring(0, sc);
        line = line.Trim(); if (line.Length == 0) continue;
        if (line[0] == '*')
        {
          var h = line.Substring(1); int c = h.IndexOf(',');
          cur = new HatchPattern { Name = (c >= 0 ? h.Substring(0, c) : h).Trim(), Description = c >= 0 ? h.Substring(c + 1).Trim() : string.Empty };
          r.Add(cur); continue;
        }
        var parts = line.Split(',');
        if (cur == null || parts.Length < 5 || !D(parts[0], out var a) || !D(parts[1], out var x) || !D(parts[2], out var y) || !D(parts[3], out var dx) || !D(parts[4], out var dy)) continue;
        var hl = new HatchLine { Angle = RhinoMath.ToRadians(a), BasePoint = new Point2d(x, y), Offset = new Vector2d(dx, dy) };
        var dashes = new List<double>(); for (int i = 5; i < parts.Length; i++) if (D(parts[i], out var d)) dashes.Add(d);
        hl.SetDashes(dashes); cur.AddHatchLine(hl);
      }
      return r.ToArray();
    }
    public override string ToString() => Name;
  }

  public class ObjectAttributes
  {
    public ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();
  }

  public class RhinoObject
  {
    internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes) { Geometry = geometry; Attributes = attributes ?? new ObjectAttributes(); }
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; }
  }

  public class InstanceDefinition
  {
    readonly List<RhinoObject> _o;
    internal InstanceDefinition(string name, string description, int index, List<RhinoObject> objects) { Name = name; Description = description; Index = index; _o = objects; }
    public Guid Id { get; } = Guid.NewGuid();
    public int Index { get; }
    public string Name { get; }
    public string Description { get; }
    public bool IsDeleted { get; internal set; }
    public RhinoObject[] GetObjects() => _o.ToArray();
    public override string ToString() => Name;
  }
}

namespace Rhino.DocObjects.Tables
{
  public class InstanceDefinitionTable
  {
    readonly List<InstanceDefinition> _l = new List<InstanceDefinition>();
    public InstanceDefinition this[int index] => index >= 0 && index < _l.Count ? _l[index] : null;
    // The geometry is copied into the definition and moved so that basePoint lands on the origin; a taken or empty name fails with -1.
    public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
      if (string.IsNullOrWhiteSpace(name) || geometry == null || Find(name) != null) return -1;
      var attrs = attributes?.ToList(); var shift = Transform.Translation(Point3d.Origin - basePoint);
      var objs = geometry.Where(g => g != null).Select((g, i) =>
      {
        var c = g.Duplicate(); if (basePoint != Point3d.Origin) c.Transform(shift);
        return new RhinoObject(c, attrs != null && i < attrs.Count ? attrs[i]?.Duplicate() : null);
      }).ToList();
      var d = new InstanceDefinition(name, description ?? string.Empty, _l.Count, objs); _l.Add(d);
      return d.Index;
    }
    public InstanceDefinition Find(string instanceDefinitionName) => _l.FirstOrDefault(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// This stub ignores deleteReferences and quiet and only marks the definition deleted. In Rhino
    /// the references are deleted too when deleteReferences is true.
    /// </summary>
    public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
    {
      var d = this[idefIndex]; if (d == null || d.IsDeleted) return false;
      d.IsDeleted = true; return true;
    }
    public InstanceDefinition[] GetList(bool ignoreDeleted) => _l.Where(d => !ignoreDeleted || !d.IsDeleted).ToArray();
  }

  public class HatchPatternTable
  {
    readonly List<HatchPattern> _l = new List<HatchPattern>();
    internal HatchPatternTable() { }
    public HatchPattern FindIndex(int index) => index >= 0 && index < _l.Count ? _l[index] : null;
    // Document lookup matches the name exactly (case-sensitive); adding a name taken in any case fails with -1.
    public HatchPattern FindName(string name) => _l.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.Ordinal));
    public int Add(HatchPattern pattern)
    {
      if (pattern == null || string.IsNullOrWhiteSpace(pattern.Name) || _l.Any(p => string.Equals(p.Name, pattern.Name, StringComparison.OrdinalIgnoreCase))) return -1;
      pattern.Index = _l.Count; _l.Add(pattern); return pattern.Index;
    }
  }
}

namespace Rhino.Display
{
  public class DisplayMaterial { }

  // Drawing is not rebuilt: the draw calls are ignored.
  public class DisplayPipeline
  {
    public void DrawCurve(Curve curve, Color color, int thickness) { }
    public void DrawText(TextEntity text, Color color, double scale) { }
    public void DrawMeshShaded(Mesh mesh, DisplayMaterial material) { }
  }
}
