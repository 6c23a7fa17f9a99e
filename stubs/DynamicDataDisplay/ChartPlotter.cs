// Stand-in for the DynamicDataDisplay chart library named by ReadLog.xaml (a renderer, not
// rebuilt here): the plotter keeps the line graphs and the view it is given and draws nothing.
// SaveScreenshotToStream writes a real PNG of the control.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Research.DynamicDataDisplay.DataSources;

namespace Microsoft.Research.DynamicDataDisplay
{
    public struct DataRect
    {
        public DataRect(double x, double y, double width, double height)
            : this()
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }

        public void Offset(double dx, double dy)
        {
            X += dx;
            Y += dy;
        }
    }

    public class Description
    {
        public Description(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }

    public class PenDescription : Description
    {
        public PenDescription(string text) : base(text) { }
    }

    public class LineGraph
    {
        public IPointDataSource DataSource { get; set; }
        public Pen Pen { get; set; }
        public Description Description { get; set; }
    }

    public class PlotterChildren : List<object>
    {
        public void RemoveAll<T>()
        {
            RemoveAll(child => child is T);
        }
    }

    public class Viewport2D
    {
        readonly ChartPlotter plotter;

        internal Viewport2D(ChartPlotter plotter)
        {
            this.plotter = plotter;
        }

        public DataRect Visible { get; set; }

        /// <summary>Makes the visible area the bounds of every point of the line graphs.</summary>
        public void FitToView()
        {
            Point[] points = plotter.Children.OfType<LineGraph>().SelectMany(g => g.DataSource.GetPoints()).ToArray();
            if (points.Length == 0)
                return;
            double left = points.Min(p => p.X), bottom = points.Min(p => p.Y);
            Visible = new DataRect(left, bottom, points.Max(p => p.X) - left, points.Max(p => p.Y) - bottom);
        }
    }

    public class ChartPlotter : Control
    {
        public ChartPlotter()
        {
            Children = new PlotterChildren();
            Viewport = new Viewport2D(this);
        }

        public object HorizontalAxis { get; set; }
        public object VerticalAxis { get; set; }
        public PlotterChildren Children { get; private set; }
        public Viewport2D Viewport { get; private set; }

        public LineGraph AddLineGraph(IPointDataSource pointSource, Pen pen, Description description)
        {
            LineGraph graph = new LineGraph { DataSource = pointSource, Pen = pen, Description = description };
            Children.Add(graph);
            return graph;
        }

        /// <summary>Writes a PNG picture of the control as it is shown.</summary>
        public void SaveScreenshotToStream(Stream stream, string extension)
        {
            // This stub writes PNG whatever the extension, at 96 dpi and at least one pixel each
            // way, while the library picks its encoder from the extension.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(Math.Max(1, (int)ActualWidth), Math.Max(1, (int)ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(this);
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            encoder.Save(stream);
        }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.Charts
{
    public class HorizontalDateTimeAxis : Control
    {
        /// <summary>A time as a number on the axis: its ticks.</summary>
        public double ConvertToDouble(DateTime dateTime)
        {
            return dateTime.Ticks;
        }
    }
}

namespace Microsoft.Research.DynamicDataDisplay.Charts.Axes
{
    public class VerticalIntegerAxis : Control
    {
    }
}

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    public interface IPointDataSource
    {
        IEnumerable<Point> GetPoints();
    }

    public class EnumerableDataSource<T> : IPointDataSource
    {
        readonly IEnumerable<T> data;
        Func<T, double> xMapping = v => 0;
        Func<T, double> yMapping = v => 0;

        public EnumerableDataSource(IEnumerable<T> data)
        {
            this.data = data;
        }

        public void SetXMapping(Func<T, double> mapping)
        {
            xMapping = mapping;
        }

        public void SetYMapping(Func<T, double> mapping)
        {
            yMapping = mapping;
        }

        public IEnumerable<Point> GetPoints()
        {
            return data.Select(v => new Point(xMapping(v), yMapping(v)));
        }
    }

    /// <summary>Joins sources point by point: each source gives the coordinate it maps.</summary>
    public class CompositeDataSource : IPointDataSource
    {
        readonly IPointDataSource[] sources;

        public CompositeDataSource(params IPointDataSource[] sources)
        {
            this.sources = sources;
        }

        public IEnumerable<Point> GetPoints()
        {
            IEnumerable<Point> points = sources[0].GetPoints();
            foreach (IPointDataSource source in sources.Skip(1))
                points = points.Zip(source.GetPoints(), (a, b) => new Point(a.X + b.X, a.Y + b.Y));
            return points;
        }
    }
}
