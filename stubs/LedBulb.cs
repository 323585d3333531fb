// A small replacement, written for this project, of an outside control (an LED lamp) that no
// package registry serves. It has only the members the program calls.
using System.Drawing;
using System.Drawing.Drawing2D;

namespace System.Windows.Forms
{
    public class LedBulb : Control
    {
        private Color color = Color.Lime;

        public LedBulb()
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        public Color Color
        {
            get { return color; }
            set { color = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            int d = Math.Min(ClientSize.Width, ClientSize.Height) - 2;
            if (d <= 0)
                return;
            Rectangle r = new Rectangle((ClientSize.Width - d) / 2, (ClientSize.Height - d) / 2, d, d);
            using (Brush b = new SolidBrush(color))
                e.Graphics.FillEllipse(b, r);
            using (Pen p = new Pen(ControlPaint.Dark(color)))
                e.Graphics.DrawEllipse(p, r);
        }
    }
}
