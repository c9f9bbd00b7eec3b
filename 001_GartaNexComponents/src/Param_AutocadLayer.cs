/*
 * Defines the Grasshopper parameter for AutoCAD layers. It works like the dictionary parameter: it
 * expires when a document change affects the Id of any stored layer, and it keeps the base class's
 * reference invalidate and restore behaviour.
 */
using System;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;

namespace GartaNex.Components
{
    public class Param_AutocadLayer : Param_AutocadDocumentObjectBase<GH_AutocadLayer>
    {
        public override Guid ComponentGuid => new Guid("E116444D-5EA4-52B8-8D61-88B7B84CB8E3");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => ComponentIcons.Get("Param_AutocadLayer");

        public Param_AutocadLayer(IGH_InstanceDescription tag) : base(tag) { }
        public Param_AutocadLayer(IGH_InstanceDescription tag, GH_ParamAccess access) : base(tag, access) { }
        public Param_AutocadLayer(GH_ParamAccess access) : base("CAD图层", "Layer", "AutoCAD 中的图层", "野猪CAD",
                       "参数", access) { }

        /// <summary>
        /// Takes the Id straight from each layer goo's Value. The first affected layer returns
        /// true, and an empty parameter returns false. Exceptions are not caught here, unlike in
        /// the base check.
        /// </summary>
        public override bool NeedsToBeExpired(IAutocadDocumentChange change, bool includeModified = true)
        {
            // Passing true skips null entries, so only real layer values are tested.
            foreach (var goo in m_data.AllData(true).OfType<GH_AutocadLayer>())
            {
                if (change.DoesEffectObject(goo.Value.Id, includeModified))
                    return true;
            }
            return false;
        }
    }
}
