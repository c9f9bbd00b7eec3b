// Stand-in for AutoCAD's COM menu API (Autodesk.AutoCAD.Interop): plain bookkeeping, not the real product.
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.AutoCAD.Interop
{
    public interface IAcadMenuGroups { AcadMenuGroup Item(object index); }
    public interface IAcadMenuBar { int Count { get; } }

    public class AcadApplication
    {
        public AcadMenuGroups MenuGroups { get; }
        public AcadMenuBar MenuBar { get; } = new AcadMenuBar();
        public AcadApplication() { MenuGroups = new AcadMenuGroups(this); }
    }

    // One menu group, the base one (ACAD), as a fresh AutoCAD has.
    public class AcadMenuGroups : IAcadMenuGroups
    {
        readonly List<AcadMenuGroup> _groups = new List<AcadMenuGroup>();
        public AcadMenuGroups(AcadApplication app) { _groups.Add(new AcadMenuGroup(app)); }
        /// <summary>
        /// This stub accepts only a numeric index; a group name such as "ACAD", which AutoCAD's
        /// Item also accepts, throws a FormatException here.
        /// </summary>
        public AcadMenuGroup Item(object index) => _groups[System.Convert.ToInt32(index)];
    }

    public class AcadMenuGroup
    {
        public AcadPopupMenus Menus { get; }
        public AcadMenuGroup(AcadApplication app) { Menus = new AcadPopupMenus(app); }
    }

    public class AcadPopupMenus : IEnumerable
    {
        readonly AcadApplication _app; readonly List<AcadPopupMenu> _menus = new List<AcadPopupMenu>();
        public AcadPopupMenus(AcadApplication app) { _app = app; }
        public AcadPopupMenu Add(string name) { var m = new AcadPopupMenu(_app, name); _menus.Add(m); return m; }
        public AcadPopupMenu Item(object index) => _menus[System.Convert.ToInt32(index)];
        public IEnumerator GetEnumerator() => _menus.GetEnumerator();
    }

    public class AcadMenuBar : IAcadMenuBar
    {
        internal readonly List<AcadPopupMenu> Menus = new List<AcadPopupMenu>();
        public int Count => Menus.Count;
        public AcadPopupMenu Item(object index) => Menus[System.Convert.ToInt32(index)];
    }

    public class AcadPopupMenu
    {
        readonly AcadApplication _app;
        public List<AcadPopupMenuItem> Items { get; } = new List<AcadPopupMenuItem>();
        public string Name { get; }
        public int Count => Items.Count;
        public AcadPopupMenu(AcadApplication app, string name) { _app = app; Name = name; }
        AcadPopupMenuItem Insert(object index, AcadPopupMenuItem item) { Items.Insert(System.Math.Min(System.Convert.ToInt32(index), Items.Count), item); return item; }
        public AcadPopupMenuItem AddMenuItem(object index, string label, string macro) => Insert(index, new AcadPopupMenuItem(label, macro, null));
        public AcadPopupMenuItem AddSeparator(object index) => Insert(index, new AcadPopupMenuItem("", "", null));
        public AcadPopupMenu AddSubMenu(object index, string label) { var sub = new AcadPopupMenu(_app, label); Insert(index, new AcadPopupMenuItem(label, "", sub)); return sub; }
        public void InsertInMenuBar(object index) { if (!_app.MenuBar.Menus.Contains(this)) _app.MenuBar.Menus.Insert(System.Math.Min(System.Convert.ToInt32(index), _app.MenuBar.Count), this); }
        public void RemoveFromMenuBar() => _app.MenuBar.Menus.Remove(this);
    }

    public class AcadPopupMenuItem
    {
        public string Label { get; }
        public string Macro { get; }
        public AcadPopupMenu SubMenu { get; }
        public AcadPopupMenuItem(string label, string macro, AcadPopupMenu sub) { Label = label; Macro = macro; SubMenu = sub; }
    }
}

// Only imported (AntiDebug/TaskRecord.cs); nothing in it is used.
namespace Autodesk.AutoCAD.Interop.Common
{
    public enum AcMenuItemType { acMenuItem }
}
