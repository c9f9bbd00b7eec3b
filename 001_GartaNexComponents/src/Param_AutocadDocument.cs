/*
 * Defines a plain Grasshopper parameter that holds AutoCAD documents. It derives from GH_Param
 * directly, so document changes do not expire it through the document-object base and its
 * references are never invalidated or restored.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;

namespace GartaNex.Components
{
    public class Param_AutocadDocument : GH_Param<GH_AutocadDocument>
    {
        public override Guid ComponentGuid => new Guid("1D0CE5CE-E1E6-5AAC-B94A-583F74E9AEF3");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => ComponentIcons.Get("Param_AutocadDocument");

        public Param_AutocadDocument(IGH_InstanceDescription tag) : base(tag) { }
        public Param_AutocadDocument(IGH_InstanceDescription tag, GH_ParamAccess access) : base(tag, access) { }
        public Param_AutocadDocument(GH_ParamAccess access) : base("CAD文档", "Document", "AutoCAD 中的文档", "野猪CAD",
                       "参数", access) { }
    }
}
