using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GartaNex.Components;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;
using Xunit;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace GartaNex.Tests
{
    /// <summary>GartaNex.Components loaded by the Grasshopper stand-in, its components solved on a fresh drawing.</summary>
    public class ComponentTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own Grasshopper
        /// document.
        /// </summary>
        readonly GH_Document _gh = new GH_Document();
        Database Db => Acad.DocumentManager.MdiActiveDocument.Database;

        /// <summary>
        /// Each test starts from the loaded library, a new active drawing, a new Rhino document and
        /// four layers with ACI colours.
        /// </summary>
        public ComponentTests()
        {
            Instances.ComponentServer.LoadLibrary(typeof(VelmeRaInfo).Assembly);
            Acad.DocumentManager.MdiActiveDocument = new Document();
            Rhino.RhinoDoc.ActiveDoc = Rhino.RhinoDoc.Create(null);
            // A-Wall at ACI 1 is read back as pure red by LayerInfo. The wildcard "A*" matches
            // A-Wall and A-Door but not Wall.
            foreach (var (name, aci) in new[] { ("A-Wall", (short)1), ("A-Door", (short)3), ("Wall", (short)5), ("Defpoints", (short)7) }) AddLayer(name, aci);
        }

        /// <summary>
        /// Every layer gets the continuous linetype, which LayerInfo reports as "Continuous".
        /// </summary>
        ObjectId AddLayer(string name, short aci) => Write(Db.LayerTableId, o => ((LayerTable)o).Add(new LayerTableRecord
        { Name = name, Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, aci), LinetypeObjectId = Db.ContinuousLinetype }));
        /// <summary>
        /// The layer is set before the entity is appended. The owner defaults to model space, and a
        /// block record can be passed to fill a definition.
        /// </summary>
        ObjectId Add(Entity e, string layer, ObjectId? owner = null) { e.Layer = layer; return Write(owner ?? ModelSpace, o => ((BlockTableRecord)o).AppendEntity(e)); }
        ObjectId AddBlock(string name) => Write(Db.BlockTableId, o => ((BlockTable)o).Add(new BlockTableRecord { Name = name }));
        ObjectId ModelSpace => Read(Db.BlockTableId, o => ((BlockTable)o)[BlockTableRecord.ModelSpace]);
        /// <summary>
        /// The result of f is taken inside the transaction, before it commits.
        /// </summary>
        T Read<T>(ObjectId id, Func<DBObject, T> f) { using (var tr = Db.TransactionManager.StartTransaction()) { var r = f(tr.GetObject(id, OpenMode.ForRead)); tr.Commit(); return r; } }
        /// <summary>
        /// The add delegate must return the id of the object it appended. That object is registered
        /// as newly created so the commit keeps it.
        /// </summary>
        ObjectId Write(ObjectId ownerId, Func<DBObject, ObjectId> add)
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var id = add(tr.GetObject(ownerId, OpenMode.ForWrite));
                tr.AddNewlyCreatedDBObject(id.GetObject(OpenMode.ForRead), true);
                tr.Commit();
                return id;
            }
        }
        /// <summary>
        /// Returns null for a missing layer, so tests can check that a rename removed the old name
        /// or that nothing was created.
        /// </summary>
        LayerTableRecord Layer(string name) => Read(Db.LayerTableId, o => ((LayerTable)o).Has(name) ? (LayerTableRecord)((LayerTable)o)[name].GetObject(OpenMode.ForRead) : null);

        /// <summary>
        /// Creating through the proxy's GUID tests the component the library registered, not a type
        /// the test names.
        /// </summary>
        T Place<T>(string guid) where T : class, IGH_DocumentObject
        {
            var o = (T)Instances.ComponentServer.FindObjectProxy(new Guid(guid)).CreateInstance();
            _gh.AddObject(o, false);
            return o;
        }
        /// <summary>
        /// Replaces the input's persistent data, and clears it when no values are given. The input
        /// is only expired; the next solution computes it.
        /// </summary>
        static void Set<TGoo>(IGH_Component c, int input, params object[] values) where TGoo : class, IGH_Goo
        { ((GH_PersistentParam<TGoo>)c.Params.Input[input]).SetPersistentData(values); c.ExpireSolution(false); }
        /// <summary>
        /// Runs a new solution before reading, so each call sees every input set since the last
        /// one. Data from all branches is flattened and nulls are skipped.
        /// </summary>
        T[] Out<T>(IGH_Component c, int output) { _gh.NewSolution(false); return c.Params.Output[output].VolatileData.AllData(true).OfType<T>().ToArray(); }
        /// <summary>
        /// First throws when no item has exactly this text, so a renamed menu item fails the test.
        /// </summary>
        static void Menu(IGH_DocumentObject o, string text)
        {
            var menu = new ToolStripDropDown();
            o.AppendMenuItems(menu);
            menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text).PerformClick();
        }
        /// <summary>
        /// A mouse-down at the centre of r, with no canvas passed.
        /// </summary>
        static void Click(IGH_Attributes a, RectangleF r) => a.RespondToMouseDown(null, new GH_CanvasMouseEvent(new PointF(r.X + r.Width / 2, r.Y + r.Height / 2)));
        // A false→true edge on the component's trigger input.
        void Edge(IGH_Component c, int input) { Set<GH_Boolean>(c, input, false); _gh.NewSolution(false); Set<GH_Boolean>(c, input, true); _gh.NewSolution(false); }

        [Fact]
        public void Loading_RegistersGooAndListsComponents_UnstableExposureSwitches()
        {
            // The proxy is fetched once, so both exposure switches are checked on the same object.
            var meshProxy = Instances.ComponentServer.FindObjectProxy(new Guid("3ED9AB3A-4524-5DEF-98FA-AD9BEA1095D7"));
            Assert.Contains(Instances.ComponentServer.Libraries, l => l.Name == "野猪CAD组件");
            Assert.Equal("野猪CAD", Instances.ComponentServer.FindObjectProxy(new Guid("C8C6508F-7C0B-52AB-9628-952A8D38E6BC")).Desc.Category);
            Assert.Contains(Instances.ComponentServer.ObjectProxies, p => p.Desc.Name == "CAD文字" && p.Exposure == GH_Exposure.primary);
            Assert.IsType<Param_BakeSettings>(Instances.ComponentServer.FindObjectProxy(new Guid("77D47184-2E07-5BCF-8187-2843912408FF")).CreateInstance());
            var text = Add(new DBText { TextString = "t" }, "0");
            Assert.IsType<GH_AutocadDBText>(GooTypeRegistry.Instance.CreateGeometryGoo(new AutocadEntityWrapper(Read(text, o => (Entity)o))));

            GartaNexUnstableComponents.Apply(true);
            Assert.Equal(GH_Exposure.primary, meshProxy.Exposure);
            GartaNexUnstableComponents.Apply(false);
            Assert.Equal(GH_Exposure.obscure, meshProxy.Exposure);

            // GartaNex.ini beside the library, read once per process (the cache is cleared as a new process starts without it).
            string ini = Path.Combine(Path.GetDirectoryName(typeof(VelmeRaInfo).Assembly.Location), "GartaNex.ini");
            // Any existing ini is kept so the finally block can restore it; otherwise the file is
            // deleted.
            string before = File.Exists(ini) ? File.ReadAllText(ini) : null;
            // The exposure is cached in a static field. Clearing it forces the next read to load
            // the ini again.
            var cache = typeof(GartaNexExposure).GetField("_visible", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                // The second line also checks that spaces around '=', quotes and letter case in
                // the value are accepted.
                foreach (var (line, exposure) in new[] { ("UnstableComponentsVisible=false", GH_Exposure.hidden), ("UnstableComponentsVisible = \"True\"", GH_Exposure.primary) })
                {
                    File.WriteAllText(ini, line); cache.SetValue(null, null);
                    // Read from the ini, false gives hidden, while Apply(false) gives obscure.
                    Assert.Equal(exposure, new ConvertFromAutoCadMeshComponent().Exposure);
                }
            }
            finally { if (before != null) File.WriteAllText(ini, before); else File.Delete(ini); cache.SetValue(null, null); }
        }

        [Fact]
        public void LayerInfo_GivesNameColourLinetypeAndLock()
        {
            var c = Place<GH_Component>("C8C6508F-7C0B-52AB-9628-952A8D38E6BC");
            // A lower-case name still finds the layer, and the output gives the stored spelling.
            Set<GH_String>(c, 0, "a-wall");
            Assert.Equal("A-Wall", Out<GH_String>(c, 0).Single().Value);
            Assert.Equal(Color.FromArgb(255, 0, 0).ToArgb(), Out<GH_Colour>(c, 1).Single().Value.ToArgb());
            Assert.Equal("Continuous", ((AutocadLinetypeTableRecordWrapper)Out<GH_AutocadLineType>(c, 2).Single().Value).Name);
            Assert.False(Out<GH_Boolean>(c, 3).Single().Value);
        }

        [Fact]
        public void CreateLayer_RunsOnButtonOrRisingEdge_WarnsOnExistingAndEmptyName()
        {
            var c = Place<CreateAutocadLayerComponent>("4EA427E5-6CC0-5754-B330-A7F11990BACA");
            Set<GH_String>(c, 1, "墙体"); Set<GH_Colour>(c, 2, Color.Red);
            // In button mode a solution alone creates nothing; only the click does.
            _gh.NewSolution(false);
            Assert.Null(Layer("墙体"));
            var attributes = (CanvasButtonComponentAttributes)c.Attributes;
            // ButtonBounds is computed by layout, so layout must run before the click.
            attributes.PerformLayout();
            Click(attributes, attributes.ButtonBounds);
            Assert.Equal(Color.Red.ToArgb(), Layer("墙体").Color.ColorValue.ToArgb());
            Assert.Equal("墙体", c.Params.Output[1].VolatileData.AllData(true).Single().ToString());

            // After this menu item the trigger is an input at index 4 instead of the canvas
            // button.
            Menu(c, "使用按钮");
            Assert.Equal("创建", c.Params.Input[4].Name);
            Edge(c, 4);
            // Creating a layer whose name already exists gives a warning.
            Assert.Contains("已存在同名的图层", c.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            // A name of only whitespace counts as empty.
            Set<GH_String>(c, 1, " ");
            Edge(c, 4);
            Assert.Contains("图层名称不能为空", c.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void ModifyLayer_RenamesRecoloursLocks_KeepsEmptyInputs_RefusesLayerZero()
        {
            var c = Place<SetAutocadLayerComponent>("6934DE4C-A27B-5E72-AEFC-791B522FF14C");
            Menu(c, "使用按钮");
            // Inputs: 0 is the layer to change, 1 the new name, 3 the colour, 4 the lock state, 5
            // the trigger.
            Set<GH_String>(c, 0, "A-Door"); Set<GH_String>(c, 1, "A-门"); Set<GH_Colour>(c, 3, Color.Blue); Set<GH_Boolean>(c, 4, true);
            Edge(c, 5);
            var layer = Layer("A-门");
            Assert.True(layer.IsLocked);
            Assert.Equal(Color.Blue.ToArgb(), layer.Color.ColorValue.ToArgb());
            Assert.Null(Layer("A-Door"));

            // Empty name and colour inputs leave those properties as they are; only the lock
            // changes.
            Set<GH_String>(c, 0, "A-门"); Set<GH_String>(c, 1); Set<GH_Colour>(c, 3); Set<GH_Boolean>(c, 4, false);
            Edge(c, 5);
            Assert.False(layer.IsLocked);
            Assert.Equal(Color.Blue.ToArgb(), layer.Color.ColorValue.ToArgb());

            // Layer 0 keeps its name and the component warns instead.
            Set<GH_String>(c, 0, "0"); Set<GH_String>(c, 1, "Zero");
            Edge(c, 5);
            Assert.NotNull(Layer("0"));
            Assert.Contains(c.RuntimeMessages(GH_RuntimeMessageLevel.Warning), m => m.Contains("保留图层"));
        }

        [Fact]
        public void ObjectsByLayer_MatchesByMode_FiltersTypes_ExpiresOnNewEntity()
        {
            Add(new Line(Point3d.Origin, new Point3d(10, 0, 0)), "A-Wall");
            Add(new DBText { TextString = "门" }, "A-Door");
            Add(new MText { Contents = "墙" }, "Wall");
            var c = Place<GetAutocadObjectsByLayerComponent>("3E8B7A1C-9F2D-4C5E-B6A3-8D1F7E2C4B59");
            Set<GH_String>(c, 1, "A*");
            // With "A*" only the line and the DBText match; the MText on Wall does not.
            Assert.Equal(2, Out<IGH_Goo>(c, 0).Length);
            Assert.Contains(c.RuntimeMessages(GH_RuntimeMessageLevel.Remark), m => m.Contains("曲线1 文本1"));

            var toggles = (ToggleButtonGroupComponentAttributes)c.Attributes;
            toggles.PerformLayout();
            // Button 2 filters curves. The second click turns it back on for the checks below.
            Click(toggles, toggles.ButtonBounds[2]);   // 曲线 off
            Assert.IsType<GH_AutocadDBText>(Out<IGH_Goo>(c, 0).Single());
            Click(toggles, toggles.ButtonBounds[2]);

            // Exact matching ignores case, so "wall" finds Wall and not A-Wall.
            Menu(c, "精确匹配"); Set<GH_String>(c, 1, "wall");
            Assert.IsType<GH_AutocadText>(Out<IGH_Goo>(c, 0).Single());
            Menu(c, "正则表达式"); Set<GH_String>(c, 1, "^A-(Wall|Door)$");
            Assert.Equal(2, Out<IGH_Goo>(c, 0).Length);

            // Adding an entity to a matched layer expires the component without solving it (Blank
            // phase). The next solution returns line, circle and DBText.
            Add(new Circle(Point3d.Origin, Vector3d.ZAxis, 2), "A-Wall");
            Assert.Equal(GH_SolutionPhase.Blank, c.Phase);
            Assert.Equal(3, Out<IGH_Goo>(c, 0).Length);

            Menu(c, "通配符"); Set<GH_String>(c, 1, "X*");
            Assert.Empty(Out<IGH_Goo>(c, 0));
            // No matching layer and a blank name give two different warnings, each with empty
            // output.
            Assert.Contains("没有匹配到任何图层", c.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
            Set<GH_String>(c, 1, " ");
            Assert.Empty(Out<IGH_Goo>(c, 0));
            Assert.Contains("请提供至少一个图层名称", c.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        }

        [Fact]
        public void ObjectsByLayer_AutoRefreshSolvesAgainOnceTheChangeIsCommitted()
        {
            var c = Place<GetAutocadObjectsByLayerComponent>("3E8B7A1C-9F2D-4C5E-B6A3-8D1F7E2C4B59");
            Set<GH_String>(c, 1, "A*");
            Assert.Empty(Out<IGH_Goo>(c, 0));
            // The line is added only after auto-refresh is on. The solve happens at idle, without
            // NewSolution, once the write has committed.
            Menu(c, "CAD 变化时自动刷新");
            Add(new Line(Point3d.Origin, new Point3d(10, 0, 0)), "A-Wall");
            Acad.RaiseIdle();
            Assert.Equal(GH_SolutionPhase.Computed, c.Phase);
            Assert.IsType<GH_AutocadNativeCurve>(c.Params.Output[0].VolatileData.AllData(true).Single());
        }

        [Fact]
        public void ExtractBlock_DefinitionGivesItsGeometry_InstanceGivesItTransformed()
        {
            // Door holds a line, a text and a Knob reference at (5,10). Door itself is placed at
            // (100,0).
            var knob = AddBlock("Knob");
            Add(new Line(Point3d.Origin, new Point3d(1, 0, 0)), "0", knob);
            var door = AddBlock("Door");
            Add(new Line(Point3d.Origin, new Point3d(0, 20, 0)), "0", door);
            Add(new DBText { TextString = "D1", Position = new Point3d(1, 1, 0) }, "0", door);
            Add(new BlockReference(new Point3d(5, 10, 0), knob), "0", door);
            var reference = Add(new BlockReference(new Point3d(100, 0, 0), door), "0");
            var c = Place<GH_Component>("036B79B5-9B31-5156-92A0-78EF225D07EA");

            Set<IGH_Goo>(c, 0, new GH_AutocadBlockTableRecord(Read(door, o => new AutocadBlockTableRecordWrapper((BlockTableRecord)o))));
            var local = Out<IGH_GeometricGoo>(c, 0);
            Assert.Equal(3, local.Length);
            // From the definition the nested Knob stays an instance reference. Its box minimum is
            // the insertion point (5,10), because Knob's line starts at its origin.
            Assert.Equal(new Rhino.Geometry.Point3d(5, 10, 0), ((GH_InstanceReference)local[2]).Boundingbox.Min);

            Set<IGH_Goo>(c, 0, new GooConverter().CreateGoo(new AutocadDbObjectWrapper(Read(reference, o => o))));
            var placed = Out<IGH_GeometricGoo>(c, 0);
            // From the instance the nested Knob comes out as a curve. Everything is moved by
            // (100,0): the door line ends at (100,20) and the knob line starts at (105,10).
            Assert.Equal(new[] { "Curve", "Text", "Curve" }, placed.Select(g => g.TypeName));
            Assert.Equal(new Rhino.Geometry.Point3d(100, 20, 0), placed[0].Boundingbox.Max);
            Assert.Equal(new Rhino.Geometry.Point3d(105, 10, 0), placed[2].Boundingbox.Min);
        }

        [Fact]
        public void MeshFromCad_PolyFaceMeshGivesSameVerticesAndFaces()
        {
            var id = Add(new PolyFaceMesh(), "0");
            // Vertices and the face are appended in separate writes after the mesh is in the
            // drawing. FaceRecord indices start at 1, so (1,2,3,4) is one quad over all four
            // vertices.
            Write(id, o => ((PolyFaceMesh)o).AppendVertex(new PolyFaceMeshVertex(new Point3d(0, 0, 0))));
            Write(id, o => ((PolyFaceMesh)o).AppendVertex(new PolyFaceMeshVertex(new Point3d(4, 0, 0))));
            Write(id, o => ((PolyFaceMesh)o).AppendVertex(new PolyFaceMeshVertex(new Point3d(4, 4, 1))));
            Write(id, o => ((PolyFaceMesh)o).AppendVertex(new PolyFaceMeshVertex(new Point3d(0, 4, 0))));
            Write(id, o => ((PolyFaceMesh)o).AppendFaceRecord(new FaceRecord(1, 2, 3, 4)));
            var c = Place<GH_Component>("3ED9AB3A-4524-5DEF-98FA-AD9BEA1095D7");
            ((Param_AutocadMesh)c.Params.Input[0]).SetPersistentData(GH_AutocadMesh.CreateFromEntity(new AutocadEntityWrapper(Read(id, o => (Entity)o))));

            var mesh = Out<GH_Mesh>(c, 0).Single().Value;
            Assert.Equal(4, mesh.Vertices.Count);
            Assert.Equal(4f, mesh.Vertices[2].Y);
            Assert.Equal(1f, mesh.Vertices[2].Z);
            Assert.Equal(1, mesh.Faces.Count);
            Assert.True(mesh.Faces.GetFace(0).IsQuad);
        }

        [Fact]
        public void TextFromCad_DbTextAndMTextGiveRhinoTexts()
        {
            // Height and insertion point are expected back unchanged.
            var db = Add(new DBText { TextString = "门", Position = new Point3d(1, 2, 0), Height = 3 }, "0");
            var mt = Add(new MText { Contents = "墙体说明", Location = new Point3d(20, 20, 0), TextHeight = 2 }, "0");
            var c = Place<GH_Component>("6D107B71-C28D-5E3F-93B2-7FF7A631AB0F");
            Set<IGH_Goo>(c, 0, new GH_AutocadDBText(Read(db, o => (DBText)o)), new GH_AutocadText(Read(mt, o => (MText)o)));

            var texts = Out<GH_TextEntity>(c, 0).Select(t => t.Value).ToArray();
            Assert.Equal(new[] { "门", "墙体说明" }, texts.Select(t => t.PlainText));
            Assert.Equal(new[] { 3.0, 2.0 }, texts.Select(t => t.TextHeight));
            Assert.Equal(new Rhino.Geometry.Point3d(1, 2, 0), texts[0].Plane.Origin);
            Assert.Equal(new Rhino.Geometry.Point3d(20, 20, 0), texts[1].Plane.Origin);
        }

        [Fact]
        public void ValueLists_OfferTheirItemsAndOutputTheSelectedOne()
        {
            var dxf = Place<GH_ValueList>("D103DCA4-3B7B-5959-99B1-12CDB2186BCC");
            var filter = Place<GH_ValueList>("DD5393EB-9970-5D5F-94C1-9DBE468750AB");
            // With nothing selected, the type list outputs its first item, "Point".
            Assert.Equal(12, filter.ListItems.Count);
            Assert.Contains(dxf.ListItems, i => i.Name == "图层名" && i.Expression == "8");
            _gh.NewSolution(false);
            Assert.Equal("Point", filter.VolatileData.AllData(true).Single().ToString());

            filter.SelectItem(filter.ListItems.FindIndex(i => i.Name == "曲线"));
            dxf.SelectItem(dxf.ListItems.FindIndex(i => i.Name == "图层名"));
            _gh.NewSolution(false);
            Assert.Equal("Curve", filter.VolatileData.AllData(true).Single().ToString());
            // The layer-name item outputs DXF group code 8 as a number.
            Assert.Equal(8.0, ((GH_Number)dxf.VolatileData.AllData(true).Single()).Value);
        }
    }
}
