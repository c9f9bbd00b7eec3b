// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices hatches, dimensions, multileaders, meshes): plain bookkeeping, not the real product.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using ErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;

namespace Autodesk.AutoCAD.DatabaseServices
{
    // ---- hatch ----
    public enum HatchPatternType { UserDefined = 0, PreDefined = 1, CustomDefined = 2 }
    [Flags] public enum HatchLoopTypes { Default = 0, External = 1, Polyline = 2, Derived = 4, Textbox = 8, Outermost = 16, NotClosed = 32, SelfIntersecting = 64, TextIsland = 128, Duplicate = 256 }

    public class BulgeVertex
    {
        public Point2d Vertex { get; set; } public double Bulge { get; set; }
        public BulgeVertex(Point2d vertex, double bulge) { Vertex = vertex; Bulge = bulge; }
    }
    public class BulgeVertexCollection : Collection<BulgeVertex> { }

    // Loops are kept as bulged polylines in the hatch's own plane.
    public class HatchLoop
    {
        public HatchLoopTypes LoopType { get; set; }
        public BulgeVertexCollection Polyline { get; } = new BulgeVertexCollection();
        public bool IsPolyline => (LoopType & HatchLoopTypes.Polyline) != 0;
        public HatchLoop(HatchLoopTypes loopType) { LoopType = loopType; }
    }

    public class Hatch : Entity
    {
        List<HatchLoop> _loops = new List<HatchLoop>();
        /// <summary>
        /// PatternName can be set directly in this stub; in AutoCAD it is read-only, and only
        /// SetHatchPattern changes it.
        /// </summary>
        public string PatternName { get; set; } = "";
        public HatchPatternType PatternType { get; set; } = HatchPatternType.PreDefined;
        public double PatternAngle { get; set; }
        public double PatternScale { get; set; } = 1;
        public double PatternSpace { get; set; } = 1;
        public double Elevation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public int NumberOfLoops => _loops.Count;
        public HatchLoop GetLoopAt(int loopIndex) => _loops[loopIndex];
        public void AppendLoop(HatchLoopTypes loopType, Point2dCollection vertices, DoubleCollection bulges)
        {
            var l = new HatchLoop(loopType | HatchLoopTypes.Polyline);
            for (int i = 0; i < vertices.Count; i++) l.Polyline.Add(new BulgeVertex(vertices[i], bulges != null && i < bulges.Count ? bulges[i] : 0));
            _loops.Add(l);
        }
        public void SetHatchPattern(HatchPatternType patternType, string patternName) { PatternType = patternType; PatternName = patternName; }
        Polyline AsPolyline(HatchLoop l)
        {
            var pl = new Polyline { Normal = Normal, Elevation = Elevation, Closed = true };
            for (int i = 0; i < l.Polyline.Count; i++) pl.AddVertexAt(i, l.Polyline[i].Vertex, l.Polyline[i].Bulge, 0, 0);
            return pl;
        }
        protected internal override IEnumerable<Point3d> ExtentPoints() => _loops.Where(l => l.Polyline.Count > 0).SelectMany(l => AsPolyline(l).ExtentPoints()).ToList();
        public override void TransformBy(Matrix3d m)
        {
            var d = Geo.Dir(PatternAngle, Normal).TransformBy(m);
            var pls = _loops.Select(l => { var p = AsPolyline(l); p.TransformBy(m); return p; }).ToList();
            Normal = pls.FirstOrDefault(p => p.NumberOfVertices > 0)?.Normal ?? Normal.TransformBy(m).GetNormal();
            for (int i = 0; i < _loops.Count; i++)
            {
                var nl = new HatchLoop(_loops[i].LoopType); var pl = pls[i];
                for (int k = 0; k < pl.NumberOfVertices; k++) nl.Polyline.Add(new BulgeVertex(pl.GetPoint2dAt(k), pl.GetBulgeAt(k)));
                if (pl.NumberOfVertices > 0) Elevation = pl.Elevation;
                _loops[i] = nl;
            }
            PatternAngle = Geo.AngleIn(d, Normal); PatternScale *= d.Length; PatternSpace *= d.Length;
        }
        protected internal override void CopyState(DBObject source)
            => _loops = _loops.Select(l => { var c = new HatchLoop(l.LoopType); foreach (var v in l.Polyline) c.Polyline.Add(new BulgeVertex(v.Vertex, v.Bulge)); return c; }).ToList();
    }

    // ---- dimensions ----
    public abstract class Dimension : Entity
    {
        public ObjectId DimensionStyle { get; set; }
        public string DimensionText { get; set; } = "";
        public Point3d TextPosition { get; set; }
        public bool UsingDefaultTextPosition { get; set; } = true;
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public ObjectId TextStyleId { get; set; }
        public double Dimtxt { get; set; } = 2.5;
        public double Dimasz { get; set; } = 2.5;
        public double Dimscale { get; set; } = 1;
        protected abstract Point3d[] DefPoints { get; set; }
        public void GenerateLayout() { if (UsingDefaultTextPosition) { var p = DefPoints; TextPosition = p[p.Length - 1]; } }
        public override void SetDatabaseDefaults(Database db)
        {
            base.SetDatabaseDefaults(db); DimensionStyle = db.Dimstyle; TextStyleId = db.Textstyle;
            if (db.Dimstyle.Obj is DimStyleTableRecord r) { Dimtxt = r.Dimtxt; Dimasz = r.Dimasz; Dimscale = r.Dimscale; }
        }
        protected internal override IEnumerable<Point3d> ExtentPoints() => DefPoints.Concat(new[] { TextPosition });
        public override void TransformBy(Matrix3d m) { DefPoints = DefPoints.Select(p => p.TransformBy(m)).ToArray(); TextPosition = TextPosition.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); }
    }

    public class AlignedDimension : Dimension
    {
        public AlignedDimension() { }
        public AlignedDimension(Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
        { XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint; DimensionText = dimText ?? ""; DimensionStyle = dimStyle; }
        public Point3d XLine1Point { get; set; } public Point3d XLine2Point { get; set; } public Point3d DimLinePoint { get; set; }
        protected override Point3d[] DefPoints { get => new[] { XLine1Point, XLine2Point, DimLinePoint }; set { XLine1Point = value[0]; XLine2Point = value[1]; DimLinePoint = value[2]; } }
    }

    public class RotatedDimension : Dimension
    {
        public RotatedDimension() { }
        public RotatedDimension(double rotation, Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
        { Rotation = rotation; XLine1Point = xLine1Point; XLine2Point = xLine2Point; DimLinePoint = dimLinePoint; DimensionText = dimText ?? ""; DimensionStyle = dimStyle; }
        public double Rotation { get; set; }
        public Point3d XLine1Point { get; set; } public Point3d XLine2Point { get; set; } public Point3d DimLinePoint { get; set; }
        protected override Point3d[] DefPoints { get => new[] { XLine1Point, XLine2Point, DimLinePoint }; set { XLine1Point = value[0]; XLine2Point = value[1]; DimLinePoint = value[2]; } }
        public override void TransformBy(Matrix3d m) { var d = Geo.Dir(Rotation, Normal).TransformBy(m); base.TransformBy(m); Rotation = Geo.AngleIn(d, Normal); }
    }

    // ---- multileader ----
    public enum ContentType { NoneContent = 0, BlockContent = 1, MTextContent = 2, ToleranceContent = 3 }

    // Leaders hold leader lines; each line holds its vertices (first = arrow end). Indexes are never reused.
    public class MLeader : Entity
    {
        Dictionary<int, List<int>> _leaders = new Dictionary<int, List<int>>();
        Dictionary<int, List<Point3d>> _lines = new Dictionary<int, List<Point3d>>();
        int _next;
        MText _mtext;
        public int AddLeader() { _leaders[_next] = new List<int>(); return _next++; }
        public int AddLeaderLine(int leaderIndex) { if (!_leaders.ContainsKey(leaderIndex)) throw new Exception(ErrorStatus.InvalidIndex); _leaders[leaderIndex].Add(_next); _lines[_next] = new List<Point3d>(); return _next++; }
        List<Point3d> Line(int i) => _lines.TryGetValue(i, out var l) ? l : throw new Exception(ErrorStatus.InvalidIndex);
        public void AddFirstVertex(int leaderLineIndex, Point3d point) => Line(leaderLineIndex).Insert(0, point);
        public void AddLastVertex(int leaderLineIndex, Point3d point) => Line(leaderLineIndex).Add(point);
        public Point3d GetFirstVertex(int leaderLineIndex) => Line(leaderLineIndex)[0];
        public Point3d GetLastVertex(int leaderLineIndex) { var l = Line(leaderLineIndex); return l[l.Count - 1]; }
        public Point3d GetVertex(int leaderLineIndex, int index) => Line(leaderLineIndex)[index];
        public int VerticesCount(int leaderLineIndex) => Line(leaderLineIndex).Count;
        public ArrayList GetLeaderIndexes() => new ArrayList(_leaders.Keys.ToList());
        public ArrayList GetLeaderLineIndexes(int leaderIndex) => new ArrayList(_leaders[leaderIndex]);
        public ContentType ContentType { get; set; } = ContentType.MTextContent;
        public MText MText { get => (MText)_mtext?.Clone(); set => _mtext = (MText)value?.Clone(); }
        public double TextHeight { get; set; } = 2.5;
        public ObjectId TextStyleId { get; set; }
        public double ArrowSize { get; set; } = 2.5;
        public ObjectId ArrowSymbolId { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public override void SetDatabaseDefaults(Database db) { base.SetDatabaseDefaults(db); TextStyleId = db.Textstyle; if (_mtext != null) _mtext.TextStyleId = db.Textstyle; }
        protected internal override IEnumerable<Point3d> ExtentPoints() => _lines.Values.SelectMany(l => l).Concat(_mtext == null ? new Point3d[0] : _mtext.ExtentPoints()).ToList();
        public override void TransformBy(Matrix3d m)
        {
            foreach (var k in _lines.Keys.ToList()) _lines[k] = _lines[k].Select(p => p.TransformBy(m)).ToList();
            _mtext?.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); double s = Geo.Scale(m); TextHeight *= s; ArrowSize *= s;
        }
        protected internal override void CopyState(DBObject source)
        {
            _leaders = _leaders.ToDictionary(p => p.Key, p => new List<int>(p.Value));
            _lines = _lines.ToDictionary(p => p.Key, p => new List<Point3d>(p.Value));
            _mtext = (MText)_mtext?.Clone();
        }
    }

    // ---- meshes, solids, surfaces ----
    public class SubDMesh : Entity
    {
        List<Point3d> _vertices = new List<Point3d>();
        List<int> _faces = new List<int>();
        public int SmoothLevel { get; private set; }
        // Faces: a count followed by that many vertex indexes, repeated.
        public void SetSubDMesh(Point3dCollection vertexArray, Int32Collection indexArray, int smoothLevel) { _vertices = vertexArray.ToList(); _faces = indexArray.ToList(); SmoothLevel = smoothLevel; }
        public Point3dCollection Vertices => new Point3dCollection(_vertices);
        public Int32Collection FaceArray => new Int32Collection(_faces);
        protected internal override IEnumerable<Point3d> ExtentPoints() => _vertices;
        public override void TransformBy(Matrix3d m) => _vertices = _vertices.Select(p => p.TransformBy(m)).ToList();
        protected internal override void CopyState(DBObject source) { _vertices = new List<Point3d>(_vertices); _faces = new List<int>(_faces); }
    }

    public class PolyFaceMesh : Entity, IEnumerable<ObjectId>
    {
        public ObjectId AppendVertex(PolyFaceMeshVertex vertexToAppend) { CheckWrite(); return AddKid(vertexToAppend); }
        public ObjectId AppendFaceRecord(FaceRecord faceRecord) { CheckWrite(); return AddKid(faceRecord); }
        IEnumerable<DBObject> Live => (Kids ?? new List<DBObject>()).Where(k => !k.IsErased);
        protected internal override IEnumerable<Point3d> ExtentPoints() => Live.OfType<PolyFaceMeshVertex>().Select(v => v.Position).ToList();
        public override void TransformBy(Matrix3d m) { foreach (var v in Live.OfType<PolyFaceMeshVertex>()) v.TransformBy(m); }
        public IEnumerator<ObjectId> GetEnumerator() => LiveKidIds().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Vertices run row by row: M rows of N vertices.
    public class PolygonMesh : Entity, IEnumerable<ObjectId>
    {
        public PolygonMesh() { }
        public short MSize { get; set; }
        public short NSize { get; set; }
        public bool IsMClosed { get; set; }
        public bool IsNClosed { get; set; }
        IEnumerable<Vertex> Live => (Kids ?? new List<DBObject>()).Where(k => !k.IsErased).Cast<Vertex>();
        protected internal override IEnumerable<Point3d> ExtentPoints() => Live.Select(v => v.Position).ToList();
        public override void TransformBy(Matrix3d m) { foreach (var v in Live) v.TransformBy(m); }
        public IEnumerator<ObjectId> GetEnumerator() => LiveKidIds().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // The 2D solid (SOLID): three or four corners; the fourth repeats the third for a triangle.
    public class Solid : Entity
    {
        Point3d[] _p = new Point3d[4];
        public Solid() { }
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3) : this(pointer1, pointer2, pointer3, pointer3) { }
        public Solid(Point3d pointer1, Point3d pointer2, Point3d pointer3, Point3d pointer4) { _p = new[] { pointer1, pointer2, pointer3, pointer4 }; }
        protected internal override IEnumerable<Point3d> ExtentPoints() => _p;
        public override void TransformBy(Matrix3d m) => _p = _p.Select(p => p.TransformBy(m)).ToArray();
        protected internal override void CopyState(DBObject source) => _p = (Point3d[])_p.Clone();
    }

    public class DBObjectCollection : Collection<DBObject>
    {
        public DBObjectCollection() { }
    }

    // Solids, regions and surfaces carry no shape kernel: they keep the points that bound them and a normal.
    public abstract class BoundedBody : Entity
    {
        internal List<Point3d> Points = new List<Point3d>();
        protected internal override IEnumerable<Point3d> ExtentPoints() => Points;
        public override void TransformBy(Matrix3d m) => Points = Points.Select(p => p.TransformBy(m)).ToList();
        protected internal override void CopyState(DBObject source) => Points = new List<Point3d>(Points);
    }

    public class Region : BoundedBody
    {
        public Vector3d Normal { get; private set; } = Vector3d.ZAxis;
        // One region per closed curve; the boundary is the curve's sampled outline.
        public static DBObjectCollection CreateFromCurves(DBObjectCollection curveSegments)
        {
            var result = new DBObjectCollection();
            // Only curves that are closed on their own give a region in this stub. AutoCAD also
            // joins open segments whose ends meet into a closed loop.
            foreach (var c in curveSegments.OfType<Curve>().Where(c => c.Closed))
            {
                var pts = c.Sample().ToList(); if (pts.Count > 1 && pts[0].IsEqualTo(pts[pts.Count - 1])) pts.RemoveAt(pts.Count - 1);
                var n = new Vector3d(0, 0, 0); for (int i = 0; i < pts.Count; i++) n += pts[i].GetAsVector().CrossProduct(pts[(i + 1) % pts.Count].GetAsVector());
                if (n.Length < 1e-12) throw new Exception(ErrorStatus.InvalidInput, "curve");
                result.Add(new Region { Points = pts, Normal = n.GetNormal(), Layer = c.Layer, Color = c.Color });
            }
            return result;
        }
        public override void TransformBy(Matrix3d m) { base.TransformBy(m); Normal = Normal.TransformBy(m).GetNormal(); }
    }

    public class Solid3d : BoundedBody
    {
        /// <summary>
        /// taperAngle is ignored in this stub, unlike AutoCAD, which tapers the extruded sides by
        /// it.
        /// </summary>
        public void Extrude(Region region, double height, double taperAngle) => Points = region.Points.Concat(region.Points.Select(p => p + region.Normal * height)).ToList();
    }

    public class Surface : BoundedBody { }

    public class NurbSurface : Surface
    {
        public NurbSurface() { }
        /// <summary>
        /// The rational flag, weights and knots are ignored in this stub; AutoCAD builds the
        /// surface from them.
        /// </summary>
        public NurbSurface(int uDegree, int vDegree, bool rational, int uNumControlPoints, int vNumControlPoints, Point3dCollection controlPoints, DoubleCollection weights, KnotCollection uKnots, KnotCollection vKnots)
        { UDegree = uDegree; VDegree = vDegree; NumberOfControlPointsInU = uNumControlPoints; NumberOfControlPointsInV = vNumControlPoints; Points = controlPoints.ToList(); }
        public int UDegree { get; } public int VDegree { get; }
        public int NumberOfControlPointsInU { get; } public int NumberOfControlPointsInV { get; }
    }
}
