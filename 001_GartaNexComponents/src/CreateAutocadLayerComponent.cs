/*
 * Creates a layer in an AutoCAD document, or returns an existing layer that has the same name, and
 * outputs the layer with its name, colour and line type. Creation happens only on request. In
 * button mode the request comes from TriggerManualRun. In input mode it comes from a false-to-true
 * change on an optional fifth Boolean input. A context-menu toggle switches between the modes and
 * is saved by Write. Read restores the toggle and then reconciles the input list, so that the
 * fifth input exists exactly when button mode is off.
 */
using System;
using System.Drawing;
using Autodesk.AutoCAD.DatabaseServices;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Inside.AutoCAD.Applications;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;

namespace GartaNex.Components
{
    [ComponentVersion(introduced: "1.0.0", updated: "1.3.0")]
    public class CreateAutocadLayerComponent : Layer_BaseComponent
    {
        /// <summary>
        /// Key under which Write saves the mode flag and Read loads it.
        /// </summary>
        private const string DrivenButtonEnabledKey = "DrivenButtonEnabled";
        private const string DrivenButtonMenuItemText = "使用按钮";
        private const string DrivenButtonTooltipText = "启用时组件上显示创建图层按钮，可手动触发创建；禁用时按钮被创建输入取代，输入为真时触发创建。";
        /// <summary>
        /// The create input sits right after the four fixed inputs at indices 0 to 3.
        /// </summary>
        private const int CreateParamIndex = 4;

        /// <summary>
        /// True means button mode, in which the create input is absent.
        /// </summary>
        private bool _drivenButtonEnabled = true;
        /// <summary>
        /// One-shot request set by TriggerManualRun and cleared at the start of every solution.
        /// </summary>
        private bool _manualRunRequested;
        /// <summary>
        /// Create value from the previous solution, used to detect the false-to-true edge.
        /// </summary>
        private bool _lastCreateInput;

        public bool DrivenButtonEnabled => _drivenButtonEnabled;

        private bool HasCreateInput => Params.Input.Count > CreateParamIndex;

        public override Guid ComponentGuid => new Guid("4EA427E5-6CC0-5754-B330-A7F11990BACA");

        protected override Bitmap Icon => ComponentIcons.Get("CreateAutocadLayerComponent");

        public CreateAutocadLayerComponent()
            : base("创建CAD图层", "AC-AddLyr", "创建新的 AutoCAD 图层", "野猪CAD", "图层")
        {
        }

        public override void CreateAttributes()
        {
            m_attributes = new CreateAutocadLayerComponentAttributes(this);
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_AutocadDocument(GH_ParamAccess.item), "文档", "Doc", "AutoCAD 文档。不提供时使用活动文档", GH_ParamAccess.item);
            pManager.AddTextParameter("名称", "Name", "AutoCAD 图层的名称", GH_ParamAccess.item);
            pManager.AddColourParameter("颜色", "Colour", "图层关联的颜色", GH_ParamAccess.item);
            pManager.AddParameter(new Param_AutocadLineType(GH_ParamAccess.item), "线型", "LineType", "AutoCAD 图层的线型图案", GH_ParamAccess.item);

            pManager[0].Optional = true;
            pManager[2].Optional = true;
            pManager[3].Optional = true;

            // The create input is added here only when button mode is already off; later mode
            // changes add or remove it through SyncCreateInput.
            if (!_drivenButtonEnabled)
                pManager.AddParameter(CreateCreateParam());
        }

        private static Param_Boolean CreateCreateParam()
        {
            return new Param_Boolean
            {
                Name = "创建",
                NickName = "创建",
                Description = "布尔值，由假变真时执行创建CAD图层",
                Access = GH_ParamAccess.item,
                Optional = true
            };
        }

        /// <summary>
        /// Adds or removes the create input so that its presence matches !_drivenButtonEnabled, and
        /// does nothing if they already match.
        /// </summary>
        private void SyncCreateInput()
        {
            var shouldHave = !_drivenButtonEnabled;
            if (shouldHave == HasCreateInput)
                return;

            if (shouldHave)
            {
                Params.RegisterInputParam(CreateCreateParam(), CreateParamIndex);
            }
            else
            {
                Params.UnregisterInputParameter(Params.Input[CreateParamIndex]);
            }

            Params.OnParametersChanged();
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new Param_AutocadLayer(GH_ParamAccess.item), "图层", "Layer", "AutoCAD 图层", GH_ParamAccess.item);
            pManager.AddTextParameter("名称", "Name", "AutoCAD 图层的名称", GH_ParamAccess.item);
            pManager.AddColourParameter("颜色", "Colour", "图层关联的颜色", GH_ParamAccess.item);
            pManager.AddParameter(new Param_AutocadLineType(GH_ParamAccess.item), "线型", "LineType", "AutoCAD 图层的线型图案", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // The request is cleared before any early return, so a single request never carries
            // over into a later solution.
            var manualRunNow = _manualRunRequested;
            _manualRunRequested = false;
            var createValue = false;
            if (HasCreateInput)
                DA.GetData(CreateParamIndex, ref createValue);

            // With create values false, true, true across three solutions, only the second one
            // executes, because _lastCreateInput is stored even when nothing runs. A manual
            // request executes whatever the input holds. In button mode createValue stays false,
            // so only manual requests execute.
            var shouldExecute = manualRunNow || (createValue && !_lastCreateInput);
            _lastCreateInput = createValue;

            if (!shouldExecute)
                return;

            var newName = string.Empty;
            // A missing name ends the solution without a message and sets no outputs.
            if (!DA.GetData(1, ref newName))
                return;

            if (newName is null || string.IsNullOrWhiteSpace(newName))
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "图层名称不能为空");
                return;
            }

            var autocadDocument = default(AutocadDocument);
            DA.GetData(0, ref autocadDocument);
            // Falls back to the active document. The as-cast yields null when that document is not
            // an AutocadDocument, which leads to the error below.
            if (autocadDocument is null)
            {
                var autocadApplication = RhinoInsideAutoCadExtension.Application?.RhinoInsideManager?.AutoCadInstance;
                var activeDocument = autocadApplication?.ActiveDocument;
                if (activeDocument is not null)
                    autocadDocument = activeDocument as AutocadDocument;
            }

            if (autocadDocument is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "没有可用的 AutoCAD 活动文档");
                return;
            }

            var transactionManager = autocadDocument.CreateTransactionManager();

            var colourGoo = default(GH_Colour);
            DA.GetData(2, ref colourGoo);

            // When the colour conversion gives null, for example when no colour is supplied, the
            // layer takes the colour from CreateByLayer.
            AutocadColorWrapper cadColor = ColorPortConversion.FromGhColour(colourGoo) ?? AutocadColorWrapper.CreateByLayer();

            var lineTypeGoo = default(GH_AutocadLineType);
            DA.GetData(3, ref lineTypeGoo);

            // A layer with the same name is returned with a warning, and the colour and line type
            // inputs are not applied to it. When no line type is given, a null id is passed to
            // Create.
            IAutocadLayerTableRecord autocadLayer = transactionManager.PerformTask<IAutocadLayerTableRecord>(() =>
            {
                if (TryGetByName(transactionManager, newName, out var existing))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "已存在同名的图层");
                    return existing;
                }

                return AutocadLayerTableRecordWrapper.Create(autocadDocument, cadColor, newName, lineTypeGoo?.Value?.Id);
            });

            var lineTypeOut = default(GH_AutocadLineType);
            // A second transaction opens the layer's line type record for reading. When the id is
            // null, lineTypeOut stays null and the LineType output is set to null.
            transactionManager.PerformTask(() =>
            {
                var lineId = InteropConverter.Unwrap(autocadLayer.LineTypeId);
                if (!lineId.IsNull)
                {
                    var lineType = (LinetypeTableRecord)InteropConverter.Unwrap(transactionManager).GetObject(lineId, OpenMode.ForRead);
                    lineTypeOut = new GH_AutocadLineType(new AutocadLinetypeTableRecordWrapper(lineType));
                }
                // The returned value is not used.
                return true;
            });

            // Outputs come from the resulting layer, so for a reused layer they show its existing
            // properties, not the inputs.
            DA.SetData(0, new GH_AutocadLayer(autocadLayer));
            DA.SetData(1, autocadLayer.Name);
            DA.SetData(2, ColorPortConversion.ToGhColour(autocadLayer.Color));
            DA.SetData(3, lineTypeOut);
        }

        protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            base.AppendAdditionalComponentMenuItems(menu);
            Menu_AppendSeparator(menu);
            // The checkmark mirrors the current mode.
            Menu_AppendItem(menu, DrivenButtonMenuItemText, OnDrivenButtonMenuClick, true, _drivenButtonEnabled).ToolTipText = DrivenButtonTooltipText;
        }

        private void OnDrivenButtonMenuClick(object sender, EventArgs e)
        {
            // The undo event is recorded before the flag flips, so undo can return to the previous
            // mode.
            RecordUndoEvent(DrivenButtonMenuItemText);
            _drivenButtonEnabled = !_drivenButtonEnabled;
            SyncCreateInput();
            // The layout is expired so the attributes redraw for the new mode.
            Attributes?.ExpireLayout();
            Grasshopper.Instances.ActiveCanvas?.Invalidate();
        }

        /// <summary>
        /// Sets the one-shot flag and then expires the solution, so the next SolveInstance executes
        /// creation exactly once.
        /// </summary>
        public void TriggerManualRun()
        {
            _manualRunRequested = true;
            ExpireSolution(true);
        }

        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            if (!base.Read(reader))
                return false;

            // The flag is reset to true before reading, so files without the key load in button
            // mode.
            _drivenButtonEnabled = true;
            reader.TryGetBoolean(DrivenButtonEnabledKey, ref _drivenButtonEnabled);

            ReconcileCreateInputWithButton();
            return true;
        }

        /// <summary>
        /// Runs after base.Read has restored the parameters. If button mode is off, the create
        /// input is ensured. If the flag is on but a create input was loaded that has sources or
        /// proxy sources, the flag switches to input mode so those connections are kept. An
        /// unconnected create input is removed.
        /// </summary>
        private void ReconcileCreateInputWithButton()
        {
            if (!_drivenButtonEnabled)
            {
                SyncCreateInput();
                return;
            }

            if (!HasCreateInput)
                return;

            var createInput = Params.Input[CreateParamIndex];
            if (createInput.SourceCount > 0)
            {
                _drivenButtonEnabled = false;
                return;
            }
            if (createInput.ProxySourceCount > 0)
            {
                _drivenButtonEnabled = false;
                return;
            }

            SyncCreateInput();
        }

        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            if (!base.Write(writer))
                return false;

            // Only the mode flag is stored. The manual request and the last create value are not
            // saved.
            writer.SetBoolean(DrivenButtonEnabledKey, _drivenButtonEnabled);
            return true;
        }
    }
}
