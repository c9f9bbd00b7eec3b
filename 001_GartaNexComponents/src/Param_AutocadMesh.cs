/*
 * Grasshopper parameter for AutoCAD face meshes. Its generic entity type is SubDMesh, but
 * ConvertSupportObject accepts only entities whose unwrapped type is PolyFaceMesh or PolygonMesh,
 * building goos through GH_AutocadMesh.CreateFromEntity. For any other entity, a null entity or an
 * exception, it returns false with a null goo.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Inside.AutoCAD.GrasshopperLibrary;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.Interop;
using ADB = Autodesk.AutoCAD.DatabaseServices;

namespace GartaNex.Components
{
    // 面网格参数：把 CAD 中的 (Poly)FaceMesh / PolygonMesh 带进电池。
    public class Param_AutocadMesh : Param_AutocadObjectBase<GH_AutocadMesh, ADB.SubDMesh>
    {
        /// <summary>
        /// Fixed to hidden rather than using GartaNexExposure.HiddenByDefault, so the ini setting
        /// does not reveal it.
        /// </summary>
        public override Grasshopper.Kernel.GH_Exposure Exposure => GH_Exposure.hidden;
        public override Guid ComponentGuid => new Guid("067470CE-ACF9-58E6-B435-6D7FBE285779");
        protected override System.Drawing.Bitmap Icon => ComponentIcons.Get("Param_AutocadMesh");
        protected override string SingularPromptMessage => "选择一个网格";
        protected override string PluralPromptMessage => "选择网格";

        public Param_AutocadMesh() : base("CAD网格", "AC-Mesh", "AutoCAD 中的多面网格", "野猪CAD", "参数") { }

        protected override IObjectFilter CreateSelectionFilter() => new MeshFilter();

        protected override GH_AutocadMesh WrapEntity(ADB.SubDMesh entity) => new GH_AutocadMesh(entity);

        // 先判类型：是 PolyFaceMesh / PolygonMesh 才包装，否则返回 false 由收集器跳过。
        protected override bool ConvertSupportObject(IEntity entity, out GH_AutocadMesh supportedGoo)
        {
            try
            {
                if (entity != null)
                {
                    // Unwrap exposes the underlying database entity so that its concrete type can
                    // be tested.
                    ADB.Entity inner = InteropConverter.Unwrap(entity);
                    if (inner is ADB.PolyFaceMesh || inner is ADB.PolygonMesh)
                    {
                        // The goo is built from the wrapper entity, not from the unwrapped one.
                        supportedGoo = GH_AutocadMesh.CreateFromEntity(entity);
                        return true;
                    }
                }
                supportedGoo = null;
                return false;
            }
            catch { supportedGoo = null; return false; }
        }
    }
}
