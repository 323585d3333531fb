// A small replacement, written for this project, of an outside control (a gauge dial) that no
// package registry serves. It has only the members the program calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace System.Windows.Forms
{
    public class AGaugeRange
    {
        public AGaugeRange()
        {
        }

        public AGaugeRange(Color color, float startValue, float endValue)
        {
            Color = color;
            StartValue = startValue;
            EndValue = endValue;
        }

        public string Name { get; set; }
        public Color Color { get; set; }
        public float StartValue { get; set; }
        public float EndValue { get; set; }
    }

    public class AGaugeRangeCollection : Collection<AGaugeRange>
    {
        public AGaugeRange FindByName(string name)
        {
            foreach (AGaugeRange r in this)
                if (r.Name == name)
                    return r;
            return null;
        }
    }

    public class AGaugeLabel
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public Point Position { get; set; }
    }

    public class AGaugeLabelCollection : Collection<AGaugeLabel>
    {
    }

    public class ValueInRangeChangedEventArgs : EventArgs
    {
        public ValueInRangeChangedEventArgs(AGaugeRange range, bool inRange)
        {
            Range = range;
            InRange = inRange;
        }

        public AGaugeRange Range { get; private set; }
        public bool InRange { get; private set; }
    }

    public class AGauge : Control
    {
        private float value;
        private readonly HashSet<AGaugeRange> inside = new HashSet<AGaugeRange>();
        private readonly AGaugeRangeCollection ranges = new AGaugeRangeCollection();
        private readonly AGaugeLabelCollection labels = new AGaugeLabelCollection();

        public event EventHandler ValueChanged;
        public event EventHandler<ValueInRangeChangedEventArgs> ValueInRangeChanged;

        public AGauge()
        {
            MaxValue = 100;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            DoubleBuffered = true;
        }

        public float MinValue { get; set; }
        public float MaxValue { get; set; }
        public AGaugeRangeCollection GaugeRanges { get { return ranges; } }
        public AGaugeLabelCollection GaugeLabels { get { return labels; } }

        public float Value
        {
            get { return value; }
            set
            {
                if (this.value == value)
                    return;
                this.value = value;
                if (ValueChanged != null)
                    ValueChanged(this, EventArgs.Empty);
                foreach (AGaugeRange r in ranges)
                {
                    bool now = r.StartValue <= value && value < r.EndValue;
                    if (now == inside.Contains(r))
                        continue;
                    if (now)
                        inside.Add(r);
                    else
                        inside.Remove(r);
                    if (ValueInRangeChanged != null)
                        ValueInRangeChanged(this, new ValueInRangeChangedEventArgs(r, now));
                }
                Invalidate();
            }
        }

        // Angle in degrees (GDI+: clockwise from 3 o'clock) of a value on the 270-degree scale.
        private float Angle(float v)
        {
            float span = MaxValue - MinValue;
            float k = span > 0 ? (Math.Min(Math.Max(v, MinValue), MaxValue) - MinValue) / span : 0;
            return 135 + 270 * k;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float r = Math.Min(ClientSize.Width, ClientSize.Height) / 2f - 4;
            if (r < 8)
                return;
            PointF c = new PointF(ClientSize.Width / 2f, ClientSize.Height / 2f);
            RectangleF box = new RectangleF(c.X - r, c.Y - r, 2 * r, 2 * r);
            float band = Math.Max(3, r / 8);
            RectangleF inner = RectangleF.Inflate(box, -band / 2, -band / 2);
            foreach (AGaugeRange rg in ranges)
            {
                float a0 = Angle(rg.StartValue), a1 = Angle(rg.EndValue);
                if (a1 > a0)
                    using (Pen p = new Pen(rg.Color, band))
                        g.DrawArc(p, inner, a0, a1 - a0);
            }
            using (Pen p = new Pen(ForeColor))
            {
                g.DrawArc(p, box, 135, 270);
                for (int i = 0; i <= 10; i++)
                {
                    double a = Angle(MinValue + (MaxValue - MinValue) * i / 10) * Math.PI / 180;
                    float len = i % 5 == 0 ? band * 1.5f : band;
                    g.DrawLine(p, c.X + (float)Math.Cos(a) * r, c.Y + (float)Math.Sin(a) * r,
                        c.X + (float)Math.Cos(a) * (r - len), c.Y + (float)Math.Sin(a) * (r - len));
                }
            }
            double na = Angle(value) * Math.PI / 180;
            using (Pen p = new Pen(Color.Red, 2))
                g.DrawLine(p, c, new PointF(c.X + (float)Math.Cos(na) * (r - band * 2),
                    c.Y + (float)Math.Sin(na) * (r - band * 2)));
            g.FillEllipse(Brushes.Black, c.X - 4, c.Y - 4, 8, 8);
            using (Brush b = new SolidBrush(ForeColor))
                foreach (AGaugeLabel l in labels)
                {
                    if (string.IsNullOrEmpty(l.Text))
                        continue;
                    PointF at = l.Position;
                    if (l.Position.IsEmpty)
                    {
                        SizeF s = g.MeasureString(l.Text, Font);
                        at = new PointF(c.X - s.Width / 2, c.Y + r / 3);
                    }
                    g.DrawString(l.Text, Font, b, at);
                }
        }
    }
}
