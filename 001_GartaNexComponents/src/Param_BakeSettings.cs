using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;

namespace GartaNex.Components
{
    /// <summary>
    /// 烘焙设置参数
    /// </summary>
    public class Param_BakeSettings : GH_Param<GH_BakeSettings>
    {
        /// <summary>
        /// This fixed id identifies the parameter in saved files; changing it breaks loading of
        /// existing definitions.
        /// </summary>
        public override System.Guid ComponentGuid => new System.Guid("77D47184-2E07-5BCF-8187-2843912408FF");

        public override GH_Exposure Exposure => GH_Exposure.secondary;

        protected override Bitmap Icon => ComponentIcons.Get("Param_BakeSettings");

        /// <summary>
        /// Grasshopper creates the parameter from the toolbar and from saved files through this
        /// constructor, as one item.
        /// </summary>
        public Param_BakeSettings()
            : this(GH_ParamAccess.item)
        {
        }

        public Param_BakeSettings(IGH_InstanceDescription tag)
            : base(tag)
        {
        }

        public Param_BakeSettings(IGH_InstanceDescription tag, GH_ParamAccess access)
            : base(tag, access)
        {
        }

        /// <summary>
        /// Name, nickname, description, tab and panel shown in the Grasshopper UI.
        /// </summary>
        public Param_BakeSettings(GH_ParamAccess access)
            : base("烘焙设置", "Settings", "烘焙对象到 AutoCAD 的设置", "野猪CAD", "参数", access)
        {
        }
    }
}
