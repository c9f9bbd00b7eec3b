/*
 * Defines the general leader parameter, which lets the user pick either a LEADER or a MULTILEADER
 * from AutoCAD and wraps the pick as GH_AutocadLeaderEntity. Unlike its two sibling parameters, it
 * is typed on the base Entity class. That leaves the LeaderFilter returned by
 * CreateSelectionFilter as the only thing in this class that restricts what reaches WrapEntity.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.Interop;
using System;
using System.Drawing;

namespace GartaNex.Components
{
    /// <summary>
    /// Grasshopper 参数组件：筛选并选择普通引线（LEADER）和多重引线（MULTILEADER）。
    /// 继承 Param_AutocadObjectBase 模板，选择阶段通过 LeaderFilter 筛选。
    ///
    /// 与 Param_AutocadLeader / Param_AutocadLegacyLeader 的区别：
    ///   - Param_AutocadLeaderEntity：LeaderFilter 过滤，允许普通引线和多重引线
    ///   - Param_AutocadLeader：EntityTypeFilter("MULTILEADER")，只能选多重引线（已隐藏）
    ///   - Param_AutocadLegacyLeader：EntityTypeFilter("LEADER")，只能选普通引线（已隐藏）
    ///
    /// 适用场景：下游组件不区分引线类型的通用场景。
    /// </summary>
    public class Param_AutocadLeaderEntity : Param_AutocadObjectBase<GH_AutocadLeaderEntity, Entity>
    {
        public override Grasshopper.Kernel.GH_Exposure Exposure
        {
            get { return Grasshopper.Kernel.GH_Exposure.primary; }
        }

   /// <summary>
   /// Keep this Guid fixed, because Grasshopper uses it to restore the parameter in saved
   /// definitions.
   /// </summary>
   public override Guid ComponentGuid
    {
        get { return new Guid("0956A327-8804-4E00-B17E-8A2B57D6F70F"); }
    }
        protected override Bitmap Icon
        {
            get { return ComponentIcons.Get("Param_AutocadLeaderEntity"); }
        }

        protected override string SingularPromptMessage => "选择一个引线";
        protected override string PluralPromptMessage => "选择引线";

        public Param_AutocadLeaderEntity()
            : base("CAD引线", "Leader",
                   "AutoCAD 引线（普通/多重，自动识别类型）",
                   "野猪CAD", "参数")
        {
        }

        protected override IObjectFilter CreateSelectionFilter()
        {
            // 只能选择普通引线（LEADER）和多重引线（MULTILEADER）
            return new LeaderFilter();
        }

        /// <summary>
        /// No type check is made here, so any Entity passed in is wrapped as it is, without being
        /// cast to Leader or MLeader.
        /// </summary>
        protected override GH_AutocadLeaderEntity WrapEntity(Entity entity)
        {
            return new GH_AutocadLeaderEntity(entity);
        }
    }
}
