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

        /// <summary>Set when a line with DateTime abscissa values is added; the tick labels then read as clock times.</summary>
        internal bool IsTime { get; set; }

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

        internal int UserCount { get; set; }

        internal void Reset()
        {
            worldMin = 0.0;
            worldMax = 1.0;
            hasRange = false;
            UserCount = 0;
            IsTime = false;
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

        /// <summary>Five evenly spaced values from the lower to the upper end of the range.</summary>
        internal List<double> Ticks()
        {
            DrawRange(out double min, out double max);
            var ticks = new List<double>();
            for (int i = 0; i <= 4; i++)
            {
                ticks.Add(min + i * (max - min) / 4);
            }
            return ticks;
        }

        internal string TickText(double t)
        {
            return IsTime ? new DateTime((long)t).ToString("HH:mm:ss") : t.ToString("G4");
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

        public BorderType BorderStyle { get; set; }
    }

    /// <summary>Holds the settings the program gives its legend; the stand-in ignores them and lists the lines' labels inside the plot area.</summary>
    public class Legend : LegendBase
    {
        public enum Placement
        {
            Inside,
            Outside
        }

        public Placement VerticalEdgePlacement { get; set; }

        public Placement HorizontalEdgePlacement { get; set; }

        public void AttachTo(PlotSurface2D.XAxisPosition xp, PlotSurface2D.YAxisPosition yp)
        {
        }
    }
}
