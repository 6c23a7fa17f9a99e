/*
 * Writes a saved production setup to a controller over the test connection. StartBtn_Click checks
 * that the file chosen in the product selector exists, probes and opens the presenter's
 * connection1, then replaces MainWindow.ECLDataModel with the file's contents, so other pages that
 * read the model see this setup afterwards. Device.LoadFromModel runs before any row is written.
 * Each row whose ProdWrite is exactly "TRUE" is written; a value the controller refuses is listed
 * by PNU and the loop goes on, while any other failure stops it with the count written so far.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using ECL.Communication.ModbusCom;
using Modbus;

namespace DalriNor
{
    /// <summary>
    /// The production page: writes the product setup chosen in the product selector
    /// (MainWindow.ProductfilePath) to a controller on the production COM port.
    /// </summary>
    public partial class ProductTest : ECLUSerControl, IPage
    {
        public bool hide_prod_item = false;

        public ProductTest()
        {
            InitializeComponent();
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                return;
            Languages.Instance.PropertyChanged += (sender, e) => LanguageReplacer(new FrameworkElement[] { tl_tt_StartProductTest });
            LanguageReplacer(new FrameworkElement[] { tl_tt_StartProductTest });
        }

        public void Show()
        {
            // A path ending in Boiler.xml gives "Boiler"; the same text starts each result message
            // below.
            ProductName.Text = Path.GetFileNameWithoutExtension(MainWindow.ProductfilePath);
            // Clears the previous run's result each time the page is shown.
            TestStatus.Text = "";
            Visibility = Visibility.Visible;
            DynoAnimator.RunSlideFunction(this, 2000, 0, 800, "x", 7);
        }

        public void Hide()
        {
            DynoAnimator.RunSlideFunction(this, 0, -2000, 800, "x", 7);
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

        /// <summary>
        /// Opens the test connection, loads the setup as a saved file is opened (values as
        /// stored, not scaled) and writes every row marked for production.
        /// </summary>
        private void StartBtn_Click(object sender, RoutedEventArgs e)
        {
            // The next button opens this page before a setup is chosen (or with a folder selected).
            if (!File.Exists(MainWindow.ProductfilePath))
            {
                TestStatus.Text = "No production setup has been chosen in the product selector";
                return;
            }
            Connection connection = MainWindow.thePresenter.connection1;
            // A failed probe skips OpenTestConnection; after opening, success is judged by
            // MainWindow.Device, not by the probe.
            bool connected = connection.ProbeTestConnection();
            if (connected)
            {
                connection.OpenTestConnection();
                connected = MainWindow.Device != null && MainWindow.Device.IsConnected;
            }
            if (!connected)
            {
                TestStatus.Text = "No connection could be made to the controller on the production COM port";
                return;
            }

            // A fresh model, so nothing of an earlier file or device stays in it.
            MainWindow.ECLDataModel = new ECL_configuration();
            MainWindow.ECLDataModel.ReadXml(MainWindow.ProductfilePath);
            // Must come before the loop, which writes through each row's datapoint.
            MainWindow.Device.LoadFromModel(MainWindow.ECLDataModel, false, true);

            int written = 0;
            List<string> refused = new List<string>();
            // The comparison is case-sensitive, so rows holding "true" or "True" are not written.
            foreach (ECL_configuration.ParamRow row in MainWindow.ECLDataModel.Param.Where(p => p.ProdWrite == "TRUE"))
            {
                try
                {
                    MainWindow.Device.WriteDatapoint(row.datapoint, Convert.ToDouble(row.Value));
                    written++;
                }
                catch (SlaveException)
                {
                    // The controller answered this write with a Modbus exception; the row is
                    // listed by its PNU and the next row is tried.
                    refused.Add(row.PNU);
                }
                catch (Exception ex)
                {
                    // Values written before the failure stay on the controller, and no trace line
                    // is written on this path.
                    TestStatus.Text = ProductName.Text + ": connection lost after " + written + " values (" + ex.Message + ")";
                    return;
                }
            }
            // The refused list is joined with ", " and is empty when the controller accepted every
            // value.
            Trace.Instance.AddTraceLine("Production setup " + MainWindow.ProductfilePath + " written: " + written + " refused: " + string.Join(", ", refused), TraceLevel.NORMAL);
            TestStatus.Text = ProductName.Text + ": " + written + " values written" +
                (refused.Count > 0 ? "\r\nRefused by the controller: " + string.Join(", ", refused) : "");
        }
    }
}
