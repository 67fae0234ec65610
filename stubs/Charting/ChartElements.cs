// Stand-in for System.Windows.Forms.DataVisualization (not served by any package registry for .NET Framework/Mono; Mono's own is an empty shell): only the members MCV PC Tool calls, holding the chart areas, series and points the Chart control draws.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>Only line charts are used by the program.</summary>
    public enum SeriesChartType
    {
        Line = 3
    }

    /// <summary>Base of every element that a chart collection can look up by name.</summary>
    public abstract class ChartNamedElement
    {
        public string Name { get; set; } = "";

        internal Chart Chart { get; set; }
    }

    /// <summary>A collection of chart elements with a by-name indexer; adding and clearing repaint the owning chart.</summary>
    public class ChartNamedElementCollection<T> : Collection<T> where T : ChartNamedElement
    {
        private readonly Chart owner;

        internal ChartNamedElementCollection(Chart owner) => this.owner = owner;

        public T this[string name]
        {
            get
            {
                foreach (T item in this)
                    if (item.Name == name)
                        return item;
                throw new ArgumentException($"A chart element with the name '{name}' could not be found in the '{typeof(T).Name}Collection'.", nameof(name));
            }
        }

        protected override void InsertItem(int index, T item)
        {
            (item ?? throw new ArgumentNullException(nameof(item))).Chart = owner;
            base.InsertItem(index, item);
            owner.RequestRedraw();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            owner.RequestRedraw();
        }
    }

    public class ChartAreaCollection : ChartNamedElementCollection<ChartArea> { internal ChartAreaCollection(Chart owner) : base(owner) { } }
    public class SeriesCollection : ChartNamedElementCollection<Series> { internal SeriesCollection(Chart owner) : base(owner) { } }

    /// <summary>An axis; only the tick spacing is settable (kept, not used for drawing).</summary>
    public class Axis { public double Interval { get; set; } }

    public class ChartArea : ChartNamedElement
    {
        public ChartArea(string name) => Name = name;

        public Axis AxisX { get; } = new Axis();
    }

    /// <summary>The points of one series; adding never throws, non-finite values are kept but not drawn.</summary>
    public class DataPointCollection
    {
        private readonly Series series;
        private readonly List<(double X, double Y)> items = new List<(double, double)>();

        internal DataPointCollection(Series series) => this.series = series;

        public int AddXY(double xValue, double yValue)
        {
            int index;
            lock (items)
            {
                items.Add((xValue, yValue));
                index = items.Count - 1;
            }
            series.Chart?.RequestRedraw();
            return index;
        }

        /// <summary>The drawable points: 1-based index as X when the series is X-indexed, non-finite values left out.</summary>
        internal List<(double X, double Y)> Snapshot()
        {
            var result = new List<(double X, double Y)>();
            lock (items)
                for (int i = 0; i < items.Count; i++)
                {
                    double x = series.IsXValueIndexed ? i + 1 : items[i].X, y = items[i].Y;
                    if (!double.IsNaN(x) && !double.IsInfinity(x) && !double.IsNaN(y) && !double.IsInfinity(y))
                        result.Add((x, y));
                }
            return result;
        }
    }

    public class Series : ChartNamedElement
    {
        public Series() => Points = new DataPointCollection(this);

        public DataPointCollection Points { get; }

        public Color Color { get; set; } = Color.Black;

        public bool IsXValueIndexed { get; set; }

        public SeriesChartType ChartType { get; set; } = SeriesChartType.Line;
    }
}
