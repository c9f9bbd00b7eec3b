/*
 * Declares a Grasshopper parameter that holds GH_AutocadLineType items. It adds only a fixed
 * identity, exposure level and icon, and each of its three constructors passes straight to
 * GH_Param.
 */
#pragma warning disable CS1591
#pragma warning disable CS1573
#pragma warning disable CS0465
#pragma warning disable CS0658
using System;
using System.Windows.Forms;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Core.Interfaces;

using NaturalSort.Extension;
using Rhino.Inside.AutoCAD.Interop;

namespace GartaNex.Components
{
    public class Param_AutocadLineType : GH_Param<GH_AutocadLineType>
    {
        /// <summary>
        /// Grasshopper identifies this parameter type by this GUID, so saved definitions that use
        /// it rely on the value staying unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("BB58EF37-8897-5F01-91F5-E9DA9FF3891D");
        public override GH_Exposure Exposure => GH_Exposure.primary;
        protected override Bitmap Icon => ComponentIcons.Get(nameof(Param_AutocadLineType));

        public Param_AutocadLineType(IGH_InstanceDescription tag)
          : base(tag)
        { }

        public Param_AutocadLineType(IGH_InstanceDescription tag, GH_ParamAccess access)
          : base(tag, access)
        { }

        /// <summary>
        /// Fixes the name, nickname, description, category and subcategory, so callers choose only
        /// the access mode.
        /// </summary>
        public Param_AutocadLineType(GH_ParamAccess access)
          : base("CAD线型图案", "LinePattern", "AutoCAD 中的线型图案", "野猪CAD", "参数", access)
        { }
    }
}
