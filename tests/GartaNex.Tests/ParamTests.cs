using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using GartaNex.Components;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;
using Xunit;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GartaNex.Tests
{
    /// <summary>The reference parameters, goo and bakers of GartaNex.Components on the AutoCAD stand-in's active drawing.</summary>
    public class ParamTests : IDisposable
    {
        readonly GH_Document _gh = new GH_Document();
        readonly GH_Canvas _canvas = new GH_Canvas();
        /// <summary>
        /// These are read afresh on every use, so once the active document is replaced, every
        /// helper works on the new drawing.
        /// </summary>
        Database Db => Acad.DocumentManager.MdiActiveDocument.Database;
        Editor Ed => Acad.DocumentManager.MdiActiveDocument.Editor;

        public ParamTests()
        {
            // The component looked up by Guid below lives in this assembly, so it has to be
            // registered first.
            Instances.ComponentServer.LoadLibrary(typeof(VelmeRaInfo).Assembly);
            // xUnit builds a new instance for every test, so each test starts on its own drawing
            // and Rhino document.
            Acad.DocumentManager.MdiActiveDocument = new Document();
            Rhino.RhinoDoc.ActiveDoc = Rhino.RhinoDoc.Create(null);
            // Host part: the Grasshopper editor shows the document on its canvas, and the framework watches it.
            _canvas.Document = _gh;
            // Reading Handle creates the canvas's window, which WinForms needs before the control
            // can take invoked or queued calls.
            _ = _canvas.Handle;
            Instances.ActiveCanvas = _canvas;
            AutocadDocumentChangeWatcher.Watch(_gh);
        }

        public void Dispose() { Instances.ActiveCanvas = null; _canvas.Dispose(); }

        // Host loop: UI messages, then AutoCAD's idle; a few rounds for handlers queued by the previous one.
        static void Settle() { for (int i = 0; i < 3; i++) { System.Windows.Forms.Application.DoEvents(); Acad.RaiseIdle(); } }

        ObjectId Add(Entity e, ObjectId? owner = null)
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                // With no owner given, the entity goes into the current space. Passing a block
                // table record puts it inside that block definition.
                var id = ((BlockTableRecord)tr.GetObject(owner ?? Db.CurrentSpaceId, OpenMode.ForWrite)).AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                tr.Commit();
                return id;
            }
        }
        ObjectId AddRecord(ObjectId table, SymbolTableRecord r) { Edit(table, o => ((SymbolTable)o).Add(r)); return r.ObjectId; }
        void Edit(ObjectId id, Action<DBObject> change)
        {
            // Opening with erased objects allowed is what lets the tests unerase with
            // Erase(false); without it, GetObject refuses an erased id.
            using (var tr = Db.TransactionManager.StartTransaction()) { change(tr.GetObject(id, OpenMode.ForWrite, true)); tr.Commit(); }
        }
        T Get<T>(ObjectId id) where T : DBObject
        {
            // The object is used after the commit, but only its properties are read from it.
            using (var tr = Db.TransactionManager.StartTransaction()) { var o = (T)tr.GetObject(id, OpenMode.ForRead, true); tr.Commit(); return o; }
        }
        T Place<T>(T o) where T : IGH_DocumentObject { _gh.AddObject(o, false); return o; }
        Param_GenericObject Sink(IGH_Param source) { var s = Place(new Param_GenericObject()); s.AddSource(source); return s; }
        static void Menu(IGH_DocumentObject o, string prefix)
        {
            var menu = new ContextMenuStrip();
            o.AppendMenuItems(menu);
            // The first item whose text starts with the prefix is clicked. First throws if no such
            // item is on the menu.
            menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text.StartsWith(prefix)).PerformClick();
        }
        /// <summary>
        /// AllData(false) keeps empty slots, and a null goo yields a null entry, so an erased
        /// reference shows up as null in its own position instead of dropping out.
        /// </summary>
        static string[] Handles(IGH_Param p) => p.VolatileData.AllData(false).Select(g => (g as IGH_AutocadReference)?.Reference.GetSerializedValue()).ToArray();
        static string[] Handles(params ObjectId[] ids) => ids.Select(i => i.Handle.ToString()).ToArray();
        ObjectId AddLeader(params Point3d[] pts) { var l = new Leader(); foreach (var p in pts) l.AppendVertex(p); return Add(l); }
        ObjectId AddMLeader(Point3d arrow, Point3d end, string text)
        {
            var m = new MLeader();
            int line = m.AddLeaderLine(m.AddLeader());
            m.AddFirstVertex(line, arrow); m.AddLastVertex(line, end);
            m.MText = new MText { Contents = text, Location = end };
            return Add(m);
        }

        [Fact]
        public void Picking_SetOneAndMany_TakeWhatPassesTheFilter_CancelKeepsData()
        {
            var line = Add(new Line(Point3d.Origin, new Point3d(10, 0, 0)));
            var text = Add(new DBText { TextString = "门", Position = new Point3d(1, 2, 0) });
            var mtext = Add(new MText { Contents = "墙" });
            var leader = AddLeader(Point3d.Origin, new Point3d(5, 5, 0));
            var mleader = AddMLeader(Point3d.Origin, new Point3d(8, 3, 0), "注");
            var mesh = Add(new PolyFaceMesh());
            var cases = new (IGH_Param Param, ObjectId[] Accepted, ObjectId Refused)[]
            {
                (new Param_AutocadCurve(), new[] { line }, text),
                (new Param_AutocadMesh(), new[] { mesh }, line),
                (new Param_AutocadLeader(), new[] { mleader }, leader),
                (new Param_AutocadLegacyLeader(), new[] { leader }, mleader),
                (new Param_AutocadLeaderEntity(), new[] { leader, mleader }, text),
                (new Param_AutocadText(), new[] { text, mtext }, line),
            };
            foreach (var (p, accepted, refused) in cases)
            {
                var sink = Sink(Place(p));
                // The refused entity is queued with the accepted ones, so the filter is tried on a
                // mixed pick. The result must hold only the accepted ones, in order.
                Ed.QueueSelection(accepted.Concat(new[] { refused }).ToArray());
                Menu(p, "设置多个");
                Assert.Equal(Handles(accepted), Handles(sink));

                // A refused single pick, followed by a cancelled prompt, must both leave the data
                // as it was.
                Ed.QueueSelection(refused);
                Menu(p, "设置一个");
                Menu(p, "设置一个");   // nothing queued: the prompt is cancelled
                Assert.Equal(Handles(accepted), Handles(sink));

                Ed.QueueSelection(accepted.Last());
                Menu(p, "设置一个");
                Assert.Equal(Handles(accepted.Last()), Handles(sink));

                // Undo gives back what each pick replaced.
                Ed.QueueSelection(accepted);
                Menu(p, "设置多个");
                // The first undo goes back to the single item picked before, and the second to the
                // full set picked before that.
                _gh.UndoServer.Undo();
                Assert.Equal(Handles(accepted.Last()), Handles(sink));
                _gh.UndoServer.Undo();
                Assert.Equal(Handles(accepted), Handles(sink));
            }

            // The DBText comes in as text, and a connected component turns it into a Rhino text.
            var textParam = (Param_AutocadText)cases.Last().Param;
            var convert = Place((IGH_Component)Instances.ComponentServer.FindObjectProxy(new Guid("6D107B71-C28D-5E3F-93B2-7FF7A631AB0F")).CreateInstance());
            convert.Params.Input[0].AddSource(textParam);
            Ed.QueueSelection(text);
            Menu(textParam, "设置一个");
            Assert.Equal("门", convert.Params.Output[0].VolatileData.AllData(true).Cast<GH_TextEntity>().Single().Value.PlainText);
        }

        [Fact]
        public void Tracking_EditExpiresAndResolves_EraseLeavesNullSlot_UndoRestoresByHandle()
        {
            var a = Add(new Line(Point3d.Origin, new Point3d(10, 0, 0)));
            var b = Add(new Line(Point3d.Origin, new Point3d(0, 5, 0)));
            var p = Place(new Param_AutocadCurve());
            var sink = Sink(p);
            Ed.QueueSelection(a, b);
            Menu(p, "设置多个");
            Rhino.Geometry.Curve First() => ((GH_AutocadNativeCurve)sink.VolatileData.AllData(true).First()).RhinoGeometry.Geometry;
            Assert.Equal(10, First().PointAtEnd.X);

            p.SyncVolatileFromPersistent();
            // Syncing twice must not duplicate the items: the count stays at 2.
            p.SyncVolatileFromPersistent();
            Assert.Equal(2, p.VolatileData.DataCount);

            Edit(a, o => ((Line)o).EndPoint = new Point3d(20, 0, 0));
            // The edit alone expires the parameter, before any solution runs.
            Assert.Equal(GH_SolutionPhase.Blank, p.Phase);
            _gh.NewSolution(false);
            Assert.Equal(20, First().PointAtEnd.X);

            Edit(a, o => o.Erase());
            _gh.NewSolution(false);
            // The erased line leaves a null in the first slot, and the order stays as picked.
            Assert.Equal(new[] { null, b.Handle.ToString() }, Handles(sink));

            Edit(a, o => o.Erase(false));
            _gh.NewSolution(false);
            // Unerasing puts the same handle back in its old slot, and the geometry still shows
            // the later end at X = 20.
            Assert.Equal(Handles(a, b), Handles(sink));
            Assert.Equal(20, First().PointAtEnd.X);
        }

        [Fact]
        public void Saving_ReadBackRestoresReferencesByHandle_NullSlotComesBackOnUndo()
        {
            var kept = Add(new MText { Contents = "墙" });
            var erased = Add(new DBText { TextString = "门" });
            var p = Place(new Param_AutocadText());
            Ed.QueueSelection(kept, erased);
            Menu(p, "设置多个");
            Edit(erased, o => o.Erase());
            // Queued change handlers run here, before the solution is started.
            Settle();
            _gh.NewSolution(false);
            Assert.Equal(new[] { kept.Handle.ToString(), null }, Handles(p));

            var chunk = new GH_Chunk();
            p.Write(chunk);
            // The erased item's handle is written in a child chunk, so the empty slot survives
            // saving and reading.
            Assert.Equal(erased.Handle.ToString(), chunk.FindChunk("GartaNexNullSlot", 0).GetString("Handle"));
            _gh.RemoveObject(p, false);
            var read = new Param_AutocadText();
            read.Read(chunk);
            var sink = Sink(Place(read));
            _gh.NewSolution(false);
            Assert.Equal(new[] { kept.Handle.ToString(), null }, Handles(sink));
            // Single on the non-null data shows that only the kept text resolves.
            Assert.Equal("墙", ((GH_AutocadText)sink.VolatileData.AllData(true).Single()).Value.Text);

            // Only Settle runs before the check. The idle handling alone must refill the slot from
            // the saved handle and bring the sink up to date.
            Edit(erased, o => o.Erase(false));
            Settle();
            Assert.Equal(Handles(kept, erased), Handles(sink));
            Assert.Equal("门", ((GH_AutocadText)sink.VolatileData.AllData(true).Last()).Value.Text);
        }

        // The parameter keeps "set one" off its menu; this does what Grasshopper's "set one" does with the prompt's answer.
        sealed class BlockParam : Param_AutocadBlockTableRecord
        {
            public void SetOne() { GH_AutocadBlockTableRecord v = null; if (Prompt_Singular(ref v) == GH_GetterResult.success) { SetPersistentData(v); ExpireSolution(true); } }
        }

        [Fact]
        public void BlockDefinition_NameOrListChoiceBecomesData_ChangeInBlockOrNestedBlockExpires()
        {
            var knob = AddRecord(Db.BlockTableId, new BlockTableRecord { Name = "Knob" });
            var door = AddRecord(Db.BlockTableId, new BlockTableRecord { Name = "Door" });
            Add(new BlockReference(Point3d.Origin, knob), door);
            var p = Place(new BlockParam());
            string[] Names() { _gh.NewSolution(false); return p.VolatileData.AllData(true).Select(g => ((GH_AutocadBlockTableRecord)g).Value.Name).ToArray(); }

            Ed.QueueString("Window");
            p.SetOne();
            Assert.Empty(Names());
            var menu = new ContextMenuStrip();
            p.AppendMenuItems(menu);
            // Single fails if the block-definition item is missing or appears twice. The list box
            // sits as the first entry of its drop-down.
            var list = (ListBox)((ToolStripControlHost)menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "设置块定义").DropDown.Items[0]).Control;
            // The list follows the block table order: Knob, then Door.
            Assert.Equal(new[] { "Knob", "Door" }, list.Items.Cast<object>().Select(i => i.ToString()));
            // Each selection in the list becomes data at once, with no menu click.
            list.SetSelected(0, true);
            list.SetSelected(1, true);
            Assert.Equal(new[] { "Knob", "Door" }, Names());
            // Lower case still finds "Door", so names are matched without regard to case. Set one
            // replaces both earlier items.
            Ed.QueueString("door");
            p.SetOne();
            Assert.Equal(new[] { "Door" }, Names());

            Add(new Line(Point3d.Origin, new Point3d(1, 0, 0)), door);
            Assert.Equal(GH_SolutionPhase.Blank, p.Phase);
            // A solution is run first, so the parameter is Collected before the model-space edit.
            // That edit must leave it that way.
            Names();
            Add(new Line(Point3d.Origin, new Point3d(1, 0, 0)));
            Assert.Equal(GH_SolutionPhase.Collected, p.Phase);
            // Nestings are known once the block has been converted, as a component showing it does.
            AutocadRhinoBlockBridge.ToGHInstanceReference(new AutocadBlockTableRecordWrapper(Get<BlockTableRecord>(door)));
            // Knob sits inside Door, so this edit counts as a change in the chosen block.
            Add(new Line(Point3d.Origin, new Point3d(0, 1, 0)), knob);
            Assert.Equal(GH_SolutionPhase.Blank, p.Phase);
        }

        [Fact]
        public void DocumentObjectParams_ExpireWhenTheirItemChangesOnly()
        {
            var layer = AddRecord(Db.LayerTableId, new LayerTableRecord { Name = "A-Wall" });
            var dict = Get<DBDictionary>(Db.NamedObjectsDictionaryId).GetAt("ACAD_LAYOUT");
            var line = Add(new Line(Point3d.Origin, new Point3d(1, 0, 0)));
            var circle = Add(new Circle(Point3d.Origin, Vector3d.ZAxis, 1));
            var items = new (IGH_Param Param, IGH_Goo Item, Action<DBObject> Change, ObjectId Id)[]
            {
                (new Param_AutocadLayer(GH_ParamAccess.item), new GH_AutocadLayer(new AutocadLayerTableRecordWrapper(Get<LayerTableRecord>(layer))), o => ((LayerTableRecord)o).IsLocked = true, layer),
                (new Param_AutocadDictionary(GH_ParamAccess.item), new GH_AutocadDictionary(new AutocadDbObjectWrapper(Get<DBDictionary>(dict))), o => ((DBDictionary)o).SetAt("Xr", new Xrecord()), dict),
                (new Param_AutocadObject(GH_ParamAccess.item), new GH_AutocadObject(new AutocadEntityWrapper(Get<Line>(line))), o => ((Line)o).EndPoint = new Point3d(2, 0, 0), line),
                (new Param_AutocadObjectId(GH_ParamAccess.item), new GH_AutocadObjectId(new AutocadObjectIdWrapper(circle)), o => ((Circle)o).Radius = 2, circle),
            };
            foreach (var (p, item, _, _) in items)
            {
                var source = Place(new Param_GenericObject());
                source.SetPersistentData(item);
                Place(p).AddSource(source);
            }
            for (int changed = 0; changed < items.Length; changed++)
            {
                _gh.NewSolution(false);
                Edit(items[changed].Id, items[changed].Change);
                // Only the parameter holding the changed item may go Blank. Each change runs after
                // a fresh solution, so earlier expirations do not carry over.
                Assert.Equal(items.Select((x, i) => i == changed), items.Select(x => x.Param.Phase == GH_SolutionPhase.Blank));
            }
        }

        /// <summary>
        /// This gives the index of the first line on the first leader.
        /// </summary>
        static int LineOf(MLeader m) => (int)m.GetLeaderLineIndexes((int)m.GetLeaderIndexes()[0])[0];
        static Point3d Tip(MLeader m) => m.GetFirstVertex(LineOf(m));

        [Fact]
        public void Goo_CastsConvertsPreviewsBakesAndSavesByHandle()
        {
            var preview = new GrasshopperPreviewData(new RhinoConvertibleFactory(), false);
            var text = new GH_AutocadDBText(Get<DBText>(Add(new DBText { TextString = "门", Position = new Point3d(1, 2, 0), Height = 3 })));
            Assert.True(text.CastTo(out MText mtext) && mtext.Text == "门");
            Assert.True(text.CastTo(out GH_AutocadText asText) && asText.Value.Text == "门");
            Assert.True(text.CastTo(out Rhino.Geometry.TextEntity rhinoText) && rhinoText.PlainText == "门" && rhinoText.Plane.Origin == new Rhino.Geometry.Point3d(1, 2, 0));
            text.DrawAutocadPreview(preview);

            var legacy = new GH_AutocadLegacyLeader(Get<Leader>(AddLeader(Point3d.Origin, new Point3d(5, 5, 0))));
            Assert.True(legacy.CastTo(out GH_AutocadLeader asMLeader) && Tip(asMLeader.Value) == Point3d.Origin);
            Assert.True(legacy.CastTo(out MLeader mleader) && mleader.GetLastVertex(LineOf(mleader)) == new Point3d(5, 5, 0));
            legacy.DrawAutocadPreview(preview);

            var id = AddMLeader(new Point3d(1, 1, 0), new Point3d(9, 4, 0), "注");
            var entity = new GH_AutocadLeaderEntity(Get<MLeader>(id));
            Assert.True(entity.CastTo(out Rhino.Geometry.Leader rhinoLeader) && rhinoLeader.Points3D.Last() == new Rhino.Geometry.Point3d(9, 4, 0));
            Assert.True(entity.CastTo(out GH_Leader ghLeader) && ghLeader.Value.PlainText == "注");
            entity.DrawAutocadPreview(preview);
            // These are the totals over all three previews.
            Assert.Equal((1, 2), (preview.Texts.Count, preview.Wires.Count));

            var tm = new AutocadDocument(Acad.DocumentManager.MdiActiveDocument).CreateTransactionManager();
            var baked = tm.PerformTask(() => entity.BakeToAutocad(tm, null, new BakeSettings("0", null, null))).Single().Unwrap();
            // Baking makes a new multileader rather than reusing the source. The count below is
            // the original plus the baked one.
            Assert.NotEqual(id, baked);
            Assert.Equal(new Point3d(1, 1, 0), Tip(Get<MLeader>(baked)));
            Assert.Equal(2, Get<BlockTableRecord>(Db.CurrentSpaceId).Cast<ObjectId>().Count(i => Get<DBObject>(i) is MLeader));

            var chunk = new GH_Chunk();
            entity.Write(chunk);
            var read = new GH_AutocadLeaderEntity();
            read.Read(chunk);
            Assert.Equal(id.Handle.ToString(), read.Reference.GetSerializedValue());
            // The leader read back by handle resolves to the same object that is open in the
            // drawing.
            Assert.Same(Get<MLeader>(id), read.MLeaderValue);
        }

        [Fact]
        public void Baking_BlockWithAttributes_LeaderAsMLeader_DimensionWithDrawingStyle_SettingsWin()
        {
            var tag = AddRecord(Db.BlockTableId, new BlockTableRecord { Name = "Tag" });
            Add(new AttributeDefinition { Tag = "NO", TextString = "1", Position = new Point3d(1, 0, 0) }, tag);
            Add(new Line(Point3d.Origin, new Point3d(2, 0, 0)), tag);
            var source = Get<BlockReference>(Add(new BlockReference(new Point3d(100, 50, 0), tag) { Rotation = Math.PI / 2 }));
            var style = AddRecord(Db.DimStyleTableId, new DimStyleTableRecord { Name = "GNX" });
            // The drawing's current dimension style is what the baked dimension is expected to
            // carry.
            Db.Dimstyle = style;
            var warnings = new List<string>();
            // The layer already in the first settings wins. The "Other" given on the port is
            // dropped, with exactly one warning naming it.
            var settings = BakeSettingsMerger.Merge(new BakeSettings("Bake", null, null), "Other", null, null, warnings.Add);
            Assert.Equal("Bake", settings.LayerName);
            Assert.Contains("端口“Other”被忽略", warnings.Single());

            var leader = Rhino.Geometry.Leader.Create("注", Rhino.Geometry.Plane.WorldXY, null, new[] { new Rhino.Geometry.Point3d(0, 0, 0), new Rhino.Geometry.Point3d(6, 4, 0) });
            var dimension = Rhino.Geometry.LinearDimension.Create(Rhino.Geometry.AnnotationType.Aligned, null, Rhino.Geometry.Plane.WorldXY, Rhino.Geometry.Vector3d.XAxis,
                new Rhino.Geometry.Point3d(0, 0, 0), new Rhino.Geometry.Point3d(10, 0, 0), new Rhino.Geometry.Point3d(5, 3, 0), 0);
            var bakeables = new IAutocadBakeable[]
            {
                BakableInstanceReference.Create((GH_InstanceReference)new GooConverter().CreateGoo(new AutocadBlockReferenceWrapper(source))),
                new BakableRhinoConverter(new RhinoConvertibleLeader(leader)),
                new BakableRhinoConverter(new RhinoConvertibleDimension(dimension)),
            };
            // The framework's bake: one transaction on the active drawing, the layer made sure of, then each bakeable.
            var tm = new AutocadDocument(Acad.DocumentManager.MdiActiveDocument).CreateTransactionManager();
            // The layer is made sure of inside the same task, before any bakeable puts an entity
            // on it.
            var ids = tm.PerformTask(() => { BakeSettingsMerger.EnsureLayer(tm, settings.LayerName); return bakeables.SelectMany(b => b.BakeToAutocad(tm, null, settings)).ToList(); });

            var baked = ids.Select(i => Get<Entity>(i.Unwrap())).ToArray();
            Assert.True(Get<LayerTable>(Db.LayerTableId).Has("Bake"));
            Assert.All(baked, e => Assert.Equal("Bake", e.Layer));
            var reference = (BlockReference)baked[0];
            Assert.Equal(source.BlockTransform, reference.BlockTransform);
            var attribute = Get<AttributeReference>(reference.AttributeCollection[0]);
            Assert.Equal(("NO", "1"), (attribute.Tag, attribute.TextString));
            // The block is rotated a quarter turn about (100, 50, 0), so the attribute defined at
            // (1, 0, 0) lands at (100, 51, 0). IsEqualTo allows for rounding in the rotation.
            Assert.True(new Point3d(100, 51, 0).IsEqualTo(attribute.Position));
            Assert.Equal(new Point3d(6, 4, 0), ((MLeader)baked[1]).GetLastVertex(LineOf((MLeader)baked[1])));
            Assert.Equal(style, ((Autodesk.AutoCAD.DatabaseServices.Dimension)baked[2]).DimensionStyle);
        }

        [Fact]
        public void SelectionRules_TypeFilterCountsItsTypeOnly_MeshParamRefusesPolylinesTheFilterLetsThrough()
        {
            var filter = new EntityTypeFilter("MULTILEADER", typeof(MLeader));
            bool Affects(ObjectId id) { var c = new AutocadDocumentChange(); c.Add(Get<DBObject>(id), AutocadChangeKind.Modified); return filter.IsAffectedByChange(c); }
            // The filter is for MULTILEADER, so a change to a legacy leader must not count.
            Assert.False(Affects(AddLeader(Point3d.Origin, new Point3d(1, 1, 0))));
            Assert.True(Affects(AddMLeader(Point3d.Origin, new Point3d(1, 1, 0), "x")));

            var polyline = Add(new Polyline3d());
            var mesh = Add(new PolyFaceMesh());
            var p = Place(new Param_AutocadMesh());
            Ed.QueueSelection(polyline, mesh);
            Menu(p, "设置多个");
            // The selection filter lets the 3D polyline through together with the mesh, so the
            // parameter itself has to drop it.
            Assert.Equal(Handles(mesh), Handles(p));
        }

        [Fact]
        public void NullSlots_ReferenceErasedBeforeReading_IsKeptAsNullSlot_UndoFillsItFromTheActiveDrawing()
        {
            // Another open drawing, listed before the active one, holds a text under the same handle.
            Acad.DocumentManager.MdiActiveDocument = new Document();
            var other = Add(new DBText { TextString = "别的" });
            Acad.DocumentManager.MdiActiveDocument = new Document();
            var text = Add(new DBText { TextString = "门" });
            // Both drawings are fresh, so their first texts share a handle. Resolving by handle
            // has to look only in the active drawing, or the text from the other drawing would
            // fill the slot.
            Assert.Equal(other.Handle, text.Handle);
            var p = Place(new Param_AutocadText());
            Ed.QueueSelection(text);
            Menu(p, "设置一个");
            var chunk = new GH_Chunk();
            p.Write(chunk);
            _gh.RemoveObject(p, false);

            Edit(text, o => o.Erase());
            var read = new Param_AutocadText();
            read.Read(chunk);
            Place(read);
            // The text was erased before reading, so the slot is read as null rather than matched
            // to the text with the same handle in the other drawing.
            Assert.Null(read.PersistentData.AllData(false).Single());
            var again = new GH_Chunk();
            read.Write(again);
            // Writing again must keep the handle of the null slot, or a second save would lose the
            // reference for good.
            Assert.Equal(text.Handle.ToString(), again.FindChunk("GartaNexNullSlot", 0).GetString("Handle"));

            Edit(text, o => o.Erase(false));
            Settle();
            Assert.Equal("门", read.PersistentData.AllData(true).Single().Value.Text);
        }

        [Fact]
        public void DocumentSwitch_InvalidatedReferencesComeBackByHandle_ErasedOneOnceUnerased()
        {
            var a = Add(new Line(Point3d.Origin, new Point3d(1, 0, 0)));
            var b = Add(new Line(Point3d.Origin, new Point3d(0, 1, 0)));
            AddRecord(Db.BlockTableId, new BlockTableRecord { Name = "Door" });
            var curves = Place(new Param_AutocadCurve());
            Ed.QueueSelection(a, b);
            Menu(curves, "设置多个");
            var blocks = Place(new BlockParam());
            Ed.QueueString("Door");
            blocks.SetOne();
            Edit(b, o => o.Erase());

            var parameters = new IReferenceParam[] { curves, blocks };
            foreach (var p in parameters) p.InvalidateAllReferences();
            // After invalidation every slot is null, including the block chosen by name.
            Assert.All(curves.PersistentData.AllData(false).Concat<IGH_Goo>(blocks.PersistentData.AllData(false)), Assert.Null);
            Assert.All(parameters, p => Assert.True(p.RestoreReferencesAfterDocumentActivated()));
            _gh.NewSolution(false);
            // The erased line stays a null slot, and the other comes back by handle.
            Assert.Equal(new[] { a.Handle.ToString(), null }, Handles(curves));
            Assert.Equal("Door", blocks.PersistentData.AllData(true).Single().Value.Name);

            Edit(b, o => o.Erase(false));
            _gh.NewSolution(false);
            Assert.Equal(Handles(a, b), Handles(curves));
        }

        [Fact]
        public void BlockChangeMatcher_EntityOfAListedBlockOrOfNoDrawingTouches_OthersDoNot()
        {
            var door = AddRecord(Db.BlockTableId, new BlockTableRecord { Name = "Door" });
            var inDoor = Get<Line>(Add(new Line(Point3d.Origin, new Point3d(1, 0, 0)), door));
            var inModel = Get<Line>(Add(new Line(Point3d.Origin, new Point3d(1, 0, 0))));
            bool Touches(Entity e, params ObjectId[] records)
            {
                var change = new AutocadDocumentChange();
                change.Add(e, AutocadChangeKind.Modified);
                return BlockDefinitionChangeMatcher.TouchesBlockContent(change, true, records);
            }
            Assert.False(Touches(inDoor));
            Assert.True(Touches(inDoor, door));
            // A model-space entity does not touch a listed block.
            Assert.False(Touches(inModel, door));
            // A line that was never added to a drawing has no owner, and it is counted as
            // touching.
            Assert.True(Touches(new Line(), door));
        }
    }
}
