// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Geometry): plain vector and matrix math, not the real product.
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Geometry
{
    public class Tolerance
    {
        public double EqualVector { get; } public double EqualPoint { get; }
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public static Tolerance Global { get; set; } = new Tolerance(1e-12, 1e-10);
    }

    public struct Point2d : IEquatable<Point2d>
    {
        public double X { get; } public double Y { get; }
        public Point2d(double x, double y) { X = x; Y = y; }
        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Point2d a, Point2d b) => a.Equals(b);
        public static bool operator !=(Point2d a, Point2d b) => !a.Equals(b);
        public bool Equals(Point2d o) => X == o.X && Y == o.Y;
        public override bool Equals(object o) => o is Point2d p && Equals(p);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31);
        public override string ToString() => $"({X},{Y})";
    }

    public struct Vector2d : IEquatable<Vector2d>
    {
        public double X { get; } public double Y { get; }
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        public static Vector2d operator *(Vector2d a, double s) => new Vector2d(a.X * s, a.Y * s);
        public static Vector2d operator /(Vector2d a, double s) => new Vector2d(a.X / s, a.Y / s);
        public bool Equals(Vector2d o) => X == o.X && Y == o.Y;
        public override bool Equals(object o) => o is Vector2d v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31);
        public override string ToString() => $"({X},{Y})";
    }

    public struct Point3d : IEquatable<Point3d>
    {
        public double X { get; } public double Y { get; } public double Z { get; }
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double DistanceTo(Point3d p) => (p - this).Length;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Point3d TransformBy(Matrix3d m) => m.Apply(X, Y, Z, 1);
        public bool IsEqualTo(Point3d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point3d p, Tolerance t) => DistanceTo(p) <= t.EqualPoint;
        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        /// <summary>
        /// This stub compares coordinates exactly; AutoCAD's Point3d == compares within
        /// Tolerance.Global, so two points that differ only by rounding are unequal here.
        /// </summary>
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
        public bool Equals(Point3d o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object o) => o is Point3d p && Equals(p);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31) ^ (Z.GetHashCode() * 961);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public double X { get; } public double Y { get; } public double Z { get; }
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public Vector3d GetNormal() => this / Length;
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public Vector3d TransformBy(Matrix3d m) { var p = m.Apply(X, Y, Z, 0); return new Vector3d(p.X, p.Y, p.Z); }
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
        public bool Equals(Vector3d o) => X == o.X && Y == o.Y && Z == o.Z;
        public override bool Equals(object o) => o is Vector3d v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31) ^ (Z.GetHashCode() * 961);
        public override string ToString() => $"({X},{Y},{Z})";
    }

    public struct Scale3d
    {
        public double X { get; } public double Y { get; } public double Z { get; }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public override string ToString() => $"({X},{Y},{Z})";
    }

    // Row-major 4x4 matrix; points are column vectors (p' = M * p).
    public struct Matrix3d : IEquatable<Matrix3d>
    {
        readonly double[] _m;
        double[] M => _m ?? new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
        public Matrix3d(double[] values) { _m = (double[])values.Clone(); }
        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        public double this[int row, int column] => M[row * 4 + column];
        public Vector3d Translation => new Vector3d(M[3], M[7], M[11]);
        internal Point3d Apply(double x, double y, double z, double w)
        {
            var m = M;
            return new Point3d(m[0] * x + m[1] * y + m[2] * z + m[3] * w, m[4] * x + m[5] * y + m[6] * z + m[7] * w, m[8] * x + m[9] * y + m[10] * z + m[11] * w);
        }
        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16]; var x = a.M; var y = b.M;
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += x[i * 4 + k] * y[k * 4 + j]; r[i * 4 + j] = s; }
            return new Matrix3d(r);
        }
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal(); double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            if (Math.Abs(c) < 1e-15) c = 0; if (Math.Abs(s) < 1e-15) s = 0; t = 1 - c;
            var r = new Matrix3d(new double[] {
                t * u.X * u.X + c, t * u.X * u.Y - s * u.Z, t * u.X * u.Z + s * u.Y, 0,
                t * u.X * u.Y + s * u.Z, t * u.Y * u.Y + c, t * u.Y * u.Z - s * u.X, 0,
                t * u.X * u.Z - s * u.Y, t * u.Y * u.Z + s * u.X, t * u.Z * u.Z + c, 0, 0, 0, 0, 1 });
            return Displacement(center.GetAsVector()) * r * Displacement(-center.GetAsVector());
        }
        static Matrix3d Frame(Point3d o, Vector3d x, Vector3d y, Vector3d z) => new Matrix3d(new double[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1 });
        // AutoCAD's arbitrary axis rule: the X axis of an object coordinate system for a normal.
        internal static Vector3d ArbitraryXAxis(Vector3d normal)
        {
            var n = normal.GetNormal();
            var ax = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(n) : Vector3d.ZAxis.CrossProduct(n);
            return ax.GetNormal();
        }
        public static Matrix3d PlaneToWorld(Vector3d normal) { var n = normal.GetNormal(); var x = ArbitraryXAxis(n); return Frame(Point3d.Origin, x, n.CrossProduct(x), n); }
        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();
        public double Determinant => Det3(M) * M[15];
        static double Det3(double[] m) => m[0] * (m[5] * m[10] - m[6] * m[9]) - m[1] * (m[4] * m[10] - m[6] * m[8]) + m[2] * (m[4] * m[9] - m[5] * m[8]);
        public Matrix3d Inverse()
        {
            // Affine inverse: invert the 3x3 part, then the translation.
            var m = M; double d = Det3(m);
            var a = new double[9] {
                (m[5] * m[10] - m[6] * m[9]) / d, (m[2] * m[9] - m[1] * m[10]) / d, (m[1] * m[6] - m[2] * m[5]) / d,
                (m[6] * m[8] - m[4] * m[10]) / d, (m[0] * m[10] - m[2] * m[8]) / d, (m[2] * m[4] - m[0] * m[6]) / d,
                (m[4] * m[9] - m[5] * m[8]) / d, (m[1] * m[8] - m[0] * m[9]) / d, (m[0] * m[5] - m[1] * m[4]) / d };
            double tx = -(a[0] * m[3] + a[1] * m[7] + a[2] * m[11]), ty = -(a[3] * m[3] + a[4] * m[7] + a[5] * m[11]), tz = -(a[6] * m[3] + a[7] * m[7] + a[8] * m[11]);
            return new Matrix3d(new double[] { a[0], a[1], a[2], tx, a[3], a[4], a[5], ty, a[6], a[7], a[8], tz, 0, 0, 0, 1 });
        }
        public bool Equals(Matrix3d o) { var a = M; var b = o.M; for (int i = 0; i < 16; i++) if (a[i] != b[i]) return false; return true; }
        public override bool Equals(object o) => o is Matrix3d m && Equals(m);
        public override int GetHashCode() { int h = 17; foreach (var v in M) h = h * 31 + v.GetHashCode(); return h; }
        public override string ToString() => "(" + string.Join(",", M) + ")";
    }

    public class Point3dCollection : Collection<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(IEnumerable<Point3d> points) { foreach (var p in points) Add(p); }
    }
    public class Point2dCollection : Collection<Point2d>
    {
        public Point2dCollection() { }
        public Point2dCollection(IEnumerable<Point2d> points) { foreach (var p in points) Add(p); }
    }
    public class DoubleCollection : Collection<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(IEnumerable<double> values) { foreach (var v in values) Add(v); }
    }
    public class KnotCollection : Collection<double>
    {
        public KnotCollection() { }
    }
    public class Int32Collection : Collection<int>
    {
        public Int32Collection() { }
        public Int32Collection(IEnumerable<int> values) { foreach (var v in values) Add(v); }
    }
}
