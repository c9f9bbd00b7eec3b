/*
 * Gathers the handles of text slots whose objects are missing and hands them to a one-shot AutoCAD
 * Idle callback for a second pass. Handles come from the locked `_nullSlotHandles` set and from
 * PersistentData goo whose Value is null. They are keyed by serialized reference into a map
 * published under `_restoreLock`. `_lifecycleRestoreInProgress` stays true from the start of
 * collection until the Idle handler finishes, and while it is set, document-activation reference
 * restoring is refused.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Grasshopper.Kernel.Data;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;

namespace GartaNex.Components
{
    public partial class Param_AutocadText : Param_AutocadObjectBase<GH_AutocadText, MText>
    {
        /// <summary>
        /// 一次性恢复路径：收集已知的 null-slot handle 以及 PersistentData 中
        /// Value 为 null 的 slot，把它们的 handle → (path, index) 收进 _pendingRestore 字典。
        /// 后续处理延期到下一次 Application.Idle。
        /// </summary>
        private void RunOnceRestoreGhosts()
        {
            // Re-entry guard: a second call is ignored while an earlier collection or its
            // scheduled Idle merge is still pending.
            if (_lifecycleRestoreInProgress) return;

            try
            {
                _lifecycleRestoreInProgress = true;

                var pending = new Dictionary<string, (GH_Path path, int index)>();
                int ghostCount = 0;

                lock (_nullSlotHandles)
                {
                    foreach (var kvp in _nullSlotHandles)
                    {
                        // Keys are serialized handles, so a PersistentData slot with the same
                        // handle later overwrites this ghost entry's (path, index).
                        pending[kvp.Key] = kvp.Value;
                        ghostCount++;
                    }
                }

                int nullCount = 0;
                try
                {
                    foreach (var path in PersistentData.Paths)
                    {
                        var branch = PersistentData.get_DataList(path);
                        if (branch == null) continue;

                        for (int i = 0; i < branch.Count; i++)
                        {
                            // Only text goo whose object failed to resolve is queued; other goo
                            // types and live values are skipped.
                            if (!(branch[i] is GH_AutocadText goo)) continue;
                            if (goo.Value != null) continue;

                            var serialized = goo.Reference.GetSerializedValue();
                            // An empty serialized reference cannot serve as a key, so that slot is
                            // not queued.
                            if (!string.IsNullOrEmpty(serialized))
                            {
                                pending[serialized] = (new GH_Path(path), i);
                                nullCount++;   // 记录 ValueNullGoo（PersistentData 层面）
                            }
                        }
                    }
                }
                catch
                {
                    // PersistentData 可能还没建好（文档正在 load），使用已收集的部分
                }

                // With nothing to restore, the flag is cleared here and no Idle handler is
                // registered.
                if (pending.Count == 0)
                {
                    _lifecycleRestoreInProgress = false;
                    return;
                }

                lock (_restoreLock)
                {
                    // Replaces any earlier pending map entirely rather than merging into it.
                    _pendingRestore = pending;
                }

                WbLog(string.Format("RunOnceRestoreGhosts: 收集待恢复 {0} 项（幽灵={1} ValueNullGoo={2}）", pending.Count, ghostCount, nullCount));

                // 用 Application.Idle，避开 document-not-active 的限制
                EventHandler handler = null;
                handler = (s, ev) =>
                {
                    // Unsubscribing first makes the handler run exactly once, even if the
                    // collection below throws.
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= handler;
                    _lifecycleRestoreInProgress = true;
                    try
                    {
                        var list = CollectPendingRestoreFromPersistent();
                        WbLog(string.Format("RunOnceRestoreGhosts: Idle 后采集 {0} 项新恢复", list.Count));
                        lock (_restoreLock)
                        {
                            // If the map was taken and cleared meanwhile, the new list becomes the
                            // map; otherwise its entries overwrite matching keys.
                            if (_pendingRestore == null) _pendingRestore = list;
                            else
                            {
                                foreach (var item in list) _pendingRestore[item.Key] = item.Value;
                            }
                        }
                    }
                    finally { _lifecycleRestoreInProgress = false; }
                };
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += handler;
            }
            catch
            {
                // A failure clears the flag, so activation restoring is not blocked forever; a map
                // already published stays in place.
                _lifecycleRestoreInProgress = false;
            }
        }

        /// <summary>
        /// 恢复过程进行中时不做文档激活后的引用恢复。
        /// </summary>
        public override bool RestoreReferencesAfterDocumentActivated()
        {
            if (_lifecycleRestoreInProgress)
            {
                return false;
            }

            return base.RestoreReferencesAfterDocumentActivated();
        }
    }
}
