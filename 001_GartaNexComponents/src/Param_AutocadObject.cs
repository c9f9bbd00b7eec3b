/*
 * Declares a Grasshopper parameter for GH_AutocadObject items on the document-object base, and
 * decides whether an AutoCAD document change should expire it. To decide, it walks the stored data
 * tree and asks the change whether it affects the object id each item references.
 */
#pragma warning disable CS1591
#pragma warning disable CS1573
#pragma warning disable CS0465
#pragma warning disable CS0658
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Core.Interfaces;

using NaturalSort.Extension;
using Rhino.Inside.AutoCAD.Interop;

using RhinoPoint3d = Rhino.Geometry.Point3d;
using RhinoPoint2d = Rhino.Geometry.Point2d;

namespace GartaNex.Components
{
    public class Param_AutocadObject : Param_AutocadDocumentObjectBase<GH_AutocadObject>
    {
        public override Guid ComponentGuid => new Guid("72B9F8D8-0D0B-53A5-85A7-A39147050D3A");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override System.Drawing.Bitmap Icon => ComponentIcons.Get(nameof(Param_AutocadObject));

        public Param_AutocadObject(IGH_InstanceDescription tag)
          : base(tag)
        { }

        public Param_AutocadObject(IGH_InstanceDescription tag, GH_ParamAccess access)
          : base(tag, access)
        { }

        public Param_AutocadObject(GH_ParamAccess access)
          : base("CAD对象", "Obj", "AutoCAD 数据库对象", "野猪CAD", "参数", access)
        { }

        /// <summary>
        /// Returns true at the first stored item whose object the change affects. Returns false
        /// when no item matches or the parameter holds no data. includeModified is passed on
        /// unchanged.
        /// </summary>
        public override bool NeedsToBeExpired(IAutocadDocumentChange change, bool includeModified = true)
        {
            // AllData(true) skips null entries, and OfType drops any item that is not a
            // GH_AutocadObject.
            foreach (var item in m_data.AllData(true).OfType<GH_AutocadObject>())
              if (change.DoesEffectObject(item.Reference.ObjectId, includeModified))
                return true;
            return false;
        }
    }
}
