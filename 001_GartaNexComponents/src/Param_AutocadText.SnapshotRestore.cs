/*
 * Puts saved text references back into this parameter's persistent data after a snapshot. A
 * pending map of hex handle strings to data-tree slots is taken under a lock and cleared, so each
 * batch is used by only one call. Each handle is looked up across the open AutoCAD databases, and
 * each object found is wrapped and written into its saved path and index. When anything resolves,
 * the result is logged and a canvas refresh is queued on the canvas thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;

namespace GartaNex.Components
{
    /// <summary>
    /// 文字类参数
    /// </summary>
    public partial class Param_AutocadText : Param_AutocadObjectBase<GH_AutocadText, MText>
    {
        // 待恢复的文字引用：键为句柄的十六进制字符串，值为所在数据路径与索引。
        private Dictionary<string, (GH_Path path, int index)> _pendingRestore;
        /// <summary>
        /// Guards only the read-and-clear of _pendingRestore, not the lookup work that follows it.
        /// </summary>
        private readonly object _restoreLock = new object();

        /// <summary>
        /// 消费待恢复暂存：在各打开文档中按句柄查找文字对象并生成 GH_AutocadText，
        /// 有成功结果时记录日志并在画布线程上请求刷新。
        /// </summary>
        private void RestoreOnceFromSnapshot()
        {
            Dictionary<string, (GH_Path path, int index)> pending;
            lock (_restoreLock)
            {
                // Swapping to null means a repeated call returns early until a new batch is
                // stored.
                pending = _pendingRestore;
                _pendingRestore = null;
            }
            if (pending == null || pending.Count == 0)
                return;

            var docs = new List<Autodesk.AutoCAD.DatabaseServices.Database>();
            try
            {
                foreach (Autodesk.AutoCAD.ApplicationServices.Document d in Autodesk.AutoCAD.ApplicationServices.Core.Application
                    .DocumentManager)
                {
                    Autodesk.AutoCAD.DatabaseServices.Database db = d.Database;
                    // Null or disposed databases are left out, so they are never searched.
                    if (db != null && !db.IsDisposed)
                        docs.Add(db);
                }
            }
            catch
            {
                // 枚举文档失败时按无打开文档处理
            }
            if (docs.Count == 0)
            {
                WbLog(string.Format("RestoreOnce: 无打开文档，跳过恢复（pending={0}）", pending.Count));
                return;
            }

            var restored = new Dictionary<string, GH_AutocadText>();
            foreach (var kvp in pending)
            {
                string handle = kvp.Key;
                try
                {
                    // The key is parsed as base 16, so "2A" becomes handle 42. A string that is
                    // not hex throws here and the outer catch skips that entry.
                    Autodesk.AutoCAD.DatabaseServices.Handle h =
                        new Autodesk.AutoCAD.DatabaseServices.Handle(Convert.ToInt64(handle, 16));
                    foreach (var db in docs)
                    {
                        Autodesk.AutoCAD.DatabaseServices.ObjectId id;
                        // A database without the handle, or with only an erased object, is passed
                        // over for the next open document.
                        if (!db.TryGetObjectId(h, out id) || id.IsErased) continue;
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            try
                            {
                                var dbo = tr.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForRead);
                                restored[handle] = GH_AutocadText.CreateFromTextEntityWithReference(dbo);
                                tr.Commit();
                            }
                            catch
                            {
                                try { tr.Abort(); } catch { }
                            }
                        }
                        // The search stops at the first database with a live id, even if reading
                        // the object failed.
                        break;
                    }
                }
                catch
                {
                    // 句柄无效：跳过
                }
            }

            // When nothing resolved, there is no log and no refresh.
            if (restored.Count == 0)
                return;

            // 解析到的文字放回各自保存的槽位（路径不存在或索引越界时跳过）。
            foreach (var kvp in restored)
            {
                // This lookup cannot miss, because every restored key came from pending.
                var slot = pending[kvp.Key];
                var list = PersistentData.get_DataList(slot.path);
                if (list != null && slot.index >= 0 && slot.index < list.Count)
                    list[slot.index] = kvp.Value;
            }

            // Logs resolved and requested counts, for example 3/5.
            WbLog(string.Format("RestoreOnce: 解析成功 {0}/{1}", restored.Count, pending.Count));

            var canvas = Instances.ActiveCanvas;
            if (canvas == null) return;
            // BeginInvoke queues the refresh on the canvas thread and returns without waiting.
            canvas.BeginInvoke(new Action(() =>
            {
                try
                {
                    // 首选窄刷新；为 Abort 安全起见补一次整张重绘，确保用最终（已解析的文本引用）描画
                    Rhino.Inside.AutoCAD.GrasshopperLibrary.CanvasUIRefresh.RefreshParameter(this, true);
                    Rhino.Inside.AutoCAD.GrasshopperLibrary.CanvasUIRefresh.TryRefreshCanvas(this.OnPingDocument());
                }
                catch
                {
                    // Falls back to a whole-canvas repaint if either refresh helper throws.
                    try { canvas.Refresh(); } catch { }
                }
            }));
        }
    }
}
