// Stand-in for Grasshopper's value list (Grasshopper.Kernel.Special.GH_ValueList): items with expressions evaluated plainly, not the real product.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;

namespace Grasshopper.Kernel.Special
{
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
        public override Guid ComponentGuid => new Guid("115FA234-A7E0-4C56-985C-E76A601B0FDD");
        public List<GH_ValueListItem> ListItems { get; } = new List<GH_ValueListItem>();
        public List<GH_ValueListItem> SelectedItems => ListItems.Where(i => i.Selected).ToList();

        // One item is selected at a time.
        public void SelectItem(int index)
        {
            if (index < 0 || index >= ListItems.Count) return;
            foreach (var i in ListItems) i.Selected = false;
            ListItems[index].Selected = true;
            ExpireSolution(false);
        }

        // With nothing selected the first item is the value.
        protected override void CollectVolatileData_Custom()
        {
            foreach (var item in SelectedItems.Count > 0 ? SelectedItems : ListItems.Take(1)) m_data.Append(item.Value, new GH_Path(0));
        }
    }
}
