/*
 * A Grasshopper parameter for picking AutoCAD text: selection is limited by a text filter, and
 * picked entities that unwrap to DBText become GH_AutocadText values that carry a reference back
 * to the drawing. When the parameter is added to a canvas, it logs its saved state, hooks the
 * database of each open AutoCAD document, listens for new documents and then runs a one-time
 * restore step. When it is removed, it schedules null-slot cleanup twice, once on the next AutoCAD
 * idle event and once on a 1.5 s timer. It then unhooks events and clears its cached handle slots.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System;
using System.Collections.Generic;
using System.Threading;
using Grasshopper.Kernel;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;
using GartaNex.Components;

namespace GartaNex.Components
{
    /// <summary>
    /// 文字选择参数组件
    /// 允许用户在 AutoCAD 中选择文字对象（单行或多行），
    /// 并将选中的文字输出为 Grasshopper 可处理的文本实体
    /// 
    /// 继承自 Param_AutocadObjectBase，支持单选和多选两种模式
    /// 只允许选择文字对象，其他类型的对象将被过滤
    /// </summary>
    public partial class Param_AutocadText : Param_AutocadObjectBase<
        GH_AutocadText,   // GH 数据类型：封装 CAD 文本实体的 Grasshopper 类型
        MText             // CAD 实体类型：AutoCAD 中的 MText
    >
    {
        /// <summary>
        /// Set on the first HookEvents call, so later calls return early instead of subscribing
        /// again.
        /// </summary>
        private bool _eventsHooked;
        /// <summary>
        /// Maps a string key to a data-tree path and item index; RemovedFromDocument clears it
        /// while holding a lock on the dictionary itself.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, (Grasshopper.Kernel.Data.GH_Path Path, int Index)> _nullSlotHandles = new System.Collections.Generic.Dictionary<string, (Grasshopper.Kernel.Data.GH_Path Path, int Index)>();
        /// <summary>
        /// A HashSet, so any one Database instance is stored at most once.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<Autodesk.AutoCAD.DatabaseServices.Database> _hookedDbs = new System.Collections.Generic.HashSet<Autodesk.AutoCAD.DatabaseServices.Database>();

        private readonly object _restoreLock = new object();
        private System.Collections.Generic.Dictionary<string, (Grasshopper.Kernel.Data.GH_Path Path, int Index)> _pendingRestore;
        private bool _lifecycleRestoreInProgress;
        /// <summary>
        /// Holds the cleanup timers created in RemovedFromDocument; a referenced
        /// System.Threading.Timer cannot be garbage-collected before it fires.
        /// </summary>
        private readonly System.Collections.Generic.List<System.Threading.Timer> _cleanupTimers = new System.Collections.Generic.List<System.Threading.Timer>();

        /// <summary>
        /// 组件曝光级别 - 设置为 Primary 表示工具栏第一排显示
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.primary;

        /// <summary>
        /// 组件的全局唯一标识符 (GUID)
        /// </summary>
        public override Guid ComponentGuid => new Guid("8C44AE50-9F45-4B40-9219-A095423AC289");

        /// <summary>
        /// 图标访问器 - 显示在组件左上角
        /// </summary>
        protected override System.Drawing.Bitmap Icon => ComponentIcons.Get("Param_AutocadText");

        /// <summary>
        /// 单选提示信息 - 在 "Pick 1" 模式下显示
        /// </summary>
        protected override string SingularPromptMessage => "选择一个文字对象（TEXT/MTEXT）";

        /// <summary>
        /// 多选提示信息 - 在 "Pick N" 模式下显示
        /// </summary>
        protected override string PluralPromptMessage => "选择文字对象（TEXT/MTEXT）";

        /// <summary>
        /// 构造函数 - 初始化文字参数组件
        /// </summary>
        public Param_AutocadText()
            : base(
                // ====================================================
                // 组件基本信息
                // ====================================================
                "CAD文字",  // Name - 组件显示名称
                "Text",                      // NickName - 简称（空间受限时显示）
                "AutoCAD 文字（单行/多行自动识别，输出官方 GH 文本实体，CAD 变更跟随/删除置 Null）",  // Description - 详细描述
                "野猪CAD",          // Category - 工具栏分类
                "参数"            // SubCategory - 子分类
            )
        {
            // The hash code is written as 8 hex digits so that separate instances can be told
            // apart in the log.
            WbLog($"构造: 实例创建 {GetHashCode():X8}");
        }

        #region Selection & Conversion Logic

        /// <summary>
        /// 创建选择过滤器 - 只允许选择文字对象
        /// 过滤器将用于 AutoCAD 的选择界面，确保用户只能选择文字
        /// </summary>
        protected override IObjectFilter CreateSelectionFilter()
        {
            return new TextFilter();
        }

        /// <summary>
        /// 将官方 MText 封装为 Grasshopper 数据类型
        /// </summary>
        protected override GH_AutocadText WrapEntity(MText entity)
        {
            return new GH_AutocadText(entity);
        }

        /// <summary>
        /// 将 CAD 文字实体转换为 GH 数据类型
        /// - 输入为 DBText 则输出为 GH_AutocadText
        /// - 否则返回 false（不支持）
        /// </summary>
        protected override bool ConvertSupportObject(IEntity entity, out GH_AutocadText supportedGoo)
        {
            // Unwrap is only called on non-null input; a null entity falls through to the false
            // result.
            var dbEntity = entity != null ? Rhino.Inside.AutoCAD.Interop.InteropConverter.Unwrap(entity) : null;
            // Only DBText passes this check; any other unwrapped type, MText included, ends at the
            // false result below.
            if (dbEntity is Autodesk.AutoCAD.DatabaseServices.DBText)
            {
                try
                {
                    // A null result counts as unsupported, and any exception from the factory is
                    // turned into false.
                    supportedGoo = GH_AutocadText.CreateFromTextEntityWithReference(entity);
                    return supportedGoo != null;
                }
                catch
                {
                    supportedGoo = null;
                    return false;
                }
            }

            supportedGoo = null;
            return false;
        }

        #endregion


        // ============================================================
        // 生命周期钩子
        // ============================================================

        public override void AddedToDocument(Grasshopper.Kernel.GH_Document document)
        {
            base.AddedToDocument(document);
            try
            {
                string filePath = null;
                // FilePath is read in its own try, so if it fails the line is still logged with an
                // empty path.
                try { filePath = document.FilePath; } catch { }
                WbLog($"AddedToDocument: doc={document.GetHashCode():X8} file='{filePath}' persistent={CountPersistentState()}");
            }
            catch { }
            // Called outside the logging try, so a logging failure cannot stop event hooking.
            HookEvents();
        }

        private string CountPersistentState()
        {
            // Counts the non-null GH_AutocadText items in persistent data (AllData(true) skips
            // nulls), giving for example "total=3 valueNull=1 noHandle=0".
            int total = 0, valueNull = 0, noHandle = 0;
            foreach (var obj in PersistentData.AllData(true))
            {
                if (obj is Rhino.Inside.AutoCAD.GrasshopperLibrary.GH_AutocadText t)
                {
                    total++;
                    if ((t.Value == null)) valueNull++;
                    // A reference whose serialized value is null or empty counts as having no
                    // handle; errors while reading the reference are ignored.
                    try { if (string.IsNullOrEmpty(t.Reference.GetSerializedValue())) noHandle++; } catch { }
                }
            }
            return $"total={total} valueNull={valueNull} noHandle={noHandle}";
        }

        private static void WbLog(string msg)
        {
            // When the gate is off, the method returns before touching the disk.
            if (!Rhino.Inside.AutoCAD.Interop.GartaNexLogGate.Enabled) return;
            try
            {
                // Writes to %AppData%\Grasshopper\AlneVia\pick-debug.log; CreateDirectory does
                // nothing if the folder exists, and every I/O error is swallowed so logging never
                // throws.
                string dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Grasshopper\\AlneVia");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "pick-debug.log"),
                    $"{DateTime.Now:HH:mm:ss.fff} [TextParam] {msg}\r\n");
            }
            catch { }
        }

        public override void RemovedFromDocument(Grasshopper.Kernel.GH_Document document)
        {
            try { WbLog($"RemovedFromDocument: doc={document.GetHashCode():X8} {CountPersistentState()}"); } catch { }
            // The GUID is captured now because both callbacks run after removal has finished.
            var instanceId = InstanceGuid;

            EventHandler cleanup = null;
            // The handler detaches itself first, so it runs on one idle event only, and it cleans
            // up with no grace ticks.
            cleanup = (s, _) =>
            {
                try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= cleanup; }
                catch { }
                CleanupNullSlots(instanceId, graceTicks: 0);
            };
            try { Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += cleanup; }
            catch { }

            try
            {
                // A fallback that fires once after 1500 ms on a thread-pool thread (the period is
                // Infinite), using the overload's default grace.
                var timer = new System.Threading.Timer(_ => CleanupNullSlots(instanceId), null, dueTime: 1500, period: System.Threading.Timeout.Infinite);
                // Locked on the list because other code may touch it from another thread.
                lock (_cleanupTimers) { _cleanupTimers.Add(timer); }
            }
            catch { }

            // Events are unhooked before the base removal runs.
            UnhookEvents();

            // 清理内存中的延迟句柄缓存
            try
            {
                lock (_nullSlotHandles) { _nullSlotHandles.Clear(); }
            }
            catch { }

            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// 订阅 AutoCAD 文档事件。
        /// Unhook 由 RemovedFromDocument 负责。
        /// </summary>
        private void HookEvents()
        {
            // Guards against double subscription when AddedToDocument is called more than once.
            if (_eventsHooked) return;  // 本组件实例的生命周期标志
            _eventsHooked = true;

            try
            {
                // Documents that are already open are hooked here, and documents opened later are
                // handled through OnDocumentCreated.
                foreach (Autodesk.AutoCAD.ApplicationServices.Document doc in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
                {
                    EnsureDbHooked(doc.Database);
                }
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentCreated += OnDocumentCreated;

                // Runs only after every subscription is in place; any exception in this block is
                // swallowed.
                RunOnceRestoreGhosts();
            }
            catch { }
        }
    }
}
