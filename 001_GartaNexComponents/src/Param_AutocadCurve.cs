/*
 * Grasshopper parameter that lets users pick AutoCAD curves and wraps each one as
 * GH_AutocadNativeCurve. Selection is restricted by CurveFilter. When a document change expires
 * the parameter, each stored curve goo has its snapshot marked stale.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;
using ADB = Autodesk.AutoCAD.DatabaseServices;

namespace GartaNex.Components
{
    // Grasshopper 参数：把 AutoCAD 文档中的二维/三维曲线带进电池。
    public class Param_AutocadCurve : Param_AutocadObjectBase<GH_AutocadNativeCurve, ADB.Curve>
    {
        public override GH_Exposure Exposure => GH_Exposure.primary;
        public override System.Guid ComponentGuid => new System.Guid("0E355EEE-D766-5C91-BDE2-00387F48695C");
        protected override System.Drawing.Bitmap Icon => ComponentIcons.Get("Param_AutocadCurve");
        protected override string SingularPromptMessage => "选择一个曲线";
        protected override string PluralPromptMessage => "选择曲线";

        public Param_AutocadCurve() : base("CAD曲线", "AC-Curve", "AutoCAD 中的曲线", "野猪CAD", "参数") { }

        protected override IObjectFilter CreateSelectionFilter()
        {
            return new CurveFilter();
        }

        /// <summary>
        /// Wraps the picked Curve entity in the goo type this parameter stores.
        /// </summary>
        protected override GH_AutocadNativeCurve WrapEntity(ADB.Curve entity) => new GH_AutocadNativeCurve(entity);

        // 需要过期时，把已保存的曲线快照标记为失效。
        public override bool NeedsToBeExpired(IAutocadDocumentChange change, bool includeModified = true)
        {
            // The base class decides expiry. This override only adds a side effect and returns the
            // same answer.
            bool expired = base.NeedsToBeExpired(change, includeModified);
            if (expired)
            {
                try
                {
                    // Null entries are skipped, and exceptions are swallowed, so a failure while
                    // marking snapshots never changes the expiry result.
                    foreach (var curve in GetPersistentGoos())
                        curve?.MarkSnapshotStale();
                }
                catch { }
            }
            return expired;
        }
    }
}
