/*
 * Supplies Grasshopper's library metadata. On construction it also registers goo types from the
 * assembly containing GH_AutocadDBText with GooTypeRegistry, and it swallows registration errors
 * so that the metadata still loads.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Inside.AutoCAD.Interop;

namespace GartaNex.Components
{
    // Grasshopper 组件库信息。
    public class VelmeRaInfo : GH_AssemblyInfo
    {
        public VelmeRaInfo()
        {
            try
            {
                // Initialize is called before Instance is read. If Instance is null, registration
                // is skipped.
                GooTypeRegistry.Initialize();
                GooTypeRegistry.Instance?.RegisterAssembly(typeof(GH_AutocadDBText).Assembly);
            }
            catch
            {
            }
        }

        public override string Name => "野猪CAD组件";
        public override Bitmap Icon => null;
        public override string Description => "野猪CAD：在 AutoCAD 内用 Grasshopper 操作 CAD 的组件库";
        public override Guid Id => new Guid("A1B2C3D4-E5F6-4A7B-8C9D-0E1F2A3B4C5D");
        public override string AuthorName => "AlneVia";

        /// <summary>取程序集实际版本（AssemblyVersion），不写死，保证加载信息可见版本随构建变化。</summary>
        public override string Version =>
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
    }
}
