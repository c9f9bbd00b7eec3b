/*
 * Collects preview geometry from the data of a Grasshopper component's output parameters, or of a
 * single parameter, into an IGrasshopperPreviewData container. ExtractPreviewGeometry creates the
 * container, returns it unchanged for hidden or non-preview objects, and hands each parameter to
 * ExtractFromParameter. ExtractFromParameter sorts every goo item by type into wires, meshes,
 * points, texts, dimensions, leaders and coloured meshes. Block references are resolved through
 * the active Rhino document's instance definitions and expanded recursively with accumulated
 * transforms, down to a fixed depth. Breps, boxes, surfaces, SubDs and hatch fills go through
 * AddBrep, and diagnostic lines are written only while the log gate is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Data;
using Grasshopper.Rhinoceros;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino;
using Rhino.DocObjects;
using RhinoObject = Rhino.DocObjects.RhinoObject;

namespace Rhino.Inside.AutoCAD.Interop
{
    /// <summary>
    /// Holds no per-call state besides the factory, so one instance can serve repeated extractions;
    /// each call to ExtractPreviewGeometry builds and returns a fresh container.
    /// </summary>
    public class GrasshopperGeometryExtractor : IGrasshopperGeometryExtractor
    {
        #region Private Fields

        /// <summary>
        /// Handed to every GrasshopperPreviewData created by ExtractPreviewGeometry; the extractor
        /// itself never calls the factory.
        /// </summary>
        private readonly IRhinoConvertibleFactory _rhinoConvertibleFactory;
        /// <summary>
        /// Limit on nested block expansion: a definition is expanded at depths 0 through 15, and a
        /// call that arrives at depth 16 returns without adding anything, so geometry nested deeper
        /// than that is left out of the preview.
        /// </summary>
        private const int _maxInstancePreviewDepth = 16;

        #endregion

        #region Constructor

        /// <summary>
        /// The factory is stored as given without a null check; it is only passed on to each
        /// preview container.
        /// </summary>
        public GrasshopperGeometryExtractor(IRhinoConvertibleFactory rhinoConvertibleFactory)
        {
            _rhinoConvertibleFactory = rhinoConvertibleFactory;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Turns a brep into preview data in two parts: each 3D edge curve becomes a wire, and the
        /// brep is meshed with default meshing parameters for the shaded part. A null brep adds
        /// nothing, which lets callers pass conversion results straight in.
        /// </summary>
        private void AddBrep(
            IGrasshopperPreviewData data,
            Brep? brep)
        {
            if (brep == null)
                return;

            // The wires are copies, so they stay usable after the caller disposes the brep.
            data.Wires.AddRange(brep.Curves3D.Select(c => c.DuplicateCurve()));

            // mesh
            var meshes = Mesh.CreateFromBrep(brep, MeshingParameters.Default);
            data.Meshes.AddRange(meshes);
        }

        /// <summary>
        /// 从 Grasshopper 参数的 VolatileData 中提取几何体
        /// </summary>
        /// <param name="param">Grasshopper 参数</param>
        /// <param name="data">预览数据容器</param>
        private void ExtractFromParameter(IGH_Param param, IGrasshopperPreviewData data)
        {
            // 部分参数类型（如标注）在运行时可能仅填充 PersistentData 而非 VolatileData；
            // 这里两者都尝试，避免预览为空。
            var structure = param.VolatileData;
            // When the volatile tree holds no items, PersistentData is read through reflection
            // because IGH_Param does not expose it; the persistent tree replaces the volatile one
            // only if it actually has items, and any reflection error keeps the volatile tree.
            try
            {
                // AllData(true) skips null entries, so a tree that holds only nulls counts as
                // empty and triggers the persistent-data fallback.
                if (!structure.AllData(true).Any())
                {
                    var prop = param.GetType().GetProperty("PersistentData");
                    if (prop?.GetValue(param) is IGH_Structure persistent && persistent.AllData(true).Any())
                        structure = persistent;
                }
            }
            catch
            {
                // 反射失败时回落到 VolatileData
            }

            // The item count walks the whole tree a second time, so it is built only when logging
            // is enabled, and any exception raised while building the message is swallowed.
            if (GartaNexLogGate.Enabled)
            {
                try
                {
                    PreviewExtractLog(
                        $"ExtractFromParameter: param={param.GetType().Name} " +
                        $"usePersistent={!ReferenceEquals(structure, param.VolatileData)} " +
                        $"gooCount={structure.AllData(true).Count()}");
                }
                catch { }
            }

            // Each item is handled inside its own try block, so an item that throws is dropped
            // while the rest of the tree is still previewed; most branches end with continue, so
            // the first matching type test decides how an item is shown.
            foreach (IGH_Goo goo in structure.AllData(true))
            {
                // 遍历所有数据项
                if (goo == null) continue;

                try
                {
                    // Items that implement neither preview interface can add nothing to the
                    // display and are skipped before the type tests below.
                    if (goo is not IGH_PreviewData &&
                        goo is not IGH_AutocadGeometryPreview)
                        continue;

                    // Goo that can draw itself into an AutoCAD preview takes precedence over every
                    // built-in type test and fills the container on its own.
                    if (goo is IGH_AutocadGeometryPreview autoCADGeometryPreview)
                    {
                        autoCADGeometryPreview.DrawAutocadPreview(data);
                        continue;
                    }

                    // The text entity is added as the goo's own value; no copy is made here.
                    if (goo is GH_TextEntity gh_t)
                    {
                        data.Texts.Add(gh_t.Value);
                        continue;
                    }

                    // Dimension preview
                    if (goo is GH_LinearDimension gh_ld)
                    {
                        // The linear, radial and angular dimension branches and the leader branch
                        // share one pattern: a null value is logged and skipped, otherwise the
                        // annotation object is added unchanged and its defining points are logged.
                        var ld = gh_ld.Value;
                        if (ld == null)
                        {
                            PreviewExtractLog("   GH_LinearDimension: Value=null，跳过空标注");
                            continue;
                        }

                        data.Dimensions.Add(ld);
                        PreviewExtractLog(
                            $"   GH_LinearDimension: aligned={ld.Aligned} " +
                            $"ext1={ld.ExtensionLine1End} ext2={ld.ExtensionLine2End} " +
                            $"dimPoint={ld.DimensionLinePoint} plane={ld.Plane}");
                        continue;
                    }

                    if (goo is GH_RadialDimension gh_rd)
                    {
                        var rd = gh_rd.Value;
                        if (rd == null)
                        {
                            PreviewExtractLog("   GH_RadialDimension: Value=null，跳过空标注");
                            continue;
                        }

                        data.Dimensions.Add(rd);
                        PreviewExtractLog(
                            $"   GH_RadialDimension: diameter={rd.IsDiameterDimension} " +
                            $"center={rd.CenterPoint} radius={rd.RadiusPoint} " +
                            $"dimPoint={rd.DimlinePoint} plane={rd.Plane}");
                        continue;
                    }

                    if (goo is GH_AngularDimension gh_ad)
                    {
                        var ad = gh_ad.Value;
                        if (ad == null)
                        {
                            PreviewExtractLog("   GH_AngularDimension: Value=null，跳过空标注");
                            continue;
                        }

                        data.Dimensions.Add(ad);
                        PreviewExtractLog(
                            $"   GH_AngularDimension: dimArc={ad.DimlinePoint} plane={ad.Plane}");
                        continue;
                    }

                    if (goo is GH_Leader gh_le)
                    {
                        var leader = gh_le.Value;
                        if (leader == null)
                        {
                            PreviewExtractLog("   GH_Leader: Value=null，跳过空引线");
                            continue;
                        }

                        data.Leaders.Add(leader);
                        PreviewExtractLog(
                            $"   GH_Leader: points={leader.Points2D?.Length ?? -1} " +
                            $"text={leader.PlainText ?? "<auto>"} plane={leader.Plane}");
                        continue;
                    }

                    // A block reference starts expansion at depth 0, and the reference's own
                    // transform is applied to every object found in its definition.
                    if (goo is GH_InstanceReference gh_ir)
                    {
                        if (gh_ir.Value is null)
                            continue;

                        AddInstanceReferencePreview(data, gh_ir, gh_ir.Value.Xform, depth: 0);
                        continue;
                    }

                    // 点
                    if (goo is GH_Point gh_p)
                    {
                        data.Points.Add(new(gh_p.Value));
                        continue;
                    }

                    // 线
                    if (goo is GH_Line gh_l)
                    {
                        // Lines, arcs, circles and rectangles are wrapped as curve objects so that
                        // every wire shares the Curve type; a rectangle becomes a closed degree-1
                        // NURBS curve through its four corners.
                        data.Wires.Add(new LineCurve(gh_l.Value));
                        continue;
                    }
                    if (goo is GH_Arc gh_a)
                    {
                        data.Wires.Add(new ArcCurve(gh_a.Value));
                        continue;
                    }
                    if (goo is GH_Circle gh_ci)
                    {
                        data.Wires.Add(new ArcCurve(gh_ci.Value));
                        continue;
                    }
                    if (goo is GH_Rectangle gh_r)
                    {
                        data.Wires.Add(gh_r.Value.ToNurbsCurve());
                        continue;
                    }
                    if (goo is GH_Curve gh_c)
                    {
                        data.Wires.Add(gh_c.Value);
                    }

                    // 3D 实体
                    if (goo is GH_Brep gh_b)
                    {
                        // The brep value is passed directly; AddBrep duplicates its edges, so the
                        // goo's brep is not modified.
                        AddBrep(data, gh_b.Value);
                    }
                    if (goo is GH_Box gh_box)
                    {
                        // Boxes are converted to a temporary brep first so that they get the same
                        // edge wires and meshes as any other brep.
                        AddBrep(data, gh_box.Value.ToBrep());
                    }

                    // 面
                    if (goo is GH_Surface gh_s)
                    {
                        AddBrep(data, gh_s.Value);
                    }
                    if (goo is GH_SubD gh_sd)
                    {
                        // SubD values are converted to a brep so that their preview is built the
                        // same way as a brep's.
                        AddBrep(data, gh_sd.Value.ToBrep());
                    }

                    // 网格
                    if (goo is GH_Mesh gh_m)
                    {
                        // naked edge (a closed mesh has none, and the query gives null)
                        foreach (var poly in gh_m.Value.GetNakedEdges() ?? Array.Empty<Polyline>())
                        {
                            // Each open boundary loop of the mesh is shown as a polyline wire so
                            // the outline of an open mesh stays visible next to its shading.
                            data.Wires.Add(new PolylineCurve(poly));
                        }
                        // The goo's mesh is added as it is, without duplication.
                        data.Meshes.Add(gh_m.Value);
                    }

                    // 填充
                    if (goo is GH_Hatch gh_h)
                    {
                        // A hatch contributes its boundary loops as wires, an optional background
                        // fill as coloured meshes, and then either pattern wires or, when none can
                        // be produced, a planar fill built from the boundaries.
                        var hatch = gh_h.Value;
                        if (hatch == null)
                        {
                            PreviewExtractLog("   GH_Hatch: Value=null，跳过空填充");
                            continue;
                        }

                        // outer: true returns the outer boundary loops and false the inner loops
                        // (holes); both lists are reused below for the wires and the fill regions.
                        var outer = hatch.Get3dCurves(outer: true);
                        var inner = hatch.Get3dCurves(outer: false);
                        PreviewExtractLog(
                            $"   GH_Hatch: 预览收集 外环={outer?.Length ?? -1} 内环={inner?.Length ?? -1}");

                        foreach (var c in outer)
                        {
                            if (c != null && c.IsValid)
                                data.Wires.Add(c);
                        }
                        foreach (var c in inner)
                        {
                            if (c != null && c.IsValid)
                                data.Wires.Add(c);
                        }

                        string? patternName = null;
                        // The pattern name is read defensively; any failure leaves it null, which
                        // counts as a non-solid pattern in the test below.
                        try { patternName = gh_h.Pattern?.Name.ToString(); } catch { }

                        var bg = gh_h.BackgroundColor;
                        // A background fill is drawn only when the colour is set, has a non-zero
                        // alpha, the pattern is not named SOLID, and the container is the concrete
                        // GrasshopperPreviewData, which is the type that exposes ColoredMeshes.
                        bool isSolid = string.Equals(patternName, "SOLID", StringComparison.OrdinalIgnoreCase);
                        if (!bg.IsEmpty && bg.A != 0 && !isSolid &&
                            data is GrasshopperPreviewData colorPreviewData)
                        {
                            // 以背景色铺底
                            var boundary = new List<Rhino.Geometry.Curve>();
                            boundary.AddRange(outer.Where(c => c != null && c.IsValid));
                            boundary.AddRange(inner.Where(c => c != null && c.IsValid));
                            if (boundary.Count > 0)
                            {
                                // Outer and inner loops go in together so CreatePlanarBreps can
                                // produce faces with holes; the tolerance is the active document's
                                // absolute tolerance, or 0.001 when no document is open.
                                var planes = Brep.CreatePlanarBreps(boundary, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001);
                                if (planes != null)
                                {
                                    foreach (var p in planes)
                                    {
                                        // The fill is meshed with fast render settings; a face
                                        // that fails to mesh is skipped and the remaining faces
                                        // are still coloured.
                                        var meshes = Mesh.CreateFromBrep(p, MeshingParameters.FastRenderMesh);
                                        if (meshes == null) continue;
                                        foreach (var mesh in meshes)
                                            colorPreviewData.ColoredMeshes.Add(new ColoredPreviewMesh(mesh, bg));
                                    }
                                }
                            }

                            PreviewExtractLog(
                                $"   GH_Hatch: 背景色=RGBA({bg.R},{bg.G},{bg.B},{bg.A}) 彩色网格={colorPreviewData.ColoredMeshes.Count}");
                        }

                        // When the helper reports that it produced pattern wires the hatch is
                        // done; otherwise the region falls through to a planar brep fill that is
                        // previewed like any other brep.
                        if (HatchPatternPreview.TryAddPatternWires(hatch, data, patternName))
                            continue;

                        // The boundary list is built again because the one above exists only
                        // inside the background-colour branch.
                        var boundary2 = new List<Rhino.Geometry.Curve>();
                        boundary2.AddRange(outer.Where(c => c != null && c.IsValid));
                        boundary2.AddRange(inner.Where(c => c != null && c.IsValid));
                        if (boundary2.Count > 0)
                        {
                            var planes = Brep.CreatePlanarBreps(boundary2, RhinoDoc.ActiveDoc?.ModelAbsoluteTolerance ?? 0.001);
                            if (planes != null)
                            {
                                foreach (var p in planes)
                                    AddBrep(data, p);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 从 Grasshopper 块参照构造预览数据。
        /// 块参照只在输出结构中作为 ReferenceID 存在，真正的几何对象来自 InstanceDefinition。
        /// 这里按完整块变换展开这些对象，避免块参照仍走 ReferenceID 时在独立 AutoCAD 中查到空块。
        /// </summary>
        private void AddInstanceReferencePreview(
            IGrasshopperPreviewData data,
            GH_InstanceReference instanceReference,
            Transform xform,
            int depth)
        {
            // The definition name comes from the reference goo; a reference with no name, or whose
            // name is not found in the active document, adds nothing.
            var contentName = instanceReference.InstanceDefinition?.Name;
            var definitionName = contentName.HasValue ? (string)contentName.Value : null;
            if (string.IsNullOrEmpty(definitionName))
                return;

            // The definition is looked up by name in the active document, so without an open
            // document the reference is skipped.
            var definition = RhinoDoc.ActiveDoc?.InstanceDefinitions.Find(definitionName);
            if (definition == null)
                return;

            AddInstanceDefinitionPreview(data, definition, xform, depth);
        }

        /// <summary>
        /// Adds every object of a definition after duplicating it and applying xform, recursing
        /// into nested references with a combined transform; each object has its own try block, so
        /// one failing object skips only itself.
        /// </summary>
        private void AddInstanceDefinitionPreview(
            IGrasshopperPreviewData data,
            InstanceDefinition definition,
            Transform xform,
            int depth)
        {
            if (depth >= _maxInstancePreviewDepth)
                return; // 防止块之间互相嵌套导致死循环。

            foreach (var rhinoObject in definition.GetObjects())
            {
                try
                {
                    // The geometry is duplicated so that transforming it leaves the definition's
                    // stored objects untouched; a duplicate that is not handed to the container is
                    // disposed in the branches below.
                    var duplicatedGeometry = rhinoObject?.Geometry?.Duplicate();
                    if (duplicatedGeometry is null)
                        continue;

                    if (duplicatedGeometry is InstanceReferenceGeometry nested)
                    {
                        // 嵌套块参照需要把父级变换和自己的变换合并后继续递归展开。
                        var nestedTransform = Transform.Multiply(xform, nested.Xform);
                        // The nested definition is found by id among the document's non-deleted
                        // definitions; the nested reference geometry carries only the transform
                        // and that id, so it is disposed once the recursion returns.
                        var nestedDefinition = RhinoDoc.ActiveDoc?.InstanceDefinitions.GetList(true)
                            .FirstOrDefault(item => item.Id == nested.ParentIdefId);
                        if (nestedDefinition != null)
                            AddInstanceDefinitionPreview(data, nestedDefinition, nestedTransform, depth + 1);

                        nested.Dispose();
                        continue;
                    }

                    // Transform returns false when it cannot be applied; such geometry is dropped
                    // and disposed instead of being shown untransformed.
                    if (!duplicatedGeometry.Transform(xform))
                    {
                        duplicatedGeometry.Dispose();
                        continue;
                    }

                    // The first matching case wins; curves, points, texts, meshes, dimensions and
                    // leaders are handed to the container as they are, while breps, hatches and
                    // unmatched types are disposed here.
                    switch (duplicatedGeometry)
                    {
                        case Curve curve:
                            data.Wires.Add(curve);
                            break;
                        case Point point:
                            data.Points.Add(point);
                            break;
                        case TextEntity text:
                            data.Texts.Add(text);
                            break;
                        case Mesh mesh:
                            data.Meshes.Add(mesh);
                            break;
                        case Brep brep:
                            // AddBrep copies the edges and builds new meshes, so the duplicated
                            // brep is no longer needed and is disposed right after.
                            AddBrep(data, brep);
                            brep.Dispose();
                            break;
                        case Dimension dimension:
                            data.Dimensions.Add(dimension);
                            break;
                        case Leader leader:
                            data.Leaders.Add(leader);
                            break;
                        case Hatch hatch:
                        {
                            // Inside a block, a hatch contributes only its valid boundary loops as
                            // wires, and each Get3dCurves result is checked for null before it is
                            // used.
                            var outerList = hatch.Get3dCurves(outer: true);
                            if (outerList != null)
                            {
                                foreach (var c in outerList)
                                {
                                    if (c != null && c.IsValid) data.Wires.Add(c);
                                }
                            }

                            var innerList = hatch.Get3dCurves(outer: false);
                            if (innerList != null)
                            {
                                foreach (var c in innerList)
                                {
                                    if (c != null && c.IsValid) data.Wires.Add(c);
                                }
                            }

                            hatch.Dispose();
                            break;
                        }
                        default:
                            duplicatedGeometry.Dispose();
                            break;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 从 Grasshopper 对象中提取预览几何数据
        /// </summary>
        /// <param name="ghDocumentObject">Grasshopper 文档对象</param>
        /// <returns>预览数据容器</returns>
        public IGrasshopperPreviewData ExtractPreviewGeometry(IGH_DocumentObject ghDocumentObject)
        {
            // Logs the object type and its hidden state; a failure while building the message is
            // swallowed so that extraction still proceeds.
            try
            {
                PreviewExtractLog(
                    $"ExtractPreviewGeometry: obj={ghDocumentObject.GetType().Name} " +
                    $"previewObject={ghDocumentObject is IGH_PreviewObject} " +
                    $"hidden={(ghDocumentObject as IGH_PreviewObject)?.Hidden}");
            }
            catch { }

            // The container is created before the filters below, so a hidden object still yields
            // an empty container that carries its selection state rather than null.
            var data = new GrasshopperPreviewData(_rhinoConvertibleFactory, ghDocumentObject.Attributes.Selected);

            // Objects that cannot preview, or whose preview is hidden, return the empty container.
            if (ghDocumentObject is not IGH_PreviewObject previewObject || previewObject.Hidden)
            {
                PreviewExtractLog("ExtractPreviewGeometry: 被 Hidden 过滤");
                return data;
            }

            // 如果是组件，提取所有输出参数的几何
            if (ghDocumentObject is IGH_Component component)
            {
                // Only output parameters are previewed, and all of them write into the same
                // container, so the results of several outputs accumulate.
                foreach (var param in component.Params.Output)
                {
                    ExtractFromParameter(param, data);
                }
            }
            // 如果是参数，直接提取
            else if (ghDocumentObject is IGH_Param gh_param)
            {
                // A standalone parameter is read directly; any other kind of object returns the
                // empty container.
                ExtractFromParameter(gh_param, data);
            }

            return data;
        }

        /// <summary>预览提取日志。</summary>
        private static void PreviewExtractLog(string message)
        {
            // Does nothing while the gate is off; otherwise it appends one line stamped with
            // hours, minutes, seconds and milliseconds to a log file in a folder under the user's
            // application data, creating the folder if needed, and swallows any IO error.
            if (!GartaNexLogGate.Enabled) return;
            try
            {
                string dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Grasshopper", "AlneVia");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(dir, "pick-debug.log"),
                    $"[{DateTime.Now:HH:mm:ss.fff}] PreviewCollect: {message}\r\n");
            }
            catch { }
        }

        #endregion
    }
}
