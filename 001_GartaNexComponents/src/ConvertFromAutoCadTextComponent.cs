/*
 * Converts one AutoCAD text item, single-line or multiline, into a Rhino text entity for
 * Grasshopper output. SolveInstance checks the goo type: single-line text goes through
 * GartaNexAnnotationConverters.ToRhinoTextEntity, and multiline text through the ToRhinoTextEntity
 * extension on its value. Any other goo type raises an error and leaves the output unset. A null
 * wrapped value or a null conversion result ends in the conversion-failed error.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Rhino;
using Rhino.Geometry;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Grasshopper.GUI;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Core;
using Rhino.Inside.AutoCAD.Interop;
using Autodesk.AutoCAD.DatabaseServices;

namespace GartaNex.Components
{
    [ComponentVersion("1.0.0")]
    public class ConvertFromAutoCadTextComponent : RhinoInsideAutocad_ComponentBase
    {
        /// <summary>
        /// Grasshopper finds this component in saved definitions by this fixed GUID, so changing it
        /// orphans existing instances.
        /// </summary>
        public override Guid ComponentGuid => new Guid("6D107B71-C28D-5E3F-93B2-7FF7A631AB0F");

        public override GH_Exposure Exposure => GartaNexExposure.HiddenByDefault;

        protected override Bitmap Icon => ComponentIcons.Get("ConvertFromAutoCadTextComponent");

        public ConvertFromAutoCadTextComponent()
            : base(
                "从CAD文字",
                "AC-FrTxt",
                "将 AutoCAD 文字（单行/多行）转换为 Rhino 文字实体",
                "示例CAD",
                "转换")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("文字", "T", "AutoCAD 文字（单行/多行均可）", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("文字", "T", "Rhino 文字实体", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {

            IGH_Goo iGoo = null;
            // If the read fails or the goo is null, the method returns without any message or
            // output.
            if (!DA.GetData(0, ref iGoo)) return;
            if (iGoo == null) return;

            TextEntity textEntity = null;

            // 判断类型并转换
            if(iGoo is GH_AutocadDBText textGoo)
            {
                if (textGoo.Value != null)
                {
                    textEntity = GartaNexAnnotationConverters.ToRhinoTextEntity(textGoo.Value);
                }
            }
            else if (iGoo is GH_AutocadText mTextGoo)
            {
                if (mTextGoo.Value != null)
                {
                    textEntity = mTextGoo.Value.ToRhinoTextEntity();
                }
            }
            else
            {
                // The error names the goo's runtime type so the user can see what was passed in.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "输入不是 CAD 文字对象：" + iGoo.GetType().Name);
                return;
            }

            // A null here covers both a null wrapped value and a converter that returned null.
            if (textEntity != null)
            {
                DA.SetData(0, new GH_TextEntity(textEntity));
            }
            else
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "文字转换为 Rhino 格式失败");
            }
        }
    }
}
