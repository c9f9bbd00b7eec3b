/*
 * Base class for Grasshopper parameters that hold references to AutoCAD entities and keep those
 * references through erase and document switches. When the CAD document changes, NeedsToBeExpired
 * tests each stored goo against the change. It nulls the slots of erased entities in both the
 * persistent tree and m_data, and records each slot's path and index in _invalidatedGoos.
 * TryRestoreInvalidated later resolves the recorded goos through TryRestoreByHandle and writes the
 * new goos back into the same slots. InvalidateAllReferences and
 * RestoreReferencesAfterDocumentActivated drive the same record from outside.
 * SyncVolatileFromPersistent copies persistent data into m_data for preview, and the context menu
 * re-picks entities and replaces the persistent data.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace GartaNex.Components
{
    /// <summary>
    /// CAD 图元参数派生类的泛型基类。
    /// 对象在 CAD 端被删除时：
    ///   - NeedsToBeExpired 返回 true
    ///   - 该项在数据中被置空并记录其槽位（GH_Path + 索引），以便之后按句柄恢复
    /// </summary>
    public abstract partial class Param_AutocadObjectBase<TGoo, TEntity> : GH_PersistentGeometryParam<TGoo>, IGH_PreviewObject, IReferenceParam
        where TGoo : class, IGH_GeometricGoo, IGH_AutocadReference
        where TEntity : Autodesk.AutoCAD.DatabaseServices.Entity
    {
        // 跟踪已失效的 GH 项及其位置,用于恢复可见性
        private readonly System.Collections.Generic.List<
            (TGoo goo, Grasshopper.Kernel.Data.GH_Path path, int index)> _invalidatedGoos
            = new System.Collections.Generic.List<(TGoo, Grasshopper.Kernel.Data.GH_Path, int)>();

        protected Param_AutocadObjectBase(string name, string nickname, string description, string category, string subcategory)
            : base(new GH_InstanceDescription(name, nickname, description, category, subcategory))
        {
            // Preview starts visible; only this flag, not IsPreviewCapable, can turn the drawing
            // off.
            Hidden = false;
        }

        /// <summary>
        /// 子类应在此返回一个 IObjectFilter，用于限定可选的对象类型
        /// </summary>
        protected abstract IObjectFilter CreateSelectionFilter();

        protected abstract string SingularPromptMessage { get; }
        protected abstract string PluralPromptMessage { get; }

        /// <summary>
        /// 派生类实现：把一个 Autodesk.AutoCAD.DatabaseServices.Entity 包装成 GH 项
        /// </summary>
        protected abstract TGoo WrapEntity(TEntity entity);

        /// <summary>
        /// 派生类可覆写以把其他来源的 IEntity 转换为本参数的 goo。
        /// 返回 true 表示成功，supportedGoo 中即为可用的新 goo。
        /// </summary>
        protected virtual bool ConvertSupportObject(IEntity entity, out TGoo supportedGoo)
        {
            // The default accepts nothing: callers get null and false, so only derived classes
            // that override this take entities from other sources.
            supportedGoo = null;
            return false;
        }

        /// <summary>
        /// 预览用的 BoundingBox。
        /// </summary>
        public Rhino.Geometry.BoundingBox ClippingBox
        {
            // Computed anew on every read from the base helper; nothing is cached, so it follows
            // whatever m_data holds at that moment.
            get { return Preview_ComputeClippingBox(); }
        }

        public bool IsPreviewCapable => true;
        public bool Hidden { get; set; }

        /// <summary>
        /// 把 TriggerPreviewUpdate 推迟到当前 GH solution 结束之后。
        /// 直接在 NeedsToBeExpired 中调用 TriggerPreviewUpdate 会导致 GH 抛出
        /// InvalidOperationException("You cannot expire objects while a solution is being computed.")。
        /// Control.BeginInvoke 把回调排到 UI 线程消息循环里，在 solution 结束之后才执行。
        /// </summary>
        private void DeferTriggerPreview()
        {
            // Every failure, whether while queuing or inside the queued callback, is only logged,
            // so the caller never sees an exception from here.
            try
            {
                PreviewLog("DeferTriggerPreview 被调用");
                var canvas = Grasshopper.Instances.ActiveCanvas;
                // The pattern match also rejects a null canvas; without a WinForms control there
                // is no message loop to post the callback to, so the update is dropped.
                if (!(canvas is System.Windows.Forms.Control ctrl))
                {
                    PreviewLog("ActiveCanvas = null，跳过");
                    return;
                }
                PreviewLog("BeginInvoke 已排队");
                // The lambda captures this, so the parameter instance is the one handed to
                // TriggerPreviewUpdate when the UI thread gets to it.
                ctrl.BeginInvoke(new System.Action(() =>
                {
                    try
                    {
                        // Each link of the chain is null-conditional, so any missing application,
                        // manager or instance of another type ends up as null and takes the
                        // fallback branch.
                        var inst = Rhino.Inside.AutoCAD.Applications.RhinoInsideAutoCadExtension
                            .Application?.RhinoInsideManager?.GrasshopperInstance
                            as Rhino.Inside.AutoCAD.Interop.GrasshopperInstance;
                        if (inst != null)
                        {
                            inst.TriggerPreviewUpdate(this);
                            PreviewLog("已调用 TriggerPreviewUpdate");
                        }
                        else
                        {
                            // Without the connector instance, the preview is expired through
                            // Grasshopper's own mechanism instead.
                            PreviewLog("Application/RhinoInsideManager/GrasshopperInstance 不可用");
                            // 兜底：直接让组件标记为预览过期
                            this.ExpirePreview(true);
                        }
                    }
                    catch (Exception ex) { PreviewLog("直接触发异常: " + ex.GetType().Name + ": " + ex.Message); }
                }));
            }
            catch (Exception ex) { PreviewLog("DeferTriggerPreview 外层异常: " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>PickPreview 通用日志(走 GartaNexLogGate 开关)</summary>
        private static void PreviewLog(string message)
        {
            // The gate is checked first, so nothing touches the disk when logging is off.
            if (!GartaNexLogGate.Enabled) return;
            try
            {
                // The log goes to a fixed subfolder of the user's roaming application data folder.
                string dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Grasshopper", "AlneVia");
                // CreateDirectory does nothing when the folder exists, so calling it on every
                // message is harmless.
                System.IO.Directory.CreateDirectory(dir);
                // Each message becomes one line with a millisecond timestamp; the empty catch
                // keeps file errors from breaking the calling code.
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(dir, "pick-debug.log"),
                    $"[{DateTime.Now:HH:mm:ss.fff}] PickPreview: {message}\r\n");
            }
            catch { }
        }

        /// <summary>
        /// CAD 文档变化时被 GH 连接器框架调用。
        /// </summary>
        public virtual bool NeedsToBeExpired(IAutocadDocumentChange change, bool includeModified = true)
        {
            List<TGoo> gooList;
            // Pending slots are handled first: a successful restore already changes the data, so
            // the method returns true without looking at the change.
            if (_invalidatedGoos.Count > 0)
            {
                if (TryRestoreInvalidated())
                    return true;
                // When nothing could be restored, the check runs on m_data; OfType drops the null
                // slots, so only live goos are tested.
                gooList = m_data.AllData(true).OfType<TGoo>().ToList();
            }
            else
            {
                // With nothing pending, the persistent goos are read through the reflection
                // helper.
                gooList = GetPersistentGoos();
            }

            // A parameter that references no entity is never expired by a document change.
            if (gooList.Count == 0)
                return false;

            bool shouldExpire = false;
            bool anyErased = false;
            foreach (var goo in gooList)
            {
                // Goos whose object the change does not touch are skipped; includeModified is
                // passed through unchanged to the change object.
                if (!change.DoesEffectObject(goo.Reference.ObjectId, includeModified))
                    continue;

                shouldExpire = true;

                try
                {
                    // Erasure is read in its own try block; a failure while reading it counts as
                    // not erased, but the goo still marks the parameter for expiration.
                    if (goo.Reference?.ObjectId != null && goo.Reference.ObjectId.IsErased)
                    {
                        anyErased = true;
                    }
                }
                catch
                {
                    // ignore
                }
            }

            // Erasure wins over a plain modification: slots are nulled first, then expiration is
            // requested.
            if (anyErased)
            {
                // The helper rescans the whole persistent tree itself rather than walking gooList,
                // so every erased slot is caught at its exact position.
                InvalidateErasedGoos(gooList);
                return true;
            }

            return shouldExpire;
        }

        /// <summary>
        /// 将持久数据中的已删除 CAD 对象置 null（不使用 EmptyGoo）。
        /// 记录每个置空槽位在数据中的索引（GH_Path + 索引）以便后续恢复。
        /// </summary>
        private void InvalidateErasedGoos(List<TGoo> gooList)
        {
            int invalidated = 0;
            // The enumerator is driven by hand and disposed in the finally block, so it is
            // released even if a list access throws.
            System.Collections.Generic.IEnumerator<Grasshopper.Kernel.Data.GH_Path> pathEnumerator
                = this.PersistentData.Paths.GetEnumerator();
            try
            {
                while (pathEnumerator.MoveNext())
                {
                    var path = pathEnumerator.Current;
                    var list = this.PersistentData.get_DataList(path);
                    // Paths without a list are skipped, not treated as errors.
                    if (list == null) continue;
                    for (int i = 0; i < list.Count; i++)
                    {
                        var goo = list[i];
                        // Slots already nulled by an earlier pass are skipped, so the same slot is
                        // never recorded twice here.
                        if (goo == null) continue;
                        bool erased = false;
                        try
                        {
                            if (goo.Reference?.ObjectId != null)
                                erased = goo.Reference.ObjectId.IsErased;
                        }
                        catch { }
                        // Entities that are still alive, or whose state could not be read, stay in
                        // place untouched.
                        if (!erased) continue;

                        // 记录失效槽位以便恢复
                        _invalidatedGoos.Add((goo, new GH_Path(path), i));
                        // The slot is set to null rather than removed, so later items keep their
                        // indices. For example, if branch {0;0} holds A, B, C and B is erased, the
                        // record is ({0;0}, 1) and the branch becomes A, null, C, ready for a new
                        // goo at index 1.
                        list[i] = null;
                        invalidated++;

                        // 同步更新 m_data
                        try
                        {
                            // m_data is nulled at the same path and index only when its branch is
                            // long enough, because the volatile tree may not match the persistent
                            // one item for item.
                            var volatileBranch = m_data.get_DataList(new GH_Path(path));
                            if (volatileBranch != null && i < volatileBranch.Count)
                                volatileBranch[i] = null;
                        }
                        catch { }
                    }
                }
            }
            finally
            {
                pathEnumerator?.Dispose();
            }
            // The data structure is kept whole; only the item count changes.
            PreviewLog(
                $"CurveUpdate: InvalidateErasedGoos({this.GetType().Name}): 置空 {invalidated} 个槽位，保留数据结构");
            // 不清空数据！保留槽位结构以便重新激活图纸后恢复。
        }

        /// <summary>
        /// 尝试恢复之前被置 null 的失效槽位。
        /// 通过句柄重新获取新的 Goo 并填回原来的索引位置。
        /// </summary>
        private bool TryRestoreInvalidated()
        {
            // Restoration runs in two phases: all handles are resolved first, and only goos that
            // resolved are written back.
            var restored = new List<(TGoo newGoo, GH_Path path, int index)>();

            // 先通过句柄重新获取 Goo
            foreach (var item in _invalidatedGoos)
            {
                try
                {
                    TGoo newGoo;
                    // A record whose handle cannot be resolved, or whose lookup throws, stays in
                    // the list for a later attempt.
                    if (TryRestoreByHandle(item.goo, out newGoo))
                    {
                        restored.Add((newGoo, item.path, item.index));
                    }
                }
                catch
                {
                    // ignore
                }
            }

            // With no success, the records and data stay untouched, and NeedsToBeExpired goes on
            // with its normal check.
            if (restored.Count == 0)
                return false;

            // 将恢复的 Goo 放回原来的 GH 数据槽位
            foreach (var r in restored)
            {
                try
                {
                    // The persistent tree receives the restored goo itself, while m_data receives
                    // a duplicate, so the two trees never share one instance.
                    var list = this.PersistentData.get_DataList(r.path);
                    // If the branch has become shorter than the recorded index, the slot is not
                    // filled, but the record is still removed below because it counted as
                    // restored.
                    if (list != null && r.index < list.Count)
                    {
                        list[r.index] = r.newGoo;
                    }
                    var volatileBranch = m_data.get_DataList(r.path);
                    if (volatileBranch != null && r.index < volatileBranch.Count)
                    {
                        volatileBranch[r.index] = (TGoo)r.newGoo.Duplicate();
                    }
                }
                catch
                {
                    // ignore
                }
            }

            // 从跟踪列表中移除已恢复的槽位
            _invalidatedGoos.RemoveAll(item => restored.Any(r =>
                r.path.Equals(item.path) && r.index == item.index));

            PreviewLog(
                $"CurveUpdate: TryRestoreInvalidated({this.GetType().Name}): 按槽位恢复 {restored.Count} 个对象");

            // Returns true as soon as at least one slot was restored, even if other records remain
            // pending.
            return true;
        }

        /// <summary>
        /// 清空所有持久数据槽位，避免 GH 序列化残留不可用的 Goo
        /// </summary>
        private void ClearPersistentData()
        {
            // PersistentData is located by reflection on the runtime type; the structure is
            // emptied through a method named Clear, or else ClearData, and every failure is
            // swallowed.
            try
            {
                // PersistentData 属性暴露在 GH_PersistentParam<TGoo> 上
                var structProp = base.GetType().GetProperty("PersistentData");
                var persistentDataStructure =
                    structProp?.GetValue(this) as Grasshopper.Kernel.Data.IGH_Structure;
                if (persistentDataStructure != null)
                {
                    var method = persistentDataStructure.GetType().GetMethod("Clear")
                                ?? persistentDataStructure.GetType().GetMethod("ClearData");
                    method?.Invoke(persistentDataStructure, null);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// 把一组 Goo 重新写入 PersistentData（重建 structure）
        /// </summary>
        private void FillData(List<TGoo> goos)
        {
            // 清空 m_data
            m_data.Clear();

            // m_data is rebuilt from a flat list, so any branch structure the goos had before is
            // not carried over.
            foreach (var g in goos)
            {
                m_data.Append(g);
            }

            // 清空 PersistentData 并写回
            try
            {
                // The persistent tree is reached the same way as in ClearPersistentData, then
                // refilled item by item.
                var structProp = base.GetType().GetProperty("PersistentData");
                var persistentDataStructure =
                    structProp?.GetValue(this) as Grasshopper.Kernel.Data.IGH_Structure;
                if (persistentDataStructure != null)
                {
                    // 尝试 Clear
                    var method = persistentDataStructure.GetType().GetMethod("Clear")
                                ?? persistentDataStructure.GetType().GetMethod("ClearData");
                    method?.Invoke(persistentDataStructure, null);

                    // 尝试 Append
                    var appendMethod = persistentDataStructure.GetType()
                        .GetMethod("Append", new[] { typeof(TGoo) });
                    // The Append method is matched by its exact TGoo parameter type; if none is
                    // found, the persistent data is left cleared and empty.
                    if (appendMethod != null)
                    {
                        foreach (var g in goos)
                            appendMethod.Invoke(persistentDataStructure, new object[] { g });
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// 将所有持久数据槽位置空并记录，以便文档重新激活后按句柄恢复（供外部调用）。
        /// </summary>
        public virtual void InvalidateAllReferences()
        {
            // Unlike the erased-only pass, this nulls every non-null slot whatever the state of
            // its entity, so the whole parameter waits for restoration.
            int invalidated = 0;
            try
            {
                // The outer try means an exception midway leaves the slots nulled so far, and
                // their records, in place.
                System.Collections.Generic.IEnumerator<Grasshopper.Kernel.Data.GH_Path> pathEnumerator
                    = this.PersistentData.Paths.GetEnumerator();
                try
                {
                    while (pathEnumerator.MoveNext())
                    {
                        var path = pathEnumerator.Current;
                        var list = this.PersistentData.get_DataList(path);
                        if (list == null) continue;
                        for (int i = 0; i < list.Count; i++)
                        {
                            var goo = list[i];
                            if (goo == null) continue;

                            // 记录失效槽位以便恢复（替换同一槽位的旧记录），然后置 null
                            _invalidatedGoos.RemoveAll(item => item.path.Equals(path) && item.index == i);
                            // Together with the RemoveAll above, this keeps at most one record per
                            // path and index, holding the most recent goo.
                            _invalidatedGoos.Add((goo, new GH_Path(path), i));
                            list[i] = null;
                            invalidated++;

                            // 同步更新 m_data
                            try
                            {
                                var volatileBranch = m_data.get_DataList(new GH_Path(path));
                                if (volatileBranch != null && i < volatileBranch.Count)
                                    volatileBranch[i] = null;
                            }
                            catch { }
                        }
                    }
                }
                finally
                {
                    pathEnumerator?.Dispose();
                }
                PreviewLog(
                    $"CurveUpdate: InvalidateAllReferences({this.GetType().Name}): 置空 {invalidated} 个槽位，保留句柄等待重开恢复");
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// 文档重新激活后尝试恢复已失效的槽位。
        /// </summary>
        public virtual bool RestoreReferencesAfterDocumentActivated()
        {
            // With nothing recorded, this returns false without touching any data.
            if (_invalidatedGoos.Count == 0)
                return false;
            return TryRestoreInvalidated();
        }

        /// <summary>
        /// 获取当前持久化数据中的所有 Goo
        /// </summary>
        protected System.Collections.Generic.List<TGoo> GetPersistentGoos()
        {
            // Any failure yields an empty list rather than null, so callers can test Count
            // directly.
            var result = new System.Collections.Generic.List<TGoo>();
            try
            {
                var structProp = base.GetType().GetProperty("PersistentData");
                var persistentDataStructure =
                    structProp?.GetValue(this) as Grasshopper.Kernel.Data.IGH_Structure;
                if (persistentDataStructure != null)
                {
                    // AllData(true) skips null items, so invalidated slots never appear in the
                    // result.
                    result = System.Linq.Enumerable.ToList(
                        System.Linq.Enumerable.OfType<TGoo>(persistentDataStructure.AllData(true)));
                }
            }
            catch
            {
                // ignore
            }
            return result;
        }


        /// <summary>
        /// 派生类可覆写此方法，在持久化→m_data 同步前更新自身独有的缓存。
        /// </summary>
        protected virtual void OnSyncVolatileFromPersistent()
        {
            // base 实现为空，派生类按需覆写
        }


        // ==================== IGH_PreviewObject 实现 ====================

        #region IGH_PreviewObject 接口（通过 GH_PersistentGeometryParam 继承）

        /// <summary>
        /// 绘制视口 Wire 图元（Curve 类）。
        /// 直接调用 GH_PersistentGeometryParam 的 Preview_DrawWires。
        /// </summary>
        public void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.Preview_DrawWires(args);
        }

        /// <summary>
        /// 绘制视口 Mesh 图元。
        /// </summary>
        public void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            base.Preview_DrawMeshes(args);
        }

        /// <summary>
        /// 从持久化数据（PersistentData）同步到易失数据（VolatileData/m_data）。
        /// Preview_ComputeClippingBox 遍历 m_data 计算 BoundingBox，
        /// 若 m_data 为空则 ClippingBox 为无效空盒。
        /// 因此在预览判断前，确保 m_data 包含最新的 Goo 数据。
        /// </summary>
        public void SyncVolatileFromPersistent()
        {
            // The derived hook runs first; its exceptions are swallowed so a faulty override
            // cannot stop the sync.
            try { OnSyncVolatileFromPersistent(); } catch { }

            try
            {
                var persistentData = this.PersistentData;
                // An empty persistent tree empties m_data as well, so preview and ClippingBox do
                // not keep showing stale items; a log line is written only when something was
                // actually cleared.
                if (persistentData == null || persistentData.IsEmpty)
                {
                    var volatileBefore = m_data?.DataCount ?? 0;
                    if (volatileBefore > 0)
                    {
                        m_data.Clear();
                        PreviewLog($"SyncVolatile: {this.GetType().Name} persistent=空 volatile(前)={volatileBefore} → 跳过");
                    }
                    return;
                }

                int volatileBefore2 = m_data?.DataCount ?? 0;
                // m_data is emptied first so a repeated sync does not append the items again.
                // Merging a duplicate keeps m_data from sharing the persistent tree's lists and
                // goo instances.
                m_data.Clear();
                m_data.MergeStructure(persistentData.Duplicate());
                // The log records the persistent count and the volatile counts before and after,
                // which helps check that a repeated sync leaves the total unchanged.
                PreviewLog($"SyncVolatile: {this.GetType().Name} persistent={persistentData.DataCount} volatile(前)={volatileBefore2} → volatile={m_data.DataCount}");
            }
            catch (Exception ex)
            {
                PreviewLog($"SyncVolatile 异常: {ex.GetType().Name}: {ex.Message}");
            }
        }

        #endregion

        // ==================== 右键菜单 ====================
        //
        // 通过重写虚方法提供「设置一个/多个」菜单项：单击弹起对象选择器，重新拾取 CAD 图元并写入持久数据。

        /// <summary>覆盖父类的「设置一个 X」菜单项，复用 Prompt_Singular 走单对象拾取流程</summary>
        protected override void Menu_AppendPromptOne(ToolStripDropDown menu)
        {
            // The item is enabled only when no wire feeds the parameter, since Grasshopper uses
            // persistent data only without sources; the last argument leaves it unchecked.
            Menu_AppendItem(menu, $"设置一个 {TypeName}", GartaNexMenuPromptSingular,
                            SourceCount == 0, false);
        }

        /// <summary>覆盖父类的「设置多个 XS」菜单项，复用 Prompt_Plural 走多对象拾取流程</summary>
        protected override void Menu_AppendPromptMore(ToolStripDropDown menu)
        {
            // The label uses the plural of TypeName from GH_Convert.ToPlural; enabling follows the
            // same source rule as the single-item entry.
            Menu_AppendItem(menu, $"设置多个 {GH_Convert.ToPlural(TypeName)}", GartaNexMenuPromptPlural,
                            SourceCount == 0, false);
        }

        private void GartaNexMenuPromptSingular(object sender, EventArgs e)
        {
            try
            {
                // PrepareForPrompt is paired with RecoverFromPrompt in the finally block, so
                // recovery runs even when picking throws or is cancelled.
                PrepareForPrompt();
                TGoo res = default;
                // A cancelled or empty pick leaves the persistent data as it was, yet the finally
                // block still clears references and recomputes.
                if (Prompt_Singular(ref res) != GH_GetterResult.cancel && res != null)
                {
                    // The undo record is made before the data is cleared and the new value is set,
                    // so undo gives back the previous contents and the pick replaces them.
                    RecordPersistentDataEvent("Change data");
                    PersistentData.Clear();
                    SetPersistentData(res);
                }
            }
            catch (System.Exception) { /* 用户可能取消了选择 */ }
            finally
            {
                RecoverFromPrompt();
                // The document's reference table is cleared before the solution is expired, so the
                // recompute sees the new references.
                GH_Document doc = OnPingDocument();
                doc?.ClearReferenceTable();
                ExpireSolution(true);
            }
        }

        private void GartaNexMenuPromptPlural(object sender, EventArgs e)
        {
            try
            {
                PrepareForPrompt();
                System.Collections.Generic.List<TGoo> res = default;
                // Same flow as the single pick, but the whole picked list replaces the persistent
                // data.
                if (Prompt_Plural(ref res) != GH_GetterResult.cancel && res != null)
                {
                    RecordPersistentDataEvent("Change data");
                    PersistentData.Clear();
                    // The stopwatch only measures for the log; it does not affect the data
                    // written.
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // The cast selects the IEnumerable overload, so each picked goo becomes its
                    // own item rather than a single list value.
                    SetPersistentData((System.Collections.Generic.IEnumerable<TGoo>)res);
                    sw.Stop();
                    PreviewLog($"GartaNexMenuPromptPlural: SetPersistentData×{res?.Count ?? -1} 耗时 {sw.ElapsedMilliseconds}ms");
                }
            }
            catch (System.Exception) { /* 用户可能取消了选择 */ }
            finally
            {
                // The cleanup time is measured separately so the log shows how long recovery and
                // recomputation take apart from writing the data.
                var swEnd = System.Diagnostics.Stopwatch.StartNew();
                RecoverFromPrompt();
                GH_Document doc = OnPingDocument();
                doc?.ClearReferenceTable();
                ExpireSolution(true);
                swEnd.Stop();
                PreviewLog($"GartaNexMenuPromptPlural: finally(Recover+ExpireSolution) 耗时 {swEnd.ElapsedMilliseconds}ms");
            }
        }
    }
}
