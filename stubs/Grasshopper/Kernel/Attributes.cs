// Stand-in for the host's object attributes (Grasshopper.Kernel, .Attributes): position, bounds, selection
// and layout of objects on the canvas. Drawing is left to the canvas.
using System;
using System.Drawing;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel.Special;

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel { First, Groups, Wires, Objects, Overlay, Last }
}

namespace Grasshopper.Kernel
{
    public interface IGH_Attributes
    {
        IGH_DocumentObject DocObject { get; }
        IGH_Attributes Parent { get; }
        IGH_Attributes GetTopLevel { get; }
        PointF Pivot { get; set; }
        RectangleF Bounds { get; set; }
        bool Selected { get; set; }
        PointF InputGrip { get; }
        PointF OutputGrip { get; }
        void ExpireLayout();
        void PerformLayout();
    }

    public abstract class GH_Attributes<T> : IGH_Attributes where T : IGH_DocumentObject
    {
        private PointF _pivot;

        protected GH_Attributes(T owner)
        {
            Owner = owner;
        }

        public T Owner { get; }
        public IGH_DocumentObject DocObject => Owner;
        public virtual IGH_Attributes Parent => null;
        public IGH_Attributes GetTopLevel => Parent == null ? this : Parent.GetTopLevel;
        public RectangleF Bounds { get; set; }
        public bool Selected { get; set; }

        /// <summary>
        /// Centre of the object; setting it lays the object out again.
        /// </summary>
        public PointF Pivot
        {
            get => _pivot;
            set
            {
                _pivot = value;
                PerformLayout();
            }
        }

        public virtual PointF InputGrip => new PointF(Bounds.Left, Bounds.Top + Bounds.Height / 2);
        public virtual PointF OutputGrip => new PointF(Bounds.Right, Bounds.Top + Bounds.Height / 2);

        /// <summary>
        /// Layout is recomputed by every <see cref="PerformLayout"/>, so nothing is kept to expire.
        /// </summary>
        public void ExpireLayout() { }

        public void PerformLayout()
        {
            Layout();
        }

        protected virtual void Layout()
        {
            Bounds = new RectangleF(Pivot.X - 50, Pivot.Y - 10, 100, 20);
        }

        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) { }
    }
}

namespace Grasshopper.Kernel.Attributes
{

    /// <summary>
    /// A component box: inputs in a column on the left, outputs on the right, the body between.
    /// </summary>
    public class GH_ComponentAttributes : GH_Attributes<IGH_Component>
    {
        public GH_ComponentAttributes(IGH_Component component) : base(component) { }

        protected override void Layout()
        {
            var inputs = Owner.Params.Input;
            var outputs = Owner.Params.Output;
            float rows = Math.Max(1, Math.Max(inputs.Count, outputs.Count));
            float height = rows * 20;
            float inWidth = inputs.Count > 0 ? 50 : 0;
            float outWidth = outputs.Count > 0 ? 50 : 0;
            float width = inWidth + 80 + outWidth;
            Bounds = new RectangleF(Pivot.X - width / 2, Pivot.Y - height / 2, width, height);
            for (int i = 0; i < inputs.Count; i++)
                PlaceParam(inputs[i], Bounds.Left, height / inputs.Count, i, inWidth);
            for (int i = 0; i < outputs.Count; i++)
                PlaceParam(outputs[i], Bounds.Right - outWidth, height / outputs.Count, i, outWidth);
        }

        private void PlaceParam(IGH_Param param, float left, float rowHeight, int row, float width)
        {
            var box = new RectangleF(left, Bounds.Top + row * rowHeight, width, rowHeight);
            param.Attributes.Pivot = new PointF(box.X + box.Width / 2, box.Y + box.Height / 2);
            param.Attributes.Bounds = box;
        }
    }

    /// <summary>
    /// A parameter standing on its own on the canvas.
    /// </summary>
    public class GH_FloatingParamAttributes : GH_Attributes<IGH_Param>
    {
        public GH_FloatingParamAttributes(IGH_Param param) : base(param) { }

        protected override void Layout()
        {
            var size = Owner is GH_Panel ? new SizeF(160, 80)
                : Owner is GH_NumberSlider ? new SizeF(200, 20) : new SizeF(100, 20);
            Bounds = new RectangleF(Pivot.X - size.Width / 2, Pivot.Y - size.Height / 2, size.Width, size.Height);
        }
    }

    /// <summary>
    /// A parameter of a component; the component's attributes lay it out.
    /// </summary>
    public class GH_LinkedParamAttributes : GH_Attributes<IGH_Param>
    {
        private readonly IGH_DocumentObject _parentObject;

        public GH_LinkedParamAttributes(IGH_Param param, IGH_DocumentObject parentObject) : base(param)
        {
            _parentObject = parentObject;
        }

        public override IGH_Attributes Parent => _parentObject.Attributes;

        protected override void Layout() { }
    }
}
