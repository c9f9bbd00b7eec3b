// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices entities): plain geometry bookkeeping, not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum LineWeight { ByLineWeightDefault = -3, ByBlock = -2, ByLayer = -1, LineWeight000 = 0, LineWeight013 = 13, LineWeight025 = 25, LineWeight035 = 35, LineWeight050 = 50, LineWeight070 = 70, LineWeight100 = 100 }

    internal static class Geo
    {
        public static Vector3d Ax(Vector3d n) => Vector3d.XAxis.TransformBy(Matrix3d.PlaneToWorld(n));
        public static Vector3d Ay(Vector3d n) => Vector3d.YAxis.TransformBy(Matrix3d.PlaneToWorld(n));
        public static double Scale(Matrix3d m) => Vector3d.XAxis.TransformBy(m).Length;
        // Angle of a world direction inside the object coordinate system of a normal.
        public static double AngleIn(Vector3d dir, Vector3d n) { var l = dir.TransformBy(Matrix3d.WorldToPlane(n)); var a = Math.Atan2(l.Y, l.X); return a < 0 ? a + 2 * Math.PI : a; }
        public static Vector3d Dir(double angle, Vector3d n) => Ax(n) * Math.Cos(angle) + Ay(n) * Math.Sin(angle);
        public static Point3d OnPoly(List<Point3d> pts, bool closed, double t)
        {
            int n = pts.Count; if (n == 0) throw new Exception(ErrorStatus.InvalidIndex); if (n == 1) return pts[0];
            int segs = closed ? n : n - 1, i = Math.Max(0, Math.Min((int)Math.Floor(t), segs - 1));
            var a = pts[i]; var b = pts[(i + 1) % n]; return a + (b - a) * (t - i);
        }
        /// <summary>
        /// Width is only estimated here: 0.6 of the height per character, a full height from U+2E80
        /// up, times the width factor, where AutoCAD measures the font; "AB" at height 2.5 gives
        /// 3.0.
        /// </summary>
        public static double TextWidth(string s, double h, double wf) => (s ?? "").Sum(c => c >= 0x2E80 ? 1.0 : 0.6) * h * wf;
        // Corners of a text box given in the text's own axes.
        public static IEnumerable<Point3d> Box(Point3d anchor, double rot, Vector3d n, double x0, double y0, double w, double h)
        {
            var d = Dir(rot, n); var u = Dir(rot + Math.PI / 2, n);
            foreach (var (x, y) in new[] { (x0, y0), (x0 + w, y0), (x0, y0 + h), (x0 + w, y0 + h) }) yield return anchor + d * x + u * y;
        }
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);
        public string Linetype { get; set; } = "ByLayer";
        public ObjectId LinetypeId { get => Lookup(Database?.LinetypeTableId, Linetype); set => Linetype = ((SymbolTableRecord)value.Obj).Name; }
        public double LinetypeScale { get; set; } = 1;
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public Transparency Transparency { get; set; } = new Transparency(TransparencyMethod.ByLayer);
        public bool Visible { get; set; } = true;
        static ObjectId Lookup(ObjectId? table, string name) => table?.Obj is SymbolTable t ? t.Find(name)?.ObjectId ?? ObjectId.Null : ObjectId.Null;
        public Extents3d GeometricExtents
        {
            get
            {
                var pts = ExtentPoints().ToList();
                if (pts.Count == 0) throw new Exception(ErrorStatus.InvalidExtents);
                var e = new Extents3d(pts[0], pts[0]); foreach (var p in pts) e.AddPoint(p); return e;
            }
        }
        protected internal virtual IEnumerable<Point3d> ExtentPoints() => new Point3d[0];
        public virtual void TransformBy(Matrix3d transform) { }
        public void SetDatabaseDefaults() => SetDatabaseDefaults(HostApplicationServices.WorkingDatabase);
        public virtual void SetDatabaseDefaults(Database db)
        {
            Layer = (db.Clayer.Obj as SymbolTableRecord)?.Name ?? "0"; Linetype = (db.Celtype.Obj as SymbolTableRecord)?.Name ?? "ByLayer";
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256); LinetypeScale = 1; LineWeight = LineWeight.ByLayer;
        }
        /// <summary>
        /// Does nothing here; in AutoCAD it marks the entity's graphics for regeneration.
        /// </summary>
        public void RecordGraphicsModified(bool setModified) { }
    }

    // ---- curves ----
    public abstract class Curve : Entity
    {
        public virtual double StartParam => 0;
        public virtual double EndParam => 1;
        public virtual Point3d GetPointAtParameter(double value) => throw new Exception(ErrorStatus.NotApplicable);
        public virtual Point3d StartPoint { get => GetPointAtParameter(StartParam); set => throw new Exception(ErrorStatus.NotApplicable); }
        public virtual Point3d EndPoint { get => GetPointAtParameter(EndParam); set => throw new Exception(ErrorStatus.NotApplicable); }
        public bool Closed { get => IsClosedCore(); set => SetClosed(value); }
        protected virtual bool IsClosedCore() => StartPoint.IsEqualTo(EndPoint);
        protected virtual void SetClosed(bool value) => throw new Exception(ErrorStatus.NotApplicable);
        protected virtual int Samples => 32;
        /// <summary>
        /// Extents come from these sampled points, so curved spans such as circles, arcs and bulges
        /// can come out slightly smaller than AutoCAD's exact extents.
        /// </summary>
        internal IEnumerable<Point3d> Sample() { int n = Samples; for (int i = 0; i <= n; i++) yield return GetPointAtParameter(StartParam + (EndParam - StartParam) * i / n); }
        protected internal override IEnumerable<Point3d> ExtentPoints() => Sample();
    }

    public class Line : Curve
    {
        Point3d _s, _e;
        public Line() { }
        public Line(Point3d pointer1, Point3d pointer2) { _s = pointer1; _e = pointer2; }
        public override Point3d StartPoint { get => _s; set => _s = value; }
        public override Point3d EndPoint { get => _e; set => _e = value; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Vector3d Delta => _e - _s;
        public override double EndParam => Delta.Length;
        protected override bool IsClosedCore() => false;
        protected override int Samples => 1;
        public override Point3d GetPointAtParameter(double t) => EndParam == 0 ? _s : _s + Delta * (t / EndParam);
        public override void TransformBy(Matrix3d m) { _s = _s.TransformBy(m); _e = _e.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); }
    }

    public class Polyline : Curve
    {
        struct V { public Point2d P; public double B, SW, EW; }
        List<V> _v = new List<V>();
        bool _closed;
        public Polyline() { }
        public int NumberOfVertices => _v.Count;
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        protected override bool IsClosedCore() => _closed;
        protected override void SetClosed(bool value) => _closed = value;
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth) => _v.Insert(index, new V { P = pt, B = bulge, SW = startWidth, EW = endWidth });
        public Point2d GetPoint2dAt(int index) => _v[index].P;
        public Point3d GetPoint3dAt(int index) => ToWorld(_v[index].P);
        Point3d ToWorld(Point2d p) => new Point3d(p.X, p.Y, Elevation).TransformBy(Matrix3d.PlaneToWorld(Normal));
        public double GetBulgeAt(int index) => _v[index].B;
        public override double EndParam => _v.Count == 0 ? 0 : _closed ? _v.Count : _v.Count - 1;
        protected override int Samples => Math.Max(1, (int)EndParam * 16);
        public override Point3d GetPointAtParameter(double t)
        {
            int n = _v.Count; if (n == 0) throw new Exception(ErrorStatus.InvalidIndex);
            if (n == 1 || EndParam == 0) return GetPoint3dAt(0);
            int i = Math.Max(0, Math.Min((int)Math.Floor(t), (int)EndParam - 1)); double f = t - i;
            Point2d a = _v[i].P, b = _v[(i + 1) % n].P, p; double bulge = _v[i].B;
            if (Math.Abs(bulge) < 1e-12 || a == b) p = a + (b - a) * f;
            else
            {
                double th = 4 * Math.Atan(bulge); var d = b - a;
                var c = a + d * 0.5 + new Vector2d(-d.Y, d.X) / d.Length * (d.Length / 2 / Math.Tan(th / 2));
                var r = a - c; double ang = th * f;
                p = c + new Vector2d(r.X * Math.Cos(ang) - r.Y * Math.Sin(ang), r.X * Math.Sin(ang) + r.Y * Math.Cos(ang));
            }
            return ToWorld(p);
        }
        public override void TransformBy(Matrix3d m)
        {
            var pts = Enumerable.Range(0, _v.Count).Select(i => GetPoint3dAt(i).TransformBy(m)).ToList();
            var nn = Geo.Ax(Normal).TransformBy(m).CrossProduct(Geo.Ay(Normal).TransformBy(m)).GetNormal();
            bool flip = nn.DotProduct(Normal.TransformBy(m)) < 0;
            Normal = flip ? -nn : nn;
            var w = Matrix3d.WorldToPlane(Normal); double s = Geo.Scale(m);
            for (int i = 0; i < _v.Count; i++)
            {
                var l = pts[i].TransformBy(w); if (i == 0) Elevation = l.Z;
                var v = _v[i]; v.P = new Point2d(l.X, l.Y); v.B = flip ? -v.B : v.B; v.SW *= s; v.EW *= s; _v[i] = v;
            }
        }
        protected internal override void CopyState(DBObject source) => _v = new List<V>(_v);
    }

    public enum Poly3dType { SimplePoly = 0, QuadSplinePoly = 1, CubicSplinePoly = 2 }

    public abstract class Vertex : Entity
    {
        public Point3d Position { get; set; }
        protected internal override IEnumerable<Point3d> ExtentPoints() => new[] { Position };
        public override void TransformBy(Matrix3d m) => Position = Position.TransformBy(m);
    }
    public class PolylineVertex3d : Vertex { public PolylineVertex3d() { } public PolylineVertex3d(Point3d position) { Position = position; } }
    public class PolyFaceMeshVertex : Vertex { public PolyFaceMeshVertex() { } public PolyFaceMeshVertex(Point3d position) { Position = position; } }
    public class PolygonMeshVertex : Vertex { public PolygonMeshVertex() { } }

    // Vertex numbers are 1-based; a negative number hides the edge that starts at it; 0 = unused corner.
    public class FaceRecord : Vertex
    {
        short[] _v = new short[4];
        public FaceRecord() { }
        public FaceRecord(short vertex0, short vertex1, short vertex2, short vertex3) { _v = new[] { vertex0, vertex1, vertex2, vertex3 }; }
        public short GetVertexAt(short faceIndex) => (short)Math.Abs((int)_v[faceIndex]);
        protected internal override IEnumerable<Point3d> ExtentPoints() => new Point3d[0];
        protected internal override void CopyState(DBObject source) => _v = (short[])_v.Clone();
    }

    public class Polyline3d : Curve, IEnumerable<ObjectId>
    {
        bool _closed;
        public Polyline3d() { }
        public Polyline3d(Poly3dType type, Point3dCollection vertices, bool closed) { PolyType = type; _closed = closed; foreach (var p in vertices) KidList.Add(new PolylineVertex3d(p)); }
        public Poly3dType PolyType { get; set; }
        List<Point3d> Pts => (Kids ?? new List<DBObject>()).Where(k => !k.IsErased).Select(k => ((Vertex)k).Position).ToList();
        protected override bool IsClosedCore() => _closed;
        protected override void SetClosed(bool value) => _closed = value;
        public override double EndParam { get { int n = Pts.Count; return n == 0 ? 0 : _closed ? n : n - 1; } }
        protected override int Samples => Math.Max(1, (int)EndParam);
        public override Point3d GetPointAtParameter(double t) => Geo.OnPoly(Pts, _closed, t);
        public override void TransformBy(Matrix3d m) { foreach (var k in Kids ?? new List<DBObject>()) ((Vertex)k).TransformBy(m); }
        public IEnumerator<ObjectId> GetEnumerator() => LiveKidIds().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Circle : Curve
    {
        public Circle() { }
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Normal = normal.GetNormal(); Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public override double EndParam => 2 * Math.PI;
        protected override bool IsClosedCore() => true;
        public override Point3d GetPointAtParameter(double t) => Center + Geo.Dir(t, Normal) * Radius;
        /// <summary>
        /// A non-uniform scale is taken here from the X axis alone, while AutoCAD refuses to scale
        /// circles and arcs non-uniformly.
        /// </summary>
        public override void TransformBy(Matrix3d m) { Center = Center.TransformBy(m); Radius *= Geo.Scale(m); Normal = Normal.TransformBy(m).GetNormal(); }
    }

    public class Arc : Curve
    {
        public Arc() { }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public double TotalAngle { get { var a = (EndAngle - StartAngle) % (2 * Math.PI); return a <= 0 ? a + 2 * Math.PI : a; } }
        public override double StartParam => StartAngle;
        public override double EndParam => StartAngle + TotalAngle;
        protected override bool IsClosedCore() => false;
        public override Point3d GetPointAtParameter(double t) => Center + Geo.Dir(t, Normal) * Radius;
        public override void TransformBy(Matrix3d m)
        {
            var s = StartPoint.TransformBy(m); var e = EndPoint.TransformBy(m); var mid = GetPointAtParameter(StartParam + TotalAngle / 2).TransformBy(m);
            Center = Center.TransformBy(m); Radius *= Geo.Scale(m); Normal = Normal.TransformBy(m).GetNormal();
            if ((s - Center).CrossProduct(mid - Center).DotProduct(Normal) < 0) { var t = s; s = e; e = t; }
            StartAngle = Geo.AngleIn(s - Center, Normal); EndAngle = Geo.AngleIn(e - Center, Normal);
        }
    }

    public class Leader : Curve
    {
        List<Point3d> _pts = new List<Point3d>();
        public int NumVertices => _pts.Count;
        public Point3d VertexAt(int index) => _pts[index];
        public bool AppendVertex(Point3d vertex) { _pts.Add(vertex); return true; }
        public bool HasArrowHead { get; set; } = true;
        public ObjectId Annotation { get; set; }
        public ObjectId DimensionStyle { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public override double EndParam => Math.Max(0, _pts.Count - 1);
        protected override bool IsClosedCore() => false;
        protected override int Samples => Math.Max(1, _pts.Count - 1);
        public override Point3d GetPointAtParameter(double t) => Geo.OnPoly(_pts, false, t);
        public override void SetDatabaseDefaults(Database db) { base.SetDatabaseDefaults(db); DimensionStyle = db.Dimstyle; }
        public override void TransformBy(Matrix3d m) { _pts = _pts.Select(p => p.TransformBy(m)).ToList(); Normal = Normal.TransformBy(m).GetNormal(); }
        protected internal override void CopyState(DBObject source) => _pts = new List<Point3d>(_pts);
    }

    // ---- points and texts ----
    public class DBPoint : Entity
    {
        public DBPoint() { }
        public DBPoint(Point3d position) { Position = position; }
        public Point3d Position { get; set; }
        public double Thickness { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        protected internal override IEnumerable<Point3d> ExtentPoints() => new[] { Position };
        public override void TransformBy(Matrix3d m) { Position = Position.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); }
    }

    public enum TextHorizontalMode { TextLeft = 0, TextCenter = 1, TextRight = 2, TextAlign = 3, TextMid = 4, TextFit = 5 }
    public enum TextVerticalMode { TextBase = 0, TextBottom = 1, TextVerticalMid = 2, TextTop = 3 }
    public enum AttachmentPoint { TopLeft = 1, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight, BaseLeft, BaseCenter, BaseRight, BaseAlign, BottomAlign, MiddleAlign, TopAlign, BaseFit, BottomFit, MiddleFit, TopFit, BaseMid, BottomMid, MiddleMid, TopMid }

    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
        public Point3d Position { get; set; }
        public Point3d AlignmentPoint { get; set; }
        public double Height { get; set; } = 2.5;
        public double Rotation { get; set; }
        public double WidthFactor { get; set; } = 1;
        public double Oblique { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId TextStyleId { get; set; }
        public TextHorizontalMode HorizontalMode { get; set; }
        public TextVerticalMode VerticalMode { get; set; }
        public bool IsDefaultAlignment => HorizontalMode == TextHorizontalMode.TextLeft && VerticalMode == TextVerticalMode.TextBase;
        // Justify joins the two modes: rows Top/Middle/Bottom/Base for Left/Center/Right, then the Align, Fit and Mid groups.
        public AttachmentPoint Justify
        {
            get
            {
                int h = (int)HorizontalMode, v = (int)VerticalMode;
                if (h <= 2) return (AttachmentPoint)(new[] { 10, 7, 4, 1 }[v] + h);
                return (AttachmentPoint)((h == 3 ? 13 : h == 5 ? 17 : 21) + v);
            }
            set
            {
                int j = (int)value;
                if (j <= 12) { HorizontalMode = (TextHorizontalMode)((j - 1) % 3); VerticalMode = (TextVerticalMode)new[] { 3, 2, 1, 0 }[(j - 1) / 3]; }
                else { HorizontalMode = j <= 16 ? TextHorizontalMode.TextAlign : j <= 20 ? TextHorizontalMode.TextFit : TextHorizontalMode.TextMid; VerticalMode = (TextVerticalMode)((j - 13) % 4); }
            }
        }
        public override void SetDatabaseDefaults(Database db) { base.SetDatabaseDefaults(db); TextStyleId = db.Textstyle; }
        protected internal override IEnumerable<Point3d> ExtentPoints()
        {
            double w = Geo.TextWidth(TextString, Height, WidthFactor), h = Height;
            var hm = HorizontalMode; bool plain = hm == TextHorizontalMode.TextAlign || hm == TextHorizontalMode.TextFit || IsDefaultAlignment;
            double x0 = hm == TextHorizontalMode.TextCenter || hm == TextHorizontalMode.TextMid ? -w / 2 : hm == TextHorizontalMode.TextRight ? -w : 0;
            double y0 = VerticalMode == TextVerticalMode.TextVerticalMid || hm == TextHorizontalMode.TextMid ? -h / 2 : VerticalMode == TextVerticalMode.TextTop ? -h : 0;
            return Geo.Box(plain ? Position : AlignmentPoint, Rotation, Normal, plain ? 0 : x0, plain ? 0 : y0, w, h);
        }
        public override void TransformBy(Matrix3d m)
        {
            var d = Geo.Dir(Rotation, Normal).TransformBy(m);
            Position = Position.TransformBy(m); AlignmentPoint = AlignmentPoint.TransformBy(m);
            Normal = Normal.TransformBy(m).GetNormal(); Height *= d.Length; Rotation = Geo.AngleIn(d, Normal);
        }
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        public void SetAttributeFromBlock(AttributeDefinition attributeDefinition, Matrix3d blockTransform)
        {
            var a = attributeDefinition;
            Tag = a.Tag; Invisible = a.Invisible; TextString = a.TextString; Position = a.Position; AlignmentPoint = a.AlignmentPoint;
            Height = a.Height; Rotation = a.Rotation; WidthFactor = a.WidthFactor; Oblique = a.Oblique; Normal = a.Normal; TextStyleId = a.TextStyleId;
            HorizontalMode = a.HorizontalMode; VerticalMode = a.VerticalMode; Layer = a.Layer; Color = a.Color; Linetype = a.Linetype;
            TransformBy(blockTransform);
        }
    }

    public class MText : Entity
    {
        public string Contents { get; set; } = "";
        public string Text => PlainText(Contents);
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId TextStyleId { get; set; }
        public double LineSpacingFactor { get; set; } = 1;
        AttachmentPoint _attachment = AttachmentPoint.TopLeft;
        // An MText takes only the nine box positions (TopLeft..BottomRight).
        public AttachmentPoint Attachment { get => _attachment; set { if ((int)value < 1 || (int)value > 9) throw new Exception(ErrorStatus.InvalidInput, "Attachment"); _attachment = value; } }
        string[] Lines => Text.Replace("\r\n", "\n").Split('\n');
        public double ActualWidth => Width > 0 ? Width : Lines.Max(l => Geo.TextWidth(l, TextHeight, 1));
        public double ActualHeight => TextHeight * (1 + (Lines.Length - 1) * 1.667 * LineSpacingFactor);
        public override void SetDatabaseDefaults(Database db) { base.SetDatabaseDefaults(db); TextStyleId = db.Textstyle; }
        protected internal override IEnumerable<Point3d> ExtentPoints()
        {
            double w = ActualWidth, h = ActualHeight; int a = (int)_attachment - 1;
            return Geo.Box(Location, Rotation, Normal, -w * (a % 3) / 2, -h * (2 - a / 3) / 2, w, h);
        }
        public override void TransformBy(Matrix3d m)
        {
            var d = Geo.Dir(Rotation, Normal).TransformBy(m); double s = d.Length;
            Location = Location.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); Rotation = Geo.AngleIn(d, Normal);
            TextHeight *= s; Width *= s; Height *= s;
        }
        // MText format codes to plain text: \P is a line break, \~ a space, \S stacks a/b, \U+XXXX a character; other codes are dropped.
        internal static string PlainText(string s)
        {
            var sb = new StringBuilder(); s = s ?? "";
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '{' || c == '}') continue;
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'P': sb.Append("\r\n"); break;
                    case '~': sb.Append(' '); break;
                    case 'L': case 'l': case 'O': case 'o': case 'K': case 'k': case 'N': break;
                    case 'S': { int e = s.IndexOf(';', i); var part = e < 0 ? s.Substring(i + 1) : s.Substring(i + 1, e - i - 1); sb.Append(part.Replace('^', '/').Replace('#', '/')); i = e < 0 ? s.Length : e; break; }
                    case 'U':
                        if (i + 5 < s.Length && s[i + 1] == '+') { sb.Append((char)Convert.ToInt32(s.Substring(i + 2, 4), 16)); i += 5; } else sb.Append(n);
                        break;
                    default:
                        if ("fFHCcTQWApa".IndexOf(n) >= 0) { int e = s.IndexOf(';', i); i = e < 0 ? s.Length : e; } else sb.Append(n);
                        break;
                }
            }
            return sb.ToString();
        }
    }

    // ---- blocks ----
    public class BlockReference : Entity
    {
        Matrix3d _xf = Matrix3d.Identity;
        public BlockReference(Point3d position, ObjectId blockTableRecord) { _xf = Matrix3d.Displacement(position.GetAsVector()); BlockTableRecord = blockTableRecord; }
        public ObjectId BlockTableRecord { get; set; }
        public ObjectId AnonymousBlockTableRecord => ObjectId.Null;
        public string Name => (BlockTableRecord.Obj as BlockTableRecord)?.Name ?? "";
        public Matrix3d BlockTransform { get => _xf; set => _xf = value; }
        Vector3d Col(int c) => new Vector3d(_xf[0, c], _xf[1, c], _xf[2, c]);
        public Point3d Position { get => Point3d.Origin + _xf.Translation; set => _xf = Matrix3d.Displacement(value - Position) * _xf; }
        public Vector3d Normal { get => Col(2).GetNormal(); set => Compose(Position, Rotation, ScaleFactors, value); }
        public Scale3d ScaleFactors { get => new Scale3d(Math.Sign(_xf.Determinant) * Col(0).Length, Col(1).Length, Col(2).Length); set => Compose(Position, Rotation, value, Normal); }
        public double Rotation { get => Geo.AngleIn(Col(0) / ScaleFactors.X, Normal); set => Compose(Position, value, ScaleFactors, Normal); }
        void Compose(Point3d p, double rot, Scale3d s, Vector3d n)
            => _xf = Matrix3d.Displacement(p.GetAsVector()) * Matrix3d.PlaneToWorld(n) * Matrix3d.Rotation(rot, Vector3d.ZAxis, Point3d.Origin) * new Matrix3d(new double[] { s.X, 0, 0, 0, 0, s.Y, 0, 0, 0, 0, s.Z, 0, 0, 0, 0, 1 });
        public AttributeCollection AttributeCollection => new AttributeCollection(this);
        protected internal override IEnumerable<Point3d> ExtentPoints()
        {
            var pts = new List<Point3d>();
            foreach (var e in (BlockTableRecord.Obj as BlockTableRecord)?.Kids ?? new List<DBObject>())
                if (e is Entity ent && !e.IsErased && ent.Visible && !(e is AttributeDefinition))
                    try { pts.AddRange(ent.GeometricExtents.Corners().Select(p => p.TransformBy(_xf))); } catch (Exception) { }
            foreach (var a in Kids ?? new List<DBObject>()) if (!a.IsErased) pts.AddRange(((Entity)a).ExtentPoints());
            return pts;
        }
        public override void TransformBy(Matrix3d m) { _xf = m * _xf; foreach (var a in Kids ?? new List<DBObject>()) ((Entity)a).TransformBy(m); }
    }

    public class AttributeCollection : IEnumerable<ObjectId>
    {
        readonly BlockReference _owner;
        internal AttributeCollection(BlockReference owner) { _owner = owner; }
        public ObjectId this[int index] => _owner.LiveKidIds().ElementAt(index);
        public ObjectId AppendAttribute(AttributeReference attributeToAdd) { _owner.CheckWrite(); return _owner.AddKid(attributeToAdd); }
        public IEnumerator<ObjectId> GetEnumerator() => _owner.LiveKidIds().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
