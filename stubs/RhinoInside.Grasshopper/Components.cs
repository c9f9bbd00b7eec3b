// Stand-in for the Rhino.Inside.AutoCAD framework's component bases and canvas buttons (Rhino.Inside.AutoCAD.GrasshopperLibrary): plain stand-in, not the real product; drawing is not rebuilt.
using System;
using System.Drawing;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.Interop;
using Acad = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Rhino.Inside.AutoCAD.GrasshopperLibrary
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ComponentVersionAttribute : Attribute
    {
        public ComponentVersionAttribute(string introduced, string updated = null) { }
    }

    public abstract class RhinoInsideAutocad_ComponentBase : GH_Component
    {
        protected RhinoInsideAutocad_ComponentBase(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        // The document whose drawing holds the object, among the open ones.
        public IAutocadDocument GetDocumentForObjectId(IObjectId objectId)
        {
            var db = objectId?.Unwrap().Database;
            foreach (Autodesk.AutoCAD.ApplicationServices.Document d in Acad.DocumentManager)
                if (db != null && d.Database == db) return new AutocadDocument(d);
            return null;
        }

        // Drawing changes reach the documents that hold framework components.
        public override void AddedToDocument(GH_Document document) { base.AddedToDocument(document); AutocadDocumentChangeWatcher.Watch(document); }
    }

    public abstract class Layer_BaseComponent : RhinoInsideAutocad_ComponentBase
    {
        protected Layer_BaseComponent(string name, string nickname, string description, string category, string subCategory)
            : base(name, nickname, description, category, subCategory) { }

        // Looks the layer up by name (case-insensitive) in the transaction manager's drawing; runs inside its transaction.
        public bool TryGetByName(IAutocadTransactionManager transactionManager, string name, out IAutocadLayerTableRecord layer)
        {
            layer = null;
            var tr = transactionManager.Unwrap();
            var table = (LayerTable)tr.GetObject(transactionManager.LayerTableId.Unwrap(), OpenMode.ForRead);
            if (string.IsNullOrEmpty(name) || !table.Has(name)) return false;
            layer = new AutocadLayerTableRecordWrapper((LayerTableRecord)tr.GetObject(table[name], OpenMode.ForRead));
            return true;
        }
    }

    public class CanvasButton : ICanvasButton
    {
        readonly Action _action;
        public CanvasButton(string text, Action action, float widthRatio) { Text = text; _action = action; WidthRatio = widthRatio; }
        public string Text { get; }
        public float WidthRatio { get; }
        public void Press() => _action();
    }

    // A component with one button under its box; a left click inside the button runs its action.
    public abstract class CanvasButtonComponentAttributes : GH_ComponentAttributes
    {
        protected CanvasButtonComponentAttributes(GH_Component owner, ICanvasButton button) : base(owner) { Button = button; }
        public ICanvasButton Button { get; }
        public RectangleF ButtonBounds { get; private set; }
        protected abstract bool IsButtonVisible { get; }

        protected override void Layout()
        {
            base.Layout();
            if (!IsButtonVisible) { ButtonBounds = RectangleF.Empty; return; }
            float w = Bounds.Width * ((Button as CanvasButton)?.WidthRatio ?? 1f);
            ButtonBounds = new RectangleF(Bounds.X + (Bounds.Width - w) / 2, Bounds.Bottom + 2, w, 20);
            Bounds = RectangleF.Union(Bounds, ButtonBounds);
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            PerformLayout();
            if (e.Button != System.Windows.Forms.MouseButtons.Left || !IsButtonVisible || !ButtonBounds.Contains(e.CanvasLocation)) return base.RespondToMouseDown(sender, e);
            Button.Press();
            return GH_ObjectResponse.Handled;
        }
    }

    public class CanvasToggleButtonGroup
    {
        readonly Action<int> _onToggle;
        // Whether a button shows pressed only matters to drawing, which is not rebuilt.
        public CanvasToggleButtonGroup(string[] labels, Func<int, bool> isPressed, Action<int> onToggle, int rows, float widthRatio)
        { Labels = labels; _onToggle = onToggle; Rows = Math.Max(1, rows); WidthRatio = widthRatio; }
        public string[] Labels { get; }
        public int Rows { get; }
        public float WidthRatio { get; }
        public void Toggle(int index) => _onToggle(index);
    }

    // A component with a grid of toggle buttons under its box (Rows rows); a left click on a button toggles it.
    public class ToggleButtonGroupComponentAttributes : GH_ComponentAttributes
    {
        public ToggleButtonGroupComponentAttributes(GH_Component owner, CanvasToggleButtonGroup group) : base(owner) { Group = group; }
        public CanvasToggleButtonGroup Group { get; }
        public RectangleF[] ButtonBounds { get; private set; } = new RectangleF[0];

        protected override void Layout()
        {
            base.Layout();
            int n = Group.Labels.Length, perRow = (n + Group.Rows - 1) / Group.Rows;
            float w = Bounds.Width * Group.WidthRatio / perRow, x0 = Bounds.X + Bounds.Width * (1 - Group.WidthRatio) / 2, y0 = Bounds.Bottom + 2;
            ButtonBounds = Enumerable.Range(0, n).Select(i => new RectangleF(x0 + (i % perRow) * w, y0 + (i / perRow) * 20, w, 20)).ToArray();
            if (n > 0) Bounds = RectangleF.Union(Bounds, ButtonBounds[n - 1]);
        }

        public override GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e)
        {
            PerformLayout();
            int i = Array.FindIndex(ButtonBounds, b => b.Contains(e.CanvasLocation));
            if (e.Button != System.Windows.Forms.MouseButtons.Left || i < 0) return base.RespondToMouseDown(sender, e);
            Group.Toggle(i);
            return GH_ObjectResponse.Handled;
        }
    }
}
