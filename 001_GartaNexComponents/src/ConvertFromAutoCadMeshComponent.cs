/*
 * Grasshopper component that reads one AutoCAD polyface mesh and outputs it as a Rhino mesh, using
 * the ToRhinoMesh conversion. It has one input and one output, both item access, so it runs once
 * per incoming mesh and is hidden from the toolbar by default.
 */
using System;
using Rhino.Geometry;
using Grasshopper.Kernel;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Interop;
using Autodesk.AutoCAD.DatabaseServices;

namespace GartaNex.Components
{
    [ComponentVersionAttribute("1.0.0")]
    public class ConvertFromAutoCadMeshComponent : RhinoInsideAutocad_ComponentBase
    {
        /// <summary>
        /// Grasshopper identifies the component in saved definitions by this GUID.
        /// </summary>
        public override Guid ComponentGuid => new Guid("3ED9AB3A-4524-5DEF-98FA-AD9BEA1095D7");
        public override GH_Exposure Exposure => GartaNexExposure.HiddenByDefault;
        protected override System.Drawing.Bitmap Icon => ComponentIcons.Get("ConvertFromAutoCadMeshComponent");

        public ConvertFromAutoCadMeshComponent()
          : base("从CAD网格", "AC-FrMsh", "将 AutoCAD 多面网格转换为 Rhino 网格",
                "野猪CAD", "转换") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new Param_AutocadMesh(), "网格", "M", "AutoCAD 网格", GH_ParamAccess.item);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("网格", "M", "Rhino 网格", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            PolyFaceMesh pfMesh = null;

            // If no data arrives or the item is null, the method returns before SetData, so this
            // iteration produces no output.
            if (!DA.GetData(0, ref pfMesh)) return;
            if (pfMesh == null) return;

            DA.SetData(0, pfMesh.ToRhinoMesh());
        }
    }
}
