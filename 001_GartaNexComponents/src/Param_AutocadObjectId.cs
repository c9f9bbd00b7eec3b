/*
 * Declares a Grasshopper parameter for GH_AutocadObjectId items on the document-object base, and
 * decides whether an AutoCAD document change should expire it. It scans the stored ids one by one
 * and stops at the first one the change affects.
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

namespace GartaNex.Components
{
    public class Param_AutocadObjectId : Param_AutocadDocumentObjectBase<GH_AutocadObjectId>
    {
        public override Guid ComponentGuid => new Guid("CF85BB59-E8DF-52E4-9112-91B4B44C0075");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => ComponentIcons.Get(nameof(Param_AutocadObjectId));

        public Param_AutocadObjectId(IGH_InstanceDescription tag)
          : base(tag)
        { }

        public Param_AutocadObjectId(IGH_InstanceDescription tag, GH_ParamAccess access)
          : base(tag, access)
        { }

        public Param_AutocadObjectId(GH_ParamAccess access)
          : base("CAD对象ID", "Id", "AutoCAD 中的对象 ID", "野猪CAD", "参数", access)
        { }

        /// <summary>
        /// Returns true as soon as one stored id is affected, and false when none is or the data
        /// tree is empty. includeModified is forwarded to the change as given.
        /// </summary>
        public override bool NeedsToBeExpired(IAutocadDocumentChange change, bool includeModified = true)
        {
            foreach (var item in m_data.AllData(true).OfType<GH_AutocadObjectId>())
              if (change.DoesEffectObject((IObjectId)item.Value, includeModified))
                return true;
            return false;

        }
    }
}
