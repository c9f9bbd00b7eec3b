// Stand-in for the Rhino.Inside.AutoCAD framework's Grasshopper goo types (Rhino.Inside.AutoCAD.GrasshopperLibrary): plain stand-in, not the real product.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.Interop;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Curve = Autodesk.AutoCAD.DatabaseServices.Curve;
using Entity = Autodesk.AutoCAD.DatabaseServices.Entity;
using Leader = Rhino.Geometry.Leader;

namespace Rhino.Inside.AutoCAD.GrasshopperLibrary
{
    // A reference to a drawing object by its handle; the object id is looked up again in the active drawing when it is not known.
    public class AutocadReferenceId : IAutocadReferenceId
    {
        readonly Handle _handle;
        readonly ObjectId _id;
        public static AutocadReferenceId NoReference { get; } = new AutocadReferenceId(default(Handle));
        public AutocadReferenceId(Handle handle) { _handle = handle; }
        public AutocadReferenceId(DBObject dbObject) { _id = dbObject.ObjectId; _handle = dbObject.Handle; }
        public AutocadReferenceId(IDbObject dbObject) : this(dbObject.UnwrapObject()) { }
        public IObjectId ObjectId => new AutocadObjectIdWrapper(!_id.IsNull || !IsValid ? _id : AutocadDb.Find(_handle));
        public bool IsValid => _handle.Value != 0;
        public string GetSerializedValue() => IsValid ? _handle.ToString() : string.Empty;
        public override string ToString() => GetSerializedValue();
    }

    // Reading the active drawing for the goo types.
    static class AutocadDb
    {
        public static Database Active => Acad.DocumentManager.MdiActiveDocument?.Database;
        public static ObjectId Find(Handle h) => Active != null && Active.TryGetObjectId(h, out var id) ? id : ObjectId.Null;
        public static DBObject Open(ObjectId id)
        {
            if (id.IsNull || id.IsErased) return null;
            using (var t = id.Database.TransactionManager.StartTransaction()) { var o = t.GetObject(id, OpenMode.ForRead); t.Commit(); return o; }
        }
        public static bool TryParseHandle(string hex, out Handle h)
        {
            h = default;
            if (!long.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var v)) return false;
            h = new Handle(v); return true;
        }
    }

    public interface IRhinoGeometryAdapter { GeometryBase GeometryBase { get; } }

    public class RhinoGeometryAdapter<T> : IRhinoGeometryAdapter where T : GeometryBase
    {
        public RhinoGeometryAdapter(T geometry) { Geometry = geometry; }
        public T Geometry { get; }
        public GeometryBase GeometryBase => Geometry;
    }

    // Goo over an AutoCAD entity with its Rhino conversion (made on first use, dropped when the value changes).
    public abstract class GH_AutocadGeometricGoo<TEntity, TRhinoAdapter> : GH_GeometricGoo<TEntity>, IGH_AutocadReference, IGH_AutocadReferenceDatabaseObject, IGH_AutocadGeometryPreview, IGH_PreviewData, IAutocadBakeable
        where TEntity : Entity where TRhinoAdapter : class
    {
        TRhinoAdapter _rhino;
        protected GH_AutocadGeometricGoo() { Reference = AutocadReferenceId.NoReference; }
        protected GH_AutocadGeometricGoo(TEntity entity) : this(entity, entity == null ? null : new AutocadReferenceId(entity)) { }
        protected GH_AutocadGeometricGoo(TEntity entity, IAutocadReferenceId referenceId) : base(entity) { Reference = referenceId ?? AutocadReferenceId.NoReference; }

        public IAutocadReferenceId Reference { get; protected set; }
        public override TEntity Value { get => m_value; set { m_value = value; _rhino = null; } }
        public TRhinoAdapter RhinoGeometry => _rhino ?? (Value == null ? null : _rhino = Convert(Value));
        GeometryBase Geometry => (RhinoGeometry as IRhinoGeometryAdapter)?.GeometryBase;
        protected void ClearRhinoGeometry() => _rhino = null;
        public IDbObject ObjectValue => m_value == null ? null : new AutocadEntityWrapper(m_value);
        public override string TypeName => "AutoCAD " + typeof(TEntity).Name;

        protected abstract GH_AutocadGeometricGoo<TEntity, TRhinoAdapter> CreateClonedInstance(TEntity entity);
        protected abstract GH_AutocadGeometricGoo<TEntity, TRhinoAdapter> CreateInstance(TEntity entity);
        protected abstract TEntity Convert(TRhinoAdapter rhinoType);
        protected abstract TRhinoAdapter Convert(TEntity wrapperType);
        protected abstract void DrawViewportGeometryWires(GH_PreviewWireArgs args);
        protected abstract void DrawViewportGeometryMeshes(GH_PreviewMeshArgs args);
        public abstract void DrawAutocadPreview(IGrasshopperPreviewData previewData);
        protected virtual bool CastToAdditional<Q>(ref Q target) => false;

        // The value is opened again by its id: a live object replaces it, an erased one clears it.
        public virtual void GetUpdatedObject()
        {
            var id = Reference.ObjectId.Unwrap();
            if (id.IsErased) { Value = null; return; }
            if (AutocadDb.Open(id) is TEntity e) Value = e;
        }

        // A drawing object is shared by the copy (it stays the drawing's); an in-memory entity is cloned.
        public override IGH_GeometricGoo DuplicateGeometry() => m_value == null ? (IGH_GeometricGoo)MemberwiseClone() : m_value.ObjectId.IsNull ? CreateClonedInstance(m_value) : CreateInstance(m_value);
        public override BoundingBox Boundingbox => Geometry?.GetBoundingBox(true) ?? BoundingBox.Empty;
        public override BoundingBox GetBoundingBox(Transform xform) => Geometry?.GetBoundingBox(xform) ?? BoundingBox.Empty;
        public override IGH_GeometricGoo Transform(Transform xform)
        {
            if (m_value == null) return null;
            var copy = (TEntity)m_value.Clone();
            copy.TransformBy(ToMatrix(xform));
            return CreateInstance(copy);
        }
        public override IGH_GeometricGoo Morph(SpaceMorph xmorph) => null;
        internal static Autodesk.AutoCAD.Geometry.Matrix3d ToMatrix(Transform x) => new Autodesk.AutoCAD.Geometry.Matrix3d(new[]
        {
            x.M00, x.M01, x.M02, UnitConverter.ToAutoCadLength(x.M03), x.M10, x.M11, x.M12, UnitConverter.ToAutoCadLength(x.M13),
            x.M20, x.M21, x.M22, UnitConverter.ToAutoCadLength(x.M23), x.M30, x.M31, x.M32, x.M33
        });

        public override bool CastFrom(object source)
        {
            if (source is GH_AutocadGeometricGoo<TEntity, TRhinoAdapter> other) { Value = other.Value; Reference = other.Reference; return true; }
            if (source is IGH_Goo g && !(source is IGH_GeometricGoo)) source = g.ScriptVariable();
            if (source is IGH_GeometricGoo gg) source = gg.ScriptVariable();
            if (source is IDbObject w) source = w.UnwrapObject();
            if (source is TEntity e) { Value = e; Reference = e.ObjectId.IsNull ? AutocadReferenceId.NoReference : new AutocadReferenceId(e); return true; }
            var adapterType = typeof(TRhinoAdapter);
            if (source is GeometryBase geometry && adapterType.IsGenericType && adapterType.GetGenericArguments()[0].IsInstanceOfType(geometry))
            {
                var entity = Convert((TRhinoAdapter)Activator.CreateInstance(adapterType, geometry));
                if (entity == null) return false;
                Value = entity; Reference = AutocadReferenceId.NoReference; return true;
            }
            return false;
        }

        public override bool CastTo<Q>(out Q target)
        {
            target = default;
            if (m_value is Q q) { target = q; return true; }
            if (m_value != null && typeof(Q) == typeof(IEntity)) { target = (Q)(object)new AutocadEntityWrapper(m_value); return true; }
            var geometry = Geometry;
            if (geometry is Q gq) { target = gq; return true; }
            if (geometry != null && typeof(IGH_Goo).IsAssignableFrom(typeof(Q)) && GH_Convert.ToGeometricGoo(geometry) is Q goo) { target = goo; return true; }
            return CastToAdditional(ref target);
        }

        public override object ScriptVariable() => m_value;
        public void DrawViewportWires(GH_PreviewWireArgs args) => DrawViewportGeometryWires(args);
        public void DrawViewportMeshes(GH_PreviewMeshArgs args) => DrawViewportGeometryMeshes(args);

        // A copy of the value goes into model space with the settings' layer, linetype and colour.
        public virtual List<IObjectId> BakeToAutocad(IAutocadTransactionManager autocadTransactionManager, IBakingComponent bakingComponent, IBakeSettings settings = null)
        {
            var entity = (Entity)m_value.Clone();
            if (autocadTransactionManager is AutocadTransactionManagerWrapper w) entity.SetDatabaseDefaults(w.Database);
            if (!string.IsNullOrEmpty(settings?.LayerName)) entity.Layer = settings.LayerName;
            if (settings?.LineType != null) entity.LinetypeId = settings.LineType.Id.Unwrap();
            if (settings?.Color != null) entity.Color = settings.Color.Unwrap();
            var id = autocadTransactionManager.GetModelSpace(true).Unwrap().AppendEntity(entity);
            autocadTransactionManager.Unwrap().AddNewlyCreatedDBObject(entity, true);
            return new List<IObjectId> { new AutocadObjectIdWrapper(id) };
        }

        // The reference is saved as the handle's hex; reading finds the object again in the active drawing.
        public override bool Write(GH_IWriter writer) { writer.SetString("Reference", Reference.GetSerializedValue()); return true; }
        public override bool Read(GH_IReader reader)
        {
            string hex = null;
            if (!reader.TryGetString("Reference", ref hex) || !AutocadDb.TryParseHandle(hex, out var h)) return true;
            Reference = new AutocadReferenceId(h);
            ReadValue(AutocadDb.Open(AutocadDb.Find(h)));
            return true;
        }
        protected virtual void ReadValue(DBObject obj) => Value = obj as TEntity;

        public override string ToString() => m_value == null ? "Null " + TypeName : $"AutoCAD {m_value.GetType().Name} [{Reference}]";
    }

    public class GH_AutocadText : GH_AutocadGeometricGoo<MText, RhinoGeometryAdapter<TextEntity>>
    {
        public GH_AutocadText() { }
        public GH_AutocadText(MText text) : base(text) { }
        GH_AutocadText(MText text, IAutocadReferenceId reference) : base(text, reference) { }

        // Single-line text is carried as MText made from it, with the reference to the DBText itself.
        public static GH_AutocadText CreateFromTextEntityWithReference(IEntity entity)
        {
            var goo = new GH_AutocadText();
            return goo.CastFrom(entity) ? goo : null;
        }
        public void RefreshFromOpened(DBObject opened) { ReadValue(opened); }
        protected override void ReadValue(DBObject obj) => Value = obj is DBText t ? t.ConvertToMText() : obj as MText;
        public override void GetUpdatedObject()
        {
            var id = Reference.ObjectId.Unwrap();
            if (id.IsErased) Value = null; else if (!id.IsNull) ReadValue(AutocadDb.Open(id));
        }
        public override bool CastFrom(object source)
        {
            var raw = source is IDbObject w ? w.UnwrapObject() : source;
            if (!(raw is DBText text)) return base.CastFrom(source);
            Value = text.ConvertToMText();
            Reference = text.ObjectId.IsNull ? AutocadReferenceId.NoReference : new AutocadReferenceId(text);
            return true;
        }

        protected override GH_AutocadGeometricGoo<MText, RhinoGeometryAdapter<TextEntity>> CreateClonedInstance(MText entity) => new GH_AutocadText((MText)entity.Clone(), Reference);
        protected override GH_AutocadGeometricGoo<MText, RhinoGeometryAdapter<TextEntity>> CreateInstance(MText entity) => new GH_AutocadText(entity);
        protected override MText Convert(RhinoGeometryAdapter<TextEntity> rhinoType) => rhinoType.Geometry == null ? null : (MText)new RhinoConvertibleText(rhinoType.Geometry).Convert(null)[0].Unwrap();
        protected override RhinoGeometryAdapter<TextEntity> Convert(MText wrapperType) => new RhinoGeometryAdapter<TextEntity>(wrapperType.ToRhinoTextEntity());
        protected override void DrawViewportGeometryWires(GH_PreviewWireArgs args) { var t = RhinoGeometry?.Geometry; if (t != null) args.Pipeline.DrawText(t, args.Color, t.DimensionScale); }
        protected override void DrawViewportGeometryMeshes(GH_PreviewMeshArgs args) { }
        public override void DrawAutocadPreview(IGrasshopperPreviewData previewData) { var t = RhinoGeometry?.Geometry; if (t != null) previewData.Texts.Add(t); }
    }

    public class GH_AutocadLeader : GH_AutocadGeometricGoo<MLeader, RhinoGeometryAdapter<Leader>>
    {
        public GH_AutocadLeader() { }
        public GH_AutocadLeader(MLeader leader) : base(leader) { }
        GH_AutocadLeader(MLeader leader, IAutocadReferenceId reference) : base(leader, reference) { }
        protected override GH_AutocadGeometricGoo<MLeader, RhinoGeometryAdapter<Leader>> CreateClonedInstance(MLeader entity) => new GH_AutocadLeader((MLeader)entity.Clone(), Reference);
        protected override GH_AutocadGeometricGoo<MLeader, RhinoGeometryAdapter<Leader>> CreateInstance(MLeader entity) => new GH_AutocadLeader(entity);
        protected override MLeader Convert(RhinoGeometryAdapter<Leader> rhinoType) => rhinoType.Geometry?.ToAutocadMLeader();
        protected override RhinoGeometryAdapter<Leader> Convert(MLeader wrapperType) => new RhinoGeometryAdapter<Leader>(wrapperType.ToRhinoLeader());
        protected override void DrawViewportGeometryWires(GH_PreviewWireArgs args) { var c = RhinoGeometry?.Geometry?.Curve; if (c != null) args.Pipeline.DrawCurve(c, args.Color, args.Thickness); }
        protected override void DrawViewportGeometryMeshes(GH_PreviewMeshArgs args) { }
        public override void DrawAutocadPreview(IGrasshopperPreviewData previewData) { var l = RhinoGeometry?.Geometry; if (l != null) previewData.Leaders.Add(l); }
    }

    public class GH_AutocadNativeCurve : GH_AutocadGeometricGoo<Curve, RhinoGeometryAdapter<Rhino.Geometry.Curve>>
    {
        bool _stale;
        public GH_AutocadNativeCurve() { }
        public GH_AutocadNativeCurve(Curve curve) : base(curve) { }
        GH_AutocadNativeCurve(Curve curve, IAutocadReferenceId reference) : base(curve, reference) { }
        // The curve held is a snapshot: once marked stale, the next read opens the drawing's curve again.
        public void MarkSnapshotStale() { _stale = true; ClearRhinoGeometry(); }
        public override Curve Value { get { if (_stale) { _stale = false; if (Reference.IsValid) GetUpdatedObject(); } return base.Value; } set => base.Value = value; }
        protected override GH_AutocadGeometricGoo<Curve, RhinoGeometryAdapter<Rhino.Geometry.Curve>> CreateClonedInstance(Curve entity) => new GH_AutocadNativeCurve((Curve)entity.Clone(), Reference);
        protected override GH_AutocadGeometricGoo<Curve, RhinoGeometryAdapter<Rhino.Geometry.Curve>> CreateInstance(Curve entity) => new GH_AutocadNativeCurve(entity);
        protected override Curve Convert(RhinoGeometryAdapter<Rhino.Geometry.Curve> rhinoType) => rhinoType.Geometry?.ToAutocadCurves().FirstOrDefault();
        protected override RhinoGeometryAdapter<Rhino.Geometry.Curve> Convert(Curve wrapperType) => new RhinoGeometryAdapter<Rhino.Geometry.Curve>(wrapperType.ToRhinoCurve());
        protected override void DrawViewportGeometryWires(GH_PreviewWireArgs args) { var c = RhinoGeometry?.Geometry; if (c != null) args.Pipeline.DrawCurve(c, args.Color, args.Thickness); }
        protected override void DrawViewportGeometryMeshes(GH_PreviewMeshArgs args) { }
        public override void DrawAutocadPreview(IGrasshopperPreviewData previewData) { var c = RhinoGeometry?.Geometry; if (c != null) previewData.Wires.Add(c); }
    }

    // SubDMesh, PolyFaceMesh or PolygonMesh.
    public class GH_AutocadMesh : GH_AutocadGeometricGoo<Entity, RhinoGeometryAdapter<Mesh>>
    {
        public GH_AutocadMesh() { }
        public GH_AutocadMesh(Entity mesh) : base(mesh) { }
        GH_AutocadMesh(Entity mesh, IAutocadReferenceId reference) : base(mesh, reference) { }
        public static GH_AutocadMesh CreateFromEntity(IEntity entity) => new GH_AutocadMesh(entity.Unwrap());
        public override string TypeName => "AutoCAD Mesh";
        protected override GH_AutocadGeometricGoo<Entity, RhinoGeometryAdapter<Mesh>> CreateClonedInstance(Entity entity) => new GH_AutocadMesh((Entity)entity.Clone(), Reference);
        protected override GH_AutocadGeometricGoo<Entity, RhinoGeometryAdapter<Mesh>> CreateInstance(Entity entity) => new GH_AutocadMesh(entity);
        protected override Entity Convert(RhinoGeometryAdapter<Mesh> rhinoType) => rhinoType.Geometry?.ToAutocadSubDMesh();
        protected override RhinoGeometryAdapter<Mesh> Convert(Entity wrapperType) => new RhinoGeometryAdapter<Mesh>(wrapperType switch
        {
            SubDMesh s => s.ToRhinoMesh(),
            PolyFaceMesh p => p.ToRhinoMesh(),
            PolygonMesh p => p.ToRhinoMesh(),
            _ => null
        });
        protected override void DrawViewportGeometryWires(GH_PreviewWireArgs args) { }
        protected override void DrawViewportGeometryMeshes(GH_PreviewMeshArgs args) { var m = RhinoGeometry?.Geometry; if (m != null) args.Pipeline.DrawMeshShaded(m, args.Material); }
        public override void DrawAutocadPreview(IGrasshopperPreviewData previewData) { var m = RhinoGeometry?.Geometry; if (m != null) previewData.Meshes.Add(m); }
    }

    // Goo over a drawing object that is not geometry (layers, linetypes, blocks, dictionaries, any object); the reference is its handle.
    public abstract class GH_AutocadObjectGoo<T> : GH_Goo<T>, IGH_AutocadReference where T : class, IDbObject
    {
        protected GH_AutocadObjectGoo() { }
        protected GH_AutocadObjectGoo(T value) : base(value) { }
        public IAutocadReferenceId Reference => m_value == null || m_value.UnwrapObject().ObjectId.IsNull ? AutocadReferenceId.NoReference : new AutocadReferenceId(m_value);
        protected abstract T Wrap(DBObject obj);
        public override bool CastFrom(object source)
        {
            var raw = GH_Convert.Raw(source);
            if (raw is T t) { m_value = t; return true; }
            var obj = raw is IDbObject w ? w.UnwrapObject() : raw as DBObject;
            var wrapped = obj == null ? null : Wrap(obj);
            if (wrapped == null) return false;
            m_value = wrapped; return true;
        }
        public override bool Write(GH_IWriter writer) { writer.SetString("Reference", Reference.GetSerializedValue()); return true; }
        public override bool Read(GH_IReader reader)
        {
            string hex = null;
            if (reader.TryGetString("Reference", ref hex) && AutocadDb.TryParseHandle(hex, out var h) && AutocadDb.Open(AutocadDb.Find(h)) is DBObject o) m_value = Wrap(o);
            return true;
        }
    }

    public class GH_AutocadLayer : GH_AutocadObjectGoo<IAutocadLayerTableRecord>
    {
        public GH_AutocadLayer() { }
        public GH_AutocadLayer(IAutocadLayerTableRecord layer) : base(layer) { }
        public override string TypeName => "AutoCAD Layer";
        protected override IAutocadLayerTableRecord Wrap(DBObject obj) => obj is LayerTableRecord r ? new AutocadLayerTableRecordWrapper(r) : null;
        public override string ToString() => m_value == null ? "Null " + TypeName : "图层 " + m_value.Name;
    }

    public class GH_AutocadLineType : GH_AutocadObjectGoo<IAutocadLinetypeTableRecord>
    {
        public GH_AutocadLineType() { }
        public GH_AutocadLineType(IAutocadLinetypeTableRecord lineType) : base(lineType) { }
        public override string TypeName => "AutoCAD LineType";
        protected override IAutocadLinetypeTableRecord Wrap(DBObject obj) => obj is LinetypeTableRecord r ? new AutocadLinetypeTableRecordWrapper(r) : null;
        public override string ToString() => m_value == null ? "Null " + TypeName : "线型 " + ((LinetypeTableRecord)m_value.UnwrapObject()).Name;
    }

    public class GH_AutocadBlockTableRecord : GH_AutocadObjectGoo<AutocadBlockTableRecordWrapper>
    {
        public GH_AutocadBlockTableRecord() { }
        public GH_AutocadBlockTableRecord(AutocadBlockTableRecordWrapper record) : base(record) { }
        public override string TypeName => "AutoCAD Block Definition";
        protected override AutocadBlockTableRecordWrapper Wrap(DBObject obj) => obj is BlockTableRecord r ? new AutocadBlockTableRecordWrapper(r) : null;
        public override string ToString() => m_value == null ? "Null " + TypeName : "块定义 " + m_value.Name;
    }

    public class GH_AutocadDictionary : GH_AutocadObjectGoo<IDbObject>
    {
        public GH_AutocadDictionary() { }
        public GH_AutocadDictionary(IDbObject dictionary) : base(dictionary) { }
        public override string TypeName => "AutoCAD Dictionary";
        protected override IDbObject Wrap(DBObject obj) => obj is DBDictionary ? new AutocadDbObjectWrapper(obj) : null;
    }

    public class GH_AutocadObject : GH_AutocadObjectGoo<IDbObject>
    {
        public GH_AutocadObject() { }
        public GH_AutocadObject(IDbObject obj) : base(obj) { }
        public override string TypeName => "AutoCAD Object";
        protected override IDbObject Wrap(DBObject obj) => obj is Entity e ? new AutocadEntityWrapper(e) : new AutocadDbObjectWrapper(obj);
        public override string ToString() => m_value == null ? "Null " + TypeName : $"{m_value.Type.Name} [{Reference}]";
    }

    public class NamedId
    {
        public NamedId(string name, IObjectId objectId) { Name = name; ObjectId = objectId; }
        public string Name { get; }
        public IObjectId ObjectId { get; }
        public override string ToString() => Name;
    }

    public class GH_NamedId : GH_Goo<NamedId>
    {
        public GH_NamedId() { }
        public GH_NamedId(NamedId value) : base(value) { }
        public override string TypeName => "Named Id";
    }

    public class GH_AutocadDictionaryEntry : GH_Goo<NamedId>
    {
        public GH_AutocadDictionaryEntry() { }
        public override string TypeName => "AutoCAD Dictionary Entry";
    }

    public class GH_AutocadObjectId : GH_Goo<IObjectId>
    {
        public GH_AutocadObjectId() { }
        public GH_AutocadObjectId(IObjectId id) : base(id) { }
        public override string TypeName => "AutoCAD ObjectId";
    }

    public class GH_AutocadDocument : GH_Goo<AutocadDocument>
    {
        public GH_AutocadDocument() { }
        public override string TypeName => "AutoCAD Document";
        public override string ToString() => m_value == null ? "Null " + TypeName : m_value.AutocadObject.Name;
    }

    public class GH_BakeSettings : GH_Goo<IBakeSettings>
    {
        public GH_BakeSettings() { }
        public override string TypeName => "Bake Settings";
    }
}

namespace Rhino.Inside.AutoCAD.Interop
{
    using Rhino.Inside.AutoCAD.GrasshopperLibrary;

    public class BakeSettings : IBakeSettings
    {
        public BakeSettings(string layerName, IAutocadLinetypeTableRecord lineType, IAutocadColor color) { LayerName = layerName; LineType = lineType; Color = color; }
        public string LayerName { get; }
        public IAutocadLinetypeTableRecord LineType { get; }
        public IAutocadColor Color { get; }
    }

    // Which goo wraps which entity type: the framework's own goo and those of registered libraries (the most derived entity type wins).
    public class GooTypeRegistry
    {
        readonly Dictionary<Type, Type> _gooByEntity = new Dictionary<Type, Type>();
        public static GooTypeRegistry Instance { get; private set; }

        public static void Initialize()
        {
            if (Instance != null) return;
            Instance = new GooTypeRegistry();
            Instance.RegisterAssembly(typeof(GooTypeRegistry).Assembly);
            foreach (var t in new[] { typeof(SubDMesh), typeof(PolyFaceMesh), typeof(PolygonMesh) }) Instance._gooByEntity[t] = typeof(GH_AutocadMesh);
        }

        public void RegisterAssembly(Assembly assembly)
        {
            foreach (var t in assembly.GetTypes().Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
                for (var b = t.BaseType; b != null; b = b.BaseType)
                    if (b.IsGenericType && b.GetGenericTypeDefinition() == typeof(GH_AutocadGeometricGoo<,>))
                    {
                        var entityType = b.GetGenericArguments()[0];
                        if (entityType != typeof(Entity)) _gooByEntity[entityType] = t;
                        break;
                    }
        }

        public IGH_GeometricGoo CreateGeometryGoo(IEntity entity)
        {
            var e = entity.Unwrap();
            if (e is BlockReference) return AutocadRhinoBlockBridge.ToGHInstanceReference(new AutocadBlockReferenceWrapper((BlockReference)e));
            for (var t = e.GetType(); t != typeof(DBObject); t = t.BaseType)
                if (_gooByEntity.TryGetValue(t, out var gooType))
                {
                    var goo = (IGH_GeometricGoo)Activator.CreateInstance(gooType);
                    return goo.CastFrom(entity) ? goo : null;
                }
            // Entities without a goo of their own travel as Rhino geometry.
            GeometryBase g = e switch
            {
                DBPoint p => new Rhino.Geometry.Point(p.Position.ToRhinoPoint3d()),
                Autodesk.AutoCAD.DatabaseServices.Hatch h => h.ToRhinoHatch(),
                Autodesk.AutoCAD.DatabaseServices.Dimension d => d.ToRhinoDimension(),
                _ => null
            };
            return g == null ? null : GH_Convert.ToGeometricGoo(g);
        }
    }

    // Goo for any database object: geometry goo for entities, document-object goo for table records, else a plain object goo.
    public class GooConverter
    {
        public IGH_Goo CreateGoo(IDbObject dbObject)
        {
            var obj = dbObject.UnwrapObject();
            switch (obj)
            {
                case Entity e:
                    GooTypeRegistry.Initialize();
                    return (IGH_Goo)GooTypeRegistry.Instance.CreateGeometryGoo(new AutocadEntityWrapper(e)) ?? new GH_AutocadObject(new AutocadEntityWrapper(e));
                case LayerTableRecord l: return new GH_AutocadLayer(new AutocadLayerTableRecordWrapper(l));
                case LinetypeTableRecord l: return new GH_AutocadLineType(new AutocadLinetypeTableRecordWrapper(l));
                case BlockTableRecord b: return new GH_AutocadBlockTableRecord(new AutocadBlockTableRecordWrapper(b));
                case DBDictionary d: return new GH_AutocadDictionary(new AutocadDbObjectWrapper(d));
                default: return new GH_AutocadObject(new AutocadDbObjectWrapper(obj));
            }
        }
    }
}
