/*
 * Defines a Grasshopper parameter, hidden by default, for picking classic LEADER entities from
 * AutoCAD. It mirrors Param_AutocadLeader but for the Leader class. The base template receives a
 * type filter on the LEADER name, the prompt strings, and a wrapper that produces
 * GH_AutocadLegacyLeader goo.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using System;
using System.Drawing;

namespace GartaNex.Components
{
    /// <summary>
    /// Grasshopper 参数组件：从 AutoCAD 选择普通引线（Leader）。
    /// 继承 Param_AutocadObjectBase 模板，仅拾取 LEADER 类型实体。
    /// 自动类型识别请使用 Param_AutocadLeaderEntity。
    /// </summary>
    public class Param_AutocadLegacyLeader : Param_AutocadObjectBase<GH_AutocadLegacyLeader, Leader>
    {
        public override Grasshopper.Kernel.GH_Exposure Exposure
        {
            get { return GartaNexExposure.HiddenByDefault; }
        }

    /// <summary>
    /// This Guid must differ from the other leader parameters' Guids and stay unchanged over time,
    /// because Grasshopper matches saved parameters by it.
    /// </summary>
    public override Guid ComponentGuid
    {
        get { return new Guid("E56DBC7A-7F45-4DDC-BAF3-BE9C42F02DBE"); }
    }
        protected override Bitmap Icon
        {
            get { return ComponentIcons.Get("Param_AutocadLegacyLeader"); }
        }

        protected override string SingularPromptMessage => "选择一个普通引线";
        protected override string PluralPromptMessage => "选择普通引线";

        public Param_AutocadLegacyLeader()
            : base("CAD普通引线", "LegacyLeader",
                   "AutoCAD 中的普通引线",
                   "野猪CAD", "参数")
        {
        }

        protected override IObjectFilter CreateSelectionFilter()
        {
            // Passing the LEADER name together with the Leader class keeps multileaders out of
            // this parameter; Param_AutocadLeader covers those.
            return new EntityTypeFilter("LEADER", typeof(Leader));
        }

        protected override GH_AutocadLegacyLeader WrapEntity(Leader entity)
        {
            return new GH_AutocadLegacyLeader(entity);
        }
    }
}
