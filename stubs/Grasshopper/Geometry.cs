// Stand-in for Grasshopper's geometry data and preview (Grasshopper.Kernel.Types geometric goo, Grasshopper.Rhinoceros(.Model), preview interfaces): wrappers over the RhinoCommon stand-in; drawing is not rebuilt.
using System;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros;
using Grasshopper.Rhinoceros.Model;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Grasshopper.Rhinoceros
{
    public struct ModelContentName
    {
        readonly string _value;
        public ModelContentName(string value) { _value = value; }
        public static implicit operator ModelContentName(string value) => new ModelContentName(value);
        public static implicit operator string(ModelContentName name) => name._value;
        public override string ToString() => _value ?? string.Empty;
    }
}

namespace Grasshopper.Rhinoceros.Model
{
    public class ModelInstanceDefinition
    {
        public ModelInstanceDefinition(InstanceDefinition definition) { Name = definition.Name; }
        public ModelContentName Name { get; set; }
    }
}

namespace Grasshopper.Kernel
{
    public interface IGH_PreviewArgs
    {
        DisplayPipeline Display { get; }
        Color WireColour { get; }
        DisplayMaterial ShadeMaterial { get; }
        int DefaultCurveThickness { get; }
    }

    public class GH_PreviewWireArgs
    {
        public GH_PreviewWireArgs(DisplayPipeline pipeline, Color color, int thickness) { Pipeline = pipeline; Color = color; Thickness = thickness; }
        public DisplayPipeline Pipeline { get; }
        public Color Color { get; }
        public int Thickness { get; }
    }

    public class GH_PreviewMeshArgs
    {
        public GH_PreviewMeshArgs(DisplayPipeline pipeline, DisplayMaterial material) { Pipeline = pipeline; Material = material; }
        public DisplayPipeline Pipeline { get; }
        public DisplayMaterial Material { get; }
    }

    public interface IGH_PreviewData
    {
        void DrawViewportWires(GH_PreviewWireArgs args);
        void DrawViewportMeshes(GH_PreviewMeshArgs args);
    }

    public interface IGH_PreviewObject
    {
        bool Hidden { get; set; }
        bool IsPreviewCapable { get; }
        BoundingBox ClippingBox { get; }
        void DrawViewportWires(IGH_PreviewArgs args);
        void DrawViewportMeshes(IGH_PreviewArgs args);
    }

    static class PreviewOf
    {
        internal static BoundingBox Box(System.Collections.Generic.IEnumerable<IGH_Param> ps)
        {
            var b = BoundingBox.Empty;
            foreach (var g in ps.SelectMany(p => p.VolatileData.AllData(true)).OfType<IGH_GeometricGoo>()) b.Union(g.Boundingbox);
            return b;
        }
        internal static void Wires(System.Collections.Generic.IEnumerable<IGH_Param> ps, IGH_PreviewArgs a)
        { foreach (var g in ps.SelectMany(p => p.VolatileData.AllData(true)).OfType<IGH_PreviewData>()) g.DrawViewportWires(new GH_PreviewWireArgs(a.Display, a.WireColour, a.DefaultCurveThickness)); }
        internal static void Meshes(System.Collections.Generic.IEnumerable<IGH_Param> ps, IGH_PreviewArgs a)
        { foreach (var g in ps.SelectMany(p => p.VolatileData.AllData(true)).OfType<IGH_PreviewData>()) g.DrawViewportMeshes(new GH_PreviewMeshArgs(a.Display, a.ShadeMaterial)); }
    }

    public abstract partial class GH_Component : IGH_PreviewObject
    {
        public bool Hidden { get; set; }
        public bool IsPreviewCapable => Params.Output.Any(p => typeof(IGH_GeometricGoo).IsAssignableFrom(p.Type));
        public virtual BoundingBox ClippingBox => PreviewOf.Box(Params.Output);
        public virtual void DrawViewportWires(IGH_PreviewArgs args) => PreviewOf.Wires(Params.Output, args);
        public virtual void DrawViewportMeshes(IGH_PreviewArgs args) => PreviewOf.Meshes(Params.Output, args);

        public partial class GH_ParamManager
        {
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Mesh(), name, nickname, description, access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => AddParameter(new Param_Geometry(), name, nickname, description, access);
        }
    }

    // The preview helpers are inherited; each parameter type states IGH_PreviewObject itself.
    public abstract class GH_PersistentGeometryParam<T> : GH_PersistentParam<T> where T : class, IGH_GeometricGoo
    {
        protected GH_PersistentGeometryParam(IGH_InstanceDescription tag) : base(tag) { }
        protected BoundingBox Preview_ComputeClippingBox() => PreviewOf.Box(new IGH_Param[] { this });
        protected void Preview_DrawWires(IGH_PreviewArgs args) => PreviewOf.Wires(new IGH_Param[] { this }, args);
        protected void Preview_DrawMeshes(IGH_PreviewArgs args) => PreviewOf.Meshes(new IGH_Param[] { this }, args);
    }

    public static partial class GH_Convert
    {
        public static IGH_GeometricGoo ToGeometricGoo(object o)
        {
            if (o is IGH_GeometricGoo gg) return gg;
            if (o is IGH_Goo g) o = g.ScriptVariable();
            switch (o)
            {
                case Point3d p: return new GH_Point(p);
                case Rhino.Geometry.Point p: return new GH_Point(p.Location);
                case Line l: return new GH_Line(l);
                case Arc a: return new GH_Arc(a);
                case Circle c: return new GH_Circle(c);
                case Rectangle3d r: return new GH_Rectangle(r);
                case Box b: return new GH_Box(b);
                case Curve c: return new GH_Curve(c);
                case Mesh m: return new GH_Mesh(m);
                case Brep b: return new GH_Brep(b);
                case Extrusion e: return new GH_Brep(e.ToBrep(true));
                case SubD s: return new GH_SubD(s);
                case Hatch h: return new GH_Hatch(h);
                case TextEntity t: return new GH_TextEntity(t);
                case Leader l: return new GH_Leader(l);
                case LinearDimension d: return new GH_LinearDimension(d);
                case RadialDimension d: return new GH_RadialDimension(d);
                case AngularDimension d: return new GH_AngularDimension(d);
                case InstanceReferenceGeometry i:
                    var def = RhinoDoc.ActiveDoc?.InstanceDefinitions.GetList(true).FirstOrDefault(d => d.Id == i.ParentIdefId);
                    return new GH_InstanceReference(i, def == null ? null : new ModelInstanceDefinition(def));
            }
            // Types that are not listed, such as Polyline or Surface, give null here, while
            // Grasshopper's own converter wraps them as curve or surface goo.
            return null;
        }
    }
}

namespace Grasshopper.Kernel.Parameters
{
    public class Param_Geometry : GH_PersistentGeometryParam<IGH_GeometricGoo>, IGH_PreviewObject
    {
        public bool Hidden { get; set; }
        public bool IsPreviewCapable => true;
        public BoundingBox ClippingBox => Preview_ComputeClippingBox();
        public void DrawViewportWires(IGH_PreviewArgs args) => Preview_DrawWires(args);
        public void DrawViewportMeshes(IGH_PreviewArgs args) => Preview_DrawMeshes(args);
        public Param_Geometry() : base(new GH_InstanceDescription("Geometry", "Geo", "Contains a collection of generic geometry", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("E856C4C7-F5AE-4493-853B-7EACDBDE5247");
    }
    public class Param_Mesh : GH_PersistentGeometryParam<GH_Mesh>, IGH_PreviewObject
    {
        public bool Hidden { get; set; }
        public bool IsPreviewCapable => true;
        public BoundingBox ClippingBox => Preview_ComputeClippingBox();
        public void DrawViewportWires(IGH_PreviewArgs args) => Preview_DrawWires(args);
        public void DrawViewportMeshes(IGH_PreviewArgs args) => Preview_DrawMeshes(args);
        public Param_Mesh() : base(new GH_InstanceDescription("Mesh", "M", "Contains a collection of polygon meshes", "Params", "Geometry")) { }
        public override Guid ComponentGuid => new Guid("86FCD32E-156B-467E-BADC-0A4256FDA5F3");
    }
}

namespace Grasshopper.Kernel.Types
{
    public interface IGH_GeometricGoo : IGH_Goo
    {
        BoundingBox Boundingbox { get; }
        Guid ReferenceID { get; set; }
        IGH_GeometricGoo DuplicateGeometry();
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        protected GH_GeometricGoo() { }
        protected GH_GeometricGoo(T value) : base(value) { }
        public abstract BoundingBox Boundingbox { get; }
        public virtual Guid ReferenceID { get; set; }
        public override IGH_Goo Duplicate() => DuplicateGeometry();
        public abstract IGH_GeometricGoo DuplicateGeometry();
        public abstract BoundingBox GetBoundingBox(Transform xform);
        public abstract IGH_GeometricGoo Transform(Transform xform);
        public abstract IGH_GeometricGoo Morph(SpaceMorph xmorph);
    }

    // Stand-in helper base: goo over a RhinoCommon geometry object (duplicate, transform and box come from the geometry itself).
    public abstract class GH_RhinoGeometryGoo<T> : GH_GeometricGoo<T>, IGH_PreviewData where T : GeometryBase
    {
        protected GH_RhinoGeometryGoo() { }
        protected GH_RhinoGeometryGoo(T value) : base(value) { }
        public override bool IsValid => m_value != null && m_value.IsValid;
        public override BoundingBox Boundingbox => m_value?.GetBoundingBox(true) ?? BoundingBox.Empty;
        public override BoundingBox GetBoundingBox(Transform xform) => m_value?.GetBoundingBox(xform) ?? BoundingBox.Empty;
        public override IGH_GeometricGoo DuplicateGeometry() { var g = (GH_RhinoGeometryGoo<T>)MemberwiseClone(); g.m_value = (T)m_value?.Duplicate(); return g; }
        public override IGH_GeometricGoo Transform(Transform xform) { var g = (GH_RhinoGeometryGoo<T>)DuplicateGeometry(); g.m_value?.Transform(xform); g.ReferenceID = Guid.Empty; return g; }
        /// <summary>
        /// Curves, meshes, breps and the other geometry goo always give null from Morph in this
        /// stub, while Grasshopper's own types return a morphed copy.
        /// </summary>
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => null;
        public override string ToString() => m_value == null ? "Null " + TypeName : TypeName;
        public virtual void DrawViewportWires(GH_PreviewWireArgs args) { }
        public virtual void DrawViewportMeshes(GH_PreviewMeshArgs args) { }
    }

    // Stand-in helper base: goo over a RhinoCommon value type (point, line, arc, circle, rectangle, box).
    public abstract class GH_RhinoValueGoo<T> : GH_GeometricGoo<T>, IGH_PreviewData where T : struct
    {
        protected GH_RhinoValueGoo() { }
        protected GH_RhinoValueGoo(T value) : base(value) { }
        protected abstract T Transformed(T value, Transform xform);
        protected abstract BoundingBox BoxOf(T value);
        public override bool IsValid => BoxOf(m_value).IsValid;
        public override BoundingBox Boundingbox => BoxOf(m_value);
        public override BoundingBox GetBoundingBox(Transform xform) => BoxOf(Transformed(m_value, xform));
        public override IGH_GeometricGoo DuplicateGeometry() => (IGH_GeometricGoo)MemberwiseClone();
        public override IGH_GeometricGoo Transform(Transform xform) { var g = (GH_RhinoValueGoo<T>)MemberwiseClone(); g.m_value = Transformed(m_value, xform); g.ReferenceID = Guid.Empty; return g; }
        /// <summary>
        /// Every value goo except GH_Point gives null from Morph here, while Grasshopper's line,
        /// arc, circle, rectangle and box types return a morphed result.
        /// </summary>
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => null;
        public virtual void DrawViewportWires(GH_PreviewWireArgs args) { }
        public virtual void DrawViewportMeshes(GH_PreviewMeshArgs args) { }
    }

    public class GH_Point : GH_RhinoValueGoo<Point3d>
    {
        public GH_Point() { } public GH_Point(Point3d p) : base(p) { }
        public override string TypeName => "Point";
        protected override Point3d Transformed(Point3d v, Transform x) => x * v;
        protected override BoundingBox BoxOf(Point3d v) => new BoundingBox(new[] { v });
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => new GH_Point(xmorph.MorphPoint(m_value));
        public override bool CastFrom(object s) { var r = GH_Convert.Raw(s); if (r is Rhino.Geometry.Point p) r = p.Location; if (r is Point3d v) { m_value = v; return true; } return false; }
    }
    public class GH_Line : GH_RhinoValueGoo<Line>
    {
        public GH_Line() { } public GH_Line(Line l) : base(l) { }
        public override string TypeName => "Line";
        protected override Line Transformed(Line v, Transform x) { v.Transform(x); return v; }
        protected override BoundingBox BoxOf(Line v) => v.BoundingBox;
    }
    public class GH_Arc : GH_RhinoValueGoo<Arc>
    {
        public GH_Arc() { } public GH_Arc(Arc a) : base(a) { }
        public override string TypeName => "Arc";
        protected override Arc Transformed(Arc v, Transform x) { v.Transform(x); return v; }
        protected override BoundingBox BoxOf(Arc v) => v.BoundingBox;
    }
    public class GH_Circle : GH_RhinoValueGoo<Circle>
    {
        public GH_Circle() { } public GH_Circle(Circle c) : base(c) { }
        public override string TypeName => "Circle";
        protected override Circle Transformed(Circle v, Transform x) { v.Transform(x); return v; }
        protected override BoundingBox BoxOf(Circle v) => v.BoundingBox;
    }
    public class GH_Rectangle : GH_RhinoValueGoo<Rectangle3d>
    {
        public GH_Rectangle() { } public GH_Rectangle(Rectangle3d r) : base(r) { }
        public override string TypeName => "Rectangle";
        protected override Rectangle3d Transformed(Rectangle3d v, Transform x) { v.Transform(x); return v; }
        protected override BoundingBox BoxOf(Rectangle3d v) => v.BoundingBox;
    }
    public class GH_Box : GH_RhinoValueGoo<Box>
    {
        public GH_Box() { } public GH_Box(Box b) : base(b) { }
        public override string TypeName => "Box";
        protected override Box Transformed(Box v, Transform x) { v.Transform(x); return v; }
        protected override BoundingBox BoxOf(Box v) => v.BoundingBox;
    }

    public class GH_Curve : GH_RhinoGeometryGoo<Curve>
    {
        public GH_Curve() { } public GH_Curve(Curve c) : base(c) { }
        public override string TypeName => "Curve";
        public override bool CastFrom(object s)
        {
            switch (GH_Convert.Raw(s))
            {
                case Curve c: m_value = c; return true;
                case Line l: m_value = new LineCurve(l); return true;
                case Arc a: m_value = new ArcCurve(a); return true;
                case Circle c: m_value = new ArcCurve(c); return true;
                case Polyline p: m_value = new PolylineCurve(p); return true;
                case Rectangle3d r: m_value = r.ToNurbsCurve(); return true;
            }
            return false;
        }
    }
    /// <summary>
    /// Only a Mesh casts into this goo, through the base CastFrom, while Grasshopper's GH_Mesh also
    /// meshes breps and other geometry on cast.
    /// </summary>
    public class GH_Mesh : GH_RhinoGeometryGoo<Mesh> { public GH_Mesh() { } public GH_Mesh(Mesh m) : base(m) { } public override string TypeName => "Mesh"; }
    public class GH_Brep : GH_RhinoGeometryGoo<Brep>
    {
        public GH_Brep() { } public GH_Brep(Brep b) : base(b) { }
        public override string TypeName => "Brep";
        public override bool CastFrom(object s)
        {
            switch (GH_Convert.Raw(s))
            {
                case Brep b: m_value = b; return true;
                case Surface f: m_value = f.ToBrep(); return m_value != null;
                case Box x: m_value = x.ToBrep(); return m_value != null;
            }
            return false;
        }
    }
    public class GH_Surface : GH_RhinoGeometryGoo<Brep> { public GH_Surface() { } public override string TypeName => "Surface"; }
    public class GH_SubD : GH_RhinoGeometryGoo<SubD> { public GH_SubD() { } public GH_SubD(SubD s) : base(s) { } public override string TypeName => "SubD"; }
    public class GH_TextEntity : GH_RhinoGeometryGoo<TextEntity> { public GH_TextEntity() { } public GH_TextEntity(TextEntity t) : base(t) { } public override string TypeName => "Text"; }
    public class GH_Leader : GH_RhinoGeometryGoo<Leader> { public GH_Leader() { } public GH_Leader(Leader l) : base(l) { } public override string TypeName => "Leader"; }
    public class GH_LinearDimension : GH_RhinoGeometryGoo<LinearDimension> { public GH_LinearDimension() { } public GH_LinearDimension(LinearDimension d) : base(d) { } public override string TypeName => "Linear Dimension"; }
    public class GH_RadialDimension : GH_RhinoGeometryGoo<RadialDimension> { public GH_RadialDimension() { } public GH_RadialDimension(RadialDimension d) : base(d) { } public override string TypeName => "Radial Dimension"; }
    public class GH_AngularDimension : GH_RhinoGeometryGoo<AngularDimension> { public GH_AngularDimension() { } public GH_AngularDimension(AngularDimension d) : base(d) { } public override string TypeName => "Angular Dimension"; }

    public class GH_Hatch : GH_RhinoGeometryGoo<Hatch>
    {
        public GH_Hatch() { } public GH_Hatch(Hatch h) : base(h) { }
        public override string TypeName => "Hatch";
        // The pattern is the active Rhino document's pattern at the hatch's pattern index.
        public HatchPattern Pattern => m_value == null ? null : RhinoDoc.ActiveDoc?.HatchPatterns.FindIndex(m_value.PatternIndex);
        public Color BackgroundColor { get; set; } = Color.Empty;
    }

    // Kept off the GH_GeometricGoo<T> chain, so that inside a subclass the simple
    // name "Transform" still means Rhino's Transform type (subclasses write Transform.ZeroTransformation).
    public class GH_InstanceReference : GH_Goo<InstanceReferenceGeometry>, IGH_GeometricGoo, IGH_PreviewData
    {
        public GH_InstanceReference() { }
        public GH_InstanceReference(InstanceReferenceGeometry value, ModelInstanceDefinition definition) : base(value) { InstanceDefinition = definition; }
        public ModelInstanceDefinition InstanceDefinition { get; protected set; }
        public override string TypeName => "Block Instance";
        public override bool IsValid => m_value != null && m_value.IsValid;
        public override string ToString() => m_value == null ? "Null " + TypeName : $"{TypeName} ({InstanceDefinition?.Name})";
        public override IGH_Goo Duplicate() => DuplicateGeometry();
        public virtual IGH_GeometricGoo DuplicateGeometry() { var g = (GH_InstanceReference)MemberwiseClone(); g.m_value = (InstanceReferenceGeometry)m_value?.Duplicate(); return g; }
        public Guid ReferenceID { get; set; }
        public BoundingBox Boundingbox => m_value?.GetBoundingBox(true) ?? BoundingBox.Empty;
        public void DrawViewportWires(GH_PreviewWireArgs args) { }
        public void DrawViewportMeshes(GH_PreviewMeshArgs args) { }
    }
}
