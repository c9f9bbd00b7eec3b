// Stand-in for Grasshopper's canvas and attributes (Grasshopper.GUI, Grasshopper.GUI.Canvas, object attributes): layout is plain arithmetic, drawing is not rebuilt.
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.GUI.Canvas
{
    public enum GH_ObjectResponse { Ignore, Capture, Release, Handled }
    public enum GH_CanvasChannel { First, Groups, Wires, Objects, Overlay, Last }
    public enum GH_Palette { Normal, Hidden, Locked, Warning, Error, White, Grey, Black, Pink, Blue, Transparent }

    public class GH_Canvas : Control
    {
        public Kernel.GH_Document Document { get; set; }
        public Graphics Graphics { get; set; }
    }

    // Capsules are only kept as boxes and text; rendering them draws nothing.
    public class GH_Capsule : IDisposable
    {
        GH_Capsule(RectangleF box, string text) { Box = box; Text = text; }
        public RectangleF Box { get; }
        public string Text { get; }
        public static GH_Capsule CreateCapsule(RectangleF box, GH_Palette palette, int radius = 3, int highlight = 0) => new GH_Capsule(box, null);
        public static GH_Capsule CreateTextCapsule(RectangleF box, RectangleF textbox, GH_Palette palette, string text, int radius = 3, int highlight = 0) => new GH_Capsule(box, text);
        public void Render(Graphics graphics, bool selected, bool locked, bool hidden) { }
        public void Render(Graphics graphics, Color colour) { }
        public void Dispose() { }
    }
}

namespace Grasshopper.GUI
{
    public class GH_CanvasMouseEvent
    {
        public GH_CanvasMouseEvent(PointF canvasLocation, MouseButtons button = MouseButtons.Left) { CanvasLocation = canvasLocation; Button = button; }
        public PointF CanvasLocation { get; }
        public MouseButtons Button { get; }
    }

    public static class GH_GraphicsUtil
    {
        public static float UiScale { get; set; } = 1f;
    }
}

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes Parent { get; }
        IGH_Attributes GetTopLevel { get; }
        RectangleF Bounds { get; set; }
        PointF Pivot { get; set; }
        bool Selected { get; set; }
        void ExpireLayout();
        void PerformLayout();
        void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel);
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e);
        GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e);
    }

    public abstract class GH_Attributes<T> : IGH_Attributes where T : class, IGH_DocumentObject
    {
        protected GH_Attributes(T owner) { Owner = owner; }
        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public IGH_Attributes Parent => (Owner as GH_DocumentObject)?.m_parent?.Attributes;
        public IGH_Attributes GetTopLevel => Parent ?? this;
        public virtual RectangleF Bounds { get; set; }
        public virtual PointF Pivot { get; set; }
        public bool Selected { get; set; }
        public bool LayoutExpired { get; private set; } = true;
        public virtual void ExpireLayout() => LayoutExpired = true;
        public void PerformLayout() { Layout(); LayoutExpired = false; }
        protected virtual void Layout() => Bounds = new RectangleF(Pivot, new SizeF(50, 20));
        public void RenderToCanvas(GH_Canvas canvas, GH_CanvasChannel channel) => Render(canvas, canvas?.Graphics, channel);
        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) { }
        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseUp(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseMove(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
        public virtual GH_ObjectResponse RespondToMouseDoubleClick(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
    }
}

namespace Grasshopper.Kernel.Attributes
{
    // A component box is as tall as its longer parameter column (20 units a row), 120 wide.
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        public GH_ComponentAttributes(IGH_Component owner) : base(owner) { }
        protected override void Layout()
        {
            int rows = Math.Max(1, Math.Max(Owner.Params.Input.Count, Owner.Params.Output.Count));
            Bounds = new RectangleF(Pivot.X - 60, Pivot.Y - rows * 10, 120, rows * 20);
            for (int i = 0; i < Owner.Params.Input.Count; i++) Owner.Params.Input[i].Attributes.Bounds = new RectangleF(Bounds.X, Bounds.Y + i * 20, 40, 20);
            for (int i = 0; i < Owner.Params.Output.Count; i++) Owner.Params.Output[i].Attributes.Bounds = new RectangleF(Bounds.Right - 40, Bounds.Y + i * 20, 40, 20);
        }
    }

    public class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param owner) : base(owner) { }
    }
}
