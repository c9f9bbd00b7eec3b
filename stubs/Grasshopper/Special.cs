// Stand-in for Grasshopper's value list (Grasshopper.Kernel.Special.GH_ValueList): items with expressions evaluated plainly, not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
    public enum GH_ValueListMode { CheckList, DropDown, Sequence, Cycle }

    public class GH_ValueListItem
    {
        public GH_ValueListItem(string name, string expression) { Name = name; Expression = expression; }
        public string Name { get; set; }
        public string Expression { get; set; }
        public bool Selected { get; set; }
        // A quoted text gives that text, a number gives a number, true/false a boolean; anything else stays text.
        public IGH_Goo Value
        {
            get
            {
                var e = (Expression ?? "").Trim();
                if (e.Length >= 2 && e[0] == '"' && e[e.Length - 1] == '"') return new GH_String(e.Substring(1, e.Length - 2));
                if (double.TryParse(e, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return new GH_Number(d);
                if (bool.TryParse(e, out var b)) return new GH_Boolean(b);
                return new GH_String(e);
            }
        }
    }

    public class GH_ValueList : GH_Param<IGH_Goo>
    {
        public GH_ValueList() : base(new GH_InstanceDescription("Value List", "List", "Provides a list of preset values to choose from", "Params", "Input")) { }
        public override Guid ComponentGuid => new Guid("00027467-0D24-4FA7-B178-8DC0AC5F42EC");
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public GH_ValueListMode ListMode { get; set; } = GH_ValueListMode.DropDown;
        public List<GH_ValueListItem> SelectedItems => ListItems.Where(i => i.Selected).ToList();

        // Outside check-list mode one item is selected at a time.
        public void SelectItem(int index)
        {
            if (index < 0 || index >= ListItems.Count) return;
            if (ListMode != GH_ValueListMode.CheckList) foreach (var i in ListItems) i.Selected = false;
            ListItems[index].Selected = true;
            ExpireSolution(false);
        }

        protected override void CollectVolatileData_Custom()
        {
            foreach (var item in SelectedItems) m_data.Append(item.Value, new GH_Path(0));
        }

        public override bool Write(GH_IWriter writer)
        {
            base.Write(writer);
            writer.SetInt32("ListMode", (int)ListMode);
            writer.SetInt32("ListCount", ListItems.Count);
            for (int i = 0; i < ListItems.Count; i++)
            {
                var c = writer.CreateChunk("ListItem", i);
                c.SetString("Name", ListItems[i].Name); c.SetString("Expression", ListItems[i].Expression); c.SetBoolean("Selected", ListItems[i].Selected);
            }
            return true;
        }
        public override bool Read(GH_IReader reader)
        {
            base.Read(reader);
            int mode = 0, n = 0;
            if (reader.TryGetInt32("ListMode", ref mode)) ListMode = (GH_ValueListMode)mode;
            if (!reader.TryGetInt32("ListCount", ref n)) return true;
            ListItems.Clear();
            for (int i = 0; i < n; i++)
            {
                var c = reader.FindChunk("ListItem", i);
                ListItems.Add(new GH_ValueListItem(c.GetString("Name"), c.GetString("Expression")) { Selected = c.GetBoolean("Selected") });
            }
            return true;
        }
    }
}
