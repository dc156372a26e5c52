// Stand-in for System.Windows.Forms.DataVisualization.Charting (the chart control), which Mono
// leaves unimplemented: a WinForms control that keeps chart areas, legends, titles and series of
// points, and draws each series as a line over its points' range with its title and legend.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum SeriesChartType
    {
        Point = 0,
        FastPoint = 1,
        Bubble = 2,
        Line = 3,
        Spline = 4,
        StepLine = 5,
        FastLine = 6,
    }

    public enum ChartValueType
    {
        Auto = 0,
        Double = 1,
        Single = 2,
        Int32 = 3,
        Int64 = 4,
        UInt32 = 5,
        UInt64 = 6,
        String = 7,
        DateTime = 8,
        Date = 9,
        Time = 10,
        DateTimeOffset = 11,
    }

    public enum ChartDashStyle
    {
        NotSet = 0,
        Dash = 1,
        DashDot = 2,
        DashDotDot = 3,
        Dot = 4,
        Solid = 5,
    }

    /// <summary>A collection whose items are also found by their Name; changes redraw the chart.</summary>
    public class ChartNamedElementCollection<T> : Collection<T>
    {
        private readonly Func<T, string> _name;

        internal ChartNamedElementCollection(Func<T, string> name)
        {
            _name = name;
        }

        internal event Action Changed;

        public T this[string name] => this.First(item => _name(item) == name);

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            Changed?.Invoke();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            Changed?.Invoke();
        }

        protected override void SetItem(int index, T item)
        {
            base.SetItem(index, item);
            Changed?.Invoke();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            Changed?.Invoke();
        }

        internal void Raise() => Changed?.Invoke();
    }

    public class DataPoint
    {
        public DataPoint()
        {
        }

        public DataPoint(double xValue, double yValue)
        {
            XValue = xValue;
            YValues = new[] { yValue };
        }

        public double XValue { get; set; }
        public double[] YValues { get; set; } = { 0 };
    }

    public class DataPointCollection : ChartNamedElementCollection<DataPoint>
    {
        internal DataPointCollection() : base(point => null)
        {
        }
    }

    public class Series
    {
        public Series()
        {
            Points.Changed += () => Changed?.Invoke();
        }

        internal event Action Changed;

        public string Name { get; set; }
        public string ChartArea { get; set; }
        public string Legend { get; set; }
        public SeriesChartType ChartType { get; set; }
        public ChartValueType XValueType { get; set; }
        public object Tag { get; set; }
        public Color Color { get; set; } = Color.Empty;
        public DataPointCollection Points { get; } = new DataPointCollection();
    }

    public class SeriesCollection : ChartNamedElementCollection<Series>
    {
        internal SeriesCollection() : base(series => series.Name)
        {
        }

        protected override void InsertItem(int index, Series item)
        {
            item.Changed += Raise;
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Changed -= Raise;
            base.RemoveItem(index);
        }
    }

    public class LabelStyle
    {
        public Font Font { get; set; }
    }

    public class Grid
    {
        public Color LineColor { get; set; }
    }

    public class StripLine
    {
        public Color BorderColor { get; set; }
        public ChartDashStyle BorderDashStyle { get; set; }
        public double IntervalOffset { get; set; }
        public string Text { get; set; }
    }

    public class Axis
    {
        public bool IsLabelAutoFit { get; set; } = true;
        public LabelStyle LabelStyle { get; } = new LabelStyle();
        public Grid MajorGrid { get; } = new Grid();
        public List<StripLine> StripLines { get; } = new List<StripLine>();
    }

    public class ChartArea
    {
        public string Name { get; set; }
        public Axis AxisX { get; } = new Axis();
        public Axis AxisX2 { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
        public Axis AxisY2 { get; } = new Axis();
    }

    public class Legend
    {
        public string Name { get; set; }
        public int TextWrapThreshold { get; set; } = 25;
    }

    public class Title
    {
        public string Name { get; set; }
        public string Text { get; set; }
    }

    public class Chart : Control, ISupportInitialize
    {
        private static readonly Color[] Palette = { Color.SteelBlue, Color.DarkOrange, Color.SeaGreen, Color.Firebrick, Color.MediumPurple, Color.SaddleBrown };

        public Chart()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Color.White;
            Series.Changed += Invalidate;
        }

        public ChartNamedElementCollection<ChartArea> ChartAreas { get; } = new ChartNamedElementCollection<ChartArea>(area => area.Name);
        public ChartNamedElementCollection<Legend> Legends { get; } = new ChartNamedElementCollection<Legend>(legend => legend.Name);
        public ChartNamedElementCollection<Title> Titles { get; } = new ChartNamedElementCollection<Title>(title => title.Name);
        public SeriesCollection Series { get; } = new SeriesCollection();

        public void BeginInit()
        {
        }

        public void EndInit()
        {
            Invalidate();
        }

        /// <summary>Recomputes the axis ranges from the points there are now.</summary>
        public void ResetAutoValues()
        {
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            using (var font = new Font(FontFamily.GenericSansSerif, 7F))
            using (var titleFont = new Font(FontFamily.GenericSansSerif, 8F, FontStyle.Bold))
            {
                var title = string.Join(" / ", Titles.Select(t => t.Text));
                g.DrawString(title, titleFont, Brushes.Black, 4, 2);
                var plot = new Rectangle(50, 20, Math.Max(10, Width - 230), Math.Max(10, Height - 40));
                g.DrawRectangle(Pens.Gray, plot);

                var points = Series.SelectMany(s => s.Points).ToList();
                if (points.Count > 0)
                {
                    double minX = points.Min(p => p.XValue), maxX = points.Max(p => p.XValue);
                    double minY = Math.Min(0, points.Min(p => p.YValues[0])), maxY = points.Max(p => p.YValues[0]);
                    if (maxX <= minX) maxX = minX + 1;
                    if (maxY <= minY) maxY = minY + 1;
                    g.DrawString(maxY.ToString("0.##"), font, Brushes.Black, 2, plot.Top);
                    g.DrawString(minY.ToString("0.##"), font, Brushes.Black, 2, plot.Bottom - 10);

                    PointF Map(DataPoint p) => new PointF(
                        plot.Left + (float) ((p.XValue - minX) / (maxX - minX) * plot.Width),
                        plot.Bottom - (float) ((p.YValues[0] - minY) / (maxY - minY) * plot.Height));

                    for (var i = 0; i < Series.Count; i++)
                    {
                        var color = Series[i].Color.IsEmpty ? Palette[i % Palette.Length] : Series[i].Color;
                        var mapped = Series[i].Points.Select(Map).ToArray();
                        using (var pen = new Pen(color, 2))
                        {
                            if (mapped.Length > 1)
                            {
                                g.DrawLines(pen, mapped);
                            }
                            else if (mapped.Length == 1)
                            {
                                g.DrawEllipse(pen, mapped[0].X - 2, mapped[0].Y - 2, 4, 4);
                            }
                        }
                    }
                }

                for (var i = 0; i < Series.Count; i++)
                {
                    var color = Series[i].Color.IsEmpty ? Palette[i % Palette.Length] : Series[i].Color;
                    using (var brush = new SolidBrush(color))
                    {
                        g.FillRectangle(brush, plot.Right + 8, plot.Top + i * 14 + 3, 8, 8);
                    }
                    g.DrawString(Series[i].Name, font, Brushes.Black, plot.Right + 20, plot.Top + i * 14);
                }
            }
        }
    }
}
