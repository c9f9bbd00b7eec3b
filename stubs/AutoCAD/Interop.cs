// Stand-in for AutoCAD's COM menu API (Autodesk.AutoCAD.Interop): plain bookkeeping, not the real product.
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Interop.Common;

namespace Autodesk.AutoCAD.Interop
{
    public interface IAcadMenuGroups : IEnumerable { int Count { get; } AcadMenuGroup Item(object index); }
    public interface IAcadMenuBar : IEnumerable { int Count { get; } AcadPopupMenu Item(object index); }

    public class AcadApplication
    {
        public AcadMenuGroups MenuGroups { get; }
        public AcadMenuBar MenuBar { get; } = new AcadMenuBar();
        public AcadApplication() { MenuGroups = new AcadMenuGroups(this); MenuGroups.Add("ACAD"); }
    }

    public class AcadMenuGroups : IAcadMenuGroups
    {
        readonly AcadApplication _app; readonly List<AcadMenuGroup> _groups = new List<AcadMenuGroup>();
        public AcadMenuGroups(AcadApplication app) { _app = app; }
        public int Count => _groups.Count;
        public AcadMenuGroup Add(string name) { var g = new AcadMenuGroup(_app, name); _groups.Add(g); return g; }
        public AcadMenuGroup Item(object index) => index is string s ? _groups.Find(g => g.Name == s) : _groups[System.Convert.ToInt32(index)];
        public IEnumerator GetEnumerator() => _groups.GetEnumerator();
    }

    public class AcadMenuGroup
    {
        public string Name { get; }
        public AcadPopupMenus Menus { get; }
        public AcadMenuGroup(AcadApplication app, string name) { Name = name; Menus = new AcadPopupMenus(app); }
    }

    public class AcadPopupMenus : IEnumerable
    {
        readonly AcadApplication _app; readonly List<AcadPopupMenu> _menus = new List<AcadPopupMenu>();
        public AcadPopupMenus(AcadApplication app) { _app = app; }
        public int Count => _menus.Count;
        public AcadPopupMenu Add(string name) { var m = new AcadPopupMenu(_app, name); _menus.Add(m); return m; }
        public AcadPopupMenu Item(object index) => index is string s ? _menus.Find(m => m.Name == s) : _menus[System.Convert.ToInt32(index)];
        public IEnumerator GetEnumerator() => _menus.GetEnumerator();
    }

    public class AcadMenuBar : IAcadMenuBar
    {
        internal readonly List<AcadPopupMenu> Menus = new List<AcadPopupMenu>();
        public int Count => Menus.Count;
        public AcadPopupMenu Item(object index) => Menus[System.Convert.ToInt32(index)];
        public IEnumerator GetEnumerator() => Menus.GetEnumerator();
    }

    public class AcadPopupMenu : IEnumerable
    {
        readonly AcadApplication _app;
        public List<AcadPopupMenuItem> Items { get; } = new List<AcadPopupMenuItem>();
        public string Name { get; set; }
        public int Count => Items.Count;
        public bool OnMenuBar => _app.MenuBar.Menus.Contains(this);
        public AcadPopupMenu(AcadApplication app, string name) { _app = app; Name = name; }
        AcadPopupMenuItem Insert(object index, AcadPopupMenuItem item) { Items.Insert(System.Math.Min(System.Convert.ToInt32(index), Items.Count), item); return item; }
        public AcadPopupMenuItem AddMenuItem(object index, string label, string macro) => Insert(index, new AcadPopupMenuItem(AcMenuItemType.acMenuItem, label, macro, null));
        public AcadPopupMenuItem AddSeparator(object index) => Insert(index, new AcadPopupMenuItem(AcMenuItemType.acMenuSeparator, "", "", null));
        public AcadPopupMenu AddSubMenu(object index, string label) { var sub = new AcadPopupMenu(_app, label); Insert(index, new AcadPopupMenuItem(AcMenuItemType.acMenuSubMenu, label, "", sub)); return sub; }
        public void InsertInMenuBar(object index) { if (!OnMenuBar) _app.MenuBar.Menus.Insert(System.Math.Min(System.Convert.ToInt32(index), _app.MenuBar.Count), this); }
        public void RemoveFromMenuBar() => _app.MenuBar.Menus.Remove(this);
        public AcadPopupMenuItem Item(object index) => Items[System.Convert.ToInt32(index)];
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class AcadPopupMenuItem
    {
        public AcMenuItemType Type { get; }
        public string Label { get; set; }
        public string Macro { get; set; }
        public AcadPopupMenu SubMenu { get; }
        public AcadPopupMenuItem(AcMenuItemType type, string label, string macro, AcadPopupMenu sub) { Type = type; Label = label; Macro = macro; SubMenu = sub; }
    }
}

namespace Autodesk.AutoCAD.Interop.Common
{
    public enum AcMenuItemType { acMenuItem = 0, acMenuSeparator = 1, acMenuSubMenu = 2 }
}
