// Stand-in for Rhino's SDK (RhinoCommon: Rhino.Geometry objects, Rhino.Geometry.Intersect): plain polyline/polygon geometry, no NURBS kernel; not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Collections;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
  public abstract class GeometryBase : IDisposable
  {
    ArchivableDictionary _ud;
    public virtual ObjectType ObjectType => ObjectType.None;
    public virtual bool IsValid => true;
    public bool IsDisposed { get; private set; }
    public ArchivableDictionary UserDictionary => _ud ??= new ArchivableDictionary();
    internal virtual IEnumerable<Point3d> BoxPts => Enumerable.Empty<Point3d>();
    internal virtual void DeepCopy() { }
    public virtual GeometryBase Duplicate() { var g = (GeometryBase)MemberwiseClone(); g._ud = _ud?.Clone(); g.DeepCopy(); return g; }
    public virtual bool Transform(Transform xform) => false;
    /// <summary>
    /// accurate is ignored, and the box comes from the sampled points. For arcs and curves of
    /// degree above 1 it can be a little smaller than the tight box RhinoCommon gives.
    /// </summary>
    public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(BoxPts);
    public BoundingBox GetBoundingBox(Transform xform) => new BoundingBox(BoxPts.Select(p => xform * p));
    public BoundingBox GetBoundingBox(Plane plane) => new BoundingBox(BoxPts.Select(p => { plane.RemapToPlaneSpace(p, out var m); return m; }));
    public void Dispose() { IsDisposed = true; }
  }

  public abstract class SpaceMorph
  {
    public abstract Point3d MorphPoint(Point3d point);
  }

  public class Point : GeometryBase
  {
    public Point(Point3d location) { Location = location; }
    public Point3d Location { get; set; }
    public override ObjectType ObjectType => ObjectType.Point;
    public override bool IsValid => Location.IsValid;
    internal override IEnumerable<Point3d> BoxPts => new[] { Location };
    public override bool Transform(Transform x) { Location = x * Location; return true; }
  }

  public abstract class Curve : GeometryBase
  {
    public override ObjectType ObjectType => ObjectType.Curve;
    internal abstract List<Point3d> Pts { get; }
    internal override IEnumerable<Point3d> BoxPts => Pts;
    public override bool IsValid { get { var p = Pts; return p.Count >= 2 && p.All(q => q.IsValid) && GetLength() > 0; } }
    public virtual Interval Domain => new Interval(0, Pts.Count - 1);
    public virtual Point3d PointAt(double t)
    {
      var p = Pts; var d = Domain; var s = d.Length == 0 ? 0 : (t - d.T0) / d.Length * (p.Count - 1);
      int i = Math.Max(0, Math.Min(p.Count - 2, (int)Math.Floor(s)));
      return p.Count == 1 ? p[0] : p[i] + (p[i + 1] - p[i]) * (s - i);
    }
    public Point3d PointAtStart => PointAt(Domain.T0);
    public Point3d PointAtEnd => PointAt(Domain.T1);
    public virtual bool IsClosed { get { var p = Pts; return p.Count > 2 && p[0].DistanceTo(p[p.Count - 1]) <= RhinoMath.ZeroTolerance; } }
    /// <summary>
    /// This sums the chords between sampled points, so arcs and curves of degree above 1 come out a
    /// little shorter than RhinoCommon's exact length.
    /// </summary>
    public double GetLength() { var p = Pts; double l = 0; for (int i = 1; i < p.Count; i++) l += p[i - 1].DistanceTo(p[i]); return l; }
    public virtual bool TryGetPolyline(out Polyline polyline) { polyline = null; return false; }
    public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, 1e-6);
    public bool TryGetPlane(out Plane plane, double tolerance) => Geo.FitPlane(Pts, tolerance, out plane);
    public Curve DuplicateCurve() => (Curve)Duplicate();
  }

  public class LineCurve : Curve
  {
    /// <summary>
    /// This line curve has domain [0, 1], inherited from its two points. RhinoCommon's LineCurve
    /// made from a line has domain [0, length].
    /// </summary>
    public LineCurve(Line line) { Line = line; }
    public LineCurve(Point3d from, Point3d to) : this(new Line(from, to)) { }
    public Line Line { get; set; }
    internal override List<Point3d> Pts => new List<Point3d> { Line.From, Line.To };
    public override bool TryGetPolyline(out Polyline p) { p = new Polyline(Pts); return true; }
    public override bool Transform(Transform x) { var l = Line; l.Transform(x); Line = l; return true; }
  }

  public class PolylineCurve : Curve
  {
    List<Point3d> _p;
    public PolylineCurve() { _p = new List<Point3d>(); }
    public PolylineCurve(IEnumerable<Point3d> points) { _p = points.ToList(); }
    internal override List<Point3d> Pts => _p;
    internal override void DeepCopy() { _p = new List<Point3d>(_p); }
    public Polyline ToPolyline() => new Polyline(_p);
    public override bool TryGetPolyline(out Polyline p) { p = ToPolyline(); return true; }
    public override bool Transform(Transform x) { for (int i = 0; i < _p.Count; i++) _p[i] = x * _p[i]; return true; }
  }

  public class ArcCurve : Curve
  {
    public ArcCurve(Arc arc) { Arc = arc; }
    public ArcCurve(Circle circle) : this(new Arc(circle, new Interval(0, 2 * Math.PI))) { }
    public Arc Arc { get; private set; }
    public override Interval Domain => Arc.AngleDomain;
    public override Point3d PointAt(double t) => Arc.PointAt(t);
    public override bool IsClosed => Arc.IsCircle;
    internal override List<Point3d> Pts
    {
      get
      {
        int n = Math.Max(4, (int)Math.Ceiling(Math.Abs(Arc.Angle) / (Math.PI / 32)));
        var r = new List<Point3d>(n + 1);
        for (int i = 0; i <= n; i++) r.Add(Arc.PointAt(Arc.AngleDomain.ParameterAt((double)i / n)));
        if (Arc.IsCircle) r[n] = r[0];
        return r;
      }
    }
    public override bool Transform(Transform x) { var a = Arc; if (!a.Transform(x)) return false; Arc = a; return true; }
  }

  public struct ControlPoint
  {
    public ControlPoint(Point3d location) { Location = location; Weight = 1; }
    public ControlPoint(Point3d location, double weight) { Location = location; Weight = weight; }
    public Point3d Location { get; set; }
    public double Weight { get; set; }
  }

  public class NurbsCurvePointList : IEnumerable<ControlPoint>
  {
    internal List<ControlPoint> L = new List<ControlPoint>();
    public int Count => L.Count;
    public ControlPoint this[int i] { get => L[i]; set => L[i] = value; }
    public bool SetPoint(int i, Point3d p) { L[i] = new ControlPoint(p, L[i].Weight); return true; }
    public IEnumerator<ControlPoint> GetEnumerator() => L.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class NurbsCurveKnotList : IEnumerable<double>
  {
    internal List<double> L = new List<double>();
    public int Count => L.Count;
    public double this[int i] { get => L[i]; set => L[i] = value; }
    public IEnumerator<double> GetEnumerator() => L.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class NurbsCurve : Curve
  {
    public NurbsCurve(int degree, int pointCount)
    {
      Degree = degree;
      for (int i = 0; i < pointCount; i++) Points.L.Add(new ControlPoint(Point3d.Origin));
      int n = pointCount, p = degree;
      for (int i = 0; i < n + p - 1; i++) Knots.L.Add(Math.Min(Math.Max(0, i - p + 1), n - p));
    }
    public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
    {
      var pts = points.ToList();
      // Only the first points are repeated and the knots stay clamped. Above degree 1 the curve
      // therefore ends on a repeated control point and does not close, unlike a periodic
      // RhinoCommon curve.
      if (periodic) pts.AddRange(pts.Take(degree));
      degree = Math.Max(1, Math.Min(degree, pts.Count - 1));
      if (pts.Count < 2) return null;
      var c = new NurbsCurve(degree, pts.Count);
      for (int i = 0; i < pts.Count; i++) c.Points.SetPoint(i, pts[i]);
      return c;
    }
    public int Degree { get; private set; }
    public NurbsCurvePointList Points { get; private set; } = new NurbsCurvePointList();
    public NurbsCurveKnotList Knots { get; private set; } = new NurbsCurveKnotList();
    internal override void DeepCopy()
    {
      var p = new NurbsCurvePointList(); p.L.AddRange(Points.L); Points = p;
      var k = new NurbsCurveKnotList(); k.L.AddRange(Knots.L); Knots = k;
    }
    public override Interval Domain => new Interval(Knots[Degree - 1], Knots[Knots.Count - Degree]);
    /// <summary>
    /// Control point weights are ignored and the evaluation is non-rational, unlike RhinoCommon,
    /// which divides by the weighted sum.
    /// </summary>
    public override Point3d PointAt(double t)
    {
      int p = Degree, n = Points.Count;
      var U = new List<double> { Knots[0] }; U.AddRange(Knots.L); U.Add(Knots[Knots.Count - 1]);
      int k = p; while (k < n - 1 && t >= U[k + 1]) k++;
      var d = new Point3d[p + 1];
      for (int j = 0; j <= p; j++) d[j] = Points[j + k - p].Location;
      for (int r = 1; r <= p; r++)
        for (int j = p; j >= r; j--)
        {
          double den = U[j + 1 + k - r] - U[j + k - p], a = den == 0 ? 0 : (t - U[j + k - p]) / den;
          d[j] = d[j - 1] * (1 - a) + d[j] * a;
        }
      return d[p];
    }
    internal override List<Point3d> Pts
    {
      get
      {
        if (Degree == 1) return Points.Select(c => c.Location).ToList();
        var dom = Domain; int n = 8 * Math.Max(1, Points.Count - Degree);
        return Enumerable.Range(0, n + 1).Select(i => PointAt(dom.ParameterAt((double)i / n))).ToList();
      }
    }
    public override bool TryGetPolyline(out Polyline p) { p = Degree == 1 ? new Polyline(Pts) : null; return p != null; }
    public override bool Transform(Transform x) { for (int i = 0; i < Points.Count; i++) Points.SetPoint(i, x * Points[i].Location); return true; }
  }

  public struct MeshFace
  {
    public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
    public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
    public int A { get; set; }
    public int B { get; set; }
    public int C { get; set; }
    public int D { get; set; }
    public bool IsQuad => C != D;
    public bool IsValid() => A >= 0 && B >= 0 && C >= 0 && D >= 0 && A != B && B != C && A != C;
    public bool IsValid(int vertexCount) => IsValid() && A < vertexCount && B < vertexCount && C < vertexCount && D < vertexCount;
    public override string ToString() => IsQuad ? $"Q({A}, {B}, {C}, {D})" : $"T({A}, {B}, {C})";
  }

  public class MeshVertexList : IEnumerable<Point3f>
  {
    internal List<Point3f> L = new List<Point3f>();
    public int Count => L.Count;
    public Point3f this[int i] { get => L[i]; set => L[i] = value; }
    public int Add(float x, float y, float z) { L.Add(new Point3f(x, y, z)); return L.Count - 1; }
    public int Add(double x, double y, double z) => Add((float)x, (float)y, (float)z);
    public int Add(Point3d p) => Add(p.X, p.Y, p.Z);
    public bool SetVertex(int i, Point3d p) { L[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z); return true; }
    public IEnumerator<Point3f> GetEnumerator() => L.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class MeshFaceList : IEnumerable<MeshFace>
  {
    internal List<MeshFace> L = new List<MeshFace>();
    public int Count => L.Count;
    public MeshFace GetFace(int i) => L[i];
    public int AddFace(MeshFace f) { L.Add(f); return L.Count - 1; }
    public int AddFace(int a, int b, int c) => AddFace(new MeshFace(a, b, c));
    public int AddFace(int a, int b, int c, int d) => AddFace(new MeshFace(a, b, c, d));
    public IEnumerator<MeshFace> GetEnumerator() => L.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class MeshingParameters
  {
    public MeshingParameters() { }
    public static MeshingParameters Default => new MeshingParameters();
    public static MeshingParameters FastRenderMesh => new MeshingParameters();
  }

  public class Mesh : GeometryBase
  {
    public Mesh() { Init(); }
    void Init()
    {
      Vertices = new MeshVertexList(); Faces = new MeshFaceList(); 
    }
    public MeshVertexList Vertices { get; private set; }
    public MeshFaceList Faces { get; private set; }
    public override ObjectType ObjectType => ObjectType.Mesh;
    public override bool IsValid => Vertices.Count > 0 && Faces.Count > 0 && Faces.All(f => f.IsValid(Vertices.Count));
    internal override IEnumerable<Point3d> BoxPts => Vertices.L.Select(p => (Point3d)p);
    internal override void DeepCopy()
    {
      var v = Vertices; var f = Faces; Init();
      Vertices.L.AddRange(v.L); Faces.L.AddRange(f.L);
    }
    public Mesh DuplicateMesh() => (Mesh)Duplicate();
    public override bool Transform(Transform x)
    {
      for (int i = 0; i < Vertices.Count; i++) Vertices.SetVertex(i, x * (Point3d)Vertices[i]);
      return true;
    }
    public void Append(Mesh other)
    {
      int o = Vertices.Count;
      Vertices.L.AddRange(other.Vertices.L);
      foreach (var f in other.Faces) Faces.AddFace(f.A + o, f.B + o, f.C + o, f.D + o);
    }
    public Polyline[] GetNakedEdges()
    {
      var count = new Dictionary<(int, int), int>(); var dir = new List<(int, int)>();
      foreach (var f in Faces)
      {
        var v = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
        for (int i = 0; i < v.Length; i++)
        {
          int a = v[i], b = v[(i + 1) % v.Length]; var k = (Math.Min(a, b), Math.Max(a, b));
          count[k] = count.TryGetValue(k, out var n) ? n + 1 : 1; dir.Add((a, b));
        }
      }
      var naked = dir.Where(e => count[(Math.Min(e.Item1, e.Item2), Math.Max(e.Item1, e.Item2))] == 1).ToList();
      var r = new List<Polyline>();
      while (naked.Count > 0)
      {
        var e = naked[0]; naked.RemoveAt(0);
        var chain = new List<int> { e.Item1, e.Item2 };
        while (chain[chain.Count - 1] != chain[0])
        {
          int last = chain[chain.Count - 1], j = naked.FindIndex(q => q.Item1 == last || q.Item2 == last);
          if (j < 0) break;
          var q2 = naked[j]; naked.RemoveAt(j); chain.Add(q2.Item1 == last ? q2.Item2 : q2.Item1);
        }
        r.Add(new Polyline(chain.Select(i => (Point3d)Vertices[i])));
      }
      // A closed mesh has no naked edges: null, not an empty array.
      return r.Count == 0 ? null : r.ToArray();
    }
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
    {
      if (brep == null) return null;
      var r = new List<Mesh>();
      foreach (var face in brep.Faces)
      {
        var m = new Mesh(); var all = face.L.SelectMany(l => l).ToList();
        foreach (var p in all) m.Vertices.Add(p);
        var tris = Geo.Triangulate(face.L.Select(l => Geo.To2d(face.Pl, l)).ToList());
        for (int i = 0; i + 2 < tris.Count; i += 3) m.Faces.AddFace(tris[i], tris[i + 1], tris[i + 2]);
        r.Add(m);
      }
      return r.ToArray();
    }
  }


  public class BrepFace
  {
    internal Plane Pl; internal List<List<Point3d>> L;
    public Interval Domain(int direction) { var p = Geo.To2d(Pl, L[0]); return direction == 0 ? new Interval(p.Min(q => q.X), p.Max(q => q.X)) : new Interval(p.Min(q => q.Y), p.Max(q => q.Y)); }
    public Point3d PointAt(double u, double v) => Pl.PointAt(u, v);
  }

  public class BrepFaceList : IEnumerable<BrepFace>
  {
    internal Brep B;
    public IEnumerator<BrepFace> GetEnumerator() => B.F.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public class Brep : GeometryBase
  {
    internal List<BrepFace> F = new List<BrepFace>();
    public Brep() { }
    internal static Brep FromFaces(IEnumerable<(Plane, List<List<Point3d>>)> faces)
    {
      var b = new Brep();
      foreach (var (pl, loops) in faces) b.F.Add(new BrepFace { Pl = pl, L = loops.Select(l => new List<Point3d>(l)).ToList() });
      return b;
    }
    public override ObjectType ObjectType => ObjectType.Brep;
    public override bool IsValid => F.Count > 0;
    public BrepFaceList Faces => new BrepFaceList { B = this };
    internal override IEnumerable<Point3d> BoxPts => F.SelectMany(f => f.L.SelectMany(l => l));
    internal override void DeepCopy() { var old = F; F = new List<BrepFace>(); foreach (var f in old) F.Add(new BrepFace { Pl = f.Pl, L = f.L.Select(l => new List<Point3d>(l)).ToList() }); }
    IEnumerable<(Point3d, Point3d)> Segs() => F.SelectMany(f => f.L.SelectMany(l => l.Select((p, i) => (p, l[(i + 1) % l.Count]))));
    static string Key(Point3d a, Point3d b) { var s = new[] { a.ToString(), b.ToString() }; Array.Sort(s, StringComparer.Ordinal); return s[0] + "|" + s[1]; }
    public Curve[] Curves3D
    {
      get
      {
        var seen = new HashSet<string>(); var r = new List<Curve>();
        foreach (var (a, b) in Segs()) if (a != b && seen.Add(Key(a, b))) r.Add(new LineCurve(a, b));
        return r.ToArray();
      }
    }
    public override bool Transform(Transform x)
    {
      foreach (var f in F) { f.Pl.Transform(x); foreach (var l in f.L) for (int i = 0; i < l.Count; i++) l[i] = x * l[i]; }
      return true;
    }
    public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
    {
      var groups = Geo.GroupLoops(inputLoops, tolerance);
      return groups.Count == 0 ? null : groups.Select(g => FromFaces(new[] { (g.Item1, g.Item2) })).ToArray();
    }
    internal static Brep CreateFromBox(Point3d[] c)
    {
      int[][] q = { new[] { 0, 3, 2, 1 }, new[] { 4, 5, 6, 7 }, new[] { 0, 1, 5, 4 }, new[] { 1, 2, 6, 5 }, new[] { 2, 3, 7, 6 }, new[] { 3, 0, 4, 7 } };
      return FromFaces(q.Select(f => { var l = f.Select(i => c[i]).ToList(); Geo.FitPlane(l, double.MaxValue, out var pl); return (pl, new List<List<Point3d>> { l }); }));
    }
  }

  public abstract class Surface : GeometryBase
  {
    public override ObjectType ObjectType => ObjectType.Surface;
    public virtual Brep ToBrep() => null;
    internal override IEnumerable<Point3d> BoxPts => ToBrep()?.BoxPts ?? Enumerable.Empty<Point3d>();
  }

  public class Extrusion : Surface
  {
    List<Point3d> _p; Vector3d _v;
    public override ObjectType ObjectType => ObjectType.Extrusion;
    public bool IsCapped { get; private set; }
    public Point3d PathStart => _p[0];
    public Point3d PathEnd => _p[0] + _v;
    /// <summary>
    /// profileIndex is ignored because this stub holds one profile. In RhinoCommon, index 0 is the
    /// outer profile and higher indices are holes.
    /// </summary>
    public Curve Profile3d(int profileIndex, double s) => new PolylineCurve(_p.Select(q => q + _v * s));
    internal override void DeepCopy() { _p = new List<Point3d>(_p); }
    internal override IEnumerable<Point3d> BoxPts => _p.Concat(_p.Select(q => q + _v));
    public override Brep ToBrep() => ToBrep(false);
    public Brep ToBrep(bool splitKinkyFaces)
    {
      var faces = new List<(Plane, List<List<Point3d>>)>();
      for (int i = 0; i + 1 < _p.Count; i++)
      {
        var l = new List<Point3d> { _p[i], _p[i + 1], _p[i + 1] + _v, _p[i] + _v };
        if (_p[i] == _p[i + 1]) continue;
        Geo.FitPlane(l, double.MaxValue, out var pl); faces.Add((pl, new List<List<Point3d>> { l }));
      }
      if (IsCapped)
      {
        var b = _p.Take(_p.Count - 1).ToList(); Geo.FitPlane(b, double.MaxValue, out var pl);
        faces.Add((pl, new List<List<Point3d>> { b })); var t = b.Select(q => q + _v).ToList(); pl.Translate(_v); faces.Add((pl, new List<List<Point3d>> { t }));
      }
      return Brep.FromFaces(faces);
    }
    public override bool Transform(Transform x)
    {
      var top = x * (_p[0] + _v); for (int i = 0; i < _p.Count; i++) _p[i] = x * _p[i]; _v = top - _p[0]; return true;
    }
  }

  public class SubD : GeometryBase
  {
    internal Mesh M = new Mesh();
    public override ObjectType ObjectType => ObjectType.SubD;
    public override bool IsValid => M.IsValid;
    internal override IEnumerable<Point3d> BoxPts => M.BoxPts;
    internal override void DeepCopy() { M = M.DuplicateMesh(); }
    public override bool Transform(Transform x) => M.Transform(x);
    /// <summary>
    /// Each control net face becomes one flat face, whereas RhinoCommon converts the smooth limit
    /// surface.
    /// </summary>
    public Brep ToBrep() => Brep.FromFaces(M.Faces.Select(f =>
    {
      var l = (f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C }).Select(i => (Point3d)M.Vertices[i]).ToList();
      Geo.FitPlane(l, double.MaxValue, out var pl); return (pl, new List<List<Point3d>> { l });
    }));
  }

  public class InstanceReferenceGeometry : GeometryBase
  {
    public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform) { ParentIdefId = instanceDefinitionId; Xform = transform; }
    public Guid ParentIdefId { get; }
    public Transform Xform { get; private set; }
    public override ObjectType ObjectType => ObjectType.InstanceReference;
    public override bool IsValid => ParentIdefId != Guid.Empty && Xform.IsValid;
    public override bool Transform(Transform x) { Xform = x * Xform; return true; }
    internal override IEnumerable<Point3d> BoxPts
    {
      get
      {
        var d = RhinoDoc.ActiveDoc?.InstanceDefinitions.GetList(true).FirstOrDefault(i => i.Id == ParentIdefId);
        return d == null ? Enumerable.Empty<Point3d>() : d.GetObjects().SelectMany(o => o.Geometry.BoxPts).Select(p => Xform * p).ToList();
      }
    }
  }

  internal static class Geo
  {
    internal static List<Point2d> To2d(Plane pl, IEnumerable<Point3d> pts) => pts.Select(p => { pl.ClosestParameter(p, out var u, out var v); return new Point2d(u, v); }).ToList();
    internal static double Cross(Vector2d a, Vector2d b) => a.X * b.Y - a.Y * b.X;
    internal static double Area(IList<Point2d> p) { double s = 0; for (int i = 0; i < p.Count; i++) { var a = p[i]; var b = p[(i + 1) % p.Count]; s += a.X * b.Y - b.X * a.Y; } return s / 2; }
    internal static bool Inside(IList<Point2d> poly, Point2d p)
    {
      bool c = false;
      for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) && p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) c = !c;
      return c;
    }
    internal static double SegDist(Point2d p, Point2d a, Point2d b)
    {
      var d = b - a; var l = d * d; var t = l <= 0 ? 0 : Math.Max(0, Math.Min(1, (p - a) * d / l));
      return (p - (a + d * t)).Length;
    }
    internal static bool FitPlane(IList<Point3d> pts, double tol, out Plane plane)
    {
      plane = Plane.Unset; if (pts.Count < 2) return false;
      var n = Vector3d.Zero;
      for (int i = 0; i < pts.Count; i++) { var a = pts[i] - pts[0]; var b = pts[(i + 1) % pts.Count] - pts[0]; n += Vector3d.CrossProduct(a, b); }
      if (n.Length <= 1e-12 * Math.Max(1, pts.Max(p => p.DistanceTo(pts[0])))) 
      {
        var d = pts.Select(p => p - pts[0]).FirstOrDefault(v => v.Length > 1e-12); if (d.IsZero) return false;
        n.PerpendicularTo(d);
        plane = new Plane(pts[0], d, Vector3d.CrossProduct(n, d)); return true;
      }
      if (n.Z < 0 || (n.Z == 0 && (n.Y < 0 || (n.Y == 0 && n.X < 0)))) n = -n;
      plane = new Plane(pts[0], n);
      var pl = plane; return pts.All(p => Math.Abs(pl.DistanceTo(p)) <= tol);
    }
    internal static List<Point3d> ClosedLoop(Curve c, double tol)
    {
      var p = c?.Pts; if (p == null || p.Count < 3) return null;
      if (p[0].DistanceTo(p[p.Count - 1]) > Math.Max(tol, RhinoMath.ZeroTolerance)) return null;
      var r = p.Take(p.Count - 1).ToList(); return r.Count >= 3 ? r : null;
    }
    // Sorts closed planar loops into faces: a loop inside an odd number of others is a hole of the smallest one around it.
    internal static List<(Plane, List<List<Point3d>>, List<Curve>)> GroupLoops(IEnumerable<Curve> curves, double tol)
    {
      var loops = new List<(List<Point3d> p, Plane pl, double area, Curve c)>();
      foreach (var c in curves)
      {
        var l = ClosedLoop(c, tol); if (l == null || !FitPlane(l, Math.Max(tol, 1e-9), out var pl)) continue;
        var a = Math.Abs(Area(To2d(pl, l))); if (a > 0) loops.Add((l, pl, a, c));
      }
      bool In(int i, int j)
      {
        if (i == j || loops[j].area <= loops[i].area || loops[i].pl.ZAxis.IsParallelTo(loops[j].pl.ZAxis) == 0) return false;
        if (Math.Abs(loops[j].pl.DistanceTo(loops[i].p[0])) > Math.Max(tol, 1e-9)) return false;
        var poly = To2d(loops[j].pl, loops[j].p); var q = To2d(loops[j].pl, loops[i].p);
        return q.Count(x => Inside(poly, x)) * 2 > q.Count;
      }
      var depth = loops.Select((_, i) => Enumerable.Range(0, loops.Count).Count(j => In(i, j))).ToList();
      var r = new List<(Plane, List<List<Point3d>>, List<Curve>)>(); var map = new Dictionary<int, int>();
      for (int i = 0; i < loops.Count; i++) if (depth[i] % 2 == 0) { map[i] = r.Count; r.Add((loops[i].pl, new List<List<Point3d>> { loops[i].p }, new List<Curve> { loops[i].c })); }
      for (int i = 0; i < loops.Count; i++)
      {
        if (depth[i] % 2 == 0) continue;
        var parent = Enumerable.Range(0, loops.Count).Where(j => depth[j] == depth[i] - 1 && In(i, j)).OrderBy(j => loops[j].area).First();
        r[map[parent]].Item2.Add(loops[i].p); r[map[parent]].Item3.Add(loops[i].c);
      }
      return r;
    }
    // Ear clipping of an outer loop with holes (holes bridged to the outer loop); returns vertex indices into the loops laid end to end.
    internal static List<int> Triangulate(List<List<Point2d>> loops)
    {
      var P = loops.SelectMany(l => l).ToList(); var start = new List<int>(); int o = 0;
      foreach (var l in loops) { start.Add(o); o += l.Count; }
      List<int> Idx(int k, bool ccw) { var r = Enumerable.Range(start[k], loops[k].Count).ToList(); if ((Area(loops[k]) > 0) != ccw) r.Reverse(); return r; }
      var poly = Idx(0, true);
      bool Crosses(Point2d a, Point2d b, List<int> ring)
      {
        for (int i = 0; i < ring.Count; i++)
        {
          Point2d c = P[ring[i]], d = P[ring[(i + 1) % ring.Count]];
          if (c == a || c == b || d == a || d == b) continue;
          double d1 = Cross(b - a, c - a), d2 = Cross(b - a, d - a), d3 = Cross(d - c, a - c), d4 = Cross(d - c, b - c);
          if (d1 * d2 < 0 && d3 * d4 < 0) return true;
        }
        return false;
      }
      var holes = Enumerable.Range(1, loops.Count - 1).Select(k => Idx(k, false)).OrderByDescending(h => h.Max(i => P[i].X)).ToList();
      for (int h = 0; h < holes.Count; h++)
      {
        var hole = holes[h]; int mi = hole.IndexOf(hole.OrderByDescending(i => P[i].X).First()); var m = P[hole[mi]];
        var cand = Enumerable.Range(0, poly.Count).OrderBy(k => P[poly[k]].DistanceTo(m)).ToList();
        int pos = cand.FirstOrDefault(k => !Crosses(m, P[poly[k]], poly) && holes.Skip(h).All(r => !Crosses(m, P[poly[k]], r)));
        var ins = new List<int>(); for (int k = 0; k < hole.Count; k++) ins.Add(hole[(mi + k) % hole.Count]);
        ins.Add(hole[mi]); ins.Add(poly[pos]); poly.InsertRange(pos + 1, ins);
      }
      var tris = new List<int>(); int guard = 0;
      bool InTri(Point2d p, Point2d a, Point2d b, Point2d c) => Cross(b - a, p - a) >= 0 && Cross(c - b, p - b) >= 0 && Cross(a - c, p - c) >= 0;
      while (poly.Count > 3 && guard++ < 100000)
      {
        int n = poly.Count, cut = -1;
        for (int i = 0; i < n && cut < 0; i++)
        {
          int a = poly[(i + n - 1) % n], b = poly[i], c = poly[(i + 1) % n];
          if (Cross(P[b] - P[a], P[c] - P[b]) <= 1e-14) continue;
          bool blocked = false;
          for (int j = 0; j < n && !blocked; j++)
          {
            var q = P[poly[j]]; if (q == P[a] || q == P[b] || q == P[c]) continue;
            blocked = InTri(q, P[a], P[b], P[c]);
          }
          if (!blocked) { tris.Add(a); tris.Add(b); tris.Add(c); cut = i; }
        }
        if (cut < 0)
        {
          cut = Enumerable.Range(0, n).FirstOrDefault(i => Math.Abs(Cross(P[poly[i]] - P[poly[(i + n - 1) % n]], P[poly[(i + 1) % n]] - P[poly[i]])) <= 1e-14);
        }
        poly.RemoveAt(cut);
      }
      if (poly.Count == 3 && Math.Abs(Cross(P[poly[1]] - P[poly[0]], P[poly[2]] - P[poly[0]])) > 1e-14) tris.AddRange(poly);
      return tris;
    }
  }
}

namespace Rhino.Geometry.Intersect
{
  public static class Intersection
  {
    // Clips each segment of the curve against the planar face: pieces inside the face (boundary included) come back as line curves, crossings of the face plane as points.
    public static bool CurveBrepFace(Curve curve, BrepFace face, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
    {
      var curves = new List<Curve>(); var points = new List<Point3d>();
      var pl = face.Pl; var loops = face.L.Select(l => Geo.To2d(pl, l)).ToList(); tolerance = Math.Max(tolerance, 1e-12);
      bool InFace(Point2d p)
      {
        foreach (var l in loops) for (int i = 0; i < l.Count; i++) if (Geo.SegDist(p, l[i], l[(i + 1) % l.Count]) <= tolerance) return true;
        return Geo.Inside(loops[0], p) && !loops.Skip(1).Any(h => Geo.Inside(h, p));
      }
      var pts = curve.Pts;
      for (int s = 0; s + 1 < pts.Count; s++)
      {
        Point3d a = pts[s], b = pts[s + 1]; double da = pl.DistanceTo(a), db = pl.DistanceTo(b);
        if (Math.Abs(da) <= tolerance && Math.Abs(db) <= tolerance)
        {
          var a2 = Geo.To2d(pl, new[] { a })[0]; var r = Geo.To2d(pl, new[] { b })[0] - a2; var rr = r * r; if (rr <= 0) continue;
          var ts = new List<double> { 0, 1 };
          foreach (var l in loops)
            for (int i = 0; i < l.Count; i++)
            {
              var q = l[i]; var sv = l[(i + 1) % l.Count] - q; var den = Geo.Cross(r, sv); var qp = q - a2;
              if (Math.Abs(den) <= 1e-12 * Math.Sqrt(rr * (sv * sv)))
              {
                if (Math.Abs(Geo.Cross(qp, r)) / Math.Sqrt(rr) <= tolerance) { ts.Add(qp * r / rr); ts.Add((qp + sv) * r / rr); }
                continue;
              }
              double t = Geo.Cross(qp, sv) / den, u = Geo.Cross(qp, r) / den;
              if (u >= -1e-12 && u <= 1 + 1e-12) ts.Add(t);
            }
          var sorted = ts.Where(t => t >= 0 && t <= 1).Distinct().OrderBy(t => t).ToList();
          double? open = null; double prev = 0;
          for (int i = 0; i + 1 < sorted.Count; i++)
          {
            double t0 = sorted[i], t1 = sorted[i + 1]; if (t1 - t0 <= 1e-12) continue;
            bool inside = InFace(a2 + r * ((t0 + t1) / 2));
            if (inside && open == null) open = t0;
            if (!inside && open != null) { Emit(open.Value, t0); open = null; }
            prev = t1;
          }
          if (open != null) Emit(open.Value, prev);
          void Emit(double t0, double t1)
          {
            Point3d p0 = a + (b - a) * t0, p1 = a + (b - a) * t1;
            if (p0.DistanceTo(p1) > tolerance) curves.Add(new LineCurve(p0, p1)); else points.Add(p0);
          }
        }
        else if (da * db <= 0)
        {
          var p = a + (b - a) * (da / (da - db));
          if (InFace(Geo.To2d(pl, new[] { p })[0]) && !points.Any(q => q.DistanceTo(p) <= tolerance)) points.Add(p);
        }
      }
      overlapCurves = curves.ToArray(); intersectionPoints = points.ToArray();
      return true;
    }
  }
}
