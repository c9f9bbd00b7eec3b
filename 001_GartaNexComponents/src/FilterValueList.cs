/*
 * Grasshopper value list offering a fixed menu of AutoCAD filter types, each shown with a Chinese
 * label and giving a quoted English name, with the first entry selected when the list is created.
 */
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;

namespace GartaNex.Components
{
    public class FilterValueList : GH_ValueList
    {
        /// <summary>
        /// A fixed GUID identifies the component in saved definitions, so changing it breaks
        /// existing files.
        /// </summary>
        public override Guid ComponentGuid => new Guid("DD5393EB-9970-5D5F-94C1-9DBE468750AB");
        public override GH_Exposure Exposure => GartaNexExposure.HiddenByDefault;
        protected override System.Drawing.Bitmap Icon => ComponentIcons.Get("FilterValueList");

        public FilterValueList()
        {
            Name = "CAD几何过滤器类型";
            NickName = "AC-GeoFilter";
            Description = "选择 AutoCAD 元素过滤器类型";
            Category = "野猪CAD";
            SubCategory = "过滤器";

            // Clears any items the base list starts with, so only the twelve below appear.
            ListItems.Clear();
            // Each value is an expression, and the embedded quotes make it evaluate to the text
            // Point rather than to an unknown name.
            ListItems.Add(new GH_ValueListItem("点", "\"Point\""));
            ListItems.Add(new GH_ValueListItem("图层", "\"Layer\""));
            ListItems.Add(new GH_ValueListItem("引线", "\"Leader\""));
            ListItems.Add(new GH_ValueListItem("布局", "\"Layout\""));
            ListItems.Add(new GH_ValueListItem("曲线", "\"Curve\""));
            ListItems.Add(new GH_ValueListItem("文字", "\"Text\""));
            ListItems.Add(new GH_ValueListItem("标注", "\"Dimension\""));
            ListItems.Add(new GH_ValueListItem("块", "\"Block\""));
            ListItems.Add(new GH_ValueListItem("线型", "\"Linetype\""));
            ListItems.Add(new GH_ValueListItem("网格", "\"Mesh\""));
            ListItems.Add(new GH_ValueListItem("实体", "\"Solid\""));
            ListItems.Add(new GH_ValueListItem("填充", "\"Hatch\""));
            SelectItem(0);
        }
    }
}
