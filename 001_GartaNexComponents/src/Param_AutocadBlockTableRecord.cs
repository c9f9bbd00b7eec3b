/*
 * A Grasshopper parameter that holds AutoCAD block definitions, each a block table record wrapped
 * as GH_AutocadBlockTableRecord. Values come in two ways: the user types a block name at the
 * AutoCAD command line, or picks entries in a multi-select list built from the active document's
 * block table, and that selection replaces the persistent data. When the AutoCAD document changes,
 * the parameter checks both persistent and volatile data, first against each record's own id and
 * then against the block content. Invalidating and restoring references is handed to
 * AutocadReferenceLifecycle, which receives the same slot list on both calls.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CadDocument = Rhino.Inside.AutoCAD.Interop.AutocadDocument;

namespace GartaNex.Components
{
    /// <summary>
    /// CAD 块定义参数
    /// </summary>
    public class Param_AutocadBlockTableRecord
        : GH_PersistentParam<GH_AutocadBlockTableRecord>,
          Rhino.Inside.AutoCAD.Core.Interfaces.IReferenceParam
    {
        #region GH 基本属性

        /// <summary>
        /// Grasshopper identifies this parameter type in saved files by this Guid, so changing it
        /// stops existing definitions from loading this parameter.
        /// </summary>
        public override Guid ComponentGuid
            => new Guid("563C90DD-A819-5604-9B02-B7E3DD7E57ED");

        public override GH_Exposure Exposure
            => GH_Exposure.primary;

        protected override Bitmap Icon
            => ComponentIcons.Get("Param_AutocadBlockTableRecord");

        public Param_AutocadBlockTableRecord()
            : base(
                new GH_InstanceDescription(
                    "CAD块定义",
                    "BlockDef",
                    "AutoCAD 中的块定义",
                    "示例工具",
                    "参数"))
        {
        }

        /// <summary>
        /// Runs the default constructor first and then sets the access mode, so callers can ask for
        /// item, list or tree access.
        /// </summary>
        public Param_AutocadBlockTableRecord(GH_ParamAccess access)
            : this()
        {
            Access = access;
        }

        #endregion GH 基本属性

        #region 文档变化失效检查

        /// <summary>
        /// Persistent data is checked first and returns true on the first hit; volatile data is
        /// only examined when persistent data is unaffected. includeModified is passed through
        /// unchanged to both checks.
        /// </summary>
        public bool NeedsToBeExpired(
            IAutocadDocumentChange change,
            bool includeModified = true)
        {
            if (HitsChange(PersistentData, change, includeModified)) {
                return true;
            }

            return HitsChange(
                VolatileData,
                change,
                includeModified);
        }

        /// <summary>
        /// A two-stage test. If any record's own id is affected by the change, it returns true at
        /// once. Otherwise the valid unwrapped ids are gathered and tested together for edits
        /// inside the block content. If no usable ids remain, it returns false without calling the
        /// matcher.
        /// </summary>
        private static bool HitsChange(
            Grasshopper.Kernel.Data.IGH_Structure data,
            IAutocadDocumentChange change,
            bool includeModified)
        {
            var ids = new List<ObjectId>();

            foreach (var wrapper in data.AllData(true).OfType<GH_AutocadBlockTableRecord>())
            {
                // The empty catch means an exception while reading one item skips only that item;
                // the loop goes on with the rest.
                try
                {
                    var value = wrapper != null
                        ? wrapper.Value
                        : null;

                    if (value == null) {
                        continue;
                    }

                    if (change.DoesEffectObject(value.Id, includeModified)) {
                        return true;
                    }

                    // This point is reached only when the record itself is not affected. Invalid
                    // ids are dropped so that the content matcher receives only usable ids.
                    var id = InteropConverter.Unwrap(value.Id);

                    if (!id.IsValid) {
                        continue;
                    }

                    ids.Add(id);
                }
                catch
                {
                }
            }

            if (ids.Count == 0) {
                return false;
            }

            return BlockDefinitionChangeMatcher.TouchesBlockContent(
                change,
                includeModified,
                ids);
        }

        #region IReferenceParam

        /// <summary>
        /// The same list instance is passed to both Invalidate and Restore, so any state one call
        /// leaves in it is visible to the other.
        /// </summary>
        private readonly List<AutocadReferenceLifecycle.Slot>
            _lifecycleSlots =
                new List<AutocadReferenceLifecycle.Slot>();

        public virtual void InvalidateAllReferences()
        {
            AutocadReferenceLifecycle.Invalidate(
                PersistentData,
                VolatileData,
                _lifecycleSlots);
        }

        public virtual bool RestoreReferencesAfterDocumentActivated()
        {
            return AutocadReferenceLifecycle.Restore(
                PersistentData,
                VolatileData,
                _lifecycleSlots);
        }

        #endregion IReferenceParam

        #endregion 文档变化失效检查

        #region 提示 / 菜单逻辑

        /// <summary>
        /// Cancels when there is no active document, when the prompt is not OK, when the name is
        /// blank, when the name is not in the block table, or when the entry does not open as a
        /// BlockTableRecord. value is assigned only on success, so a cancel leaves the caller's
        /// value as it was.
        /// </summary>
        protected override GH_GetterResult Prompt_Singular(
            ref GH_AutocadBlockTableRecord value)
        {
            var document = Rhino.Inside.AutoCAD.Applications.RhinoInsideAutoCadExtension
                .Application?.RhinoInsideManager?.AutoCadInstance?.ActiveDocument
                as CadDocument;

            if (document == null) {
                return GH_GetterResult.cancel;
            }

            // Focus moves to the AutoCAD main window before the command-line prompt is shown.
            Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Focus();
            var transactionManager = document.CreateTransactionManager();

            GH_AutocadBlockTableRecord found = null;

            // The lambda's return value becomes result. found is captured by the lambda and set
            // only on the success path.
            var result = transactionManager.PerformTask(() =>
            {
                var ed = InteropConverter.Unwrap(document).Editor;

                // With AllowSpaces set, a space is taken as part of the text, so names such as
                // "Door Left" can be typed.
                var prompt = new PromptStringOptions("\n块定义名称: ")
                {
                    AllowSpaces = true
                };

                var nameResult = ed.GetString(prompt);
                if (nameResult.Status != PromptStatus.OK) {
                    return GH_GetterResult.cancel;
                }

                if (string.IsNullOrWhiteSpace(nameResult.StringResult)) {
                    return GH_GetterResult.cancel;
                }

                var tr =
                    InteropConverter.Unwrap(transactionManager);

                var bt = (BlockTable)tr.GetObject(
                    InteropConverter.Unwrap(
                        transactionManager.BlockTableId),
                    OpenMode.ForRead);

                // Before the indexer is used, the name is checked with Has. A missing name is
                // reported in the editor, and the prompt then cancels.
                if (!bt.Has(nameResult.StringResult)) {
                    ed.WriteMessage(
                        $"\n块定义 '{nameResult.StringResult}' 在当前文档中不存在。");
                    return GH_GetterResult.cancel;
                }

                var record = tr.GetObject(
                    bt[nameResult.StringResult],
                    OpenMode.ForRead) as BlockTableRecord;

                if (record == null) {
                    return GH_GetterResult.cancel;
                }

                found = new GH_AutocadBlockTableRecord(
                    new AutocadBlockTableRecordWrapper(record));

                return GH_GetterResult.success;

            }, false);

            if (result == GH_GetterResult.success) {
                value = found;
            }

            return result;
        }

        /// <summary>
        /// The plural prompt always cancels, so the only interactive way to set values is one block
        /// at a time.
        /// </summary>
        protected override GH_GetterResult Prompt_Plural(
            ref List<GH_AutocadBlockTableRecord> values)
        {
            return GH_GetterResult.cancel;
        }

        /// <summary>
        /// A list row that pairs a display name with goo built once when the list is filled.
        /// ToString returns Name, so the ListBox shows the block name.
        /// </summary>
        private sealed class BlockDefinitionItem
        {
            public string Name { get; }

            public GH_AutocadBlockTableRecord Goo { get; }

            public BlockDefinitionItem(
                string name,
                GH_AutocadBlockTableRecord goo)
            {
                Name = name;
                Goo = goo;
            }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// A menu item is built only when no wires feed this input (SourceCount is 0) and an active
        /// document exists. In every other case it returns null and no custom list is added.
        /// </summary>
        protected override ToolStripMenuItem Menu_CustomMultiValueItem()
        {
            CadDocument document = null;

            if (SourceCount == 0)
            {
                document = Rhino.Inside.AutoCAD.Applications.RhinoInsideAutoCadExtension
                    .Application?.RhinoInsideManager?.AutoCadInstance?.ActiveDocument
                    as CadDocument;
            }

            if (document == null) {
                return null;
            }

            var item = new ToolStripMenuItem(
                "设置块定义");

            // Both dimensions follow the UI scale: at a scale of 1.5, the value 150 becomes 225
            // pixels. MultiExtended allows Shift and Ctrl multi-selection. Sorted is false, so
            // rows stay in block table order.
            var listBox = new ListBox
            {
                BorderStyle = BorderStyle.FixedSingle,
                Width = (int)Math.Round(150 * GH_GraphicsUtil.UiScale),
                Height = (int)Math.Round(150 * GH_GraphicsUtil.UiScale),
                SelectionMode = SelectionMode.MultiExtended,
                Sorted = false,
            };

            listBox.SelectedIndexChanged += ListBox_SelectedIndexChanged;

            Menu_AppendCustomItem(
                item.DropDown,
                listBox,
                null,
                true,
                (int)Math.Round(150 * GH_GraphicsUtil.UiScale),
                true);

            RefreshList(listBox, document);

            return item;
        }

        /// <summary>
        /// Rebuilds the rows from the document and preselects the rows whose names are already
        /// stored. The selection handler is detached during the rebuild, so that Clear and
        /// SetSelected do not run it. Otherwise each step would overwrite the persistent data with
        /// a partial selection. The handler is reattached after EndUpdate.
        /// </summary>
        private void RefreshList(
            ListBox listBox,
            CadDocument document)
        {
            var transactionManager = document.CreateTransactionManager();

            var existing = new HashSet<string>();

            listBox.SelectedIndexChanged -= ListBox_SelectedIndexChanged;
            listBox.BeginUpdate();
            listBox.Items.Clear();

            transactionManager.PerformTask(() => {
                var tr =
                    InteropConverter.Unwrap(transactionManager);

                var blockTable = (BlockTable)tr.GetObject(
                    InteropConverter.Unwrap(
                        transactionManager.BlockTableId),
                    OpenMode.ForRead);

                foreach (ObjectId recordId in blockTable)
                {
                    var blockTableRecord =
                        tr.GetObject(
                            recordId,
                            OpenMode.ForRead)
                        as BlockTableRecord;

                    if (blockTableRecord == null)
                    {
                        continue;
                    }

                    // Names that begin with "*", such as the model and paper space records and
                    // anonymous blocks, are left out of the list.
                    if (blockTableRecord.Name.StartsWith("*"))
                    {
                        continue;
                    }

                    var goo =
                        new GH_AutocadBlockTableRecord(
                            new AutocadBlockTableRecordWrapper(
                                blockTableRecord));

                    listBox.Items.Add(
                        new BlockDefinitionItem(
                            blockTableRecord.Name,
                            goo));
                }

                return true;
            }, false);

            // Stored blocks are matched to rows by name, not by id. For example, if the persistent
            // data holds a block named "Door", the row "Door" is shown as selected.
            foreach (var wrapper in PersistentData.AllData(true)
                .OfType<GH_AutocadBlockTableRecord>())
            {
                try
                {
                    var value = wrapper != null
                        ? wrapper.Value
                        : null;

                    if (value == null) {
                        continue;
                    }

                    existing.Add(value.Name);
                }
                catch
                {
                }
            }

            for (int i = 0;
                i < listBox.Items.Count;
                i++)
            {
                var item =
                    listBox.Items[i]
                    as BlockDefinitionItem;

                if (item == null)
                {
                    continue;
                }

                if (existing.Contains(item.Name))
                {
                    listBox.SetSelected(i, true);
                }
            }

            listBox.EndUpdate();
            listBox.SelectedIndexChanged += ListBox_SelectedIndexChanged;
        }

        #endregion 提示 / 菜单逻辑

        #region ListBox 事件俯持

        /// <summary>
        /// Runs on each selection change the user makes. Every change rewrites the whole persistent
        /// set from the rows currently selected.
        /// </summary>
        private void ListBox_SelectedIndexChanged(
            object sender,
            EventArgs e)
        {
            var listBox = sender as ListBox;

            if (listBox == null) {
                return;
            }

            // The undo record keeps the previous blocks. The whole persistent set is then replaced
            // by the current selection; an empty selection leaves the input with no stored blocks.
            RecordPersistentDataEvent(
                "设置: " + NickName);

            PersistentData.Clear();

            PersistentData.AppendRange(
                listBox.SelectedItems
                    .OfType<BlockDefinitionItem>()
                    .Select(item => item.Goo));

            // Clears the document's reference table, raises a persistent-data change, then expires
            // the solution with recompute, so downstream components see the new blocks.
            OnPingDocument()?.ClearReferenceTable();
            OnObjectChanged(GH_ObjectEventType.PersistentData);
            ExpireSolution(true);
        }

        /// <summary>
        /// The empty override adds nothing to the menu, so the base "set one" entry does not appear
        /// next to the custom list.
        /// </summary>
        protected override void Menu_AppendPromptOne(
            ToolStripDropDown menu)
        {
        }

        /// <summary>
        /// The empty override adds nothing, so the base collection-management entry is also left
        /// out of the menu.
        /// </summary>
        protected override void Menu_AppendManageCollection(
            ToolStripDropDown menu)
        {
        }

        #endregion ListBox 事件俯持
    }
}
