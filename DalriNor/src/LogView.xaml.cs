/*
 * Opens a chart window that plots every device datapoint with logged entries, one line series per
 * datapoint; MainWindow.Device must be set before construction.
 */
using System.Windows;
using System.Linq;
using System.Windows.Controls.DataVisualization.Charting;

namespace DalriNor
{
    /// <summary>
    /// Interaction logic for LogView.xaml
    /// </summary>
    public partial class LogView : Window
    {
        public LogView()
        {
            InitializeComponent();

            // Add all log-enabled variables to chart
            foreach (var pnu in MainWindow.Device.Datapoints.Where(n => n.Log.Count > 0).ToList())
            {
                var series = new LineSeries { IndependentValuePath = "Timestamp", DependentValuePath = "Value", ItemsSource = pnu.Log };
                myChart.Series.Add(series);
            }
        }
    }
}
