// Stand-in for the NPlot charting library (not served by NuGet): only the members MCV PC Tool calls, drawing the lines it is given.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace NPlot
{
    /// <summary>Something a plot surface can draw inside its plot area, against one X and one Y axis.</summary>
    public interface IDrawable
    {
        void Draw(Graphics g, Rectangle plotArea, Axis xAxis, Axis yAxis);
    }

    /// <summary>Only the axis position enums of the non-control surface are used by the program.</summary>
    public class PlotSurface2D
    {
        public enum XAxisPosition
        {
            Top,
            Bottom
        }

        public enum YAxisPosition
        {
            Left,
            Right
        }
    }

    /// <summary>A linear axis; its range grows to cover the data of the plots added against it.</summary>
    public class Axis
    {
        private double worldMin;
        private double worldMax = 1.0;
        private bool hasRange;

        public string Label { get; set; }

        public double WorldMin
        {
            get { return worldMin; }
            set { worldMin = value; hasRange = true; }
        }

        public double WorldMax
        {
            get { return worldMax; }
            set { worldMax = value; hasRange = true; }
        }

        internal bool IsTime { get; set; }

        internal int UserCount { get; set; }

        internal void Reset()
        {
            worldMin = 0.0;
            worldMax = 1.0;
            hasRange = false;
            IsTime = false;
            UserCount = 0;
        }

        internal void Extend(double min, double max)
        {
            worldMin = hasRange ? Math.Min(worldMin, min) : min;
            worldMax = hasRange ? Math.Max(worldMax, max) : max;
            hasRange = true;
        }

        // World range actually used for drawing: never empty, never infinite.
        private void DrawRange(out double min, out double max)
        {
            min = IsFinite(worldMin) ? worldMin : 0.0;
            max = IsFinite(worldMax) ? worldMax : min + 1.0;
            if (min == max)
            {
                double pad = min == 0.0 ? 0.5 : Math.Abs(min) * 0.05;
                min -= pad;
                max += pad;
            }
        }

        /// <summary>Maps a world value onto the pixel interval [from, to].</summary>
        internal float ToPixel(double value, float from, float to)
        {
            DrawRange(out double min, out double max);
            double pixel = from + (value - min) / (max - min) * (to - from);
            return (float)Math.Max(-1e6, Math.Min(1e6, pixel));
        }

        internal List<double> Ticks()
        {
            DrawRange(out double min, out double max);
            double lo = Math.Min(min, max);
            double hi = Math.Max(min, max);
            double unit = IsTime ? TimeSpan.TicksPerSecond : 1.0;
            double step = NiceStep((hi - lo) / unit / 5.0) * unit;
            if (IsTime && step < TimeSpan.TicksPerSecond)
            {
                step = TimeSpan.TicksPerSecond;
            }
            var ticks = new List<double>();
            for (double t = Math.Ceiling(lo / step) * step; t <= hi + step * 1e-9 && ticks.Count < 50; t += step)
            {
                ticks.Add(Math.Abs(t) < step * 1e-9 ? 0.0 : t);
            }
            return ticks;
        }

        internal string Format(double value, IList<double> ticks)
        {
            if (IsTime && value >= 0 && value <= DateTime.MaxValue.Ticks)
            {
                return new DateTime((long)value).ToString("HH:mm:ss");
            }
            double step = ticks.Count > 1 ? Math.Abs(ticks[1] - ticks[0]) : 1.0;
            int decimals = Math.Max(0, Math.Min(10, -(int)Math.Floor(Math.Log10(step))));
            return value.ToString("F" + decimals);
        }

        private static double NiceStep(double rough)
        {
            if (!(rough > 0) || double.IsInfinity(rough))
            {
                return 1.0;
            }
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(rough)));
            double f = rough / magnitude;
            return (f < 1.5 ? 1 : f < 3 ? 2 : f < 7 ? 5 : 10) * magnitude;
        }

        internal static bool IsFinite(double v)
        {
            return !double.IsNaN(v) && !double.IsInfinity(v);
        }
    }

    /// <summary>A polyline through (AbscissaData[i], OrdinateData[i]); x defaults to the index.</summary>
    public class LinePlot : IDrawable
    {
        public object OrdinateData { get; set; }

        public object AbscissaData { get; set; }

        public Pen Pen { get; set; } = new Pen(System.Drawing.Color.Black);

        public Color Color
        {
            get { return Pen == null ? System.Drawing.Color.Black : Pen.Color; }
            set { Pen = new Pen(value); }
        }

        public string Label { get; set; }

        internal bool AbscissaIsTime
        {
            get
            {
                foreach (object o in AbscissaData as IEnumerable ?? new object[0])
                {
                    return o is DateTime;
                }
                return false;
            }
        }

        internal void GetPoints(out List<double> xs, out List<double> ys)
        {
            ys = ToDoubles(OrdinateData);
            xs = AbscissaData == null ? null : ToDoubles(AbscissaData);
            if (xs == null)
            {
                xs = new List<double>();
                for (int i = 0; i < ys.Count; i++)
                {
                    xs.Add(i);
                }
            }
            int n = Math.Min(xs.Count, ys.Count);
            xs.RemoveRange(n, xs.Count - n);
            ys.RemoveRange(n, ys.Count - n);
        }

        /// <summary>Data range of the finite points, or false when there are none.</summary>
        internal bool GetRange(out double xMin, out double xMax, out double yMin, out double yMax)
        {
            GetPoints(out List<double> xs, out List<double> ys);
            xMin = yMin = double.MaxValue;
            xMax = yMax = double.MinValue;
            bool any = false;
            for (int i = 0; i < xs.Count; i++)
            {
                if (Axis.IsFinite(xs[i]) && Axis.IsFinite(ys[i]))
                {
                    xMin = Math.Min(xMin, xs[i]);
                    xMax = Math.Max(xMax, xs[i]);
                    yMin = Math.Min(yMin, ys[i]);
                    yMax = Math.Max(yMax, ys[i]);
                    any = true;
                }
            }
            return any;
        }

        public void Draw(Graphics g, Rectangle plotArea, Axis xAxis, Axis yAxis)
        {
            GetPoints(out List<double> xs, out List<double> ys);
            var run = new List<PointF>();
            for (int i = 0; i <= xs.Count; i++)
            {
                if (i < xs.Count && Axis.IsFinite(xs[i]) && Axis.IsFinite(ys[i]))
                {
                    run.Add(new PointF(xAxis.ToPixel(xs[i], plotArea.Left, plotArea.Right), yAxis.ToPixel(ys[i], plotArea.Bottom, plotArea.Top)));
                    continue;
                }
                if (run.Count > 1)
                {
                    g.DrawLines(Pen ?? Pens.Black, run.ToArray());
                }
                run.Clear();
            }
        }

        private static List<double> ToDoubles(object data)
        {
            var result = new List<double>();
            if (data is IEnumerable items && !(data is string))
            {
                foreach (object o in items)
                {
                    result.Add(o is DateTime time ? time.Ticks : Convert.ToDouble(o));
                }
            }
            return result;
        }
    }

    /// <summary>Light grid lines at the tick positions of both axes.</summary>
    public class Grid : IDrawable
    {
        public void Draw(Graphics g, Rectangle plotArea, Axis xAxis, Axis yAxis)
        {
            using (var pen = new Pen(Color.FromArgb(225, 225, 225)))
            {
                foreach (double t in xAxis.Ticks())
                {
                    float x = xAxis.ToPixel(t, plotArea.Left, plotArea.Right);
                    g.DrawLine(pen, x, plotArea.Top, x, plotArea.Bottom);
                }
                foreach (double t in yAxis.Ticks())
                {
                    float y = yAxis.ToPixel(t, plotArea.Bottom, plotArea.Top);
                    g.DrawLine(pen, plotArea.Left, y, plotArea.Right, y);
                }
            }
        }
    }

    /// <summary>A full-height line at one abscissa value.</summary>
    public class VerticalLine : IDrawable
    {
        private readonly double abscissa;

        public VerticalLine(double abscissaValue)
        {
            abscissa = abscissaValue;
        }

        public Pen Pen { get; set; } = new Pen(Color.Black);

        public void Draw(Graphics g, Rectangle plotArea, Axis xAxis, Axis yAxis)
        {
            float x = xAxis.ToPixel(abscissa, plotArea.Left, plotArea.Right);
            g.DrawLine(Pen ?? Pens.Black, x, plotArea.Top, x, plotArea.Bottom);
        }
    }

    public class LegendBase
    {
        public enum BorderType
        {
            None,
            Line
        }

        public BorderType BorderStyle { get; set; } = BorderType.Line;
    }

    /// <summary>A box listing the labelled line plots, placed at one corner of the plot area.</summary>
    public class Legend : LegendBase
    {
        public enum Placement
        {
            Inside,
            Outside
        }

        public Placement VerticalEdgePlacement { get; set; } = Placement.Inside;

        public Placement HorizontalEdgePlacement { get; set; } = Placement.Outside;

        internal PlotSurface2D.XAxisPosition XAttach { get; private set; } = PlotSurface2D.XAxisPosition.Top;

        internal PlotSurface2D.YAxisPosition YAttach { get; private set; } = PlotSurface2D.YAxisPosition.Right;

        public void AttachTo(PlotSurface2D.XAxisPosition xp, PlotSurface2D.YAxisPosition yp)
        {
            XAttach = xp;
            YAttach = yp;
        }

        private const int Swatch = 20;
        private const int Pad = 4;

        /// <summary>Lays the entries out left to right, wrapping at maxWidth (0 = one per row); returns the box size.</summary>
        internal Size Layout(Graphics g, Font font, IList<LinePlot> plots, int maxWidth, List<Point> origins)
        {
            origins.Clear();
            int x = Pad, y = Pad, width = 0;
            int rowHeight = font.Height + 2;
            foreach (LinePlot p in plots)
            {
                int w = Swatch + Pad + (int)Math.Ceiling(g.MeasureString(p.Label, font).Width) + Pad;
                if (x > Pad && x + w > maxWidth)
                {
                    x = Pad;
                    y += rowHeight;
                }
                origins.Add(new Point(x, y));
                width = Math.Max(width, x + w);
                x += w;
            }
            return plots.Count == 0 ? Size.Empty : new Size(width + Pad, y + rowHeight + Pad);
        }

        internal void Draw(Graphics g, Font font, IList<LinePlot> plots, Rectangle box, List<Point> origins)
        {
            g.FillRectangle(Brushes.White, box);
            if (BorderStyle == BorderType.Line)
            {
                g.DrawRectangle(Pens.Black, box);
            }
            for (int i = 0; i < plots.Count; i++)
            {
                int x = box.X + origins[i].X;
                int y = box.Y + origins[i].Y + (font.Height + 2) / 2;
                using (var pen = new Pen(plots[i].Color, Math.Max(2f, plots[i].Pen?.Width ?? 1f)))
                {
                    g.DrawLine(pen, x, y, x + Swatch, y);
                }
                g.DrawString(plots[i].Label, font, Brushes.Black, x + Swatch + Pad, box.Y + origins[i].Y + 1);
            }
        }
    }
}
