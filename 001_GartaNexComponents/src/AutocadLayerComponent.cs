/*
 * Reads the properties of an AutoCAD layer, looked up by name in the active AutoCAD document, as a
 * Grasshopper component. SolveInstance first finds the active document and creates a transaction
 * manager for it. It then looks the layer up by name with TryGetByName inside one task of that
 * manager. Name, colour, linetype and locked state are written to the four outputs from within the
 * task.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Grasshopper.Kernel;
using Rhino.Inside.AutoCAD.Applications;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;
using System;
using System.Drawing;

namespace GartaNex.Components
{
    [ComponentVersion("1.0.0", "1.3.0")]
    public class AutocadLayerComponent : Layer_BaseComponent
    {
        public override Guid ComponentGuid
        {
            get
            {
                return new Guid("C8C6508F-7C0B-52AB-9628-952A8D38E6BC");
            }
        }

        protected override Bitmap Icon
        {
            get
            {
                return ComponentIcons.Get("AutocadLayerComponent");
            }
        }

        /// <summary>
        /// The arguments are the display name, nickname, description, category and subcategory, in
        /// that order.
        /// </summary>
        public AutocadLayerComponent() : base("读取图层信息", "AC-Lyr", "获取 AutoCAD 图层的信息", "野猪CAD", "图层") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("图层", "L", "AutoCAD 图层的名称。在活动文档中按名称解析", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("名称", "Name", "AutoCAD 图层的名称", GH_ParamAccess.item);
            pManager.AddColourParameter("颜色", "Colour", "图层关联的颜色", GH_ParamAccess.item);
            // A custom parameter type is used so the output can carry a GH_AutocadLineType, which
            // is set to null when the layer has no linetype.
            pManager.AddParameter(new Param_AutocadLineType(GH_ParamAccess.item), "线型", "LineType", "AutoCAD 图层的线型图案", GH_ParamAccess.item);
            pManager.AddBooleanParameter("锁定", "Locked", "指示 AutoCAD 图层是否锁定的布尔值", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Because of the null-conditional chain, a missing application, manager or instance,
            // or an active document that is not an AutocadDocument, ends in the error below
            // instead of throwing.
            AutocadDocument doc = (Rhino.Inside.AutoCAD.Applications.RhinoInsideAutoCadExtension.Application?.RhinoInsideManager?.AutoCadInstance?.ActiveDocument as AutocadDocument);
            if (doc == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "没有可用的 AutoCAD 活动文档");
                return;
            }

            IAutocadTransactionManager transactionManager = doc.CreateTransactionManager();

            string name = string.Empty;
            // When the input has no data or holds only whitespace, the method returns with every
            // output unset and no message.
            if (DA.GetData(0, ref name))
            {
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // The lookup and the linetype open share this single task, so the records are
                    // read under one transaction; the lambda returns true only when the layer was
                    // found.
                    transactionManager.PerformTask<bool>(() =>
                    {
                        IAutocadLayerTableRecord layer;
                        if (TryGetByName(transactionManager, name, out layer))
                        {
                            DA.SetData(0, layer.Name);
                            DA.SetData(1, ColorPortConversion.ToGhColour(layer.Color));
                            GH_AutocadLineType lineType;
                            // The wrapped id is unwrapped to a native ObjectId so it can be opened
                            // through the unwrapped native transaction, read-only; a null id
                            // yields a null linetype output instead of a failed open.
                            var id = Rhino.Inside.AutoCAD.Interop.InteropConverter.Unwrap(layer.LineTypeId);
                            if (!id.IsNull)
                                lineType = new GH_AutocadLineType(new AutocadLinetypeTableRecordWrapper((LinetypeTableRecord)Rhino.Inside.AutoCAD.Interop.InteropConverter.Unwrap(transactionManager).GetObject(id, OpenMode.ForRead)));
                            else
                                lineType = null;

                            DA.SetData(2, lineType);
                            DA.SetData(3, layer.IsLocked);
                            return true;
                        }
                        // A missing layer leaves all four outputs unset and raises only this
                        // warning.
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"不存在名称为 {name} 的图层");

                        return false;
                    }, false);
                return;
                }
                
            }
            
        }
    }
}
