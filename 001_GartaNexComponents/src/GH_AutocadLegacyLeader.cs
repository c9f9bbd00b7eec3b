/*
 * Wraps an AutoCAD legacy Leader as Grasshopper data, paired with a Rhino leader through an
 * adapter. The two Convert overrides translate between the AutoCAD and Rhino forms.
 * CastToAdditional also lets the value pass as a multileader. Both preview paths draw only the
 * Rhino leader's curve.
 */
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.DocObjects;
using Rhino.Geometry;
using Brep = Rhino.Geometry.Brep;
using Curve = Rhino.Geometry.Curve;
using Leader = Autodesk.AutoCAD.DatabaseServices.Leader;
using Grasshopper.Kernel;
using Mesh = Rhino.Geometry.Mesh;
using Autodesk.AutoCAD.ApplicationServices;

namespace GartaNex.Components
{
    public class GH_AutocadLegacyLeader :
        GH_AutocadGeometricGoo<Leader, RhinoGeometryAdapter<Rhino.Geometry.Leader>>
    {
        #region Constructor(s)
        public GH_AutocadLegacyLeader() { }

        public GH_AutocadLegacyLeader(Leader leader) : base(leader) { }

        /// <summary>
        /// Used only by CreateClonedInstance, so a clone keeps the same reference id as its source.
        /// </summary>
        private GH_AutocadLegacyLeader(Leader leader, IAutocadReferenceId referenceId) : base(leader, referenceId) { }
        #endregion

        #region Protected Methods

        /// <summary>
        /// Only GH_AutocadLeader and MLeader targets are accepted; both are built from one MLeader
        /// made by ToAutocadMLeader. An empty value fails the cast.
        /// </summary>
        protected override bool CastToAdditional<Q>(ref Q target)
        {
            if (typeof(Q) != typeof(Rhino.Inside.AutoCAD.GrasshopperLibrary.GH_AutocadLeader) && typeof(Q) != typeof(MLeader))
                return false;

            if (this.Value == null)
                return false;

            var mleader = GartaNexAnnotationConverters.ToAutocadMLeader(this.Value);

            if (typeof(Q) == typeof(Rhino.Inside.AutoCAD.GrasshopperLibrary.GH_AutocadLeader))
                target = (Q)(object)new Rhino.Inside.AutoCAD.GrasshopperLibrary.GH_AutocadLeader(mleader);
            else
                target = (Q)(object)mleader;

            return true;
        }

        protected override GH_AutocadGeometricGoo<Leader, RhinoGeometryAdapter<Rhino.Geometry.Leader>> CreateClonedInstance(
            Leader entity)
        {
            // Unlike CreateInstance below, this copies the entity and carries over this.Reference.
            return new GH_AutocadLegacyLeader(entity.Clone() as Leader, this.Reference);
        }

        protected override GH_AutocadGeometricGoo<Leader, RhinoGeometryAdapter<Rhino.Geometry.Leader>> CreateInstance(
            Leader entity)
        {
            return new GH_AutocadLegacyLeader(entity);
        }

        protected override Leader Convert(
            RhinoGeometryAdapter<Rhino.Geometry.Leader> rhinoType)
        {
            // An adapter holding no geometry converts to null rather than throwing.
            Rhino.Geometry.Leader lead = rhinoType.Geometry;
            if (lead != null)
                return GartaNexAnnotationConverters.ToAutocadLeader(lead);

            return null;
        }

        protected override RhinoGeometryAdapter<Rhino.Geometry.Leader> Convert(Leader wrapperType) => new RhinoGeometryAdapter<Rhino.Geometry.Leader>(wrapperType.ToRhinoLeader());
        /// <summary>
        /// Draws just the leader curve; its text is not drawn, and a null leader or curve draws
        /// nothing.
        /// </summary>
        protected override void DrawViewportGeometryWires(
            GH_PreviewWireArgs args)
        {
            Rhino.Geometry.Leader ldr = this.RhinoGeometry?.Geometry;
            if (ldr == null)
                return;

            Curve crv = ldr.Curve;
            if (crv == null)
                return;

            args.Pipeline.DrawCurve(crv, args.Color, args.Thickness);
        }

        /// <summary>
        /// Left empty, so a leader has no shaded preview.
        /// </summary>
        protected override void DrawViewportGeometryMeshes(
          GH_PreviewMeshArgs args)
        {
        }

        /// <summary>
        /// Mirrors the Rhino wire preview by adding the same curve to the AutoCAD preview wires.
        /// </summary>
        public override void DrawAutocadPreview(IGrasshopperPreviewData previewData)
        {
            Rhino.Geometry.Leader leader = this.RhinoGeometry?.Geometry;
            if (leader == null)
                return;

            Curve curve = leader.Curve;
            if (curve == null)
                return;

            previewData.Wires.Add(curve);
        }
        #endregion
    }
}
