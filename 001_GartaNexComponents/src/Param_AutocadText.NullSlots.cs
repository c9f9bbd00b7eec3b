using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;

namespace GartaNex.Components
{
    /// <summary>
    /// Null 槽位（被删除文字留下的空位）的记录、恢复与清理，以及标题刷新与安全重算。
    /// </summary>
    public partial class Param_AutocadText : Param_AutocadObjectBase<GH_AutocadText, MText>
    {
        /// <summary>
        /// 按句柄恢复出来、尚待回填的文字：键为句柄的十六进制字符串。由 OnNullSlotsRestored 在空闲时回填并清空。
        /// </summary>
        private readonly Dictionary<string, GH_AutocadText> _nullSlotSnapshot = new Dictionary<string, GH_AutocadText>();

        /// <summary>
        /// 参数标题下显示的文字数与空槽数，由 UpdateMessage 刷新。
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// 删除事件之后把被删文字的槽位置为 null（幽灵引用），并记下句柄→槽位，以便撤销删除时按句柄回填。
        /// 槽位若已被基类的删除处理置空，句柄取自基类对该槽位的记录；槽位超出范围或无从得知原文字时不做任何事。
        /// </summary>
        private void RemoveGhostReference(GH_Path path, int index)
        {
            // The bounds check uses the persistent branch only; an index past its end does
            // nothing, and nothing is logged.
            var branch = PersistentData.get_DataList(path);
            if (branch == null || index < 0 || index >= branch.Count)
                return;
            // A slot that is already null may have been cleared by the base class's erase
            // handling. The goo is then taken from the base class's record so the handle can still
            // be found.
            var ghost = branch[index] ?? GetInvalidatedGoo(path, index);
            if (ghost == null)
                return;

            string handle = ghost.Reference?.GetSerializedValue();
            // The slot keeps its place as null rather than being removed, so the recorded index
            // still points at it when the erase is undone.
            if (!string.IsNullOrEmpty(handle))
                lock (_nullSlotHandles) _nullSlotHandles[handle] = (new GH_Path(path), index);
            // The slot is set to null only after the handle is recorded, because the handle is
            // read from the goo that was in it.
            branch[index] = null;

            // The current solution's data is cleared as well, so the null shows before the
            // recompute runs. That branch can be shorter than the persistent one, hence its own
            // count check.
            var live = m_data.get_DataList(path);
            if (live != null && index < live.Count)
                live[index] = null;

            WbLog($"RemoveGhostReference: handle={handle} path={path} index={index} → Null 槽位");
            // This must run after the handle is recorded, because the empty-slot count comes from
            // _nullSlotHandles.
            UpdateMessage();
            ExpireSolutionAuto();
        }

        /// <summary>
        /// 撤销删除后在空闲时调用：按句柄重新找到文字（活动图纸优先），放进 _nullSlotSnapshot，
        /// 再由 OnNullSlotsRestored 回填到仍为空的槽位。找不到对象时槽位保持为空。
        /// </summary>
        private void RestoreNullSlot(GH_Path path, int index, string handleHex)
        {
            GH_AutocadText restored = null;
            long value;
            // Handles are stored as hex text. Empty or unparsable text returns at once, without a
            // log entry, and the slot stays null.
            if (string.IsNullOrEmpty(handleHex) || !long.TryParse(handleHex, System.Globalization.NumberStyles.HexNumber, null, out value))
                return;

            // 句柄只在各自图纸内唯一：活动图纸（引用所在的图纸）优先，其次其他打开的图纸，且只认文字对象。
            var documents = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager;
            var active = documents.MdiActiveDocument;
            // The active document may be null; doc?. and the null check on db skip it. The Where
            // keeps the active document from being searched twice.
            foreach (var doc in new[] { active }.Concat(documents.Cast<Autodesk.AutoCAD.ApplicationServices.Document>().Where(d => d != active)))
            {
                var db = doc?.Database;
                ObjectId id;
                // An id that is still erased is skipped, so an erase that was not undone never
                // refills the slot.
                if (db == null || db.IsDisposed || !db.TryGetObjectId(new Handle(value), out id) || id.IsErased) continue;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var entity = tr.GetObject(id, OpenMode.ForRead) as Entity;
                    // An object with the same handle that is not DBText or MText leaves restored
                    // null, and the search moves on to the next document.
                    if (entity is DBText || entity is MText)
                        restored = GH_AutocadText.CreateFromTextEntityWithReference(new AutocadEntityWrapper(entity));
                    tr.Commit();
                }
                if (restored != null) break;
            }

            if (restored == null)
            {
                WbLog($"RestoreNullSlot: handle={handleHex} 未找到对象 → 保持 Null");
                return;
            }

            // The slot is recorded again because the record may have been cleared since the erase.
            // It then counts as pending until OnNullSlotsRestored fills it.
            lock (_nullSlotHandles) _nullSlotHandles[handleHex] = (new GH_Path(path), index);
            // The key is the same hex handle as in _nullSlotHandles, so the snapshot and the slot
            // record can be matched.
            _nullSlotSnapshot[handleHex] = restored;
            WbLog($"RestoreNullSlot: handle={handleHex} path={path} index={index} → 待回填");
            OnNullSlotsRestored();
        }

        /// <summary>
        /// 收集 PersistentData 中 Value 为 null 但带句柄的文字 goo：句柄 → (路径, 索引)。
        /// </summary>
        private Dictionary<string, (GH_Path Path, int Index)> CollectPendingRestoreFromPersistent()
        {
            var result = new Dictionary<string, (GH_Path Path, int Index)>();
            foreach (var path in PersistentData.Paths)
            {
                var branch = PersistentData.get_DataList(path);
                if (branch == null) continue;
                for (int i = 0; i < branch.Count; i++)
                {
                    var goo = branch[i];
                    // A goo with a live Value is not empty. A null entry has no reference, so it
                    // has no handle to restore from.
                    if (goo == null || goo.Value != null) continue;
                    string handle = goo.Reference?.GetSerializedValue();
                    // A later slot with the same handle takes the newer position.
                    if (!string.IsNullOrEmpty(handle))
                        result[handle] = (new GH_Path(path), i);
                }
            }
            return result;
        }

        /// <summary>
        /// 参数从文档移除后清理本实例的空槽缓存与定时器。graceTicks 为清理前要等待的空闲次数，
        /// 0 表示在本次空闲就清理；参数若已重新加入文档（例如撤销删除）则保留缓存。
        /// </summary>
        private void CleanupNullSlots(Guid instanceId, int graceTicks = 1)
        {
            // This is checked again on every idle tick. A late tick for another instance, or for a
            // parameter put back into a document, does nothing.
            if (instanceId != InstanceGuid || OnPingDocument() != null)
                return;

            if (graceTicks > 0)
            {
                EventHandler next = null;
                // The handler unsubscribes first, so it runs once per idle tick. With
                // graceTicks=2, cleanup happens on the second idle tick after the call.
                next = (s, e) =>
                {
                    Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= next;
                    CleanupNullSlots(instanceId, graceTicks - 1);
                };
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += next;
                return;
            }

            int count;
            // The count is read under the same lock as Clear, so the logged number is exactly what
            // was removed.
            lock (_nullSlotHandles) { count = _nullSlotHandles.Count; _nullSlotHandles.Clear(); }
            _nullSlotSnapshot.Clear();
            lock (_restoreLock) _pendingRestore = null;
            lock (_cleanupTimers)
            {
                foreach (var timer in _cleanupTimers) timer.Dispose();
                _cleanupTimers.Clear();
            }
            WbLog($"CleanupNullSlots: 清理 {count} 个 Null 槽位记录");
        }

        /// <summary>
        /// 刷新参数标题下的提示（文字数、空槽数），不需要重算。
        /// </summary>
        private void UpdateMessage()
        {
            // Nulls are skipped, and so are goo whose Value is null. With 5 slots, one null and
            // one goo holding a null Value, this gives 3 texts.
            int texts = PersistentData.AllData(true).Count(t => t.Value != null);
            int nulls;
            lock (_nullSlotHandles) nulls = _nullSlotHandles.Count;
            Message = nulls > 0 ? $"{texts} 个文字，{nulls} 个空槽" : $"{texts} 个文字";
            // Attributes can be null before the parameter is drawn. ExpireLayout lets the new
            // message resize the object.
            Attributes?.ExpireLayout();
        }

        /// <summary>
        /// 请求重算：不在求解中时立即过期并重算；求解进行中时推迟到 AutoCAD 下次空闲，避免在求解期间过期对象。
        /// </summary>
        private void ExpireSolutionAuto()
        {
            var doc = OnPingDocument();
            // A parameter that is not in a document, or a document that is not solving, expires at
            // once.
            if (doc == null || doc.SolutionState != GH_ProcessStep.Process)
            {
                ExpireSolution(true);
                return;
            }

            EventHandler handler = null;
            // The handler removes itself, so the expiry runs only once, on the next idle tick
            // after solving.
            handler = (s, e) =>
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= handler;
                ExpireSolution(true);
            };
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += handler;
        }
    }
}
