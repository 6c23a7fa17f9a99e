/*
 * Builds a printable report from the shared state in MainWindow: the device description, the
 * connected device or the loaded model's device info, a parameter table from
 * MainWindow.ECLDataModel, and each captured graph as a picture. MakeReport reads that state
 * afresh on every call, so Show puts a new document into Report each time the page is shown, and
 * the print button builds its own copy sized to the printer. Show and Hide slide the page in from
 * the right and out to the left. The page offers no search and handles no keys.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ECL.Communication.ModbusCom;

namespace DalriNor
{
    /// <summary>
    /// The report page: the device description and info, the parameters of the loaded model and
    /// the graphs and display pictures added to the report, shown and printed.
    /// </summary>
    public partial class PrintECL : ECLUSerControl, IPage
    {
        public PrintECL()
        {
            InitializeComponent();
            // In the designer the constructor stops here, so no language handler is attached
            // there.
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                return;
            // Hands the tooltip element to LanguageReplacer again whenever a Languages property
            // changes; the next call does it once for the language already set.
            Languages.Instance.PropertyChanged += (sender, e) => LanguageReplacer(new FrameworkElement[] { tl_tt_PrintReport });
            LanguageReplacer(new FrameworkElement[] { tl_tt_PrintReport });
        }

        public void Show()
        {
            Report.Document = MakeReport();
            Visibility = Visibility.Visible;
            // Moves from 2000 to 0 over 800 ms, so the page enters from the right; the call
            // returns before the slide ends.
            DynoAnimator.RunSlideFunction(this, 2000, 0, 800, "x", 7);
        }

        public void Hide()
        {
            DynoAnimator.RunSlideFunction(this, 0, -2000, 800, "x", 7);
            // The page is hidden after a fixed 250 ms wait on the calling thread, while the 800 ms
            // slide is still under way.
            Thread.Sleep(250);
            Visibility = Visibility.Hidden;
        }

        public bool IsSearchable()
        {
            return false;
        }

        public void Search(string searchstr)
        {
        }

        public void UserControl_PreviewKeyUp(object sender, KeyEventArgs e)
        {
        }

        private void PrintBtn_Click(object sender, RoutedEventArgs e)
        {
            // Runs before the dialog and before the report is built, so the printed data is what
            // MainWindow holds after this call.
            MainWindow.ForceDataValidation();
            PrintDialog dialog = new PrintDialog();
            // ShowDialog gives a nullable bool; anything but true, a cancel included, prints
            // nothing.
            if (dialog.ShowDialog() != true)
                return;
            FlowDocument report = MakeReport();
            report.PageWidth = dialog.PrintableAreaWidth;
            report.PageHeight = dialog.PrintableAreaHeight;
            // With the column width equal to the printable width, the FlowDocument lays out one
            // column per page instead of splitting the width into narrower columns.
            report.ColumnWidth = dialog.PrintableAreaWidth;
            dialog.PrintDocument(((IDocumentPaginatorSource)report).DocumentPaginator, "ECL Tool report");
        }

        static FlowDocument MakeReport()
        {
            // A new document on each call, so Show and the print button never share one.
            FlowDocument report = new FlowDocument { FontFamily = new FontFamily("Verdana"), FontSize = 11, PagePadding = new Thickness(40) };
            report.Blocks.Add(new Paragraph(new Run(MainWindow.DeviceInfoDescription ?? "")) { FontSize = 14, FontWeight = FontWeights.Bold });

            ECL_configuration model = MainWindow.ECLDataModel;
            // The connected device's own strings take precedence; the model's first DeviceInfo row
            // is used only when MainWindow.Device is null.
            if (MainWindow.Device != null)
            {
                report.Blocks.Add(new Paragraph(new Run(MainWindow.Device.DeviceInfo + "  " + MainWindow.Device.DeviceAppInfo + "  (" + MainWindow.Device.DeviceSerial + ")")));
            }
            else if (model != null && model.DeviceInfo.Rows.Count > 0)
            {
                report.Blocks.Add(new Paragraph(new Run(model.DeviceInfo[0].DeviceInfo + "  " + model.DeviceInfo[0].AppInfo)));
            }
            // The model's description line is added whether or not a device is connected.
            if (model != null && model.DeviceInfo.Rows.Count > 0)
            {
                report.Blocks.Add(new Paragraph(new Run(model.DeviceInfo[0].Description ?? "")));
            }

            if (model != null)
            {
                Table parameters = new Table { CellSpacing = 0 };
                // Fixed widths in device-independent units, 550 in all, one for each header cell
                // added below.
                foreach (double width in new double[] { 140, 260, 90, 60 })
                    parameters.Columns.Add(new TableColumn { Width = new GridLength(width) });
                TableRowGroup rows = new TableRowGroup();
                rows.Rows.Add(Row(FontWeights.Bold, "Group", "Parameter", "Value", "Unit"));
                foreach (ECL_configuration.ParamRow row in model.Param)
                    rows.Rows.Add(Row(FontWeights.Normal, row.GroupRow == null ? "" : row.GroupRow.Name, row.Param_Text + " (" + row.PNU + ")", row.Value, row.Unit));
                parameters.RowGroups.Add(rows);
                report.Blocks.Add(parameters);
            }

            // graphListType and graphListWidth are read at the same index as graphList, so each
            // must hold at least as many entries.
            for (int i = 0; i < MainWindow.graphList.Count; i++)
            {
                report.Blocks.Add(new Paragraph(new Run(MainWindow.graphListType[i])) { FontWeight = FontWeights.Bold });
                // OnLoad decodes the picture at once, so the stream is not needed after this line.
                BitmapFrame picture = BitmapFrame.Create(new MemoryStream(MainWindow.graphList[i].ToArray()), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                report.Blocks.Add(new BlockUIContainer(new Image { Source = picture, Width = MainWindow.graphListWidth[i], HorizontalAlignment = HorizontalAlignment.Left }));
            }
            return report;
        }

        static TableRow Row(FontWeight weight, params string[] cells)
        {
            TableRow row = new TableRow();
            foreach (string cell in cells)
                row.Cells.Add(new TableCell(new Paragraph(new Run(cell ?? ""))) { FontWeight = weight });
            return row;
        }
    }
}
