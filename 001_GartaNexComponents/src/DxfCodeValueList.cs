/*
 * Builds a Grasshopper value-list object whose entries pair a Chinese display label with a DXF
 * group code held as a numeric string. Everything happens in the constructor: it sets the names
 * and the ribbon placement, empties the list, adds the entries in a fixed order and selects the
 * first one. Downstream filter components receive the selected entry's evaluated value, not its
 * label. Several labels share the same code, so the selected value alone does not tell which label
 * was picked.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using System;
using Grasshopper.Kernel.Parameters;

namespace GartaNex.Components
{
    /// <summary>
    /// Derives from GH_ValueList, so the dropdown UI, the selection state and the output come from
    /// the base class, and this type only supplies the item set and metadata.
    /// </summary>
    public class DxfCodeValueList : GH_ValueList
    {
        /// <summary>
        /// The fixed GUID is how Grasshopper recognises this object in saved definitions, so
        /// changing it stops existing files from loading it as this component.
        /// </summary>
        public override Guid ComponentGuid
        {
            get
            {
                return new Guid("D103DCA4-3B7B-5959-99B1-12CDB2186BCC");
            }
        }

        /// <summary>
        /// Visibility on the toolbar is decided by the shared GartaNexExposure setting rather than
        /// a per-component choice.
        /// </summary>
        public override GH_Exposure Exposure
        {
            get
            {
                return GartaNexExposure.HiddenByDefault;
            }
        }

        /// <summary>
        /// The icon is looked up by this string key, so the key must match the name the icon store
        /// uses for this component.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return ComponentIcons.Get("DxfCodeValueList");
            }
        }

        /// <summary>
        /// Only the constructor populates the list, so each new instance starts from the same
        /// entries and selection.
        /// </summary>
        public DxfCodeValueList()
        {
            // NickName and Name are identical, so the canvas label reads the same whether full
            // names or nicknames are shown.
            this.NickName = "DXF组码";
            this.Name = "DXF组码";
            this.Description = "选择 DXF 组码值";
            // Category and SubCategory choose the ribbon tab and panel, which place this list next
            // to the filter components that consume its values.
            this.Category = "野猪CAD";
            this.SubCategory = "过滤器";
            // Clearing first guarantees the list holds exactly the entries added below and nothing
            // left over from base construction.
            this.ListItems.Clear();

            // 组码值类型
            this.ListItems.Add(new GH_ValueListItem("起点", "0"));
            // Entries appear in insertion order, not numeric order, so the dropdown position of a
            // code depends on where its Add call sits.
            this.ListItems.Add(new GH_ValueListItem("文字", "1"));
            this.ListItems.Add(new GH_ValueListItem("文字样式名", "7"));
            this.ListItems.Add(new GH_ValueListItem("句柄", "5"));
            this.ListItems.Add(new GH_ValueListItem("说明", "3"));
            // Codes from 1000 upward form the extended-data group, and they are interleaved rather
            // than sorted, e.g. 1040 comes before 1000.
            this.ListItems.Add(new GH_ValueListItem("扩展数据实数", "1040"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据整数16", "1070"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据整数32", "1071"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据距离", "1041"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据比例", "1042"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据控制字符串", "1002"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据ASCII字符串", "1000"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据注册应用名", "1001"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据图层名", "1003"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据二进制块", "1004"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据句柄", "1005"));
            // The extended world coordinate codes follow a per-axis step of 10: 1011, 1021 and
            // 1031 for X, Y and Z, with the same pattern in 1013/1023/1033, 1012/1022/1032 and
            // 1010/1020/1030.
            this.ListItems.Add(new GH_ValueListItem("扩展数据世界X坐标", "1011"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据世界Y坐标", "1021"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据世界Z坐标", "1031"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据世界X方向", "1013"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据世界Y方向", "1023"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据世界Z方向", "1033"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据世界X位移", "1012"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据世界Y位移", "1022"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据世界Z位移", "1032"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据X坐标", "1010"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据Y坐标", "1020"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据Z坐标", "1030"));
            // Plain coordinates use the same step: 10, 20 and 30 for X, Y and Z, and 210, 220 and
            // 230 for the normal.
            this.ListItems.Add(new GH_ValueListItem("X坐标", "10"));
            this.ListItems.Add(new GH_ValueListItem("Y坐标", "20"));
            this.ListItems.Add(new GH_ValueListItem("Z坐标", "30"));
            this.ListItems.Add(new GH_ValueListItem("法线X", "210"));
            this.ListItems.Add(new GH_ValueListItem("法线Y", "220"));
            this.ListItems.Add(new GH_ValueListItem("法线Z", "230"));
            this.ListItems.Add(new GH_ValueListItem("标高", "38"));
            this.ListItems.Add(new GH_ValueListItem("厚度", "39"));
            this.ListItems.Add(new GH_ValueListItem("实数", "40"));
            this.ListItems.Add(new GH_ValueListItem("布局名", "410"));
            // Three labels here all carry the value 2, and 104 adds a fourth, so any consumer
            // keyed on the number cannot distinguish them.
            this.ListItems.Add(new GH_ValueListItem("符号表名", "2"));
            this.ListItems.Add(new GH_ValueListItem("符号表记录名", "2"));
            this.ListItems.Add(new GH_ValueListItem("块名", "2"));
            this.ListItems.Add(new GH_ValueListItem("X整数16", "170"));
            this.ListItems.Add(new GH_ValueListItem("形比例", "46"));
            this.ListItems.Add(new GH_ValueListItem("像素比例", "47"));
            this.ListItems.Add(new GH_ValueListItem("颜色", "62"));
            this.ListItems.Add(new GH_ValueListItem("可见性", "60"));
            this.ListItems.Add(new GH_ValueListItem("图层线型", "61"));
            this.ListItems.Add(new GH_ValueListItem("含子实体", "66"));
            this.ListItems.Add(new GH_ValueListItem("整数32", "90"));
            this.ListItems.Add(new GH_ValueListItem("整数16", "70"));
            this.ListItems.Add(new GH_ValueListItem("整数64", "160"));
            this.ListItems.Add(new GH_ValueListItem("XX整数16", "270"));
            this.ListItems.Add(new GH_ValueListItem("整数8", "280"));
            this.ListItems.Add(new GH_ValueListItem("渲染模式", "281"));
            this.ListItems.Add(new GH_ValueListItem("布尔", "290"));
            this.ListItems.Add(new GH_ValueListItem("扩展整数16", "400"));
            this.ListItems.Add(new GH_ValueListItem("图层名", "8"));
            this.ListItems.Add(new GH_ValueListItem("X文字字符串", "300"));
            // This is the second entry with value 3, after 49, and 162 adds another, so all three
            // produce identical output.
            this.ListItems.Add(new GH_ValueListItem("属性提示", "3"));
            this.ListItems.Add(new GH_ValueListItem("属性标签", "2"));
            this.ListItems.Add(new GH_ValueListItem("注册应用标志", "71"));
            this.ListItems.Add(new GH_ValueListItem("圆边数", "72"));
            this.ListItems.Add(new GH_ValueListItem("X实数", "140"));
            this.ListItems.Add(new GH_ValueListItem("形X偏移", "44"));
            this.ListItems.Add(new GH_ValueListItem("形Y偏移", "45"));
            this.ListItems.Add(new GH_ValueListItem("UCS方向X", "111"));
            this.ListItems.Add(new GH_ValueListItem("UCS方向Y", "112"));
            this.ListItems.Add(new GH_ValueListItem("角度", "50"));
            this.ListItems.Add(new GH_ValueListItem("UCS原点", "110"));
            this.ListItems.Add(new GH_ValueListItem("视图前裁剪", "43"));
            this.ListItems.Add(new GH_ValueListItem("文字样式X比例", "41"));
            this.ListItems.Add(new GH_ValueListItem("文字样式纸张大小", "42"));
            // Value 71 also appears at 105 and 121, and 41, 42, 44 and 45 are likewise reused by
            // the view and text-style entries nearby.
            this.ListItems.Add(new GH_ValueListItem("文字样式标志", "71"));
            this.ListItems.Add(new GH_ValueListItem("视图高度", "45"));
            this.ListItems.Add(new GH_ValueListItem("视图宽度", "41"));
            this.ListItems.Add(new GH_ValueListItem("视图镜头长度", "42"));
            this.ListItems.Add(new GH_ValueListItem("视图模式", "71"));
            this.ListItems.Add(new GH_ValueListItem("视口高度", "40"));
            this.ListItems.Add(new GH_ValueListItem("视口扭转", "51"));
            this.ListItems.Add(new GH_ValueListItem("视口捕捉角度", "50"));
            this.ListItems.Add(new GH_ValueListItem("视口可见性", "67"));
            this.ListItems.Add(new GH_ValueListItem("视口活动", "68"));
            this.ListItems.Add(new GH_ValueListItem("视口编号", "69"));
            this.ListItems.Add(new GH_ValueListItem("视口缩放", "73"));
            this.ListItems.Add(new GH_ValueListItem("视口图标", "74"));
            this.ListItems.Add(new GH_ValueListItem("视口捕捉", "75"));
            this.ListItems.Add(new GH_ValueListItem("视口捕捉样式", "77"));
            this.ListItems.Add(new GH_ValueListItem("视口捕捉对", "78"));
            this.ListItems.Add(new GH_ValueListItem("视图后裁剪", "44"));
            // Negative codes are kept as strings with a leading minus, and the list evaluates each
            // value string as an expression, so "-4" comes out as the number -4.
            this.ListItems.Add(new GH_ValueListItem("运算符", "-4"));
            this.ListItems.Add(new GH_ValueListItem("反应器", "-5"));
            this.ListItems.Add(new GH_ValueListItem("结束", "-1"));
            this.ListItems.Add(new GH_ValueListItem("扩展数据开始", "-3"));
            this.ListItems.Add(new GH_ValueListItem("扩展字典", "-6"));
            // This entry's value, -9999, lies far outside the range of the other codes.
            this.ListItems.Add(new GH_ValueListItem("无效", "-9999"));
            this.ListItems.Add(new GH_ValueListItem("视图对比度", "142"));
            this.ListItems.Add(new GH_ValueListItem("视图亮度", "141"));
            this.ListItems.Add(new GH_ValueListItem("颜色RGB", "420"));
            this.ListItems.Add(new GH_ValueListItem("颜色名", "430"));
            this.ListItems.Add(new GH_ValueListItem("视口网格", "76"));
            this.ListItems.Add(new GH_ValueListItem("线型对齐", "72"));
            this.ListItems.Add(new GH_ValueListItem("线型比例", "48"));
            this.ListItems.Add(new GH_ValueListItem("线宽", "370"));
            this.ListItems.Add(new GH_ValueListItem("硬所有权ID", "360"));
            this.ListItems.Add(new GH_ValueListItem("硬指针ID", "340"));
            this.ListItems.Add(new GH_ValueListItem("软所有权ID", "350"));
            this.ListItems.Add(new GH_ValueListItem("软指针ID", "330"));
            this.ListItems.Add(new GH_ValueListItem("任意句柄", "320"));
            this.ListItems.Add(new GH_ValueListItem("二进制块", "310"));
            this.ListItems.Add(new GH_ValueListItem("线型名", "6"));
            this.ListItems.Add(new GH_ValueListItem("尺寸变量句柄", "105"));
            this.ListItems.Add(new GH_ValueListItem("子类", "100"));
            this.ListItems.Add(new GH_ValueListItem("嵌入对象开始", "101"));
            this.ListItems.Add(new GH_ValueListItem("控制字符串", "102"));
            this.ListItems.Add(new GH_ValueListItem("打印样式名类型", "380"));
            this.ListItems.Add(new GH_ValueListItem("打印样式名ID", "390"));
            this.ListItems.Add(new GH_ValueListItem("文字大小", "40"));
            this.ListItems.Add(new GH_ValueListItem("文字字体文件", "3"));
            this.ListItems.Add(new GH_ValueListItem("注释", "999"));
            this.ListItems.Add(new GH_ValueListItem("透明度", "440"));
            // Both this entry and the next carry -2, so they produce the same output.
            this.ListItems.Add(new GH_ValueListItem("第一个实体ID", "-2"));
            this.ListItems.Add(new GH_ValueListItem("头ID", "-2"));
            this.ListItems.Add(new GH_ValueListItem("线型PDC", "73"));
            this.ListItems.Add(new GH_ValueListItem("虚线长度", "49"));
            this.ListItems.Add(new GH_ValueListItem("渐变对象类型", "450"));
            this.ListItems.Add(new GH_ValueListItem("渐变名", "470"));
            this.ListItems.Add(new GH_ValueListItem("渐变图案类型", "451"));
            this.ListItems.Add(new GH_ValueListItem("渐变色调类型", "452"));
            this.ListItems.Add(new GH_ValueListItem("渐变颜色数", "453"));
            this.ListItems.Add(new GH_ValueListItem("渐变角度", "460"));
            this.ListItems.Add(new GH_ValueListItem("渐变偏移", "461"));
            this.ListItems.Add(new GH_ValueListItem("渐变色调值", "462"));
            this.ListItems.Add(new GH_ValueListItem("渐变颜色值", "463"));
            // Selecting index 0 makes the first added entry, whose value is "0", the default, so
            // the component outputs 0 until the user picks another item.
            this.SelectItem(0);
        }
    }
}
