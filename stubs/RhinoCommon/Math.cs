// Stand-in for Rhino's SDK (RhinoCommon: Rhino, Rhino.Geometry value types): plain bookkeeping, not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;

namespace Rhino
{
  public static class RhinoMath
  {
    public const double UnsetValue = -1.23432101234321E+308;
    public const double ZeroTolerance = 2.3283064365386963e-10;
    public static double ToRadians(double deg) => deg * Math.PI / 180.0;
    public static double ToDegrees(double rad) => rad * 180.0 / Math.PI;
    public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
  }
}

namespace Rhino.Geometry
{
  public struct Point3d : IEquatable<Point3d>
  {
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public Point3d(Point3f p) : this(p.X, p.Y, p.Z) { }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public static Point3d Origin => new Point3d(0, 0, 0);
    public static Point3d Unset => new Point3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
    public double DistanceTo(Point3d o) => (this - o).Length;
    public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator *(Point3d a, double s) => new Point3d(a.X * s, a.Y * s, a.Z * s);
    public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Point3d a, Point3d b) => !(a == b);
    public static implicit operator Point3d(Point3f p) => new Point3d(p);
    public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
    public bool Equals(Point3d o) => this == o;
    public override bool Equals(object o) => o is Point3d p && p == this;
    public override int GetHashCode() => (X, Y, Z).GetHashCode();
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
  }

  public struct Point3f
  {
    public Point3f(float x, float y, float z) { X = x; Y = y; Z = z; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
  }

  public struct Vector3d : IEquatable<Vector3d>
  {
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public static Vector3d XAxis => new Vector3d(1, 0, 0);
    public static Vector3d YAxis => new Vector3d(0, 1, 0);
    public static Vector3d ZAxis => new Vector3d(0, 0, 1);
    public static Vector3d Zero => new Vector3d(0, 0, 0);
    public static Vector3d Unset => new Vector3d(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public bool IsValid => RhinoMath.IsValidDouble(X) && RhinoMath.IsValidDouble(Y) && RhinoMath.IsValidDouble(Z);
    public bool IsZero => X == 0 && Y == 0 && Z == 0;
    public bool IsTiny(double tol = RhinoMath.ZeroTolerance) => Math.Abs(X) <= tol && Math.Abs(Y) <= tol && Math.Abs(Z) <= tol;
    public bool Unitize() { var l = Length; if (l <= 0) return false; X /= l; Y /= l; Z /= l; return true; }
    public bool PerpendicularTo(Vector3d v)
    {
      var n = v; if (!n.Unitize()) return false;
      this = Math.Abs(n.Z) > 0.9 ? CrossProduct(YAxis, n) : CrossProduct(ZAxis, n);
      return Unitize();
    }
    public int IsParallelTo(Vector3d o, double angleTol = Math.PI / 180)
    {
      double la = Length, lb = o.Length; if (la <= 0 || lb <= 0) return 0;
      var c = this * o / (la * lb);
      return c >= Math.Cos(angleTol) ? 1 : c <= -Math.Cos(angleTol) ? -1 : 0;
    }
    public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
    public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
    public static Vector3d operator *(double s, Vector3d a) => a * s;
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
    public bool Equals(Vector3d o) => this == o;
    public override bool Equals(object o) => o is Vector3d v && v == this;
    public override int GetHashCode() => (X, Y, Z).GetHashCode();
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", X, Y, Z);
  }

  public struct Point2d : IEquatable<Point2d>
  {
    public Point2d(double x, double y) { X = x; Y = y; }
    public double X { get; set; }
    public double Y { get; set; }
    public double DistanceTo(Point2d o) => (this - o).Length;
    public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
    public static Point2d operator +(Point2d a, Vector2d b) => new Point2d(a.X + b.X, a.Y + b.Y);
    public static bool operator ==(Point2d a, Point2d b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Point2d a, Point2d b) => !(a == b);
    public bool Equals(Point2d o) => this == o;
    public override bool Equals(object o) => o is Point2d p && p == this;
    public override int GetHashCode() => (X, Y).GetHashCode();
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
  }

  public struct Vector2d : IEquatable<Vector2d>
  {
    public Vector2d(double x, double y) { X = x; Y = y; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Length => Math.Sqrt(X * X + Y * Y);
    public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
    public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
    public static Vector2d operator *(Vector2d a, double s) => new Vector2d(a.X * s, a.Y * s);
    public static Vector2d operator *(double s, Vector2d a) => a * s;
    public static double operator *(Vector2d a, Vector2d b) => a.X * b.X + a.Y * b.Y;
    public static bool operator ==(Vector2d a, Vector2d b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2d a, Vector2d b) => !(a == b);
    public bool Equals(Vector2d o) => this == o;
    public override bool Equals(object o) => o is Vector2d v && v == this;
    public override int GetHashCode() => (X, Y).GetHashCode();
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", X, Y);
  }

  public struct Interval
  {
    public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
    public double T0 { get; set; }
    public double T1 { get; set; }
    public double Length => T1 - T0;
    public double ParameterAt(double normalized) => T0 + normalized * (T1 - T0);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0},{1}", T0, T1);
  }

  public struct Line
  {
    public Line(Point3d from, Point3d to) { From = from; To = to; }
    public Point3d From { get; set; }
    public Point3d To { get; set; }
    public BoundingBox BoundingBox => new BoundingBox(new[] { From, To });
    public bool Transform(Transform x) { From = x * From; To = x * To; return true; }
    public override string ToString() => From + "," + To;
  }

  public struct Plane
  {
    public Plane(Point3d origin, Vector3d normal) : this()
    {
      var z = normal; z.Unitize();
      var x = Math.Abs(z.Z) > 1 - 1e-12 ? Vector3d.XAxis : Vector3d.CrossProduct(Vector3d.ZAxis, z);
      x.Unitize();
      Origin = origin; XAxis = x; YAxis = Vector3d.CrossProduct(z, x); ZAxis = z;
    }
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection) : this()
    {
      var x = xDirection; x.Unitize();
      var y = yDirection - (yDirection * x) * x; y.Unitize();
      Origin = origin; XAxis = x; YAxis = y; ZAxis = Vector3d.CrossProduct(x, y);
    }
    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }
    public Vector3d Normal => ZAxis;
    public double OriginX => Origin.X;
    public double OriginY => Origin.Y;
    public double OriginZ => Origin.Z;
    public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
    public static Plane Unset => new Plane { Origin = Point3d.Unset, XAxis = Vector3d.Unset, YAxis = Vector3d.Unset, ZAxis = Vector3d.Unset };
    public bool IsValid => Origin.IsValid && Math.Abs(XAxis.Length - 1) < 1e-8 && Math.Abs(YAxis.Length - 1) < 1e-8 && Math.Abs(ZAxis.Length - 1) < 1e-8 && Math.Abs(XAxis * YAxis) < 1e-8;
    public Point3d PointAt(double u, double v) => Origin + XAxis * u + YAxis * v;
    public Point3d PointAt(double u, double v, double w) => Origin + XAxis * u + YAxis * v + ZAxis * w;
    public bool ClosestParameter(Point3d p, out double s, out double t) { var d = p - Origin; s = d * XAxis; t = d * YAxis; return true; }
    public double DistanceTo(Point3d p) => (p - Origin) * ZAxis;
    public bool RemapToPlaneSpace(Point3d p, out Point3d mapped) { var d = p - Origin; mapped = new Point3d(d * XAxis, d * YAxis, d * ZAxis); return true; }
    public bool Rotate(double angle, Vector3d axis) => Rotate(angle, axis, Origin);
    public bool Rotate(double angle, Vector3d axis, Point3d center) => Transform(Geometry.Transform.Rotation(angle, axis, center));
    public bool Translate(Vector3d v) { Origin += v; return true; }
    public bool Transform(Transform x)
    {
      var o = x * Origin; var px = x * (Origin + XAxis) - o; var py = x * (Origin + YAxis) - o;
      if (px.IsTiny() || py.IsTiny()) return false;
      this = new Plane(o, px, py); return true;
    }
    public override string ToString() => string.Format("Origin={0} XAxis={1}, YAxis={2}, ZAxis={3}", Origin, XAxis, YAxis, ZAxis);
  }

  public struct BoundingBox
  {
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
    public BoundingBox(IEnumerable<Point3d> points) : this(new Point3d(1, 0, 0), new Point3d(-1, 0, 0)) { foreach (var p in points) Union(p); }
    public Point3d Min { get; set; }
    public Point3d Max { get; set; }
    public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
    public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
    public Vector3d Diagonal => Max - Min;
    public void Union(Point3d p)
    {
      if (!IsValid) { Min = Max = p; return; }
      Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
      Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
    }
    public void Union(BoundingBox b) { if (!b.IsValid) return; Union(b.Min); Union(b.Max); }
    /// <summary>
    /// Corners here follow bit order, so 2 is (Max.X, Min.Y) swapped with 3 against RhinoCommon,
    /// where 0 to 3 run counter-clockwise around the bottom (Min, X, XY, Y) and 4 to 7 repeat that
    /// on top.
    /// </summary>
    public Point3d[] GetCorners()
    {
      if (!IsValid) return null;
      var r = new Point3d[8];
      for (int i = 0; i < 8; i++) r[i] = new Point3d((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z);
      return r;
    }
    public bool Transform(Transform x)
    {
      if (!IsValid) return false;
      var c = GetCorners(); this = new BoundingBox(c.Select(p => x * p)); return true;
    }
    public override string ToString() => Min + " - " + Max;
  }

  public struct Transform : IEquatable<Transform>
  {
    public Transform(double diagonal) : this() { M00 = M11 = M22 = diagonal; M33 = 1; }
    public double M00 { get; set; } public double M01 { get; set; } public double M02 { get; set; } public double M03 { get; set; }
    public double M10 { get; set; } public double M11 { get; set; } public double M12 { get; set; } public double M13 { get; set; }
    public double M20 { get; set; } public double M21 { get; set; } public double M22 { get; set; } public double M23 { get; set; }
    public double M30 { get; set; } public double M31 { get; set; } public double M32 { get; set; } public double M33 { get; set; }
    /// <summary>
    /// Row and column are folded into one index r * 4 + c and only that sum is checked, so an
    /// out-of-range pair such as [0, 5] reads M11 here, unlike RhinoCommon, which throws
    /// IndexOutOfRangeException when either index is outside 0 to 3.
    /// </summary>
    public double this[int r, int c]
    {
      get => (r * 4 + c) switch
      {
        0 => M00, 1 => M01, 2 => M02, 3 => M03, 4 => M10, 5 => M11, 6 => M12, 7 => M13,
        8 => M20, 9 => M21, 10 => M22, 11 => M23, 12 => M30, 13 => M31, 14 => M32, 15 => M33, _ => throw new IndexOutOfRangeException()
      };
      set
      {
        switch (r * 4 + c)
        {
          case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
          case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
          case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
          case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; case 15: M33 = value; break;
          default: throw new IndexOutOfRangeException();
        }
      }
    }
    public static Transform Identity => new Transform(1);
    public static Transform ZeroTransformation => new Transform(0);
    public bool IsValid { get { for (int i = 0; i < 16; i++) if (!RhinoMath.IsValidDouble(this[i / 4, i % 4])) return false; return true; } }
    public static Transform Translation(Vector3d v) { var t = Identity; t.M03 = v.X; t.M13 = v.Y; t.M23 = v.Z; return t; }
    public static Transform Rotation(double angle, Vector3d axis, Point3d center)
    {
      var a = axis; a.Unitize();
      double c = Math.Cos(angle), s = Math.Sin(angle), t1 = 1 - c, x = a.X, y = a.Y, z = a.Z;
      var r = Identity;
      r.M00 = t1 * x * x + c; r.M01 = t1 * x * y - s * z; r.M02 = t1 * x * z + s * y;
      r.M10 = t1 * x * y + s * z; r.M11 = t1 * y * y + c; r.M12 = t1 * y * z - s * x;
      r.M20 = t1 * x * z - s * y; r.M21 = t1 * y * z + s * x; r.M22 = t1 * z * z + c;
      var o = (Vector3d)center;
      return Translation(o) * r * Translation(-o);
    }
    public static Transform Multiply(Transform a, Transform b) => a * b;
    public static Transform operator *(Transform a, Transform b)
    {
      var r = new Transform();
      for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j]; r[i, j] = s; }
      return r;
    }
    public static Point3d operator *(Transform m, Point3d p)
    {
      double x = m.M00 * p.X + m.M01 * p.Y + m.M02 * p.Z + m.M03, y = m.M10 * p.X + m.M11 * p.Y + m.M12 * p.Z + m.M13;
      double z = m.M20 * p.X + m.M21 * p.Y + m.M22 * p.Z + m.M23, w = m.M30 * p.X + m.M31 * p.Y + m.M32 * p.Z + m.M33;
      if (w != 0 && w != 1) { x /= w; y /= w; z /= w; }
      return new Point3d(x, y, z);
    }
    double[] ToArray() { var a = new double[16]; for (int i = 0; i < 16; i++) a[i] = this[i / 4, i % 4]; return a; }
    public static bool operator ==(Transform a, Transform b) { for (int i = 0; i < 16; i++) if (a[i / 4, i % 4] != b[i / 4, i % 4]) return false; return true; }
    public static bool operator !=(Transform a, Transform b) => !(a == b);
    public bool Equals(Transform o) => this == o;
    public override bool Equals(object o) => o is Transform t && t == this;
    public override int GetHashCode() => (M00, M11, M22, M03, M13, M23).GetHashCode();
    public override string ToString() => string.Join(",", ToArray().Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
  }

  public class Polyline : List<Point3d>
  {
    public Polyline() { }
    public Polyline(IEnumerable<Point3d> points) : base(points) { }
    public NurbsCurve ToNurbsCurve() => NurbsCurve.Create(false, 1, this);
  }

  public struct Circle
  {
    public Plane Plane { get; set; }
    public double Radius { get; set; }
    public BoundingBox BoundingBox => new ArcCurve(this).GetBoundingBox(true);
    public bool Transform(Transform x) { var a = new Arc(this, new Interval(0, 2 * Math.PI)); if (!a.Transform(x)) return false; Plane = a.Plane; Radius = a.Radius; return true; }
  }

  public struct Arc
  {
    public Arc(Circle circle, Interval angleIntervalRadians) { Plane = circle.Plane; Radius = circle.Radius; AngleDomain = angleIntervalRadians; }
    public Plane Plane { get; set; }
    public double Radius { get; set; }
    public Interval AngleDomain { get; set; }
    public double Angle => AngleDomain.Length;
    public bool IsCircle => Math.Abs(Math.Abs(Angle) - 2 * Math.PI) < 1e-12;
    public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
    public BoundingBox BoundingBox => new ArcCurve(this).GetBoundingBox(true);
    public bool Transform(Transform x)
    {
      var o = x * Plane.Origin; var px = x * (Plane.Origin + Plane.XAxis) - o; var py = x * (Plane.Origin + Plane.YAxis) - o;
      if (px.IsTiny() || py.IsTiny()) return false;
      var s = px.Length; var pl = new Plane(o, px, py);
      if (Vector3d.CrossProduct(px, py) * pl.ZAxis < 0) pl = new Plane(o, px, -py);
      Plane = pl; Radius *= s; return true;
    }
  }

  public struct Rectangle3d
  {
    public Plane Plane { get; set; }
    public Interval X { get; set; }
    public Interval Y { get; set; }
    public Point3d Corner(int i) => i switch
    {
      0 => Plane.PointAt(X.T0, Y.T0), 1 => Plane.PointAt(X.T1, Y.T0), 2 => Plane.PointAt(X.T1, Y.T1), _ => Plane.PointAt(X.T0, Y.T1)
    };
    public BoundingBox BoundingBox => new BoundingBox(Enumerable.Range(0, 4).Select(Corner));
    public Polyline ToPolyline() => new Polyline { Corner(0), Corner(1), Corner(2), Corner(3), Corner(0) };
    public NurbsCurve ToNurbsCurve() => ToPolyline().ToNurbsCurve();
    public bool Transform(Transform x)
    {
      var p = Plane; if (!p.Transform(x)) return false;
      var s = (x * (Plane.Origin + Plane.XAxis) - x * Plane.Origin).Length;
      Plane = p; X = new Interval(X.T0 * s, X.T1 * s); Y = new Interval(Y.T0 * s, Y.T1 * s); return true;
    }
  }

  public struct Box
  {
    public Plane Plane { get; set; }
    public Interval X { get; set; }
    public Interval Y { get; set; }
    public Interval Z { get; set; }
    public Point3d[] GetCorners()
    {
      var r = new Point3d[8];
      for (int i = 0; i < 8; i++)
        r[i] = Plane.PointAt((i == 1 || i == 2 || i == 5 || i == 6) ? X.T1 : X.T0, (i == 2 || i == 3 || i == 6 || i == 7) ? Y.T1 : Y.T0, i >= 4 ? Z.T1 : Z.T0);
      return r;
    }
    public BoundingBox BoundingBox => new BoundingBox(GetCorners());
    public bool Transform(Transform x)
    {
      var c = GetCorners().Select(p => x * p).ToArray();
      var pl = new Plane(c[0], c[1] - c[0], c[3] - c[0]);
      Plane = pl; X = new Interval(0, c[0].DistanceTo(c[1])); Y = new Interval(0, c[0].DistanceTo(c[3])); Z = new Interval(0, (c[4] - c[0]) * pl.ZAxis);
      return true;
    }
    public Brep ToBrep() => Brep.CreateFromBox(GetCorners());
  }
}
