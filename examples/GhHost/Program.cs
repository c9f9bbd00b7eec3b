// Stands in for Grasshopper's part of the start: loading the GartaNex.Components library, a document with its components, a solve;
// then the framework's part after it: the preview of each object and a bake of the outputs into model space.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using GartaNex.Components;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcColor = Autodesk.AutoCAD.Colors.Color;
using AcColorMethod = Autodesk.AutoCAD.Colors.ColorMethod;

namespace GhHost
{
    static class Program
    {
        static readonly GH_Document Gh = new GH_Document();
        /// <summary>
        /// Db is looked up on every use, so it always follows the active document.
        /// </summary>
        static Database Db => Acad.DocumentManager.MdiActiveDocument.Database;

        [STAThread]
        static void Main()
        {
            // Grasshopper loads the library beside it; VelmeRaInfo's constructor registers the goo types.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GartaNex.Components.dll");
            int added = Instances.ComponentServer.LoadLibrary(path);
            var proxies = Instances.ComponentServer.ObjectProxies;
            Console.WriteLine($"Loaded {Path.GetFileName(path)}: {added} objects, libraries: {string.Join(", ", Instances.ComponentServer.Libraries.Select(l => l.Name))}");
            Console.WriteLine($"  components: {proxies.Count(p => typeof(IGH_Component).IsAssignableFrom(p.Type))}, parameters: {proxies.Count(p => typeof(IGH_Param).IsAssignableFrom(p.Type))}");
            foreach (var p in proxies) Console.WriteLine($"  {p.Desc.Category}/{p.Desc.SubCategory}  {p.Desc.Name} ({p.Desc.NickName})  {p.Exposure}");
            Rhino.RhinoDoc.ActiveDoc = Rhino.RhinoDoc.Create(null);

            // The active drawing: layers, texts, a polyline, a mesh and a block with a reference to it.
            foreach (var (name, aci) in new[] { ("A-Wall", (short)1), ("A-Door", (short)3), ("Wall", (short)5) }) AddLayer(name, aci);
            var pl = new Polyline();
            // Vertices go in at indexes 0, 1 and 2 with zero bulge and width: an open polyline of
            // two straight segments, 30 then 20 long.
            pl.AddVertexAt(0, new Point2d(0, 0), 0, 0, 0); pl.AddVertexAt(1, new Point2d(30, 0), 0, 0, 0); pl.AddVertexAt(2, new Point2d(30, 20), 0, 0, 0);
            Add(pl, "A-Wall");
            var dbText = Add(new DBText { TextString = "门", Position = new Point3d(1, 2, 0), Height = 3 }, "A-Door");
            var mText = Add(new MText { Contents = "墙体说明", Location = new Point3d(20, 20, 0), TextHeight = 2 }, "Wall");
            var mesh = Add(new PolyFaceMesh(), "0");
            // The mesh is already in model space before its vertices are appended, since each
            // Write opens it for write and registers the new vertex with the transaction.
            foreach (var v in new[] { new Point3d(0, 0, 0), new Point3d(4, 0, 0), new Point3d(4, 4, 1), new Point3d(0, 4, 0) })
                Write(mesh, o => ((PolyFaceMesh)o).AppendVertex(new PolyFaceMeshVertex(v)));
            // Face record indexes are 1-based: 1,2,3,4 is the quad over all four vertices.
            Write(mesh, o => ((PolyFaceMesh)o).AppendFaceRecord(new FaceRecord(1, 2, 3, 4)));
            var knob = AddBlock("Knob");
            Add(new Line(Point3d.Origin, new Point3d(1, 0, 0)), "0", knob);
            var door = AddBlock("Door");
            Add(new Line(Point3d.Origin, new Point3d(0, 20, 0)), "0", door);
            Add(new DBText { TextString = "D1", Position = new Point3d(1, 1, 0), Height = 1 }, "0", door);
            // Door holds a reference to Knob, so Knob must exist first. The reference sits inside
            // Door at (5,10), nesting one block in the other.
            Add(new BlockReference(new Point3d(5, 10, 0), knob), "0", door);
            var doorRef = Add(new BlockReference(new Point3d(100, 0, 0), door), "A-Door");
            var hatch = new Hatch { PatternName = "ANSI31" };
            // Null bulges give straight edges: a 10 by 10 square from (40,0) to (50,10).
            hatch.AppendLoop(HatchLoopTypes.External, new Point2dCollection { new Point2d(40, 0), new Point2d(50, 0), new Point2d(50, 10), new Point2d(40, 10) }, null);
            Add(hatch, "A-Wall");
            // AutoCAD's own pattern file, on a support path.
            string support = Path.Combine(Path.GetTempPath(), "ghhost-support");
            Directory.CreateDirectory(support);
            // One pattern line: lines at 45 degrees through the origin, 3.175 apart.
            File.WriteAllText(Path.Combine(support, "acadiso.pat"), "*ANSI31, ANSI Iron, Brick, Stone masonry\n45, 0,0, 0,3.175\n");
            HostApplicationServices.Current.SupportPaths.Add(support);

            // The components on a Grasshopper document, with their inputs.
            var create = Place<IGH_Component>("创建CAD图层");
            Menu(create, "使用按钮");                        // the 创建 input instead of the canvas button
            Set<GH_String>(create, 1, "墙体"); Set<GH_Colour>(create, 2, Color.Red); Set<GH_Boolean>(create, 4, false);
            var info = Place<IGH_Component>("读取图层信息");
            info.Params.Input[0].AddSource(create.Params.Output[1]);   // the created layer's name
            var byLayer = Place<IGH_Component>("读取图层物件");
            Set<GH_String>(byLayer, 1, "A*");
            var block = Place<IGH_Component>("提取块几何");
            Set<IGH_Goo>(block, 0, new GH_AutocadBlockTableRecord(Read(door, o => new AutocadBlockTableRecordWrapper((BlockTableRecord)o))),
                new GooConverter().CreateGoo(new AutocadDbObjectWrapper(Read(doorRef, o => o))));
            var fromMesh = Place<IGH_Component>("从CAD网格");
            Set<GH_AutocadMesh>(fromMesh, 0, GH_AutocadMesh.CreateFromEntity(new AutocadEntityWrapper(Read(mesh, o => (Entity)o))));
            var fromText = Place<IGH_Component>("从CAD文字");
            Set<IGH_Goo>(fromText, 0, new GH_AutocadDBText(Read(dbText, o => (DBText)o)), new GH_AutocadText(Read(mText, o => (MText)o)));
            var dxf = Place<GH_ValueList>("DXF组码");
            // Items are picked by display name; FindIndex gives -1 when the name is absent.
            dxf.SelectItem(dxf.ListItems.FindIndex(i => i.Name == "图层名"));
            var filter = Place<GH_ValueList>("CAD几何过滤器类型");
            filter.SelectItem(filter.ListItems.FindIndex(i => i.Name == "曲线"));

            // Two solves: 创建 goes false → true between them, so the layer is created on the second.
            Gh.NewSolution(false);
            // Set expires the component, so the next solve recomputes it with the new value.
            Set<GH_Boolean>(create, 4, true);
            // With false, only expired objects solve again; the rest keep their data.
            Gh.NewSolution(false);
            // AutoCAD goes idle: drawing changes made during the solve (the new layer) expire their readers, which solve again.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.RaiseIdle();
            Gh.NewSolution(false);

            Console.WriteLine();
            // ToArray runs inside Read's transaction. A lazy Select would read the layer records
            // after the transaction has ended.
            Console.WriteLine("Layers in the drawing: " + string.Join(", ", Read(Db.LayerTableId, o => ((LayerTable)o).Cast<ObjectId>()
                .Select(id => ((LayerTableRecord)id.GetObject(OpenMode.ForRead)).Name).ToArray())));
            foreach (var obj in Gh.Objects) Print(obj);
            Console.WriteLine("DXF组码 items: " + string.Join(" ", dxf.ListItems.Take(6).Select(i => $"{i.Name}={i.Expression}")) + " ...");
            Console.WriteLine("CAD几何过滤器类型 items: " + string.Join(" ", filter.ListItems.Select(i => i.Name)));

            // The framework's preview pass: what each object shows in the drawing.
            Console.WriteLine();
            Console.WriteLine("Preview:");
            var factory = new RhinoConvertibleFactory();
            var extractor = new GrasshopperGeometryExtractor(factory);
            foreach (var obj in Gh.Objects)
            {
                var d = extractor.ExtractPreviewGeometry(obj);
                Console.WriteLine($"  [{obj.Name}]{((obj as IGH_PreviewObject)?.Hidden == true ? " hidden" : "")} wires {d.Wires.Count}, meshes {d.Meshes.Count}, texts {d.Texts.Count}, points {d.Points.Count}");
            }

            // The framework's bake: every solved output into model space, inside one transaction of the drawing.
            var tm = new AutocadDocument(Acad.DocumentManager.MdiActiveDocument).CreateTransactionManager();
            // AllData(true) skips null items. Goo that no case of Bakeable handles is dropped
            // here, before the count is printed.
            var bakeables = Gh.Objects.OfType<IGH_Component>().SelectMany(c => c.Params.Output).SelectMany(p => p.VolatileData.AllData(true))
                .Select(g => Bakeable(g, factory)).Where(b => b != null).ToList();
            // ToList inside the task makes every bake run in the one transaction; left lazy, the
            // bakes would run after it.
            var baked = tm.PerformTask(() => bakeables.SelectMany(b => b.BakeToAutocad(tm, null)).ToList());
            Console.WriteLine();
            Console.WriteLine($"Baked into model space ({bakeables.Count} outputs):");
            foreach (var id in baked) Console.WriteLine("  " + Read(id.Unwrap(), Landed));
        }

        // Each kind the way its class is made to be used: instance references by block name, Rhino geometry through a convertible,
        // goo that bakes itself as it is.
        static IAutocadBakeable Bakeable(IGH_Goo goo, IRhinoConvertibleFactory factory)
        {
            // Cases are tried in order. An instance reference always goes through
            // BakableInstanceReference, and geometry the factory cannot convert gives null.
            switch (goo)
            {
                case GH_InstanceReference reference: return BakableInstanceReference.Create(reference);
                case IAutocadBakeable bakeable: return bakeable;
                case IGH_GeometricGoo g when g.ScriptVariable() is Rhino.Geometry.GeometryBase geometry && factory.MakeConvertible(geometry, out var convertible):
                    return new BakableRhinoConverter(convertible);
                default: return null;
            }
        }

        static string Landed(DBObject o)
        {
            // Every baked id is taken to be an entity; anything else throws here.
            var e = (Entity)o;
            string what = e switch
            {
                DBText t => $"\"{t.TextString}\" at {t.Position}",
                MText m => $"\"{m.Text}\" at {m.Location}",
                BlockReference b => $"{b.Name} at {b.Position}",
                Hatch h => h.PatternName,
                Curve c => $"{c.StartPoint} → {c.EndPoint}",
                _ => ""
            };
            return $"{e.GetType().Name} on {e.Layer} {what}";
        }

        static void Print(IGH_DocumentObject obj)
        {
            Console.WriteLine();
            Console.WriteLine($"[{obj.Name}]" + (obj is IGH_Component c && !string.IsNullOrEmpty(c.Message) ? "  Message: " + c.Message : ""));
            // Anything that is not a component is printed as its own single output parameter.
            var outputs = obj is IGH_Component comp ? comp.Params.Output.ToArray() : new[] { (IGH_Param)obj };
            foreach (var p in outputs)
                Console.WriteLine($"  {p.Name}: " + string.Join(" | ", p.VolatileData.AllData(true).Select(Describe)));
            var active = (IGH_ActiveObject)obj;
            foreach (var level in new[] { GH_RuntimeMessageLevel.Error, GH_RuntimeMessageLevel.Warning, GH_RuntimeMessageLevel.Remark })
                foreach (var m in active.RuntimeMessages(level)) Console.WriteLine($"  {level}: {m}");
        }

        // Rhino geometry shows what it holds; other goo shows its type and text.
        static string Describe(IGH_Goo g)
        {
            switch (g)
            {
                // This reads face 0, so the mesh is expected to have at least one face.
                case GH_Mesh m: return $"Mesh V={m.Value.Vertices.Count} F={m.Value.Faces.Count} quad={m.Value.Faces.GetFace(0).IsQuad}";
                case GH_TextEntity t: return $"Text \"{t.Value.PlainText}\" h={t.Value.TextHeight} at {t.Value.Plane.Origin}";
                case GH_Curve c: return $"Curve {c.Boundingbox.Min} → {c.Boundingbox.Max}";
                default: return $"{g.TypeName}: {g}";
            }
        }

        static T Place<T>(string name) where T : class, IGH_DocumentObject
        {
            // The proxy is found by name; casting to the wrong kind throws InvalidCastException.
            var o = (T)Instances.ComponentServer.FindObjectProxy(name).CreateInstance();
            Gh.AddObject(o, false);
            return o;
        }
        static void Set<TGoo>(IGH_Component c, int input, params object[] values) where TGoo : class, IGH_Goo
        {
            ((GH_PersistentParam<TGoo>)c.Params.Input[input]).SetPersistentData(values);
            c.ExpireSolution(false);
        }
        static void Menu(IGH_DocumentObject o, string text)
        {
            var menu = new ToolStripDropDown();
            o.AppendMenuItems(menu);
            // The item is matched by its exact text; First throws when the object offers no such
            // item.
            menu.Items.OfType<ToolStripMenuItem>().First(i => i.Text == text).PerformClick();
        }

        static void AddLayer(string name, short aci) => Write(Db.LayerTableId, o => ((LayerTable)o).Add(new LayerTableRecord
        { Name = name, Color = AcColor.FromColorIndex(AcColorMethod.ByAci, aci), LinetypeObjectId = Db.ContinuousLinetype }));
        static ObjectId AddBlock(string name) => Write(Db.BlockTableId, o => ((BlockTable)o).Add(new BlockTableRecord { Name = name }));
        static ObjectId ModelSpace => Read(Db.BlockTableId, o => ((BlockTable)o)[BlockTableRecord.ModelSpace]);
        /// <summary>
        /// The layer is set before the entity is appended. Without an owner, the entity goes to
        /// model space.
        /// </summary>
        static ObjectId Add(Entity e, string layer, ObjectId? owner = null) { e.Layer = layer; return Write(owner ?? ModelSpace, o => ((BlockTableRecord)o).AppendEntity(e)); }
        static T Read<T>(ObjectId id, Func<DBObject, T> f)
        {
            // f runs while the transaction is open, so whatever it returns must not need the
            // object afterwards.
            using (var tr = Db.TransactionManager.StartTransaction()) { var r = f(tr.GetObject(id, OpenMode.ForRead)); tr.Commit(); return r; }
        }
        static ObjectId Write(ObjectId ownerId, Func<DBObject, ObjectId> add)
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                var id = add(tr.GetObject(ownerId, OpenMode.ForWrite));
                // add must return the id of the object it appended. That object is registered with
                // the transaction so the commit takes it in.
                tr.AddNewlyCreatedDBObject(id.GetObject(OpenMode.ForRead), true);
                tr.Commit();
                return id;
            }
        }
    }
}
