/*
 * Modifies one existing layer in the active AutoCAD document, changing its name, linetype, colour
 * and lock state, but only when a run is triggered. A run is triggered in one of two ways:
 * TriggerManualRun sets a one-shot flag and re-solves, or the optional boolean "修改" input rises
 * from false to true. The "修改" input is present only while _drivenButtonEnabled is false, and
 * SyncModifyInput adds or removes it at index 5 to match. That flag is saved by Write, and Read
 * restores it and reconciles it with whatever inputs the file brought back. Inputs left empty keep
 * the layer's current value, and the output is the layer name after the change.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.DatabaseServices;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Rhino.Inside.AutoCAD.Applications;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;

namespace GartaNex.Components
{
    [ComponentVersion("1.0.0", "1.3.1")]
    public class SetAutocadLayerComponent : Layer_BaseComponent
    {
        // 默认启用；持久化
        private bool _drivenButtonEnabled = true;

        /// <summary>
        /// One-shot request set by TriggerManualRun; the next solve clears it, so a single request
        /// produces at most one run.
        /// </summary>
        private bool _manualRunRequested;
        /// <summary>
        /// Value of the "修改" input at the previous solve, kept so that only a false-to-true change
        /// triggers a run.
        /// </summary>
        private bool _lastModifyInput;

        /// <summary>
        /// Key for the button flag in the saved file; Read falls back to true when the key is
        /// absent.
        /// </summary>
        private const string DrivenButtonEnabledKey = "DrivenButtonEnabled";
        private const string DrivenButtonMenuItemText = "使用按钮";
        private const string DrivenButtonTooltipText = "启用时组件上显示修改图层按钮，可手动触发修改；禁用时按钮被修改输入取代，输入由假变真时触发修改。";

        // ── 对外属性 ────────────────────────────────────────────────────────
        public bool DrivenButtonEnabled => _drivenButtonEnabled;

        // 「修改」布尔输入在参数列表中的固定下标（标签：layerIndex=0, name=1, lineType=2, color=3, locked=4, modify=5）。
        private const int ModifyParamIndex = 5;

        // true 才说明「修改」输入当前真实挂在参数列表上。
        private bool HasModifyInput => Params.Input.Count > ModifyParamIndex;

        // ── 构造函数 ────────────────────────────────────────────────────────
        public SetAutocadLayerComponent() : base(
            "修改CAD图层",
            "AC-ModLyr",
            "修改 AutoCAD 图层的信息（按钮或布尔上升沿触发）",
            "野猪CAD",
            "图层")
        {
        }

        /// <summary>
        /// Grasshopper uses this GUID to identify the component type in saved definitions, so it
        /// must not change.
        /// </summary>
        public override Guid ComponentGuid => new Guid("6934DE4C-A27B-5E72-AEFC-791B522FF14C");

        protected override Bitmap Icon
        {
            get
            {
                return ComponentIcons.Get("SetAutocadLayerComponent");
            }
        }

        public override void CreateAttributes()
        {
            m_attributes = new ModifyAutocadLayerComponentAttributes(this);
        }

        // ── 输入参数 ────────────────────────────────────────────────────────
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("图层", "Layer", "一个 AutoCAD 图层的名称。在活动文档中按名称解析", GH_ParamAccess.item);
            pManager.AddTextParameter("新名称", "Name", "AutoCAD 图层的新名称（保留图层 0/Defpoints 不支持改名）", GH_ParamAccess.item);
            pManager.AddParameter(new Param_AutocadLineType(GH_ParamAccess.item), "新线型", "LineType", "AutoCAD 图层的线型图案", GH_ParamAccess.item);
            pManager.AddColourParameter("新颜色", "Colour", "图层关联的颜色", GH_ParamAccess.item);
            pManager.AddBooleanParameter("锁定态", "Locked", "指示 AutoCAD 图层是否锁定的布尔值", GH_ParamAccess.item);
            // Only the layer name is required; every other input may be left empty, and the layer
            // keeps its current value for that property.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            // 按钮可用时「修改」输入由按钮取代；按钮被禁用时把它恢复成可挂线的布尔输入。
            if (!_drivenButtonEnabled)
            {
                // Added last, so it lands at ModifyParamIndex, after the five fixed inputs.
                pManager.AddParameter(CreateModifyParam());
            }
        }

        private static Param_Boolean CreateModifyParam()
        {
            var modifyParam = new Param_Boolean
            {
                Name = "修改",
                NickName = "修改",
                Description = "布尔值，由假变真时执行修改CAD图层",
            };
            modifyParam.Access = GH_ParamAccess.item;
            modifyParam.Optional = true;
            return modifyParam;
        }

        // 按钮启用状态与「修改」输入的存在性互为补集：二者不同时存在，也不都缺失。
        private void SyncModifyInput()
        {
            var shouldHave = !_drivenButtonEnabled;
            // Returning when the inputs already match the flag avoids an unnecessary
            // parameter-change notification.
            if (shouldHave == HasModifyInput) return;

            if (shouldHave)
            {
                Params.RegisterInputParam(CreateModifyParam(), ModifyParamIndex);
            }
            else
            {
                Params.UnregisterInputParameter(Params.Input[ModifyParamIndex]);
            }
            // Tells Grasshopper the input list changed, so the component layout and wires are
            // rebuilt.
            Params.OnParametersChanged();
        }

        // ── 输出参数 ────────────────────────────────────────────────────────
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("图层", "Layer", "修改后的 AutoCAD 图层名称", GH_ParamAccess.item);
        }

        // ── 求解实例 ────────────────────────────────────────────────────────
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // If any link in the chain is null, or the document is not an AutocadDocument, doc
            // becomes null and the solve stops with an error.
            var doc = RhinoInsideAutoCadExtension.Application?.RhinoInsideManager?.AutoCadInstance?.ActiveDocument
                       as AutocadDocument;
            if (doc is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "没有可用的 AutoCAD 活动文档");
                return;
            }

            var transactionManager = doc.CreateTransactionManager();

            var layerName = string.Empty;
            string newName = null;
            GH_AutocadLineType newLineTypeGoo = null;
            GH_Colour newColourGoo = null;
            GH_Boolean newLockedGoo = null;

            // A failed GetData leaves the default in place; a null goo below means "keep the
            // layer's current value".
            DA.GetData(0, ref layerName);
            DA.GetData(1, ref newName);
            DA.GetData(2, ref newLineTypeGoo);
            DA.GetData(3, ref newColourGoo);
            DA.GetData(4, ref newLockedGoo);

            // 「修改」布尔的上升沿触发（按钮禁用时改由它驱动，取代手动按钮）。
            var manualRun = _manualRunRequested;
            // The flag is cleared before any check, so even a run that stops early on a missing
            // name uses up the request.
            _manualRunRequested = false;
            var modifyInput = false;
            if (HasModifyInput)
            {
                DA.GetData(ModifyParamIndex, ref modifyInput);
            }
            // Example: the input went false, true, true across three solves, so only the second
            // solve runs; a manual request runs whatever the input is.
            var run = manualRun || (modifyInput && !_lastModifyInput);
            // Updated even when nothing runs, so holding the input at true does not fire again.
            _lastModifyInput = modifyInput;
            // With no run, the output is left empty for this solve.
            if (!run) return;

            if (string.IsNullOrWhiteSpace(layerName))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "请提供要修改的图层名称");
                return;
            }

            var modifiedLayer = transactionManager.PerformTask<IAutocadLayerTableRecord>(() =>
            {
                if (!TryGetByName(transactionManager, layerName, out var layer))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"不存在名称为 {layerName} 的图层");
                    return null;
                }

                // The comparison ignores case, so renaming "wall" to "WALL" counts as no change
                // and is skipped.
                var nameChanged = !string.IsNullOrWhiteSpace(newName)
                                  && !string.Equals(newName, layer.Name, StringComparison.OrdinalIgnoreCase);
                // Defpoints 与 图层 0 为保留图层，AutoCAD 不允许修改其名称。
                if (nameChanged
                    && (string.Equals(layer.Name, "0", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(layer.Name, "Defpoints", StringComparison.OrdinalIgnoreCase)))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"CAD 的 {layer.Name} 图层为保留图层，不支持改名，已跳过名称修改");
                    nameChanged = false;
                }

                // Each property falls back to the layer's current value when its input is empty or
                // carries no value.
                var lineTypeId = newLineTypeGoo?.Value?.Id ?? layer.LineTypeId;
                var colour = ColorPortConversion.FromGhColour(newColourGoo) ?? layer.Color;
                var locked = (newLockedGoo?.Value ?? layer.IsLocked);

                // A run with nothing different returns the layer unchanged, without opening it for
                // write.
                var isChanged = nameChanged
                                || lineTypeId.Value != layer.LineTypeId.Value
                                || !colour.IsEqualTo(layer.Color)
                                || locked != layer.IsLocked;

                if (!isChanged)
                    return layer;

                // The layer has to be opened for write through the unwrapped AutoCAD transaction;
                // the wrapper record is only used for reading.
                var internalTransaction = InteropConverter.Unwrap(transactionManager);
                try
                {
                    var acadLayer = (LayerTableRecord)internalTransaction.GetObject(
                        InteropConverter.Unwrap(layer.Id), Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);

                    if (nameChanged)
                        acadLayer.Name = newName;

                    // Linetype, colour and lock are always assigned, and unchanged ones are simply
                    // written back with their current values.
                    acadLayer.LinetypeObjectId = InteropConverter.Unwrap(lineTypeId);
                    acadLayer.Color = InteropConverter.Unwrap(colour);
                    acadLayer.IsLocked = locked;

                    return new AutocadLayerTableRecordWrapper(acadLayer);
                }
                catch (Exception ex)
                {
                    // Any exception thrown while opening or setting the layer becomes a warning
                    // and leaves the output empty.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"修改图层失败：{ex.Message}");
                    return null;
                }

            }, false);

            // A null here covers a missing layer and a failed write; both have already added a
            // warning.
            if (modifiedLayer is null) return;

            // After a rename this is the new name, read back from the rebuilt wrapper.
            DA.SetData(0, modifiedLayer.Name);
        }

        // ── 组件上下文菜单 ──────────────────────────────────────────────────
        protected override void AppendAdditionalComponentMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            // The checkmark shows the current flag; clicking it runs OnDrivenButtonMenuClick.
            var item = Menu_AppendItem(menu, DrivenButtonMenuItemText, OnDrivenButtonMenuClick, true, _drivenButtonEnabled);
            item.ToolTipText = DrivenButtonTooltipText;
        }

        private void OnDrivenButtonMenuClick(object sender, EventArgs e)
        {
            // The undo point is recorded before the toggle, so undo brings back the earlier mode.
            RecordUndoEvent(DrivenButtonMenuItemText);
            _drivenButtonEnabled = !_drivenButtonEnabled;
            SyncModifyInput();
            // The layout is expired so the component redraws with or without the button.
            Attributes?.ExpireLayout();
            Instances.ActiveCanvas?.Invalidate();
        }

        // 触发一次本组件的修改
        public void TriggerManualRun()
        {
            _manualRunRequested = true;
            // Passing true asks Grasshopper to recompute right away, and that solve consumes the
            // request.
            ExpireSolution(true);
        }

        // ── 序列化 ──────────────────────────────────────────────────────────
        public override bool Read(GH_IReader reader)
        {
            if (!base.Read(reader))
            {
                return false;
            }
            // Reset to the default before reading, so a file without the key opens in button mode.
            _drivenButtonEnabled = true;
            reader.TryGetBoolean(DrivenButtonEnabledKey, ref _drivenButtonEnabled);
            // Runs after base.Read has restored the inputs, so the "修改" input the file saved can
            // be checked against the flag.
            ReconcileModifyInputWithButton();
            return true;
        }

        // 以按钮状态为准协调「修改」输入；已挂线的「修改」输入会被保留，同时停用按钮。
        private void ReconcileModifyInputWithButton()
        {
            // If the file holds a wired "修改" input while the flag says button mode, the flag is
            // turned off so those wires survive; an unwired input is removed by SyncModifyInput.
            if (_drivenButtonEnabled && HasModifyInput)
            {
                var modifyParam = Params.Input[ModifyParamIndex];
                if (modifyParam.SourceCount > 0 || modifyParam.ProxySourceCount > 0)
                {
                    _drivenButtonEnabled = false;
                }
            }
            SyncModifyInput();
        }

        public override bool Write(GH_IWriter writer)
        {
            if (!base.Write(writer)) return false;
            // Saved alongside the base data so Read can restore the mode.
            writer.SetBoolean(DrivenButtonEnabledKey, _drivenButtonEnabled);
            return true;
        }
    }
}
