// Stand-in for Grasshopper's canvas and attributes (Grasshopper.GUI, Grasshopper.GUI.Canvas, object attributes): layout is plain arithmetic, drawing is not rebuilt.
using System;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;

namespace Grasshopper.GUI.Canvas
{
    /// <summary>
    /// This stub has only Ignore and Handled, unlike Grasshopper's enum, which also has Capture and
    /// Release.
    /// </summary>
    public enum GH_ObjectResponse { Ignore, Handled }

    public class GH_Canvas : Control
    {
        public Kernel.GH_Document Document { get; set; }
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
        RectangleF Bounds { get; set; }
        bool Selected { get; set; }
        void ExpireLayout();
        void PerformLayout();
        GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e);
    }

    public abstract class GH_Attributes<T> : IGH_Attributes where T : class, IGH_DocumentObject
    {
        protected GH_Attributes(T owner) { Owner = owner; }
        public T Owner { get; }
        public virtual RectangleF Bounds { get; set; }
        public virtual PointF Pivot { get; set; }
        public bool Selected { get; set; }
        // Layout is done when asked for (PerformLayout), so expiring it has nothing to mark.
        public void ExpireLayout() { }
        public void PerformLayout() => Layout();
        protected virtual void Layout() => Bounds = new RectangleF(Pivot, new SizeF(50, 20));
        public virtual GH_ObjectResponse RespondToMouseDown(GH_Canvas sender, GH_CanvasMouseEvent e) => GH_ObjectResponse.Ignore;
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
