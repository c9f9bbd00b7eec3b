// Stand-in for the Rhino.Inside.AutoCAD framework's geometry conversions (Rhino.Inside.AutoCAD.Interop): plain stand-in, not the real product.
// Points are copied and lengths scaled by UnitConverter; curves other than lines and polylines travel as polylines.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using AD = Autodesk.AutoCAD.DatabaseServices;
using AG = Autodesk.AutoCAD.Geometry;

namespace Rhino.Inside.AutoCAD.Interop
{
    public static class AutocadGeometryExtensions
    {
        const int Samples = 64;

        public static Point3d ToRhinoPoint3d(this AG.Point3d p) => new Point3d(UnitConverter.ToRhinoLength(p.X), UnitConverter.ToRhinoLength(p.Y), UnitConverter.ToRhinoLength(p.Z));
        public static Vector3d ToRhinoVector3d(this AG.Vector3d v) => new Vector3d(v.X, v.Y, v.Z);

        public static Curve ToRhinoCurve(this AD.Curve curve)
        {
            switch (curve)
            {
                case AD.Line line:
                    return new LineCurve(line.StartPoint.ToRhinoPoint3d(), line.EndPoint.ToRhinoPoint3d());
                case AD.Polyline polyline:
                {
                    var points = new List<Point3d>();
                    var normal = polyline.Normal.ToRhinoVector3d();
                    int n = polyline.NumberOfVertices, segments = polyline.Closed ? n : n - 1;
                    if (n > 0) points.Add(polyline.GetPoint3dAt(0).ToRhinoPoint3d());
                    for (int i = 0; i < segments; i++)
                    {
                        var a = polyline.GetPoint3dAt(i).ToRhinoPoint3d();
                        var b = polyline.GetPoint3dAt((i + 1) % n).ToRhinoPoint3d();
                        var bulge = polyline.GetBulgeAt(i);
                        if (Math.Abs(bulge) > 1e-12) points.AddRange(BulgeArc(a, b, bulge, normal));
                        points.Add(b);
                    }
                    return new PolylineCurve(points);
                }
                default:
                {
                    // Polyline3d and other parametric curves: a vertex per whole parameter for 3D polylines, else even samples.
                    double t0 = curve.StartParam, t1 = curve.EndParam;
                    int count = curve is AD.Polyline3d ? (int)Math.Round(t1 - t0) : Samples;
                    if (count < 1) return null;
                    var points = Enumerable.Range(0, count + 1).Select(i => curve.GetPointAtParameter(t0 + (t1 - t0) * i / count).ToRhinoPoint3d()).ToList();
                    return new PolylineCurve(points);
                }
            }
        }

        // Inner points of the arc a polyline bulge describes between a and b (bulge = tan(sweep / 4), counter-clockwise about normal).
        static IEnumerable<Point3d> BulgeArc(Point3d a, Point3d b, double bulge, Vector3d normal)
        {
            var chord = b - a;
            var length = chord.Length;
            var left = Vector3d.CrossProduct(normal, chord); left.Unitize();
            var center = a + chord * 0.5 + left * (length * (1 - bulge * bulge) / (4 * bulge));
            var sweep = 4 * Math.Atan(bulge);
            var radius = a - center;
            const int steps = 16;
            for (int i = 1; i < steps; i++)
            {
                var angle = sweep * i / steps;
                yield return center + radius * Math.Cos(angle) + Vector3d.CrossProduct(normal, radius) * Math.Sin(angle);
            }
        }

        public static Mesh ToRhinoMesh(this AD.SubDMesh subDMesh)
        {
            var mesh = new Mesh();
            foreach (AG.Point3d p in subDMesh.Vertices) mesh.Vertices.Add(p.ToRhinoPoint3d());
            var faces = subDMesh.FaceArray;
            for (int i = 0; i < faces.Count; i += faces[i] + 1)
                AddFace(mesh, Enumerable.Range(i + 1, faces[i]).Select(k => faces[k]).ToList());
            return mesh;
        }

        public static Mesh ToRhinoMesh(this AD.PolyFaceMesh polyFaceMesh)
        {
            var mesh = new Mesh();
            ReadSubObjects(polyFaceMesh, o =>
            {
                if (o is AD.PolyFaceMeshVertex vertex) mesh.Vertices.Add(vertex.Position.ToRhinoPoint3d());
                else if (o is AD.FaceRecord face)
                    // Face records hold 1-based vertex indices, negative for hidden edges and 0 for an unused corner.
                    AddFace(mesh, Enumerable.Range(0, 4).Select(k => Math.Abs((int)face.GetVertexAt((short)k)) - 1).Where(k => k >= 0).ToList());
            });
            return mesh;
        }

        public static Mesh ToRhinoMesh(this AD.PolygonMesh polygonMesh)
        {
            var mesh = new Mesh();
            ReadSubObjects(polygonMesh, o => { if (o is AD.PolygonMeshVertex vertex) mesh.Vertices.Add(vertex.Position.ToRhinoPoint3d()); });
            int m = polygonMesh.MSize, n = polygonMesh.NSize;
            int mFaces = polygonMesh.IsMClosed ? m : m - 1, nFaces = polygonMesh.IsNClosed ? n : n - 1;
            if (mesh.Vertices.Count < m * n) return mesh;
            for (int i = 0; i < mFaces; i++)
                for (int j = 0; j < nFaces; j++)
                {
                    int i1 = (i + 1) % m, j1 = (j + 1) % n;
                    mesh.Faces.AddFace(i * n + j, i1 * n + j, i1 * n + j1, i * n + j1);
                }
            return mesh;
        }

        static void ReadSubObjects(AD.Entity container, Action<AD.DBObject> read)
        {
            if (container.Database == null) throw new Autodesk.AutoCAD.Runtime.Exception(Autodesk.AutoCAD.Runtime.ErrorStatus.NotInDatabase);
            using (var transaction = container.Database.TransactionManager.StartTransaction())
            {
                foreach (AD.ObjectId id in (System.Collections.IEnumerable)container)
                    read(transaction.GetObject(id, AD.OpenMode.ForRead));
                transaction.Commit();
            }
        }

        static void AddFace(Mesh mesh, List<int> corners)
        {
            if (corners.Count == 3) mesh.Faces.AddFace(corners[0], corners[1], corners[2]);
            else if (corners.Count == 4) mesh.Faces.AddFace(corners[0], corners[1], corners[2], corners[3]);
            else for (int k = 1; k + 1 < corners.Count; k++) mesh.Faces.AddFace(corners[0], corners[k], corners[k + 1]);
        }

        // AutoCAD's arbitrary axis rule gives the object coordinate system of a planar entity from its normal.
        internal static void OcsAxes(Vector3d normal, out Vector3d xAxis, out Vector3d yAxis)
        {
            normal.Unitize();
            xAxis = Math.Abs(normal.X) < 1.0 / 64 && Math.Abs(normal.Y) < 1.0 / 64 ? Vector3d.CrossProduct(Vector3d.YAxis, normal) : Vector3d.CrossProduct(Vector3d.ZAxis, normal);
            xAxis.Unitize();
            yAxis = Vector3d.CrossProduct(normal, xAxis);
        }

        public static Hatch ToRhinoHatch(this AD.Hatch hatch)
        {
            var normal = hatch.Normal.ToRhinoVector3d();
            OcsAxes(normal, out var xAxis, out var yAxis);
            var origin = Point3d.Origin + normal * UnitConverter.ToRhinoLength(hatch.Elevation);
            var loops = new List<Curve>();
            for (int i = 0; i < hatch.NumberOfLoops; i++)
            {
                var loop = hatch.GetLoopAt(i);
                if (!loop.IsPolyline) continue;
                var vertices = loop.Polyline.Cast<AD.BulgeVertex>().ToList();
                var points = new List<Point3d>();
                for (int k = 0; k < vertices.Count; k++)
                {
                    var a = ToWorld(vertices[k].Vertex);
                    var b = ToWorld(vertices[(k + 1) % vertices.Count].Vertex);
                    points.Add(a);
                    if (Math.Abs(vertices[k].Bulge) > 1e-12) points.AddRange(BulgeArc(a, b, vertices[k].Bulge, normal));
                }
                if (points.Count < 3) continue;
                points.Add(points[0]);
                loops.Add(new PolylineCurve(points));
            }
            if (loops.Count == 0) return null;

            var doc = RhinoDoc.ActiveDoc;
            var pattern = doc?.HatchPatterns.FindName(hatch.PatternName);
            var result = Hatch.Create(loops.ToArray(), pattern?.Index ?? 0, hatch.PatternAngle, hatch.PatternScale, doc?.ModelAbsoluteTolerance ?? 0.001);
            var rhinoHatch = result?.FirstOrDefault();
            // The drawing's pattern name rides along so a preview can find the pattern even when the model lacks it.
            rhinoHatch?.UserDictionary.Set("GartaNex.HatchPattern", hatch.PatternName ?? string.Empty);
            return rhinoHatch;

            Point3d ToWorld(AG.Point2d p) => origin + xAxis * UnitConverter.ToRhinoLength(p.X) + yAxis * UnitConverter.ToRhinoLength(p.Y);
        }
    }

    public static class AutocadDimensionExtensions
    {
        public static Dimension ToRhinoDimension(this AD.Dimension dimension)
        {
            AG.Point3d p1, p2, line;
            Vector3d xAxis;
            bool aligned;
            switch (dimension)
            {
                case AD.AlignedDimension a:
                    p1 = a.XLine1Point; p2 = a.XLine2Point; line = a.DimLinePoint; aligned = true;
                    xAxis = (p2 - p1).ToRhinoVector3d();
                    break;
                case AD.RotatedDimension r:
                    p1 = r.XLine1Point; p2 = r.XLine2Point; line = r.DimLinePoint; aligned = false;
                    AutocadGeometryExtensions.OcsAxes(r.Normal.ToRhinoVector3d(), out var ox, out var oy);
                    xAxis = ox * Math.Cos(r.Rotation) + oy * Math.Sin(r.Rotation);
                    break;
                default:
                    return null;
            }
            var normal = dimension.Normal.ToRhinoVector3d();
            var plane = new Plane(p1.ToRhinoPoint3d(), xAxis, Vector3d.CrossProduct(normal, xAxis));
            var rhinoDimension = new LinearDimension(plane, To2d(plane, p1), To2d(plane, p2), To2d(plane, line)) { Aligned = aligned };
            return rhinoDimension;
        }

        static Point2d To2d(Plane plane, AG.Point3d p) { plane.ClosestParameter(p.ToRhinoPoint3d(), out var s, out var t); return new Point2d(s, t); }

        public static Leader ToRhinoLeader(this AD.Leader leader)
        {
            var points = Enumerable.Range(0, leader.NumVertices).Select(i => leader.VertexAt(i).ToRhinoPoint3d()).ToArray();
            if (points.Length < 2) return null;
            return Leader.Create(string.Empty, new Plane(points[0], leader.Normal.ToRhinoVector3d()), new Rhino.DocObjects.DimensionStyle(), points);
        }

        public static Leader ToRhinoLeader(this AD.MLeader mleader)
        {
            var points = new List<Point3d>();
            foreach (int index in mleader.GetLeaderIndexes())
                foreach (int line in mleader.GetLeaderLineIndexes(index))
                    for (int i = 0; i < mleader.VerticesCount(line); i++)
                        points.Add(mleader.GetVertex(line, i).ToRhinoPoint3d());
            if (points.Count < 2) return null;
            var text = mleader.ContentType == AD.ContentType.MTextContent ? mleader.MText?.Text ?? string.Empty : string.Empty;
            var leader = Leader.Create(text, new Plane(points[0], mleader.Normal.ToRhinoVector3d()), new Rhino.DocObjects.DimensionStyle(), points.ToArray());
            if (leader != null && mleader.TextHeight > 0) leader.TextHeight = UnitConverter.ToRhinoLength(mleader.TextHeight);
            return leader;
        }
    }

    public static class RhinoGeometryExtensions
    {
        const int Samples = 64;

        public static AG.Point3d ToAutocadPoint3d(this Point3d p) => new AG.Point3d(UnitConverter.ToAutoCadLength(p.X), UnitConverter.ToAutoCadLength(p.Y), UnitConverter.ToAutoCadLength(p.Z));
        public static AG.Vector3d ToAutocadVector3d(this Vector3d v) => new AG.Vector3d(v.X, v.Y, v.Z);

        public static IList<AD.Curve> ToAutocadCurves(this Curve curve)
        {
            if (curve is LineCurve lineCurve)
                return new List<AD.Curve> { new AD.Line(lineCurve.PointAtStart.ToAutocadPoint3d(), lineCurve.PointAtEnd.ToAutocadPoint3d()) };
            if (!curve.TryGetPolyline(out var polyline))
            {
                var domain = curve.Domain;
                polyline = new Polyline(Enumerable.Range(0, Samples + 1).Select(i => curve.PointAt(domain.ParameterAt((double)i / Samples))));
            }
            return new List<AD.Curve> { ToAutocadPolyline(polyline.ToList(), curve.IsClosed) };
        }

        // A polyline parallel to the XY plane becomes a Polyline at its elevation; any other a Polyline3d.
        static AD.Curve ToAutocadPolyline(List<Point3d> points, bool closed)
        {
            if (closed && points.Count > 1 && points[0].DistanceTo(points[points.Count - 1]) < 1e-9) points.RemoveAt(points.Count - 1);
            var cad = points.Select(p => p.ToAutocadPoint3d()).ToList();
            if (cad.All(p => Math.Abs(p.Z - cad[0].Z) < 1e-9))
            {
                var polyline = new AD.Polyline();
                for (int i = 0; i < cad.Count; i++) polyline.AddVertexAt(i, new AG.Point2d(cad[i].X, cad[i].Y), 0, 0, 0);
                polyline.Elevation = cad[0].Z;
                polyline.Closed = closed;
                return polyline;
            }
            return new AD.Polyline3d(AD.Poly3dType.SimplePoly, new AG.Point3dCollection(cad.ToArray()), closed);
        }

        internal static AD.MText ToAutocadMText(this TextEntity text)
        {
            var plane = text.Plane;
            AutocadGeometryExtensions.OcsAxes(plane.ZAxis, out var ox, out var oy);
            var mtext = new AD.MText
            {
                Contents = EscapeMText(text.PlainText),
                Location = plane.Origin.ToAutocadPoint3d(),
                Normal = plane.ZAxis.ToAutocadVector3d(),
                TextHeight = UnitConverter.ToAutoCadLength(text.TextHeight * (text.DimensionScale > 0 ? text.DimensionScale : 1)),
                Rotation = Math.Atan2(plane.XAxis * oy, plane.XAxis * ox),
                Attachment = ToAttachment(text.Justification),
            };
            if (text.FormatWidth > 0) mtext.Width = UnitConverter.ToAutoCadLength(text.FormatWidth);
            return mtext;
        }

        static string EscapeMText(string text) => (text ?? string.Empty).Replace("\\", "\\\\").Replace("\r\n", "\\P").Replace("\n", "\\P");

        static AD.AttachmentPoint ToAttachment(TextJustification j)
        {
            var row = (j & TextJustification.Top) == TextJustification.Top ? 0 : (j & TextJustification.Middle) == TextJustification.Middle ? 1 : 2;
            var column = (j & TextJustification.Right) == TextJustification.Right ? 2 : (j & TextJustification.Center) == TextJustification.Center ? 1 : 0;
            return new[]
            {
                AD.AttachmentPoint.TopLeft, AD.AttachmentPoint.TopCenter, AD.AttachmentPoint.TopRight,
                AD.AttachmentPoint.MiddleLeft, AD.AttachmentPoint.MiddleCenter, AD.AttachmentPoint.MiddleRight,
                AD.AttachmentPoint.BottomLeft, AD.AttachmentPoint.BottomCenter, AD.AttachmentPoint.BottomRight,
            }[row * 3 + column];
        }

        // Each face becomes a bilinear NURBS patch through the corners of its surface domain (exact for planar rectangles).
        public static AD.NurbSurface[] ToAutocadNurbSurfaces(this Brep brep)
        {
            var result = new List<AD.NurbSurface>();
            foreach (var face in brep.Faces)
            {
                Interval u = face.Domain(0), v = face.Domain(1);
                var corners = new[] { face.PointAt(u.T0, v.T0), face.PointAt(u.T1, v.T0), face.PointAt(u.T0, v.T1), face.PointAt(u.T1, v.T1) };
                var knots = new AG.KnotCollection { 0, 0, 1, 1 };
                result.Add(new AD.NurbSurface(1, 1, false, 2, 2, new AG.Point3dCollection(corners.Select(p => p.ToAutocadPoint3d()).ToArray()),
                    new AG.DoubleCollection(), knots, new AG.KnotCollection { 0, 0, 1, 1 }));
            }
            return result.ToArray();
        }

        // The profile region is extruded along the extrusion path.
        public static AD.Solid3d[] ToAutocadSolid3ds(this Extrusion extrusion, IAutocadTransactionManager autocadTransactionManager)
        {
            var profile = extrusion.Profile3d(0, 0.0);
            if (profile == null) return new AD.Solid3d[0];
            var curves = new AD.DBObjectCollection();
            foreach (var c in profile.ToAutocadCurves()) curves.Add(c);
            var path = extrusion.PathEnd - extrusion.PathStart;
            var solids = new List<AD.Solid3d>();
            foreach (AD.Region region in AD.Region.CreateFromCurves(curves))
            {
                var solid = new AD.Solid3d();
                var height = UnitConverter.ToAutoCadLength(path.Length) * Math.Sign(path * region.Normal.ToRhinoVector3d());
                solid.Extrude(region, height, 0);
                solids.Add(solid);
            }
            return solids.ToArray();
        }

        public static AD.Hatch ToAutocadHatch(this Hatch hatch, IAutocadTransactionManager autocadTransactionManager)
        {
            var outer = hatch.Get3dCurves(true) ?? new Curve[0];
            var inner = hatch.Get3dCurves(false) ?? new Curve[0];
            if (outer.Length == 0) return null;
            var normal = hatch.Plane.ZAxis;
            AutocadGeometryExtensions.OcsAxes(normal, out var ox, out var oy);
            var name = RhinoDoc.ActiveDoc?.HatchPatterns.FindIndex(hatch.PatternIndex)?.Name;
            if (string.IsNullOrEmpty(name) && hatch.UserDictionary.TryGetString("GartaNex.HatchPattern", out var stamped)) name = stamped;

            var cad = new AD.Hatch { Normal = normal.ToAutocadVector3d(), Elevation = UnitConverter.ToAutoCadLength((hatch.Plane.Origin - Point3d.Origin) * normal / normal.Length) };
            cad.SetHatchPattern(AD.HatchPatternType.PreDefined, string.IsNullOrEmpty(name) ? "SOLID" : name);
            cad.PatternAngle = hatch.PatternRotation;
            cad.PatternScale = hatch.PatternScale;
            foreach (var (loop, type) in outer.Select(c => (c, AD.HatchLoopTypes.Outermost)).Concat(inner.Select(c => (c, AD.HatchLoopTypes.Default))))
            {
                if (!loop.TryGetPolyline(out var polyline))
                {
                    var domain = loop.Domain;
                    polyline = new Polyline(Enumerable.Range(0, Samples + 1).Select(i => loop.PointAt(domain.ParameterAt((double)i / Samples))));
                }
                var points = polyline.ToList();
                if (points.Count > 1 && points[0].DistanceTo(points[points.Count - 1]) < 1e-9) points.RemoveAt(points.Count - 1);
                var vertices = new AG.Point2dCollection(points.Select(p => new AG.Point2d(UnitConverter.ToAutoCadLength((p - Point3d.Origin) * ox), UnitConverter.ToAutoCadLength((p - Point3d.Origin) * oy))).ToArray());
                cad.AppendLoop(type, vertices, new AG.DoubleCollection(new double[points.Count]));
            }
            return cad;
        }

        public static AD.Dimension ToAutocadDimension(this Dimension dimension)
        {
            if (!(dimension is LinearDimension linear)) return null;
            var plane = linear.Plane;
            var p1 = plane.PointAt(linear.ExtensionLine1End.X, linear.ExtensionLine1End.Y).ToAutocadPoint3d();
            var p2 = plane.PointAt(linear.ExtensionLine2End.X, linear.ExtensionLine2End.Y).ToAutocadPoint3d();
            var line = plane.PointAt(linear.DimensionLinePoint.X, linear.DimensionLinePoint.Y).ToAutocadPoint3d();
            AD.Dimension result;
            if (linear.Aligned) result = new AD.AlignedDimension(p1, p2, line, string.Empty, AD.ObjectId.Null);
            else
            {
                AutocadGeometryExtensions.OcsAxes(plane.ZAxis, out var ox, out var oy);
                result = new AD.RotatedDimension(Math.Atan2(plane.XAxis * oy, plane.XAxis * ox), p1, p2, line, string.Empty, AD.ObjectId.Null);
            }
            result.Normal = plane.ZAxis.ToAutocadVector3d();
            return result;
        }

        public static AD.MLeader ToAutocadMLeader(this Leader leader)
        {
            var points = leader.Points3D;
            if (points == null || points.Length < 2) return null;
            var mleader = new AD.MLeader();
            int line = mleader.AddLeaderLine(mleader.AddLeader());
            foreach (var p in points) mleader.AddLastVertex(line, p.ToAutocadPoint3d());
            var height = UnitConverter.ToAutoCadLength(leader.TextHeight * (leader.DimensionScale > 0 ? leader.DimensionScale : 1));
            if (height > 0) mleader.TextHeight = height;
            if (!string.IsNullOrEmpty(leader.PlainText))
            {
                mleader.ContentType = AD.ContentType.MTextContent;
                mleader.MText = new AD.MText { Contents = EscapeMText(leader.PlainText), Location = points[points.Length - 1].ToAutocadPoint3d(), TextHeight = height };
            }
            return mleader;
        }

        public static AD.SubDMesh ToAutocadSubDMesh(this Mesh mesh)
        {
            var vertices = new AG.Point3dCollection();
            for (int i = 0; i < mesh.Vertices.Count; i++) vertices.Add(new Point3d(mesh.Vertices[i].X, mesh.Vertices[i].Y, mesh.Vertices[i].Z).ToAutocadPoint3d());
            var faces = new AG.Int32Collection();
            for (int i = 0; i < mesh.Faces.Count; i++)
            {
                var f = mesh.Faces.GetFace(i);
                var corners = f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C };
                faces.Add(corners.Length);
                foreach (var c in corners) faces.Add(c);
            }
            var subDMesh = new AD.SubDMesh();
            subDMesh.SetSubDMesh(vertices, faces, 0);
            return subDMesh;
        }

        public static AD.SubDMesh ToAutocadSubDMesh(this SubD subD)
        {
            var mesh = new Mesh();
            foreach (var part in Mesh.CreateFromBrep(subD.ToBrep(), MeshingParameters.Default) ?? new Mesh[0]) mesh.Append(part);
            return mesh.ToAutocadSubDMesh();
        }
    }
}
