/*
 * Wraps an AutoCAD entity, meant to be a classic Leader or an MLeader, as Grasshopper geometric
 * goo so it can be previewed, cast, baked and saved. Most geometric work goes through
 * ToRhinoLeader, which converts the held entity to a Rhino leader; the bounding box, transform,
 * both previews and the Rhino casts all depend on it. A Reference id follows the source database
 * object: Write saves it under a fixed key, and Read turns a hex handle back into an entity from
 * the active document. Baking adds a clone of the held entity to model space inside the caller's
 * transaction, and diagnostic logging writes to a file only when a global gate is enabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;

namespace GartaNex.Components
{
    #region 模型类

    /// <summary>
    /// Value can be any Entity, but only Leader and MLeader values produce geometry; for any other
    /// type the bounding box is empty and previews draw nothing.
    /// </summary>
    public class GH_AutocadLeaderEntity : GH_GeometricGoo<Entity>, IAutocadBakeable, IGH_AutocadReference, IGH_AutocadReferenceDatabaseObject, IGH_AutocadGeometryPreview
    {
        /// <summary>
        /// Read and Write share this key, so changing it stops previously saved documents from
        /// restoring their reference.
        /// </summary>
        private const string _referenceHandleDictionaryName = "GartaNex.AutocadLeaderEntity.Handle";

        /// <summary>
        /// This is set by the constructors, CastFrom and Read, and Duplicate carries it over.
        /// Transform instead builds a new reference from the converted entity.
        /// </summary>
        public IAutocadReferenceId Reference { get; private set; }

        public IDbObject ObjectValue
        {
            // A new wrapper is created on every access around the current Value.
            get { return new AutocadEntityWrapper(base.Value); }
        }

        /// <summary>
        /// If the picker returns an updated entity, it replaces Value unless it unwraps to null,
        /// and the method returns without the erase check. Otherwise an erased object id clears
        /// Value, which makes IsValid false. Any exception during that check is swallowed.
        /// </summary>
        public void GetUpdatedObject()
        {
            if (new AutocadObjectPicker().TryGetUpdatedObject(Reference.ObjectId, out IEntity updated))
            {
                var updatedEntity = updated == null ? null : InteropConverter.Unwrap(updated);
                if (updatedEntity != null)
                    base.Value = updatedEntity;
                return;
            }

            try
            {
                if (Reference?.ObjectId != null)
                {
                    if (Reference.ObjectId.IsErased)
                        base.Value = null;
                }
            }
            catch
            {
            }
        }

        public Autodesk.AutoCAD.DatabaseServices.Leader LeaderValue
        {
            get { return base.Value as Autodesk.AutoCAD.DatabaseServices.Leader; }
        }

        public Autodesk.AutoCAD.DatabaseServices.MLeader MLeaderValue
        {
            get { return base.Value as Autodesk.AutoCAD.DatabaseServices.MLeader; }
        }

        public override Rhino.Geometry.BoundingBox Boundingbox
        {
            get
            {
                // The box is rebuilt on every access by converting to a Rhino leader. It is empty
                // when there is no value or the entity is neither leader type.
                var leader = ToRhinoLeader();
                return leader == null ? BoundingBox.Empty : leader.GetBoundingBox(true);
            }
        }

        public override string TypeName
        {
            get { return "AutoCAD Leader"; }
        }

        public override string TypeDescription
        {
            get { return "AutoCAD 引线（普通/多重）"; }
        }

        public override bool IsValid
        {
            get { return base.Value != null; }
        }

        public override string IsValidWhyNot
        {
            get
            {
                if (base.Value == null)
                    return "No AutoCAD leader data";

                return string.Empty;
            }
        }

        public GH_AutocadLeaderEntity()
        {
            // The goo starts with no entity and no database reference.
            Reference = AutocadReferenceId.NoReference;
        }

        public GH_AutocadLeaderEntity(Entity entity)
            : base(entity)
        {
            // A null entity gets NoReference instead of an id built from null.
            Reference =
                entity != null
                    ? new AutocadReferenceId(entity)
                    : AutocadReferenceId.NoReference;
        }

        public Rhino.Geometry.Leader ToRhinoLeader()
        {
            // The type is logged before conversion so failed conversions can be traced in the
            // debug log.
            Log("LeaderEntity.ToRhinoLeader: ValueType=" + (base.Value?.GetType().Name ?? "null")
                + " IsLeader=" + (base.Value is Autodesk.AutoCAD.DatabaseServices.Leader).ToString()
                + " IsMLeader=" + (base.Value is Autodesk.AutoCAD.DatabaseServices.MLeader).ToString());

            // Classic Leader is checked first, and each kind uses its own converter. Null is
            // returned for a null Value or any other entity type, and callers treat that as
            // "nothing to draw or cast".
            var leader = base.Value as Autodesk.AutoCAD.DatabaseServices.Leader;
            if (leader != null)
                return GartaNexAnnotationConverters.ToRhinoLeaderWithAnnotation(leader);

            var mleader = base.Value as Autodesk.AutoCAD.DatabaseServices.MLeader;
            if (mleader != null)
                return AutocadDimensionExtensions.ToRhinoLeader(mleader);

            return null;
        }

        /// <summary>
        /// Logging runs only when the gate is on. It appends one timestamped line per call to
        /// pick-debug.log in a folder under the roaming application data directory, creating the
        /// folder if needed. Any IO failure is ignored so logging never breaks the caller.
        /// </summary>
        private static void Log(string message)
        {
            if (!GartaNexLogGate.Enabled)
                return;

            try
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper", "AlneVia");
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, "pick-debug.log"),
                    string.Format("[{0:HH:mm:ss.fff}] LeaderEntityGoo: {1}\r\n", DateTime.Now, message));
            }
            catch
            {
            }
        }

        public override IGH_Goo Duplicate()
        {
            // The entity is cloned, and a null Value stays null through the ?. operator. The
            // initializer runs after the constructor, so the original Reference replaces whatever
            // the constructor derived from the clone.
            return new GH_AutocadLeaderEntity(base.Value?.Clone() as Entity) { Reference = this.Reference };
        }

        public override IGH_GeometricGoo DuplicateGeometry()
        {
            return new GH_AutocadLeaderEntity(base.Value?.Clone() as Entity) { Reference = this.Reference };
        }

        public override BoundingBox GetBoundingBox(Rhino.Geometry.Transform xform)
        {
            // Only the eight corners of the box are transformed, so the result can be larger than
            // the tight box of the transformed geometry.
            var bbox = this.Boundingbox;
            bbox.Transform(xform);
            return bbox;
        }

        public override IGH_GeometricGoo Transform(Rhino.Geometry.Transform xform)
        {
            // The round trip goes AutoCAD to Rhino, duplicate, transform, and back through
            // ToAutocadLeader. The duplicate keeps the converted leader from being changed in
            // place, and the returned goo gets a fresh Reference from the new entity. Without a
            // convertible value, this same instance comes back unchanged.
            var leader = ToRhinoLeader();
            if (leader == null) return this;
            var duplicate = (Rhino.Geometry.Leader)leader.Duplicate();
            duplicate.Transform(xform);
            return new GH_AutocadLeaderEntity(GartaNexAnnotationConverters.ToAutocadLeader(duplicate));
        }

        public override IGH_GeometricGoo Morph(SpaceMorph xmorph)
        {
            // Morphing is not applied; the goo is returned as is.
            return this;
        }

        public void DrawViewportWires(GH_PreviewWireArgs args)
        {
            var leader = ToRhinoLeader();
            if (leader == null) return;
            // Only the leader's curve is drawn, so text and arrowheads do not appear in the Rhino
            // preview.
            var curve = leader.Curve;
            if (curve != null)
            {
                args.Pipeline.DrawCurve(curve, args.Color, args.Thickness);
            }
        }

        /// <summary>
        /// There is no shaded geometry, so nothing is drawn for mesh previews.
        /// </summary>
        public void DrawViewportMeshes(GH_PreviewMeshArgs args)
        {
        }

        public void DrawAutocadPreview(IGrasshopperPreviewData previewData)
        {
            var leader = ToRhinoLeader();
            if (leader == null) return;
            var curve = leader.Curve;
            if (curve != null)
            {
                // This mirrors DrawViewportWires: the same curve is sent as a wire to the
                // AutoCAD-side preview.
                previewData.Wires.Add(curve);
            }
        }

        /// <summary>
        /// Sources are tried in order. The three goo types copy both Value and Reference, raw
        /// Leader and MLeader objects get a new reference built from themselves, and a Rhino leader
        /// is first converted to an AutoCAD entity. Any other source returns false and leaves this
        /// goo unchanged.
        /// </summary>
        public override bool CastFrom(object source)
        {
            if (source is GH_AutocadLeaderEntity other)
            {
                this.Value = other.Value;
                Reference = other.Reference;
                return true;
            }

            if (source is GH_AutocadLeader leaderGoo)
            {
                this.Value = leaderGoo.Value;
                Reference = leaderGoo.Reference;
                return true;
            }

            if (source is GH_AutocadLegacyLeader legacyLeaderGoo)
            {
                this.Value = legacyLeaderGoo.Value;
                Reference = legacyLeaderGoo.Reference;
                return true;
            }

            if (source is Autodesk.AutoCAD.DatabaseServices.Leader ld)
            {
                Value = ld;
                Reference = new AutocadReferenceId(ld);
                return true;
            }

            if (source is Autodesk.AutoCAD.DatabaseServices.MLeader ml)
            {
                Value = ml;
                Reference = new AutocadReferenceId(ml);
                return true;
            }

            if (source is Rhino.Geometry.Leader rl)
            {
                var converted = GartaNexAnnotationConverters.ToAutocadLeader(rl);
                Value = converted;
                Reference = new AutocadReferenceId(converted);
                return true;
            }

            return false;
        }

        public override bool CastTo<Q>(out Q target)
        {
            // Target starts as default, so every failed cast hands back default(Q).
            target = default(Q);
            Log("CastTo(out): Q=" + typeof(Q).Name);
            return CastToInternal(ref target);
        }

        /// <summary>
        /// Matching is by exact type. Asking for the goo type returns this same instance. Leader
        /// targets fail when Value is an MLeader and MLeader targets fail when it is a Leader.
        /// Rhino targets fail whenever ToRhinoLeader returns null.
        /// </summary>
        private bool CastToInternal<Q>(ref Q target)
        {
            Log("CastTo: Q=" + typeof(Q).Name + " ValueType=" + (base.Value?.GetType().Name ?? "null"));

            if (typeof(Q) == typeof(GH_AutocadLeaderEntity))
            {
                target = (Q)(object)this;
                return true;
            }

            if (typeof(Q) == typeof(Autodesk.AutoCAD.DatabaseServices.Leader))
            {
                var ld = base.Value as Autodesk.AutoCAD.DatabaseServices.Leader;
                if (ld == null) return false;
                target = (Q)(object)ld;
                return true;
            }

            if (typeof(Q) == typeof(Autodesk.AutoCAD.DatabaseServices.MLeader))
            {
                var ml = base.Value as Autodesk.AutoCAD.DatabaseServices.MLeader;
                if (ml == null) return false;
                target = (Q)(object)ml;
                return true;
            }

            if (typeof(Q) == typeof(Rhino.Geometry.Leader))
            {
                var rl = ToRhinoLeader();
                if (rl == null) return false;
                target = (Q)(object)rl;
                return true;
            }

            if (typeof(Q) == typeof(GH_Leader))
            {
                var rl = ToRhinoLeader();
                if (rl == null) return false;
                target = (Q)(object)new GH_Leader(rl);
                return true;
            }

            if (typeof(Q) == typeof(GH_AutocadLegacyLeader))
            {
                var ld = base.Value as Autodesk.AutoCAD.DatabaseServices.Leader;
                if (ld == null) return false;
                // The legacy goo is built only from a classic Leader, while GH_AutocadLeader below
                // is built only from an MLeader.
                target = (Q)(object)new GH_AutocadLegacyLeader(ld);
                return true;
            }

            if (typeof(Q) == typeof(GH_AutocadLeader))
            {
                var ml = base.Value as Autodesk.AutoCAD.DatabaseServices.MLeader;
                if (ml == null) return false;
                target = (Q)(object)new GH_AutocadLeader(ml);
                return true;
            }

            return false;
        }

        public List<IObjectId> BakeToAutocad(IAutocadTransactionManager autocadTransactionManager, IBakingComponent bakingComponent, IBakeSettings settings = null)
        {
            // Baking a null value throws instead of returning an empty list.
            if (base.Value == null)
                throw new System.InvalidOperationException("Cannot bake a null leader entity");

            var tr = InteropConverter.Unwrap(autocadTransactionManager);
            var modelSpace = InteropConverter.Unwrap(autocadTransactionManager.GetModelSpace(true));

            // A clone is appended, so the entity held by this goo is never added to the database.
            // Settings are applied before AppendEntity, and AddNewlyCreatedDBObject registers the
            // new entity with the caller's transaction, which the caller must commit.
            var entity = (Entity)base.Value.Clone();
            ApplySettings(settings, entity);
            var id = modelSpace.AppendEntity(entity);
            tr.AddNewlyCreatedDBObject(entity, true);

            return new List<IObjectId> { new AutocadObjectIdWrapper(id) };
        }

        /// <summary>
        /// Null settings leave the clone unchanged. Layer, linetype and color are each applied only
        /// when set, and an empty layer name is skipped.
        /// </summary>
        private void ApplySettings(IBakeSettings settings, Entity entity)
        {
            if (settings == null) return;
            if (!string.IsNullOrEmpty(settings.LayerName))
                entity.Layer = settings.LayerName;
            if (settings.LineType != null)
                entity.LinetypeId = InteropConverter.Unwrap(settings.LineType.Id);
            if (settings.Color != null)
                entity.Color = InteropConverter.Unwrap(settings.Color);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            var handleHex = string.Empty;

            // If the key is missing, handleHex stays empty and nothing is restored.
            reader.TryGetString(_referenceHandleDictionaryName, ref handleHex);

            if (!string.IsNullOrEmpty(handleHex))
            {
                var db = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument.Database;
                // The handle is stored as hexadecimal, so for example "2A" becomes 42. A string
                // that is not valid hex makes Convert.ToInt64 throw.
                var handle = new Autodesk.AutoCAD.DatabaseServices.Handle(System.Convert.ToInt64(handleHex, 16));

                using (var tr = db.TransactionManager.StartTransaction())
                {
                    // Passing false means a handle that is not in the active document gives an
                    // invalid id instead of creating one.
                    var id = db.GetObjectId(false, handle, 0);
                    if (id.IsValid)
                    {
                        var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                        if (entity != null)
                        {
                            Value = entity;
                            Reference = new AutocadReferenceId(entity);
                            // The transaction is committed only when an entity was found. In every
                            // other case it is aborted.
                            tr.Commit();
                            return true;
                        }
                    }
                    tr.Abort();
                }
                // When the entity cannot be opened, only the handle-based Reference is kept and
                // Value stays as it was. Read still returns true.
                Reference = new AutocadReferenceId(handle);
            }

            return true;
        }

        public override bool Write(GH_IWriter writer)
        {
            // Only the reference is written, never the geometry. A goo without a valid reference
            // saves nothing, and Read later restores no value.
            if (Reference.IsValid)
            {
                writer.SetString(_referenceHandleDictionaryName, Reference.GetSerializedValue());
            }
            return true;
        }

        public override string ToString()
        {
            if (base.Value == null)
                return "Null " + this.TypeName;

            // The result looks like "AutoCAD Leader [MLeader, Id: …]", where the id part is the
            // Reference's own string form.
            return string.Format("{0} [{1}, Id: {2}]",
                                 this.TypeName,
                                 this.Value.GetType().Name,
                                 this.Reference);
        }
    }
    #endregion
}
