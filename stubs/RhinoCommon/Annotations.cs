// Stand-in for Rhino's SDK (RhinoCommon: Rhino.Geometry annotations and hatches): plain bookkeeping, not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
  [Flags]
  public enum TextJustification
  {
    None = 0, Left = 1, Center = 2, Right = 4, Bottom = 65536, Middle = 131072, Top = 262144,
    BottomLeft = Bottom | Left, BottomCenter = Bottom | Center, BottomRight = Bottom | Right,
    MiddleLeft = Middle | Left, MiddleCenter = Middle | Center, MiddleRight = Middle | Right,
    TopLeft = Top | Left, TopCenter = Top | Center, TopRight = Top | Right
  }

  public enum AnnotationType { Unset = 0, Aligned = 1, Angular = 2, Diameter = 3, Radius = 4, Rotated = 5, Ordinate = 6, ArcLen = 7, CenterMark = 8, Text = 9, Leader = 10, Angular3pt = 11 }

  public abstract class AnnotationBase : GeometryBase
  {
    string _plain = string.Empty, _rich;
    DimensionStyle _ds;
    internal Point2d[] P = new Point2d[0];
    public override ObjectType ObjectType => ObjectType.Annotation;
    public Plane Plane { get; set; } = Plane.WorldXY;
    public string PlainText { get => _plain; set { _plain = value ?? string.Empty; _rich = null; } }
    public string RichText
    {
      get => _rich ?? "{\\rtf1\\deff0{\\fonttbl{\\f0 " + (Font?.FaceName ?? "") + ";}}\\f0 " + string.Join("\\par ", _plain.Replace("\r\n", "\n").Split('\n').Select(RtfEscape)) + "}";
      set { _plain = RtfToPlain(value); _rich = value; }
    }
    public double TextHeight { get; set; } = 1.0;
    public double DimensionScale { get; set; } = 1.0;
    public DimensionStyle DimensionStyle { get => _ds ??= new DimensionStyle(); set => _ds = value; }
    public Font Font { get => DimensionStyle.Font; set => DimensionStyle.Font = value; }
    internal Point3d P3(Point2d p) => Plane.PointAt(p.X, p.Y);
    internal Point2d P2(Point3d p) { Plane.ClosestParameter(p, out var u, out var v); return new Point2d(u, v); }
    internal override void DeepCopy() { P = (Point2d[])P.Clone(); _ds = _ds?.Duplicate(); }
    internal override IEnumerable<Point3d> BoxPts => P.Select(P3).ToList();
    public override bool Transform(Transform x)
    {
      var pts = P.Select(P3).ToArray(); var o = Plane.Origin;
      var s = (x * (o + Plane.XAxis) - x * o).Length;
      var pl = Plane; if (!pl.Transform(x)) return false;
      Plane = pl; P = pts.Select(p => P2(x * p)).ToArray(); TextHeight *= s;
      return true;
    }
    static string RtfEscape(string s)
    {
      var sb = new StringBuilder();
      foreach (var c in s) { if (c == '\\' || c == '{' || c == '}') sb.Append('\\').Append(c); else if (c > 127) sb.Append("\\u").Append((short)c).Append('?'); else sb.Append(c); }
      return sb.ToString();
    }
    // Reads the text runs of an RTF string: control words, font/colour tables and \* groups are dropped, \par and \line become line breaks, \uN? becomes its character.
    internal static string RtfToPlain(string rtf)
    {
      if (string.IsNullOrEmpty(rtf) || !rtf.TrimStart().StartsWith("{\\rtf", StringComparison.Ordinal)) return rtf ?? string.Empty;
      var sb = new StringBuilder(); var stack = new Stack<bool>(); bool skip = false; int n = rtf.Length;
      for (int i = 0; i < n; i++)
      {
        char c = rtf[i];
        if (c == '{') { stack.Push(skip); continue; }
        if (c == '}') { skip = stack.Count > 0 && stack.Pop(); continue; }
        if (c == '\r' || c == '\n') continue;
        if (c != '\\') { if (!skip) sb.Append(c); continue; }
        if (i + 1 >= n) break;
        char d = rtf[i + 1];
        if (d == '\\' || d == '{' || d == '}') { if (!skip) sb.Append(d); i++; continue; }
        if (d == '*') { skip = true; i++; continue; }
        if (d == '\'' && i + 3 < n) { if (!skip) sb.Append((char)int.Parse(rtf.Substring(i + 2, 2), NumberStyles.HexNumber)); i += 3; continue; }
        if (!char.IsLetter(d)) { i++; continue; }
        int j = i + 1; while (j < n && char.IsLetter(rtf[j])) j++;
        var word = rtf.Substring(i + 1, j - i - 1);
        int k = j; if (k < n && (rtf[k] == '-' || char.IsDigit(rtf[k]))) { k++; while (k < n && char.IsDigit(rtf[k])) k++; }
        var num = rtf.Substring(j, k - j);
        if (k < n && rtf[k] == ' ') k++;
        i = k - 1;
        if (word == "fonttbl" || word == "colortbl" || word == "stylesheet" || word == "info") skip = true;
        else if (skip) continue;
        else if (word == "par" || word == "line") sb.Append("\r\n");
        else if (word == "tab") sb.Append('\t');
        else if (word == "u" && num.Length > 0) { sb.Append((char)(short)int.Parse(num, CultureInfo.InvariantCulture)); if (i + 1 < n && rtf[i + 1] == '?') i++; }
      }
      var r = sb.ToString();
      return r.EndsWith("\r\n", StringComparison.Ordinal) ? r.Substring(0, r.Length - 2) : r;
    }
  }

  public class TextEntity : AnnotationBase
  {
    public TextEntity() { }
    public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
    {
      var t = new TextEntity { PlainText = text, DimensionStyle = style?.Duplicate(), TextHeight = style?.TextHeight ?? 1.0, FormatWidth = wrapped ? rectWidth : 0 };
      plane.Rotate(rotationRadians, plane.ZAxis); t.Plane = plane; return t;
    }
    public TextJustification Justification { get; set; } = TextJustification.BottomLeft;
    public double FormatWidth { get; set; }
    // Approximate text box: 0.6 x height per character, lines 1.6 x height apart, placed by the justification.
    internal override IEnumerable<Point3d> BoxPts
    {
      get
      {
        var lines = PlainText.Replace("\r\n", "\n").Split('\n'); var h = TextHeight * DimensionScale;
        var w = FormatWidth > 0 ? FormatWidth : lines.Max(l => l.Length) * 0.6 * h; var H = h * (1.6 * lines.Length - 0.6);
        double x0 = (Justification & TextJustification.Right) != 0 ? -w : (Justification & TextJustification.Center) != 0 ? -w / 2 : 0;
        double y0 = (Justification & TextJustification.Top) != 0 ? -H : (Justification & TextJustification.Middle) != 0 ? -H / 2 : 0;
        return new[] { P3(new Point2d(x0, y0)), P3(new Point2d(x0 + w, y0)), P3(new Point2d(x0 + w, y0 + H)), P3(new Point2d(x0, y0 + H)) };
      }
    }
  }

  public class Leader : AnnotationBase
  {
    public Leader() { }
    public static Leader Create(string text, Plane plane, DimensionStyle dimstyle, Point3d[] points)
    {
      if (points == null || points.Length < 2) return null;
      var l = new Leader { Plane = plane, DimensionStyle = dimstyle?.Duplicate(), TextHeight = dimstyle?.TextHeight ?? 1.0, PlainText = text ?? string.Empty };
      l.Points3D = points; return l;
    }
    public Point2d[] Points2D { get => (Point2d[])P.Clone(); set => P = value?.ToArray() ?? new Point2d[0]; }
    public Point3d[] Points3D { get => P.Select(P3).ToArray(); set => P = (value ?? new Point3d[0]).Select(P2).ToArray(); }
    public double LeaderArrowSize { get; set; } = 1.0;
    public DimensionStyle.ArrowType LeaderArrowType { get; set; } = DimensionStyle.ArrowType.SolidTriangle;
    public NurbsCurve Curve => P.Length < 2 ? null : NurbsCurve.Create(false, 1, Points3D);
  }

  public abstract class Dimension : AnnotationBase { }

  public class LinearDimension : Dimension
  {
    public LinearDimension() { P = new Point2d[3]; }
    public LinearDimension(Plane dimensionPlane, Point2d extensionLine1End, Point2d extensionLine2End, Point2d pointOnDimensionLine)
    { Plane = dimensionPlane; P = new[] { extensionLine1End, extensionLine2End, pointOnDimensionLine }; }
    public static LinearDimension Create(AnnotationType dimtype, DimensionStyle dimStyle, Plane plane, Vector3d horizontal, Point3d defpoint1, Point3d defpoint2, Point3d dimlinepoint, double rotationInPlane)
    {
      var pl = new Plane(plane.Origin, horizontal - (horizontal * plane.ZAxis) * plane.ZAxis, Vector3d.CrossProduct(plane.ZAxis, horizontal));
      if (!pl.XAxis.IsValid || pl.XAxis.IsTiny()) pl = plane;
      pl.Rotate(rotationInPlane, pl.ZAxis);
      var d = new LinearDimension { Plane = pl, DimensionStyle = dimStyle?.Duplicate(), TextHeight = dimStyle?.TextHeight ?? 1.0, Aligned = dimtype == AnnotationType.Aligned };
      d.P = new[] { d.P2(defpoint1), d.P2(defpoint2), d.P2(dimlinepoint) };
      return d;
    }
    public bool Aligned { get; set; } = true;
    public Point2d ExtensionLine1End { get => P[0]; set => P[0] = value; }
    public Point2d ExtensionLine2End { get => P[1]; set => P[1] = value; }
    public Point2d DimensionLinePoint { get => P[2]; set => P[2] = value; }
  }

  public class RadialDimension : Dimension
  {
    public RadialDimension() { P = new Point2d[3]; }
    public bool IsDiameterDimension { get; set; }
    public Point2d CenterPoint { get => P[0]; set => P[0] = value; }
    public Point2d RadiusPoint { get => P[1]; set => P[1] = value; }
    public Point2d DimlinePoint { get => P[2]; set => P[2] = value; }
  }

  public class AngularDimension : Dimension
  {
    public AngularDimension() { P = new Point2d[4]; }
    public Point2d DimlinePoint { get => P[3]; set => P[3] = value; }
  }

  public class Hatch : GeometryBase
  {
    List<Curve> _o = new List<Curve>(), _i = new List<Curve>();
    public static Hatch[] Create(Curve curve, int hatchPatternIndex, double rotationRadians, double scale, double tolerance) =>
      Create(new[] { curve }, hatchPatternIndex, rotationRadians, scale, tolerance);
    public static Hatch[] Create(IEnumerable<Curve> curves, int hatchPatternIndex, double rotationRadians, double scale, double tolerance) =>
      Geo.GroupLoops(curves, tolerance).Select(g => new Hatch
      {
        Plane = g.Item1, PatternIndex = hatchPatternIndex, PatternRotation = rotationRadians, PatternScale = scale,
        _o = g.Item3.Take(1).Select(c => c.DuplicateCurve()).ToList(), _i = g.Item3.Skip(1).Select(c => c.DuplicateCurve()).ToList()
      }).ToArray();
    public override ObjectType ObjectType => ObjectType.Hatch;
    public override bool IsValid => _o.Count > 0;
    public Plane Plane { get; set; } = Plane.WorldXY;
    public int PatternIndex { get; set; }
    public double PatternRotation { get; set; }
    public double PatternScale { get; set; } = 1.0;
    public Point3d BasePoint { get; set; }
    public Curve[] Get3dCurves(bool outer) => (outer ? _o : _i).Select(c => c.DuplicateCurve()).ToArray();
    internal override IEnumerable<Point3d> BoxPts => _o.SelectMany(c => c.Pts).ToList();
    internal override void DeepCopy() { _o = _o.Select(c => c.DuplicateCurve()).ToList(); _i = _i.Select(c => c.DuplicateCurve()).ToList(); }
    public override bool Transform(Transform x)
    {
      var pl = Plane; if (!pl.Transform(x)) return false;
      Plane = pl; BasePoint = x * BasePoint;
      foreach (var c in _o.Concat(_i)) c.Transform(x);
      return true;
    }
  }
}
