// Stand-in for the WPF Toolkit chart library named by LogView.xaml (a renderer, not rebuilt
// here): a Chart keeps the series it is given and draws nothing.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace System.Windows.Controls.DataVisualization.Charting
{
    public class Chart : Control
    {
        public Collection<object> Series { get; } = new Collection<object>();
    }

    public class LineSeries
    {
        public string IndependentValuePath { get; set; }
        public string DependentValuePath { get; set; }
        public IEnumerable ItemsSource { get; set; }
    }
}
