/*
 * Takes one AutoCAD block table record or one Rhino instance reference and outputs the geometry
 * inside it as a flat list. For a block table record, SolveInstance passes a lambda to
 * LoadBlockObjects, which opens a transaction on the record's document, collects each entity of
 * the record, and converts each one to Grasshopper geometry through the shared goo registry. For
 * an instance reference, ExtractInstanceGeometry finds the Rhino definition by the reference's
 * parent definition id in the active Rhino document. CollectDefinitionGeometry then walks that
 * definition's objects recursively, transforming copies and flattening nested references up to a
 * fixed depth. Any other input type sets no output.
 */
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Rhinoceros;
using Rhino.Inside.AutoCAD.Interop;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using NaturalSort.Extension;
using Grasshopper;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;

namespace GartaNex.Components
{
    /// <summary>
    ///  From a block table record or block reference, extract geometry.
    /// </summary>
    /// <ver>1.0.0</ver>
    [ComponentVersion("1.0.0")]
    public class AutocadExtractBlockGeometryComponent : RhinoInsideAutocad_ComponentBase
    {
        /// <summary>
        /// Singleton registry that turns each wrapped AutoCAD entity into geometric goo in
        /// LoadBlockObjects.
        /// </summary>
        private readonly GooTypeRegistry _gooTypeRegistry = GooTypeRegistry.Instance;

        public override GH_Exposure Exposure => GH_Exposure.tertiary;

        public override Guid ComponentGuid => new Guid("036B79B5-9B31-5156-92A0-78EF225D07EA");

        protected override System.Drawing.Bitmap Icon => ComponentIcons.Get(nameof(AutocadExtractBlockGeometryComponent));

        public AutocadExtractBlockGeometryComponent()
          : base("提取块几何", "AC-ExtBlk", "从块表记录或块引用中提取几何图形", "野猪CAD", "块")
        { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("CAD块", "Block", "要提取几何的 AutoCAD 块表记录或块引用", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("块对象", "Obj", "块中的对象", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            IGH_Goo block = null;
            // With no input data the method returns early and the output stays empty.
            if (!DA.GetData(0, ref block)) return;

            // 块表记录：逐个读取其中的实体；块引用：展开 Rhino 侧的图块定义并按引用变换放置。
            if (block is GH_AutocadBlockTableRecord record && record.Value != null)
                DA.SetDataList(0, LoadBlockObjects(record.Value.Id, tm =>
                {
                    // Runs inside PerformTask. The unwrapped object opens the record and each of
                    // its ids for read, and only objects that are Entity instances are wrapped and
                    // kept.
                    var tr = tm.Unwrap();
                    var entities = new EntitySet();
                    // Enumerating a BlockTableRecord yields the ObjectIds of the objects it
                    // contains.
                    foreach (Autodesk.AutoCAD.DatabaseServices.ObjectId id in (Autodesk.AutoCAD.DatabaseServices.BlockTableRecord)tr.GetObject(record.Value.Id.Unwrap(), Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead))
                        if (tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Entity entity)
                            entities.Add(new AutocadEntityWrapper(entity));
                    return entities;
                }));
            else if (block is GH_InstanceReference instanceReference)
                DA.SetDataList(0, ExtractInstanceGeometry(instanceReference));
        }

        private IEnumerable<IGH_GeometricGoo> LoadBlockObjects(IObjectId objectId, Func<IAutocadTransactionManager, IEntitySet> getObjectsFunc)
        {
            IAutocadDocument doc = GetDocumentForObjectId(objectId);
            // Returns null rather than an empty list when no AutoCAD document can be found for the
            // id.
            if (doc == null) return null;

            IAutocadTransactionManager transactionManagerWrapper = doc.CreateTransactionManager();

            // The caller's lambda does all AutoCAD reads inside the task. Conversion to goo
            // happens afterwards, one goo per collected entity, in set order.
            IEntitySet entities = transactionManagerWrapper.PerformTask(()=> getObjectsFunc(transactionManagerWrapper), false);
            var newObjects = new List<IGH_GeometricGoo>();

            foreach (var ent in entities)
            {
                newObjects.Add(_gooTypeRegistry.CreateGeometryGoo(ent));
            }

            return newObjects;
        }

        private IEnumerable<IGH_GeometricGoo> ExtractInstanceGeometry(GH_InstanceReference instanceReference)
        {
            var results = new List<IGH_GeometricGoo>();
            // A null reference or a null value yields an empty list with no warning.
            if (instanceReference?.Value == null) return results;

            // ModelInstanceDefinition are GH only definitions... we need the actual Rhino definition.
            var defName = instanceReference.InstanceDefinition?.Name;
            // The lookup uses the active Rhino document, whichever document the reference came
            // from.
            RhinoDoc doc = Rhino.RhinoDoc.ActiveDoc;          // 取当前活动文档

            // Matching is by id against the reference's ParentIdefId, not by name, so defName is
            // used only in the warning.
            var definition = doc?                            // 若 doc 为 null 则 def = null
                 .InstanceDefinitions                         // 定义表属性
                 .GetList(true)               // 会自动过滤已删除
                 .FirstOrDefault(item => item.Id == instanceReference.Value.ParentIdefId);
           
            if (definition == null)
            {
                // If the Grasshopper definition has no name, defName is null and the message ends
                // with an empty name.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Rhino 侧未找到图块定义：{defName}");
                return results;
            }

            // The Rhino definition was found by id, so its geometry is collected whether or not the
            // Grasshopper definition carries a name.
            CollectDefinitionGeometry(definition, instanceReference.Value.Xform, 0, results);

            return results;
        }

        /// <summary>
        /// CollectDefinitionGeometry returns when depth reaches this value. Starting from 0, that
        /// allows the outer definition plus up to 15 nested levels, 16 in all.
        /// </summary>
        private const int _maxInstanceExtractDepth = 16;

        private void CollectDefinitionGeometry(
            InstanceDefinition definition,
            Rhino.Geometry.Transform xform,
            int depth,
            List<IGH_GeometricGoo> results)
        {
            if (depth >= _maxInstanceExtractDepth)
                return;

            // Each object's geometry is duplicated before transforming, so the definition's own
            // stored geometry is left unchanged.
            foreach (var obj in definition.GetObjects())
            {
                // The try covers one object, so an exception skips only that object and the loop
                // goes on to the next one.
                try
                {
                    if (obj == null) continue;

                    // 复制几何，应用当前变换
                    var geom = obj.Geometry?.Duplicate();
                    if (geom == null) continue;

                    // A copy that cannot be transformed is disposed and left out of the results.
                    if (!geom.Transform(xform))
                    {
                        geom.Dispose();
                        continue;
                    }

                    if (geom is InstanceReferenceGeometry nested)
                    {
                        // The copy was transformed above, so its Xform is already the outer
                        // transform applied after the nested reference's own placement; parts of a
                        // nested block land where the outermost instance puts them.
                        var nestedXform = nested.Xform;
                        // This is looked up again in the active document. If the nested definition
                        // is missing, that reference contributes nothing and no warning is added.
                        InstanceDefinition nestedDef = Rhino.RhinoDoc.ActiveDoc?.InstanceDefinitions.GetList(true).FirstOrDefault(item => item.Id == nested.ParentIdefId);
                        if (nestedDef != null)
                            CollectDefinitionGeometry(nestedDef, nestedXform, depth + 1, results);
                        nested.Dispose(); // 不再需要嵌套引用本体
                        continue;
                    }

                    switch (geom)
                    {
                        case Rhino.Geometry.Curve curve:
                            // Curve, Brep, Mesh and text copies are handed to their goo wrappers
                            // and are not disposed here.
                            results.Add(new GH_Curve(curve));
                            break;
                        case Rhino.Geometry.Point point:
                            // Only the location is kept, so the Point copy is disposed.
                            results.Add(new GH_Point(point.Location));
                            point.Dispose();
                            break;
                        case Rhino.Geometry.Brep brep:
                            results.Add(new GH_Brep(brep));
                            break;
                        case Rhino.Geometry.Extrusion extrusion:
                            // The extrusion is converted to a Brep with true for split kinky
                            // faces, and the transformed extrusion copy is then disposed.
                            results.Add(new GH_Brep(extrusion.ToBrep(true)));
                            extrusion.Dispose();

                            break;
                        case Rhino.Geometry.Mesh mesh:
                            results.Add(new GH_Mesh(mesh));
                            break;
                        case Rhino.Geometry.TextEntity text:
                            results.Add(new GH_TextEntity(text));
                            break;
                        case Rhino.Geometry.Hatch hatch:
                            // Get3dCurves(true) returns the hatch's outer boundary loops. Each
                            // valid, non-null loop becomes a separate curve output.
                            Curve[] hatchCurves = hatch.Get3dCurves(true);
                            for (int i = 0; i < hatchCurves.Length; i++)
                            {
                                Curve curve = hatchCurves[i];
                                if (curve != null && curve.IsValid)
                                    results.Add(new GH_Curve(curve));
                            }
                            // Get3dCurves(false) returns the inner loops, such as holes, which are
                            // added after the outer ones. The hatch fill itself is not output.
                            Curve[] innerCurves = hatch.Get3dCurves(false);
                            for (int i = 0; i < innerCurves.Length; i++)
                            {
                                Curve curve = innerCurves[i];
                                if (curve != null && curve.IsValid)
                                    results.Add(new GH_Curve(curve));
                            }
                            hatch.Dispose();
                            break;
                        // Types without a case here are disposed and dropped.
                        default:
                            // 其它类型直接跳过（如标注、材质等）
                            geom.Dispose();
                            break;
                    }
                }
                catch
                {
                    // 忽略已损坏的几何体
                }
            }
        }
    }
}
