/*
 * Defines a plain Grasshopper parameter for AutoCAD dictionary entries. It derives directly from
 * GH_Param, so it has no document-change expiry check and no reference invalidation or restore.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Inside.AutoCAD.Interop;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;

namespace GartaNex.Components
{
    public class Param_AutocadDictionaryEntry : GH_Param<GH_AutocadDictionaryEntry>
    {
        public override Guid ComponentGuid => new Guid("A285A2C9-4347-564B-987B-6E4952898C62");
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override Bitmap Icon => ComponentIcons.Get("Param_AutocadDictionaryEntry");

        public Param_AutocadDictionaryEntry(IGH_InstanceDescription tag) : base(tag) { }
        public Param_AutocadDictionaryEntry(IGH_InstanceDescription tag, GH_ParamAccess access) : base(tag, access) { }
        /// <summary>
        /// The tag-based constructors take their naming from the supplied description. This one
        /// sets name, nickname, description, category and subcategory itself.
        /// </summary>
        public Param_AutocadDictionaryEntry(GH_ParamAccess access) : base("字典条目", "Entry", "AutoCAD 字典中的一个条目", "野猪CAD",
                       "参数", access) { }
    }
}
