// Stand-in for LiveCharts.Wpf (not served by NuGet here). A chart renderer is not rebuilt: these
// types hold the axes, series and values the app sets, and the chart draws nothing.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LiveCharts
{
    /// <summary>The values of one series.</summary>
    public interface IChartValues : System.Collections.IList
    {
    }

    public class ChartValues<T> : ObservableCollection<T>, IChartValues
    {
    }
}

namespace LiveCharts.Defaults
{
    /// <summary>A value at a point in time.</summary>
    public class DateTimePoint
    {
        public DateTimePoint(DateTime dateTime, double value)
        {
            DateTime = dateTime;
            Value = value;
        }

        public DateTime DateTime { get; set; }
        public double Value { get; set; }
    }
}

namespace LiveCharts.Helpers
{
    /// <summary>The app imports this namespace but calls nothing in it; this keeps it in the assembly.</summary>
    internal static class NamespaceMarker
    {
    }
}

namespace LiveCharts.Wpf
{
    public class CartesianChart : Control
    {
        public Collection<Axis> AxisX { get; set; } = new Collection<Axis>();
        public Collection<Series> Series { get; set; } = new Collection<Series>();
        public bool DisableAnimations { get; set; }
    }

    public class Separator
    {
        public double Step { get; set; } = double.NaN;
    }

    public class Axis : FrameworkElement
    {
        public Func<double, string> LabelFormatter { get; set; }
        public Separator Separator { get; set; } = new Separator();
        public double MinValue { get; set; } = double.NaN;
        public double MaxValue { get; set; } = double.NaN;
    }

    public abstract class Series : FrameworkElement
    {
        public IChartValues Values { get; set; }
    }

    public class LineSeries : Series
    {
        public Geometry PointGeometry { get; set; }
    }
}
