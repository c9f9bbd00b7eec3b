/*
 * Defines a Grasshopper parameter that picks multileader entities from AutoCAD and wraps each one
 * as GH_AutocadLeader goo. It only fills in the hooks of Param_AutocadObjectBase: a selection
 * filter built from the MULTILEADER type name and the MLeader class, the prompt strings, and a
 * wrapper that turns each picked MLeader into the goo type.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;
using System;
using System.Drawing;

namespace GartaNex.Components
{
    /// <summary>
    /// Grasshopper 参数组件：从 AutoCAD 选择多重引线（MLeader）。
    /// 继承 Param_AutocadObjectBase 模板，仅拾取 MULTILEADER 类型实体。
    /// 自动类型识别请使用 Param_AutocadLeaderEntity。
    /// </summary>
    public class Param_AutocadLeader : Param_AutocadObjectBase<GH_AutocadLeader, MLeader>
    {
        /// <summary>
        /// Hidden by default, so Param_AutocadLeaderEntity, which is exposed as primary, is the
        /// visible choice for leaders.
        /// </summary>
        public override Grasshopper.Kernel.GH_Exposure Exposure
        {
            get { return GartaNexExposure.HiddenByDefault; }
        }

    /// <summary>
    /// Grasshopper identifies the parameter by this Guid in saved definitions, so changing it
    /// breaks the loading of existing files.
    /// </summary>
    public override Guid ComponentGuid
    {
        get { return new Guid("A9C49C6C-95AA-54B4-866E-29A8EE50B852"); }
    }
        protected override Bitmap Icon
        {
            get { return ComponentIcons.Get("Param_AutocadLeader"); }
        }

        protected override string SingularPromptMessage => "选择一个多重引线";
        protected override string PluralPromptMessage => "选择多重引线";

        public Param_AutocadLeader()
            : base("CAD多重引线", "MLeader",
                   "AutoCAD 中的多重引线",
                   "野猪CAD", "参数")
        {
        }

        protected override IObjectFilter CreateSelectionFilter()
        {
            return new EntityTypeFilter("MULTILEADER", typeof(MLeader));
        }

        protected override GH_AutocadLeader WrapEntity(MLeader entity)
        {
            return new GH_AutocadLeader(entity);
        }
    }
}
