/*
 * Puts text objects back into parameter slots that were left empty, working from a snapshot of
 * saved values and a table that maps each key to a data-tree path and index. Both collections are
 * copied and the snapshot is cleared right away, but the slots are filled later, on the next
 * AutoCAD idle event. A handler registered for that event removes itself, refills matching empty
 * slots in persistent and live data, and then requests a new solution. _lifecycleRestoreInProgress
 * stays true from registration until that handler finishes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;

using Rhino.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

using Wb = Rhino.Inside.AutoCAD.GrasshopperLibrary;

namespace GartaNex.Components
{
    public partial class Param_AutocadText : Param_AutocadObjectBase<GH_AutocadText, MText>
    {
        protected override void OnNullSlotsRestored()
        {
            // The copy is taken before clearing, so the restore below still holds every entry even
            // though the field is emptied now.
            var restored = new Dictionary<string, GH_AutocadText>(_nullSlotSnapshot);
            _nullSlotSnapshot.Clear();

            // 回填数据在 AutoCAD 空闲时执行。
            var pending = new Dictionary<string, (GH_Path GhPath, int GhIndex)>(_nullSlotHandles);
            void RestoreOnceFromSnapshot()
            {
                try
                {
                foreach (var kvp in restored)
                {
                    try
                    {
                        // If a key has no entry in pending, this indexer throws and the inner
                        // catch skips only that key.
                        var ghPath = pending[kvp.Key].GhPath;
                        var ghIndex = pending[kvp.Key].GhIndex;

                        // 持久数据与当前数据均按 GH_Path + Index 匹配，只回填仍为空的槽位。
                        var persistent = PersistentData.get_DataList(ghPath);
                        // Only a null slot within range is filled; for example, index 3 on a
                        // two-item list is skipped, and so is a slot that already holds data.
                        if (persistent != null && ghIndex >= 0 && ghIndex < persistent.Count &&
                            persistent[ghIndex] is null)
                            persistent[ghIndex] = kvp.Value;

                        if (m_data != null)
                            try
                            {
                                var live = m_data.get_DataList(ghPath);
                                if (live != null && ghIndex >= 0 && ghIndex < live.Count &&
                                    live[ghIndex] is null)
                                    live[ghIndex] = (GH_AutocadText)kvp.Value.Duplicate();
                            }
                            catch { }

                        // The handle is removed only after both fill attempts, so an entry that
                        // throws earlier keeps its handle.
                        lock (_nullSlotHandles) _nullSlotHandles.Remove(kvp.Key);
                    }
                    catch { }
                }

                WbLog($"RestoreOnce: 回填完成 {restored.Count} 项，恢复后 {CountPersistentState()}");

                var doc = Instances.ActiveCanvas?.Document;
                ExpirePreview(true);
                ExpireSolution(true);
                // A new solution is requested only when the document is not already in the Process
                // step.
                if (doc != null && doc.SolutionState != GH_ProcessStep.Process)
                    doc.NewSolution(false);
            }
            catch { }
            }
            _lifecycleRestoreInProgress = true;
            EventHandler handler = null;
            handler = (s, e) =>
            {
                // Unsubscribing first means the restore runs on just one Idle event.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= handler;
                try
                {
                    RestoreOnceFromSnapshot();
                }
                catch
                {
                }
                finally
                {
                    // Cleared in finally so the flag resets even if the restore throws.
                    _lifecycleRestoreInProgress = false;
                }
            };
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += handler;
        }
    }
}
