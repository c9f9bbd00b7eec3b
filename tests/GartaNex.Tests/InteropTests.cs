using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper.Kernel.Parameters;
using Rhino;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.Applications;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.Interop;
using Rhino.Inside.AutoCAD.Services;
using Xunit;
using AD = Autodesk.AutoCAD.DatabaseServices;
using AG = Autodesk.AutoCAD.Geometry;

namespace GartaNex.Tests
{
    /// <summary>The interop layer's jobs through its own classes, each on a fresh Rhino document and drawing.</summary>
    public class InteropTests : IDisposable
    {
        /// <summary>
        /// The active document and the unit scale are static, so they are saved here and restored
        /// in Dispose.
        /// </summary>
        private readonly RhinoDoc _previousDoc = RhinoDoc.ActiveDoc;
        private readonly double _scale = UnitConverter.Scale;
        private readonly RhinoDoc _doc;
        private readonly List<string> _folders = new List<string>();

        public InteropTests()
        {
            // Cleared first so no document left by an earlier test stays active.
            RhinoDoc.ActiveDoc = null;
            _doc = RhinoDoc.Create(null);
        }

        public void Dispose()
        {
            RhinoDoc.ActiveDoc = _previousDoc;
            UnitConverter.Scale = _scale;
            // Support paths added by SupportPat are removed and their folders deleted; delete
            // errors are ignored.
            foreach (var f in _folders)
            {
                AD.HostApplicationServices.Current.SupportPaths.Remove(f);
                try { Directory.Delete(f, true); } catch { }
            }
        }

        /// <summary>Writes acadiso.pat into a new support folder.</summary>
        private void SupportPat(string content)
        {
            // A new folder on each call keeps pattern files from different tests apart.
            var folder = Path.Combine(Path.GetTempPath(), "gnx-pat-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "acadiso.pat"), content);
            _folders.Add(folder);
            AD.HostApplicationServices.Current.SupportPaths.Add(folder);
        }

        /// <summary>
        /// A closed square from (0,0) to (size,size) with pattern 0, rotation 0, scale 1 and
        /// tolerance 0.001. Only the first hatch is used.
        /// </summary>
        private static Hatch Square(double size) =>
            Hatch.Create(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(size, 0, 0), new Point3d(size, size, 0), new Point3d(0, size, 0), new Point3d(0, 0, 0) }), 0, 0, 1, 0.001)[0];

        private static GrasshopperPreviewData NewPreview() => new GrasshopperPreviewData(new RhinoConvertibleFactory(), false);

        private static T Add<T>(AD.Transaction tr, AD.BlockTableRecord owner, T entity) where T : AD.Entity
        {
            owner.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);
            return entity;
        }

        private static AD.BlockTableRecord AddBlock(AD.Transaction tr, AD.Database db, string name)
        {
            var table = (AD.BlockTable)tr.GetObject(db.BlockTableId, AD.OpenMode.ForWrite);
            var record = new AD.BlockTableRecord { Name = name };
            table.Add(record);
            tr.AddNewlyCreatedDBObject(record, true);
            return record;
        }

        // ---- text ----
        [Fact]
        public void MTextAndDBTextConvertToRhinoText()
        {
            // Scale 2 doubles lengths: height 2.5 becomes 5 and location (10,20) becomes (20,40).
            UnitConverter.Scale = 2;
            var mtext = new AD.MText
            {
                Contents = "{\\fArial|b0|i0|c0;Line1}\\P\\H2x;Line2",
                TextHeight = 2.5,
                Location = new AG.Point3d(10, 20, 0),
                Rotation = Math.PI / 2,
                Attachment = AD.AttachmentPoint.MiddleCenter,
            };
            var text = mtext.ToRhinoTextEntity();
            // The \f font group and \H height code do not reach the plain text; \P becomes a line
            // break.
            Assert.Equal("Line1\r\nLine2", text.PlainText);
            Assert.Equal("Arial", text.DimensionStyle.Font.FamilyName);
            Assert.Equal("Arial", text.UserDictionary.GetString("GartaNexSourceFont"));
            Assert.Equal(5, text.TextHeight, 9);
            Assert.Equal(new Point3d(20, 40, 0), text.Plane.Origin);
            // A rotation of π/2 turns the plane's x-axis onto world Y.
            Assert.True((text.Plane.XAxis - Vector3d.YAxis).Length < 1e-9);
            Assert.Equal(TextJustification.MiddleCenter, text.Justification);

            var dbText = new AD.DBText { TextString = "45%%d %%c8 %%p1", Position = new AG.Point3d(3, 4, 0), Height = 2 };
            var converted = dbText.ConvertToMText();
            // %%d, %%c and %%p become the degree sign, U+2300 and the plus-minus sign.
            Assert.Equal("45° \u23008 ±1", converted.Contents);
            Assert.Equal(AD.AttachmentPoint.BottomLeft, converted.Attachment);
            // A DBText with default alignment maps to BottomLeft at the same position.
            Assert.True(converted.Location.DistanceTo(dbText.Position) < 1e-6, converted.Location.ToString());
        }

        // ---- hatch patterns ----
        [Fact]
        public void Ansi31FromThePatFileGivesClippedParallelWires()
        {
            // The dash list "-1,1" of GAPDASH is a gap of 1 followed by a dash of 1, repeating
            // along the x-axis.
            SupportPat("*ANSI31, ANSI Iron, Brick, Stone masonry\n45, 0,0, 0,3.175\n*POSTS\n90, 1,0, 0,2\n*GAPDASH\n0, 0,0.5, 0,1, -1,1\n");
            var def = Assert.Single(AcadPatternResolver.GetLineDefs("ANSI31"));
            // The angle is given in degrees in the file and read as radians: 45° becomes π/4.
            Assert.Equal(Math.PI / 4, def.Angle, 9);
            Assert.Equal(3.175, def.OffsetY, 9);

            var data = NewPreview();
            Assert.True(HatchPatternPreview.TryAddPatternWires(Square(10), data, "ANSI31"));
            Assert.Equal(5, data.Wires.Count); // x - y = k * 3.175 * sqrt(2), k = -2..2
            // Every wire runs at 45°, so |dx| equals |dy|, and both ends lie inside the square
            // within 1e-6.
            foreach (var wire in data.Wires)
            {
                var d = wire.PointAtEnd - wire.PointAtStart;
                Assert.Equal(Math.Abs(d.X), Math.Abs(d.Y), 6);
                foreach (var p in new[] { wire.PointAtStart, wire.PointAtEnd })
                    Assert.True(p.X > -1e-6 && p.X < 10 + 1e-6 && p.Y > -1e-6 && p.Y < 10 + 1e-6, p.ToString());
            }

            // The base point (1,0) is in pattern coordinates: vertical lines at x = 1 and 3, not turned onto x = 0, 2, 4.
            var posts = NewPreview();
            Assert.True(HatchPatternPreview.TryAddPatternWires(Square(4), posts, "POSTS"));
            Assert.Equal(new[] { 1.0, 3.0 }, posts.Wires.Select(w => Math.Round(w.PointAtStart.X, 6)).Distinct().OrderBy(x => x));

            // A boundary starting a hair before a whole period: the first gap and dash begin there, not a dash before it.
            var dashed = NewPreview();
            var hatch = Hatch.Create(new PolylineCurve(new[] { new Point3d(-1e-13, 0, 0), new Point3d(4, 0, 0), new Point3d(4, 1, 0), new Point3d(-1e-13, 1, 0), new Point3d(-1e-13, 0, 0) }), 0, 0, 1, 0.001)[0];
            Assert.True(HatchPatternPreview.TryAddPatternWires(hatch, dashed, "GAPDASH"));
            Assert.Equal(new[] { (1.0, 2.0), (3.0, 4.0) }, dashed.Wires.Select(w => (Math.Round(w.PointAtStart.X, 6), Math.Round(w.PointAtEnd.X, 6))));

            var none = NewPreview();
            // An unknown pattern name returns false and adds no wires.
            Assert.False(HatchPatternPreview.TryAddPatternWires(Square(10), none, "NO_SUCH_PATTERN"));
            Assert.Empty(none.Wires);
        }

        // ---- blocks ----
        [Fact]
        public void NestedBlockConvertsAndAnEditRebuildsItAndItsParent()
        {
            // B1 holds a line, a text and a reference to B2 at (10,0); B2 holds one line.
            var db = new AD.Database();
            AD.BlockTableRecord b1, b2;
            AD.Line inner;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                b2 = AddBlock(tr, db, "B2");
                inner = Add(tr, b2, new AD.Line(new AG.Point3d(0, 0, 0), new AG.Point3d(5, 0, 0)));
                b1 = AddBlock(tr, db, "B1");
                Add(tr, b1, new AD.Line(new AG.Point3d(0, 0, 0), new AG.Point3d(0, 5, 0)));
                Add(tr, b1, new AD.DBText { TextString = "T", Position = new AG.Point3d(1, 1, 0) });
                Add(tr, b1, new AD.BlockReference(new AG.Point3d(10, 0, 0), b2.ObjectId));
                tr.Commit();
            }
            var wrapper = new AutocadBlockTableRecordWrapper(b1);

            // Converting B1 also creates B2's definition, so both can be found by name.
            Assert.Equal("B1", (string)AutocadRhinoBlockBridge.ToModelInstanceDefinition(wrapper).Name);
            var reference = AutocadRhinoBlockBridge.ToGHInstanceReference(wrapper);
            var def1 = _doc.InstanceDefinitions.Find("B1");
            var def2 = _doc.InstanceDefinitions.Find("B2");
            Assert.Equal(def1.Id, reference.Value.ParentIdefId);
            var geometry = def1.GetObjects().Select(o => o.Geometry).ToList();
            Assert.Single(geometry.OfType<Curve>());
            Assert.Equal("T", Assert.Single(geometry.OfType<TextEntity>()).PlainText);
            // The nested reference stays an instance that points to B2's definition.
            Assert.Equal(def2.Id, Assert.Single(geometry.OfType<InstanceReferenceGeometry>()).ParentIdefId);

            using (var tr = db.TransactionManager.StartTransaction())
            {
                ((AD.Line)tr.GetObject(inner.ObjectId, AD.OpenMode.ForWrite)).EndPoint = new AG.Point3d(7, 0, 0);
                tr.Commit();
            }
            Assert.True(AutocadRhinoBlockBridge.WasRecentlyInvalidated(b2.ObjectId));
            Assert.True(AutocadRhinoBlockBridge.WasRecentlyInvalidated(b1.ObjectId));
            Assert.True(AutocadRhinoBlockBridge.IsDescendantOfAny(b2.ObjectId, new[] { b1.ObjectId }));

            // Converting again replaces both definitions with new ids, and B2's line now ends at
            // (7,0).
            AutocadRhinoBlockBridge.ToModelInstanceDefinition(wrapper);
            Assert.NotEqual(def1.Id, _doc.InstanceDefinitions.Find("B1").Id);
            var rebuilt = _doc.InstanceDefinitions.Find("B2");
            Assert.NotEqual(def2.Id, rebuilt.Id);
            Assert.Equal(new Point3d(7, 0, 0), ((Curve)rebuilt.GetObjects().Single().Geometry).PointAtEnd);
        }

        // ---- Rhino to AutoCAD ----
        [Fact]
        public void RhinoGeometryConvertsToAutocadEntitiesWithTheSameCoordinates()
        {
            var db = new AD.Database();
            var tm = new AutocadTransactionManagerWrapper(db);
            var factory = new RhinoConvertibleFactory();
            // Each conversion must yield exactly one entity.
            AD.Entity One(GeometryBase g)
            {
                Assert.True(factory.MakeConvertible(g, out var c));
                return (AD.Entity)((AutocadEntityWrapper)Assert.Single(c.Convert(tm))).AutocadObject;
            }

            var polyline = (AD.Polyline)One(new PolylineCurve(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 0), new Point3d(10, 5, 0) }));
            Assert.Equal(3, polyline.NumberOfVertices);
            Assert.Equal(new AG.Point3d(10, 5, 0), polyline.GetPoint3dAt(2));
            Assert.Equal(new AG.Point3d(1, 2, 3), ((AD.DBPoint)One(new Point(new Point3d(1, 2, 3)))).Position);
            var mesh = new Mesh();
            mesh.Vertices.Add(0, 0, 0); mesh.Vertices.Add(4, 0, 0); mesh.Vertices.Add(4, 4, 0); mesh.Vertices.Add(0, 4, 0);
            mesh.Faces.AddFace(0, 1, 2, 3);
            Assert.Equal(new AG.Point3d(4, 4, 0), ((AD.SubDMesh)One(mesh)).Vertices[2]);
            var mtext = (AD.MText)One(TextEntity.Create("Hi", new Plane(new Point3d(5, 6, 0), Vector3d.ZAxis), null, false, 0, 0));
            Assert.Equal("Hi", mtext.Text);
            Assert.Equal(new AG.Point3d(5, 6, 0), mtext.Location);
            var points = new[] { new Point3d(0, 0, 0), new Point3d(3, 3, 0) };
            var leader = Leader.Create("Note", Plane.WorldXY, new Rhino.DocObjects.DimensionStyle(), points);
            var preview = (AD.MLeader)One(leader);
            // Vertex 1 of the first leader line is the last point given, (3,3).
            Assert.Equal(new AG.Point3d(3, 3, 0), preview.GetVertex((int)preview.GetLeaderLineIndexes(0)[0], 1));
            var solid = (AD.Solid)((AutocadEntityWrapper)new RhinoConvertibleColoredMesh(mesh, System.Drawing.Color.Red).Convert(tm)[0]).AutocadObject;
            // The coloured mesh becomes a Solid with alpha 255.
            Assert.Equal(255, solid.Transparency.Alpha);
            var hatch = (AD.Hatch)One(Square(8));
            Assert.Contains(hatch.GetLoopAt(0).Polyline.Cast<AD.BulgeVertex>(), bv => bv.Vertex == new AG.Point2d(8, 8));

            leader.LeaderArrowType = Rhino.DocObjects.DimensionStyle.ArrowType.Dot;
            // The _DOT block must exist before baking, because a Dot arrow uses it as the arrow
            // symbol. Both steps run inside the wrapper's transaction.
            var dot = tm.PerformTask(() => AddBlock(db.TransactionManager.TopTransaction, db, "_DOT").ObjectId);
            var baked = tm.PerformTask(() => new RhinoConvertibleLeader(leader).ConvertForBake(tm));
            var mleader = (AD.MLeader)((AutocadEntityWrapper)Assert.Single(baked)).AutocadObject;
            Assert.Equal("Note", mleader.MText.Text);
            Assert.Equal(dot, mleader.ArrowSymbolId);
        }

        // ---- preview ----
        [Fact]
        public void ParameterPreviewHoldsWiresMeshesAndHatchPatternWires()
        {
            var folder = Path.Combine(Path.GetTempPath(), "gnx-pat-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            _folders.Add(folder);
            File.WriteAllText(Path.Combine(folder, "lines.pat"), "*LINES\n0, 0,0, 0,1\n");
            var pattern = Rhino.DocObjects.HatchPattern.ReadFromFile(Path.Combine(folder, "lines.pat"), true).Single();
            var hatch = Square(4);
            hatch.PatternIndex = _doc.HatchPatterns.Add(pattern);
            var mesh = new Mesh();
            mesh.Vertices.Add(20, 0, 0); mesh.Vertices.Add(21, 0, 0); mesh.Vertices.Add(21, 1, 0);
            mesh.Faces.AddFace(0, 1, 2);
            var closed = new Mesh();
            // A closed tetrahedron next to an open triangle: both are kept as meshes.
            closed.Vertices.Add(0, 0, 0); closed.Vertices.Add(1, 0, 0); closed.Vertices.Add(0, 1, 0); closed.Vertices.Add(0, 0, 1);
            closed.Faces.AddFace(0, 2, 1); closed.Faces.AddFace(0, 1, 3); closed.Faces.AddFace(1, 2, 3); closed.Faces.AddFace(2, 0, 3);
            var curve = new LineCurve(new Point3d(0, 10, 0), new Point3d(5, 10, 0));
            var param = new Param_Geometry();
            param.SetPersistentData(curve, mesh, closed, hatch);

            var extractor = new GrasshopperGeometryExtractor(new RhinoConvertibleFactory());
            var data = extractor.ExtractPreviewGeometry(param);
            Assert.Contains(data.Wires, w => w.PointAtStart == curve.PointAtStart && w.PointAtEnd == curve.PointAtEnd);
            Assert.Equal(new[] { mesh, closed }, data.Meshes);
            // Curve, mesh edge, hatch boundary, and the horizontal pattern lines y = 1, 2, 3 inside the square.
            Assert.Equal(3, data.Wires.Count(w => w.PointAtStart.Y == w.PointAtEnd.Y && w.PointAtStart.Y > 0.5 && w.PointAtStart.Y < 3.5));

            // A hidden parameter contributes neither wires nor meshes.
            param.Hidden = true;
            var hidden = extractor.ExtractPreviewGeometry(param);
            Assert.Empty(hidden.Wires);
            Assert.Empty(hidden.Meshes);
        }

        // ---- launch ----
        [Fact]
        public void GrasshopperAndRhinoCommandsLaunchThroughRhinoLauncher()
        {
            // No document is active, so the command must create one.
            RhinoDoc.ActiveDoc = null;
            var errors = LoggerService.Instance.Errors.Count;
            RhinoInsideAutoCadCommands.GRASSHOPPER();
            Assert.True(RhinoCoreExtension.IsRhinoCoreLoaded);
            Assert.NotNull(RhinoDoc.ActiveDoc);
            // The component library beside the framework is loaded (GartaNex.Components sits in the test folder).
            Assert.Contains(Grasshopper.Instances.ComponentServer.Libraries, l => l.Name == "野猪CAD组件");
            RhinoInsideAutoCadCommands.RHINO();
            Assert.True(RhinoCoreExtension.Instance.WindowManager.IsVisible);
            // Launching must log no errors and raise no alerts.
            Assert.Equal(errors, LoggerService.Instance.Errors.Count);
            Assert.Empty(RhinoInsideAutoCadExtension.Application.Alerts);
        }

        // ---- small pieces ----
        [Fact]
        public void XRecordGuardRegistryAndColour()
        {
            var xrecord = new AD.Xrecord { Data = new AD.ResultBuffer(new AD.TypedValue(1, "a"), new AD.TypedValue(70, 5)) };
            var wrapper = new XRecordWrapper(xrecord);
            // The wrapper holds the data as it was at construction; replacing the Xrecord's buffer
            // afterwards does not change it.
            xrecord.Data = new AD.ResultBuffer(new AD.TypedValue(1, "b"));
            Assert.Equal(new[] { ((short)1, (object)"a"), ((short)70, (object)5) }, wrapper.Data);

            var errors = LoggerService.Instance.Errors.Count;
            // The guard catches the exception and logs "<name> failed." exactly once.
            new AutocadGuard().Run(() => throw new InvalidOperationException("boom"), "Handler");
            Assert.Contains("Handler failed.", LoggerService.Instance.Errors.Last());
            Assert.Equal(errors + 1, LoggerService.Instance.Errors.Count);

            var solid = new AD.Solid();
            Assert.False(ColoredPreviewRegistry.Contains(solid));
            ColoredPreviewRegistry.Register(solid);
            Assert.True(ColoredPreviewRegistry.Contains(solid));
            // Disposing an entity drops it from the registry.
            solid.Dispose();
            Assert.False(ColoredPreviewRegistry.Contains(solid));

            var red = new InternalColor(Autodesk.AutoCAD.Colors.Color.FromRgb(255, 0, 0));
            Assert.True(red.IsEqualTo(new InternalColor(Autodesk.AutoCAD.Colors.Color.FromRgb(255, 0, 0))));
            // Colours compare by exact RGB; one unit off in blue is unequal.
            Assert.False(red.IsEqualTo(new InternalColor(Autodesk.AutoCAD.Colors.Color.FromRgb(255, 0, 1))));
        }

        // ---- rules ----
        [Fact]
        public void PatFileSkipsCommentsAndStrayLinesAndTheLastRepeatedNameWins()
        {
            // Lines before the first header, ";;" lines and the malformed "bad" line are ignored.
            // Names are matched ignoring case, and the later *dup replaces *DUP.
            SupportPat(";; comment\n90, 0,0, 0,1\n*DUP, first\n0, 0,0, 0,1\n;;45, 0,0, 0,1\n*dup, second\n30, 1,2, 0,4, 2,-1\nbad, 0,0, 0,1\n");
            var def = Assert.Single(AcadPatternResolver.GetLineDefs("Dup"));
            Assert.Equal(Math.PI / 6, def.Angle, 9);
            // For the line "30, 1,2, 0,4, 2,-1": angle 30°, base point (1,2), offset (0,4), then
            // the dashes 2 and -1.
            Assert.Equal((1.0, 2.0, 4.0), (def.BaseX, def.BaseY, def.OffsetY));
            Assert.Equal(new[] { 2.0, -1.0 }, def.Dashes);
            // Only '*' headers define names, so the text of a comment line is not a pattern.
            Assert.Null(AcadPatternResolver.GetLineDefs("COMMENT"));
        }

        [Fact]
        public void BlockCacheKeepsUnchangedBlocksAndDropsOnlyAncestorsOfAnEditedOne()
        {
            var db = new AD.Database();
            AD.BlockTableRecord leaf, parent, grand, other;
            AD.Line line;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                leaf = AddBlock(tr, db, "LEAF");
                line = Add(tr, leaf, new AD.Line(new AG.Point3d(0, 0, 0), new AG.Point3d(1, 0, 0)));
                parent = AddBlock(tr, db, "PARENT");
                Add(tr, parent, new AD.BlockReference(new AG.Point3d(0, 0, 0), leaf.ObjectId));
                grand = AddBlock(tr, db, "GRAND");
                Add(tr, grand, new AD.BlockReference(new AG.Point3d(0, 0, 0), parent.ObjectId));
                other = AddBlock(tr, db, "OTHER");
                Add(tr, other, new AD.DBPoint(new AG.Point3d(1, 1, 0)));
                tr.Commit();
            }
            // Converting GRAND also converts PARENT and LEAF. Converting GRAND again must keep all
            // four ids.
            foreach (var record in new[] { grand, other })
                AutocadRhinoBlockBridge.ToModelInstanceDefinition(new AutocadBlockTableRecordWrapper(record));
            var ids = new[] { "LEAF", "PARENT", "GRAND", "OTHER" }.Select(n => _doc.InstanceDefinitions.Find(n).Id).ToArray();
            AutocadRhinoBlockBridge.ToModelInstanceDefinition(new AutocadBlockTableRecordWrapper(grand));
            Assert.Equal(ids, new[] { "LEAF", "PARENT", "GRAND", "OTHER" }.Select(n => _doc.InstanceDefinitions.Find(n).Id));

            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Opening an object for write and committing counts as an edit, even when nothing
                // changed.
                tr.GetObject(line.ObjectId, AD.OpenMode.ForWrite);
                tr.Commit();
            }
            Assert.True(AutocadRhinoBlockBridge.IsDescendantOfAny(leaf.ObjectId, new[] { grand.ObjectId }));
            // The first argument is the possible descendant and the second the ancestors; the
            // relation does not run upward.
            Assert.False(AutocadRhinoBlockBridge.IsDescendantOfAny(grand.ObjectId, new[] { leaf.ObjectId }));
            Assert.True(AutocadRhinoBlockBridge.WasRecentlyInvalidated(grand.ObjectId));
            // OTHER has no tie to LEAF, so it stays cached and keeps its id when converted again.
            Assert.False(AutocadRhinoBlockBridge.WasRecentlyInvalidated(other.ObjectId));
            AutocadRhinoBlockBridge.ToModelInstanceDefinition(new AutocadBlockTableRecordWrapper(other));
            Assert.Equal(ids[3], _doc.InstanceDefinitions.Find("OTHER").Id);
        }

        [Theory]
        [InlineData("{\\H1.5x;\\W0.8;big} \\~x", "big \u00A0x")]
        [InlineData("\\\\ \\{ \\}", "\\ { }")]
        [InlineData("\\S1^2; \\U+00B0 %%p", "1/2 ° ±")]
        [InlineData("\\Lu\\l \\Q15;\\Xy", "u \\Xy")]
        public void MTextCodesBecomePlainText(string contents, string plain)
        {
            // Formatting codes (\H, \W, \L, \l, \Q) are dropped and \~ becomes a no-break space.
            // \\, \{ and \} give literal characters, \S1^2; gives "1/2", and an unknown code such
            // as \X stays as text.
            Assert.Equal(plain, TextContentCodecs.ConvertMTextContent(contents).plain);
        }

        [Fact]
        public void DBTextCodesAndInlineFontsConvert()
        {
            // %%u and %%o become the \L/\l and \O/\o toggles, and %%% gives %. Braces and the
            // backslash are escaped for MText.
            Assert.Equal("\\La\\l \\Ob\\o 100%\\{\\\\\\}", TextContentCodecs.ConvertDbTextStringToMText("%%ua%%u %%ob%%o 100%%%{\\}"));
            // %% followed by three digits is a decimal character code: 065 gives "A".
            Assert.Equal("A", TextContentCodecs.ConvertDbTextStringToMText("%%065"));
            // "\\f" is an escaped backslash, not a font code. With \F the font name is the part
            // before the comma, without its .shx extension.
            Assert.Equal("txt", TextContentCodecs.TryExtractInlineFont("\\\\f no; \\Ftxt.shx,bigfont.shx;x"));
            Assert.Null(TextContentCodecs.TryExtractInlineFont("\\\\fArial;x"));
        }
    }
}
