/*
 * Reads standard and Estrich logs from the connected device through MainWindow.Device, keeps the
 * resulting log containers in MainWindow.globalLogContainer, lists them in ExtendedLogCombo and
 * draws the selected one as line graphs on the DynamicDataDisplay plotter. A read runs step by
 * step through the dispatcher until the device stops, the connection drops or the user cancels.
 * The log is then converted, saved, listed in the combo and plotted. Choosing a combo entry
 * replots that container, with each PNU named and scaled from the ECL data model. Each plotting
 * method refills the shared pnusInHeader and pnusInHeaderAsNumbers lists and sets graphType, which
 * EnsureUI_control and CopyToReportPage_Click read afterwards. Log files on disk can also be
 * parsed into rows and plotted, and the report page receives PNG snapshots held in three
 * MainWindow lists that are always added to and removed from together, up to ten entries.
 */
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ECL.Communication.ModbusCom;
using System.Windows.Documents;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using System.Collections.Generic;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using ECL.Communication.RawLogConverter;
using System.Linq;
using System.ComponentModel;

namespace DalriNor
{
    /// <summary>
    /// Interaction logic for ReadLog.xaml
    /// </summary>
    public partial class ReadLog : ECLUSerControl, IPage
    {
        /// <summary>
        /// One parsed data row of an ECL log file: its timestamp, its values in pnusInHeader order,
        /// and a count. LoadECLLogFile passes the length of the values array as that count, not the
        /// number of header names.
        /// </summary>
        public class ECLLogFile
        {
            public DateTime date;
            public int numberOfLoggedPNUs;
            public double[] vars;

            public ECLLogFile(DateTime date, double[] vars, int numberOfLoggedPNUs)
            {
                this.date = date;
                this.vars = vars;
                this.numberOfLoggedPNUs = numberOfLoggedPNUs;
            }
        }

        /// <summary>
        /// One parsed data row of an Estrich log file, with the same shape as ECLLogFile.
        /// LoadEstrichLogFile always gives it a 14-slot values array and passes 14 as the count.
        /// </summary>
        public class EstrichLogFile
        {
            public DateTime date;
            public int numberOfLoggedPNUs;
            public double[] vars;

            public EstrichLogFile(DateTime date, double[] vars, int numberOfLoggedPNUs)
            {
                this.date = date;
                this.vars = vars;
                this.numberOfLoggedPNUs = numberOfLoggedPNUs;
            }
        }

        /// <summary>
        /// Set by the cancel button and read inside each dispatched step of the two read loops.
        /// Each read click resets it to false before its loop starts, so an earlier cancel does not
        /// stop a new read.
        /// </summary>
        bool StopReading = false;
        FontFamily print_sys_font = new FontFamily("Verdana, Century Gothic, Courier New");
        /// <summary>
        /// EnsureUI_control combines this flag with the static temporary flag below. Only when this
        /// is true and the temporary flag is false are the read buttons enabled at full opacity.
        /// </summary>
        Boolean ecl_actions_active = true;
        /// <summary>
        /// Static, so SetLostConnection can set it without an instance and it affects every ReadLog
        /// page. Show clears it again, so buttons dimmed after a lost connection come back the next
        /// time the page is shown.
        /// </summary>
        static Boolean ecl_actions_active_temp_disable = false;
        /// <summary>
        /// Display names of the plotted columns. Index e1 here matches index e1 in each row's
        /// values and in pnusInHeaderAsNumbers. The loaders and GraphEstrichContainer_Loaded clear
        /// and refill it before plotting.
        /// </summary>
        private List<string> pnusInHeader = new List<string>();
        /// <summary>
        /// Numeric PNU for each entry of pnusInHeader at the same index. An ECL file header without
        /// a number in parentheses contributes 0.
        /// </summary>
        private List<double> pnusInHeaderAsNumbers = new List<double>();
        /// <summary>
        /// EnsureUI_control disables both report buttons while this is 0. CopyToReportPage_Click
        /// picks the snapshot caption from this value, so it must be set before a graph can be
        /// copied.
        /// </summary>
        private int graphType; //0 = empty, 1 = standard log, 2 = estrich log, 3 = Estrich log file, 4 = ECL log file
        /// <summary>
        /// Chooses which section type LoadEstrichLogFile reads. ExtendedLogCombo_SelectionChanged
        /// sets it from the selected container's Header_Info, and Show resets it to 0 when the
        /// global container is empty.
        /// </summary>
        private int extendedLogType; //0 = (none), 1 = standard log, 2 = estrich log
        private int extendedLogTypeForGraph; //0 = (none), 1 = standard log, 2 = estrich log
        /// <summary>
        /// Static and volatile. It mirrors the size of the global log container after a read, and
        /// EnsureUI_control enables the combo only while it is above zero.
        /// </summary>
        private static volatile int extendedLogCount; //nr of logs in global log container
        private ECLEstrichLog extendedLog;
        /// <summary>
        /// Name of the file saved by the last ECL read. It becomes part of the report caption when
        /// a standard log container is copied.
        /// </summary>
        private string fileNameOfShownECLGraph = "";
        /// <summary>
        /// Name of the file saved by the last Estrich read. It is used in the report caption for
        /// Estrich containers.
        /// </summary>
        private string fileNameOfShownEstrichGraph = "";
        private string fileNameOfDefaultECLGraph = "";
        private string fileNameOfDefaultEstrichGraph = "";
        /// <summary>
        /// Created anew in Show while a device is connected, and stopped in Hide.
        /// </summary>
        public System.Windows.Threading.DispatcherTimer regularUpdate_timer = null;

        /// <summary>
        /// The Loaded handler draws the demo graph every time the control is loaded.
        /// NavigationControl runs before the designer check, so button states are set even in
        /// design mode. Language tracking is only hooked up at run time, and the direct call
        /// afterwards applies the current language once without waiting for a change event.
        /// </summary>
        public ReadLog()
        {
            InitializeComponent();

            this.Loaded += new RoutedEventHandler(Graph1_Loaded);

            NavigationControl(true);

            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            Languages.Instance.PropertyChanged += new PropertyChangedEventHandler(Language_PropertyChanged);
            Language_PropertyChanged(null, null);
        }

        /// <summary>
        /// Ignores both arguments, which is why the constructor can call it with nulls. It hands
        /// the tooltip elements to LanguageReplacer on every language change.
        /// </summary>
        void Language_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            FrameworkElement[] list = new FrameworkElement[] { tl_tt_ReadECLLog,
                                                               tl_tt_ReadEstrichLog,
                                            
                                                               tl_tt_CopyToReportPage,
                                                               tl_tt_RemoveFromReportPage,
                                                               tl_tt_NumberOfGraphs,
                                                               tl_tt_ExtendedLogCombo};

            LanguageReplacer(list);
        }

        /// <summary>
        /// Clears the three report lists together so their indexes stay aligned. With graphLoaded
        /// false, the next Show redraws the demo graph.
        /// </summary>
        public void ReadLogReset()
        {
            MainWindow.graphList.Clear();
            MainWindow.graphListType.Clear();
            MainWindow.graphListWidth.Clear();
            MainWindow.graphLoaded = false;
        }

        /// <summary>
        /// Draws a demo sine curve and sets graphType to 0, which keeps the report buttons
        /// disabled. The 100 points are 0.1 s apart (i * 1 is an int divided by 10.0), so they span
        /// 9.9 s. The sine argument runs from 0.48 to 48 radians: i = 0 gives 20·sin(0.48) ≈ 9.2,
        /// and i = 99 gives 20·sin(48) ≈ -15.4.
        /// </summary>
        private void Graph1_Loaded(object sender, RoutedEventArgs e)
        {
            graphType = 0;

            plotter.Children.RemoveAll<LineGraph>();

            DateTime[] dates = new DateTime[100];
            double[] vals = new double[100];
            DateTime nu = DateTime.Now;

            for (int i = 0; i < 100; i++)
            {
                dates[i] = nu.AddSeconds(i * 1 / 10.0);
                vals[i] = 20.0 * Math.Sin((1.0 * (i + 1) * 48.0 / 100.0));
            }

            var xSource = new EnumerableDataSource<DateTime>(dates);
            // Maps each DateTime through the plotter's date axis so the points line up with its
            // tick labels. The later plotting methods use the same mapping.
            xSource.SetXMapping(dtat => dateAxis.ConvertToDouble(dtat));

            var ySource = new EnumerableDataSource<double>(vals);
            ySource.SetYMapping(dtat => dtat);

            CompositeDataSource compositeDataSource = new CompositeDataSource(xSource, ySource);

            plotter.AddLineGraph(compositeDataSource, new Pen(Brushes.Blue, 1.0), new PenDescription("Default graph"));

            // Rescales the viewport to the new curve, because the previous graphs were just
            // removed.
            plotter.Viewport.FitToView();
        }

        /// <summary>
        /// Plots an ECL log file from disk. LoadECLLogFile fills pnusInHeader and returns rows; the
        /// rows are turned into one value array per header column, and each column becomes its own
        /// line graph sharing one date X source. graphType 4 selects the example caption in
        /// CopyToReportPage_Click.
        /// </summary>
        private void GraphECLLog_Loaded(object sender, RoutedEventArgs e, string fileName)
        {
            graphType = 4;

            plotter.Children.RemoveAll<LineGraph>();

            Stopwatch s = new Stopwatch();
            s.Start();
            List<ECLLogFile> eclLogFile = LoadECLLogFile(fileName, pnusInHeader, pnusInHeaderAsNumbers);

            // One X value per row, so every Y array built below has the same length as this date
            // array.
            DateTime[] dates = new DateTime[eclLogFile.Count];

            for (int j = 0; j < eclLogFile.Count; j++)
            {
                dates[j] = eclLogFile[j].date;
            }

            int nrOfLogs = eclLogFile.Count;
            List<double[]> valuesAllLines = new List<double[]>();

            for (int e1 = 0; e1 < pnusInHeader.Count; e1++)
            {
                double[] vals = new double[nrOfLogs];
                for (int j = 0; j < nrOfLogs; j++)
                {
                    // Each row's values array holds max(14, header column count) entries, and
                    // pnusInHeader never has more entries than the header has columns, so e1 stays
                    // inside the array.
                    vals[j] = eclLogFile[j].vars[e1];
                }
                valuesAllLines.Add(vals);
            }

            var xSourceEnumerableDataSource = new EnumerableDataSource<DateTime>(dates);
            xSourceEnumerableDataSource.SetXMapping(dtat => dateAxis.ConvertToDouble(dtat));

            for (int e1 = 0; e1 < valuesAllLines.Count; e1++)
            {
                // Colour, thickness and dash pattern come from the column index. Skipped columns
                // still use up their index, so a given column keeps its look whatever else is
                // filtered out.
                var graphProperties = GetPenProperties(e1);
                Pen p = new Pen(graphProperties.Item1, graphProperties.Item2);
                p.DashStyle = GetPenDashStyle(e1);

                try
                {
                    // Columns whose name contains PNU_0 or PNU_61526, or is empty, are not drawn
                    // but still keep their slot in valuesAllLines.
                    if (!pnusInHeader[e1].Contains("PNU_0") && !pnusInHeader[e1].Contains("PNU_61526") && !pnusInHeader[e1].Equals(""))
                    {
                        EnumerableDataSource<double> y1 = new EnumerableDataSource<double>(valuesAllLines[e1]);
                        y1.SetYMapping(x => x);
                        CompositeDataSource compositeDataSource = new CompositeDataSource(xSourceEnumerableDataSource, y1);

                        plotter.AddLineGraph(compositeDataSource, p, new PenDescription(pnusInHeader[e1]));
                    }
                }
                catch (Exception ex)
                {
                    Trace.Instance.AddTraceLine("Found exception e1 while plotting linegraph: " + ex, TraceLevel.ALL);
                }
            }

            //NOTE: Chart won't display leftmost values, thus we need to move the thing a bit
            DataRect visible = plotter.Viewport.Visible;
            // The visible rectangle is shifted left by 0.001 % of its width before FitToView. For
            // a width of 2.0 on the axis scale, that is 0.00002.
            double width = visible.Width;
            visible.Offset(-0.00001 * width, 0);
            plotter.Viewport.Visible = visible;
            plotter.Viewport.FitToView();

            Trace.Instance.AddTraceLine("GraphECLLog_Loaded 2, elapsed: " + s.ElapsedMilliseconds, TraceLevel.ALL);
        }

        /// <summary>
        /// Static parser. It clears and refills the caller's two lists from the first line, which
        /// is split on ';' or tab, and then reads every following line as one row. Any exception,
        /// such as a missing file, an empty file or an unparsable date or number, is traced, the
        /// stream is closed, and the rows read so far are returned, possibly none.
        /// </summary>
        private static List<ECLLogFile> LoadECLLogFile(string fileName, List<string> pnusInHeader, List<double> pnusInHeaderAsNumbers)
        {
            List<ECLLogFile> eclLogFile = new List<ECLLogFile>();
            FileStream fs = null;
            try
            {
                Stopwatch s = new Stopwatch();
                s.Start();
                // FileMode.Open throws when the file does not exist. The catch below turns that
                // into an empty result.
                fs = new FileStream(fileName, FileMode.Open);
                StreamReader sr = new StreamReader(fs);
                string currentLine = "";
                // An empty file makes ReadLine return null, so Split throws and the method returns
                // an empty list.
                string[] varNames = sr.ReadLine().Split(new char[] { ';', '\t' });

                pnusInHeader.Clear();
                pnusInHeaderAsNumbers.Clear();

                for (int j = 0; j < varNames.Length; j++)
                {
                    // Date, PNU_0 and empty columns are left out of pnusInHeader, and the data rows
                    // below keep the same columns in the same order.
                    if (!varNames[j].Contains("Date & Time") && !varNames[j].Contains("PNU_0") && !varNames[j].Contains("Time & Date") && !varNames[j].Equals(""))
                    {
                        pnusInHeader.Add(varNames[j]);

                        double argument = 0;
                        try
                        {
                            // Reads the number between the first pair of parentheses. For "Flow
                            // temp (11200)", the split gives "Flow temp ", "11200", "" and the
                            // stored number is 11200. A name without parentheses throws here and
                            // keeps 0.
                            argument = Double.Parse(varNames[j].Split(new char[] { '(', ')' })[1]);
                        }
                        catch (Exception)
                        {

                        }
                        pnusInHeaderAsNumbers.Add(argument);
                    }
                }

                Trace.Instance.AddTraceLine("pnusInHeader: " + string.Join(", ", pnusInHeader), TraceLevel.ALL);
                Trace.Instance.AddTraceLine("LoadECLLogFile, elapsed: " + s.ElapsedMilliseconds, TraceLevel.ALL);

                // Every row holds at least 14 values, one per pnusInHeader entry in its order; the
                // rest stay 0.
                int gr = Math.Max(14, varNames.Length);
                while ((currentLine = sr.ReadLine()) != null)
                {
                    string[] vars = currentLine.Split(new char[] { ';', '\t' });
                    // The first column is always read as the timestamp, using DateTime.Parse and
                    // the current culture's formats.
                    DateTime dt = DateTime.Parse(vars[0]);
                    double[] d = new double[gr];
                    int k = 0;
                    // Walks the header columns after the date. Each kept column's value is written
                    // to the next free slot k, so the values keep pnusInHeader's order and
                    // filtered columns leave no gaps.
                    for (int j = 0; j < gr; j++)
                    {
                        if (j < varNames.Length - 2)
                        {
                            if (!varNames[j + 1].Contains("Date & Time") && !varNames[j + 1].Contains("PNU_0") && !varNames[j + 1].Contains("Time & Date") && !varNames[j + 1].Equals(""))
                            {
                                d[k++] = double.Parse(vars[j + 1]);
                            }
                        }
                        else
                        {
                            d[j] = 0;
                        }
                    }
                    // Passes gr, the array length, as the count.
                    ECLLogFile e = new ECLLogFile(dt, d, gr);
                    eclLogFile.Add(e);
                }

                Trace.Instance.AddTraceLine("LoadECLLogFile, elapsed: " + s.ElapsedMilliseconds, TraceLevel.ALL);

                sr.Close();
                fs.Close();
            }
            catch (Exception e)
            {
                Trace.Instance.AddTraceLine("LoadECLLogFile failed: " + e, TraceLevel.ALL);
                // The stream is closed on failure as well.
                if (fs != null)
                {
                    fs.Close();
                }
            }

            return eclLogFile;
        }

        /// <summary>
        /// Parses a multi-section log file into Estrich rows. A line containing "App" starts a
        /// section; sections whose header also contains "_Estrich_" are Estrich sections, and all
        /// others are standard. extendedLogType 1 collects rows only from standard sections and 2
        /// only from Estrich sections. A new header refills the PNU lists. A different application
        /// name discards the rows gathered so far, while the same name keeps appending. Any
        /// exception is traced, both readers are closed, and the rows read so far are returned.
        /// </summary>
        private List<EstrichLogFile> LoadEstrichLogFile(string fileName, List<string> pnusInHeader)
        {
            List<EstrichLogFile> estrichLogFile = new List<EstrichLogFile>();
            FileStream fs = null;
            StreamReader sr = null;
            try
            {
                Stopwatch s = new Stopwatch();
                s.Start();
                fs = new FileStream(fileName, FileMode.Open);
                sr = new StreamReader(fs);
                string currentLine = "";

                if (extendedLogType == 1) //standard Estrich log
                {
                    // Each row gets 14 slots. Only the first pnusInHeader.Count slots are filled,
                    // so at most 14 values per row are kept and the rest stay 0.
                    int gr = 14;

                    String tempstring = "";
                    Boolean pnuSetupBegin = false;

                    pnusInHeader.Clear();
                    pnusInHeaderAsNumbers.Clear();

                    while ((currentLine = sr.ReadLine()) != null)
                    {
                        // A header of a standard section. It resets the PNU lists and stops data
                        // collection until its columns are read.
                        if (currentLine.Contains("App") && !currentLine.Contains("_Estrich_")) //start of log header
                        {
                            pnusInHeader.Clear();
                            pnusInHeaderAsNumbers.Clear();
                            pnuSetupBegin = false;

                            string[] varNames = currentLine.Split(new char[] { ';', '\t' });

                            // Columns 0 and 1 are skipped. Scanning stops at the "App: " entry, so
                            // only columns before it can become PNUs.
                            for (int j = 2; j < varNames.Length - 3; j++)
                            {
                                if (varNames[j].Equals("App: "))
                                {
                                    Trace.Instance.AddTraceLine("Found application name in header: " + varNames[j + 1], TraceLevel.ALL);
                                    // The same application as the previous section, so rows
                                    // already collected stay and new ones are appended.
                                    if (varNames[j + 1].Equals(tempstring)) //readlog is of the same application as previous readlog
                                    {
                                        break;
                                    }
                                    else //new application
                                    {
                                        Trace.Instance.AddTraceLine("The application has been changed! ", TraceLevel.ALL);
                                        tempstring = varNames[j + 1];
                                        // A new application, so earlier rows are dropped and the
                                        // result holds only rows from the latest application's
                                        // sections.
                                        estrichLogFile.Clear();
                                        break;
                                    }
                                }

                                if (!pnuSetupBegin && !varNames[j].Contains("Date & Time") && !varNames[j].Contains("PNU_0") && !varNames[j].Contains("Time & Date")) //first disgard columns that do not contain data/PNUs
                                {
                                    try
                                    {
                                        // A column counts as a PNU only if its whole text parses
                                        // as a number. Its name is stored as the number's own
                                        // string form, for example "11200", and any other text is
                                        // traced and skipped.
                                        double i = Double.Parse(varNames[j]); //test that we have a PNU as entry

                                        pnusInHeader.Add("" + i);
                                        pnusInHeaderAsNumbers.Add(i);
                                    }
                                    catch (Exception e)
                                    {
                                        Trace.Instance.AddTraceLine("standard log header part " + varNames[j] + " e: " + e, TraceLevel.ALL);
                                    }
                                }
                            }
                            // Lines after this header are data rows until the next line containing
                            // "App".
                            pnuSetupBegin = true;
                        }
                        else if (currentLine.Contains("App") && currentLine.Contains("_Estrich_")) //start of estrich log header
                        {
                            pnuSetupBegin = false;
                        }

                        if (pnuSetupBegin && !currentLine.Contains("App")) //this is a data row if the PNU setup has begun and the line doesn't contain "app"
                        {
                            string[] vars = currentLine.Split(new char[] { ';', '\t' });
                            // Data rows carry the timestamp in column 0 and values from column 2
                            // onward. With three PNUs, d[0..2] come from vars[2..4].
                            DateTime dt = DateTime.Parse(vars[0]);
                            double[] d = new double[gr];
                            for (int j = 0; j < gr; j++)
                            {
                                if (j < pnusInHeader.Count)
                                {
                                    d[j] = double.Parse(vars[j + 2]);
                                }
                            }
                            EstrichLogFile e3 = new EstrichLogFile(dt, d, gr);
                            estrichLogFile.Add(e3);
                        }
                    }
                }
                else if (extendedLogType == 2) //extended log
                {
                    int gr = 14;
                    Boolean estrichSetupBegin = false;

                    String tempstring = "";

                    pnusInHeader.Clear();
                    pnusInHeaderAsNumbers.Clear();

                    while ((currentLine = sr.ReadLine()) != null)
                    {
                        if (currentLine.Contains("App") && currentLine.Contains("_Estrich_")) //start of estrich log header
                        {
                            pnusInHeader.Clear();
                            pnusInHeaderAsNumbers.Clear();
                            estrichSetupBegin = false;

                            string[] varNames = currentLine.Split(new char[] { ';', '\t' });

                            for (int j = 2; j < varNames.Length - 1; j++)
                            {
                                if (varNames[j].Equals("App: "))
                                {
                                    Trace.Instance.AddTraceLine("Found application name in header: " + varNames[j + 1], TraceLevel.ALL);
                                    if (varNames[j + 1].Equals(tempstring)) //readlog is of the same application as previous readlog
                                    {
                                        break;
                                    }
                                    else //new application
                                    {
                                        Trace.Instance.AddTraceLine("The application has been changed! ", TraceLevel.ALL);
                                        tempstring = varNames[j + 1];
                                        estrichLogFile.Clear();
                                        break;
                                    }
                                }

                                if (!estrichSetupBegin && !varNames[j].Contains("Date & Time") && !varNames[j].Contains("PNU_0") && !varNames[j].Contains("Time & Date")) //first disgard columns that do not contain data/PNUs
                                {
                                    try
                                    {
                                        double i = Double.Parse(varNames[j]); //test that we have a PNU as entry

                                        pnusInHeader.Add("" + i);
                                        pnusInHeaderAsNumbers.Add(i);
                                    }
                                    catch (Exception e)
                                    {
                                        Trace.Instance.AddTraceLine("Estrich header part " + varNames[j] + " e: " + e, TraceLevel.ALL);
                                    }
                                }
                            }
                            estrichSetupBegin = true;
                        }
                        else if (currentLine.Contains("App") && !currentLine.Contains("_Estrich_")) //start of standard log header
                        {
                            estrichSetupBegin = false;
                        }

                        if (estrichSetupBegin && !currentLine.Contains("App")) //this is a data row if the PNU setup has begun and the line doesn't contain "app"
                        {

                            string[] vars = currentLine.Split(new char[] { ';', '\t' });
                            DateTime dt = DateTime.Parse(vars[0]);
                            double[] d = new double[gr];
                            for (int j = 0; j < gr; j++)
                            {
                                if (j < pnusInHeader.Count)
                                {
                                    d[j] = double.Parse(vars[j + 2]);
                                }
                            }
                            EstrichLogFile e3 = new EstrichLogFile(dt, d, gr);
                            estrichLogFile.Add(e3);
                        }
                    }
                }
                else
                {
                    Trace.Instance.AddTraceLine("extendedLogType error: " + extendedLogType, TraceLevel.ALL);
                }
                Trace.Instance.AddTraceLine("LoadEstrichLogFile, elapsed: " + s.ElapsedMilliseconds, TraceLevel.ALL);

                // Set only after a successful parse, because the catch skips this line.
                extendedLogTypeForGraph = extendedLogType; //so that next selectionChanged event will not call the graph makers again
                sr.Close();
                fs.Close();
            }
            catch (Exception e)
            {
                Trace.Instance.AddTraceLine("LoadEstrichLogFile failed: " + e, TraceLevel.ALL);
                if (sr != null)
                {
                    sr.Close();
                }
                if (fs != null)
                {
                    fs.Close();
                }
            }

            return estrichLogFile;
        }

        /// <summary>
        /// Plots an Estrich log file from disk the same way GraphECLLog_Loaded plots an ECL file,
        /// using the rows from LoadEstrichLogFile. Columns are read from each row's 14-slot array.
        /// graphType 3 selects the Estrich example caption for the report.
        /// </summary>
        private void GraphEstrich_Loaded(object sender, RoutedEventArgs e, string fileName)
        {
            graphType = 3;

            plotter.Children.RemoveAll<LineGraph>();

            Stopwatch s = new Stopwatch();
            s.Start();
            List<EstrichLogFile> estrichLogFile = LoadEstrichLogFile(fileName, pnusInHeader);

            DateTime[] dates = new DateTime[estrichLogFile.Count];

            for (int j = 0; j < estrichLogFile.Count; j++)
            {
                dates[j] = estrichLogFile[j].date;
            }

            int nrOfLogs = estrichLogFile.Count;
            List<double[]> valuesAllLines = new List<double[]>();

            for (int e1 = 0; e1 < pnusInHeader.Count; e1++)
            {
                double[] vals = new double[nrOfLogs];
                for (int j = 0; j < nrOfLogs; j++)
                {
                    vals[j] = estrichLogFile[j].vars[e1];
                }
                valuesAllLines.Add(vals);
            }

            var xSourceEnumerableDataSource = new EnumerableDataSource<DateTime>(dates);
            xSourceEnumerableDataSource.SetXMapping(dtat => dateAxis.ConvertToDouble(dtat));

            for (int e1 = 0; e1 < valuesAllLines.Count; e1++)
            {
                var graphProperties = GetPenProperties(e1);
                Pen p = new Pen(graphProperties.Item1, graphProperties.Item2);
                p.DashStyle = GetPenDashStyle(e1);

                try
                {
                    // This filter drops any name containing 61526 anywhere, not only the prefixed
                    // PNU_61526 form.
                    if (!pnusInHeader[e1].Contains("PNU_0") && !pnusInHeader[e1].Contains("61526") && !pnusInHeader[e1].Equals(""))
                    {
                        EnumerableDataSource<double> y1 = new EnumerableDataSource<double>(valuesAllLines[e1]);
                        y1.SetYMapping(x => x);
                        CompositeDataSource compositeDataSource = new CompositeDataSource(xSourceEnumerableDataSource, y1);

                        plotter.AddLineGraph(compositeDataSource, p, new PenDescription(pnusInHeader[e1]));
                    }
                }
                catch (Exception ex)
                {
                    Trace.Instance.AddTraceLine("Found exception e1 while plotting linegraph: " + ex, TraceLevel.ALL);
                }
            }

            //NOTE: Chart won't display leftmost values, thus we need to move the thing a bit
            DataRect visible = plotter.Viewport.Visible;
            double width = visible.Width;
            visible.Offset(-0.00001 * width, 0);
            plotter.Viewport.Visible = visible;
            plotter.Viewport.FitToView();
        }

        /// <summary>
        /// Plots one log container and is used after each device read and on each combo selection.
        /// A container without Header_Info returns at once and leaves the current plot and
        /// graphType untouched. Otherwise it works out an application label from the header text,
        /// loads that application's parameter file, names and scales every header PNU, divides the
        /// stored values and draws one line per PNU.
        /// </summary>
        private void GraphEstrichContainer_Loaded(object sender, RoutedEventArgs e, ExtendedLog logContainer)
        {
            if (logContainer.Header_Info == null)
            {
                return;
            }

            // Any header text containing "Estrich" counts as an Estrich log here.
            // ExtendedLogCombo_SelectionChanged checks the narrower "_Estrich_" instead.
            if (logContainer.Header_Info.Contains("Estrich"))
            {
                graphType = 2; //estrich log
            }
            else
            {
                graphType = 1; //standard log
            }

            plotter.Children.RemoveAll<LineGraph>();

            Stopwatch s = new Stopwatch();
            s.Start();

            pnusInHeader.Clear();
            pnusInHeaderAsNumbers.Clear();
            List<double> divideBy = new List<double>();

            // Splits the header text on spaces and tabs. The two words after "App:" form the
            // label, with dots turned into underscores; "App: X.1 v2.0" gives "X_1 v2_0".
            string[] str = logContainer.Header_Info.Split(new char[] { ' ', '\t' });
            string tempstr = "";

            if (str.Length > 2) //v1.0.10 has four words
            {
                for (int i = 0; i < str.Length; i++)
                {
                    if (str[i].Equals("App:"))
                    {
                        tempstr += str[i + 1] + " " + str[i + 2];
                        tempstr = tempstr.Replace(".", "_");
                        break;
                    }
                }
            }
            string application = "";
            Boolean foundApp = false;
            // Labels shorter than 8 characters fall back to the built-in application name. An
            // empty label also sets foundApp, which makes every divisor 1.0. A short non-empty
            // label such as "X_1 v2" (6 characters) uses the fallback file and still scales
            // values.
            if (tempstr.Length < 8)
            {
                application = "A266_1 V03";

                if (tempstr.Length == 0)
                {
                    foundApp = true; //hope that the device app is compatible
                }
            }
            else
            {
                application = tempstr;
            }

            // The parameter file is looked up as <label>.xml in the Reports folder under the
            // program's base directory.
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\Reports\\" + application + ".xml";
            ECL.Communication.ModbusCom.ECL_configuration ECLDataModel = new ECL.Communication.ModbusCom.ECL_configuration();

            Boolean haveApp = true;
            // If the file cannot be read or parsed, haveApp stays false and PNUs unknown to the
            // main data model keep their bare numbers.
            try
            {
                StringReader r = new StringReader(DranoLix.ModbusCom.ModbusDevice.MakePNUFileReadable(path));
                ECLDataModel.ReadXml(r);
            }
            catch
            {
                haveApp = false;
            }

            String temp_pnuName = "";
            // Each header entry is a float PNU. The cast to Int32 truncates it, so 11200.0 is
            // matched against the string "11200".
            foreach (float i in logContainer.Header)
            {
                try
                {
                    // The first lookup uses the main window's data model. ToArray()[0] throws when
                    // no parameter matches, which sends that PNU to the fallback lookup below.
                    var row = MainWindow.ECLDataModel.Param.Where(n => n.PNU.Equals("" + (Int32)i)).ToArray()[0];
                    // Names take the form "Param_Text Unit (PNU)", for example "Flow temp °C
                    // (11200)".
                    string pnu_name = (row.Param_Text + " " + row.Unit + " (" + row.PNU + ")");
                    pnusInHeader.Add(pnu_name != null ? pnu_name : "");
                    pnusInHeaderAsNumbers.Add(i);

                    // With no application label, values are plotted unscaled.
                    if (foundApp)
                    {
                        divideBy.Add(1.0);
                        continue;
                    }

                    // Stored values are divided by this factor before plotting. A raw value of 215
                    // with a factor of 10 is plotted as 21.5. A zero factor, or a row without a
                    // datapoint, gives 1.0, so no value is ever divided by zero.
                    if (row.datapoint != null && row.datapoint.ScalingFactor != 0) //NOTE: these factors will differ per PNU
                    {
                        divideBy.Add(row.datapoint.ScalingFactor); //should not be 0, can be E0, E2 or E3
                    }
                    else
                    {
                        divideBy.Add(1.0);
                    }
                }
                catch (Exception)
                {
                    Trace.Instance.AddTraceLine("PNU not found in application: " + i, TraceLevel.FATAL);

                    // This fallback runs only when the application file was read and an
                    // application label was found. Otherwise the PNU is listed under its bare
                    // number and left unscaled, so the later columns keep their own names.
                    if (haveApp && !foundApp)
                    {
                        try
                        {
                            // The second lookup uses the model loaded from the application file.
                            var row = ECLDataModel.Param.Where(n => n.PNU.Equals("" + (Int32)i)).ToArray()[0];
                            temp_pnuName = (row.Param_Text + " " + row.Unit + " (" + row.PNU + ")");
                            pnusInHeader.Add(temp_pnuName != null ? temp_pnuName : "");
                            pnusInHeaderAsNumbers.Add(i);

                            if (row.datapoint != null)
                            {
                                if (row.datapoint.ScalingFactor != 0) //NOTE: these factors will differ per PNU
                                {
                                    divideBy.Add(row.datapoint.ScalingFactor); //should not be 0, can be E0, E2 or E3
                                }
                                else
                                {
                                    divideBy.Add(1.0);
                                }
                            }
                            else
                            {
                                // Without a datapoint, the Scale text is used as the divisor. "0"
                                // or text that does not parse as a number gives 1.0.
                                if (!row.Scale.Equals("0"))
                                {
                                    try
                                    {
                                        divideBy.Add(Double.Parse(row.Scale));
                                    }
                                    catch (Exception)
                                    {
                                        divideBy.Add(1.0);
                                    }
                                }
                                else
                                {
                                    divideBy.Add(1.0);
                                }
                            }
                            Trace.Instance.AddTraceLine(" temp_pnuName: " + temp_pnuName, TraceLevel.FATAL);
                        }
                        catch (Exception)
                        {
                            Trace.Instance.AddTraceLine("PNU not found in temporary application either: " + i, TraceLevel.FATAL);

                            pnusInHeader.Add("" + i);
                            pnusInHeaderAsNumbers.Add(i);
                            divideBy.Add(1.0);
                        }
                    }
                    else
                    {
                        pnusInHeader.Add("" + i);
                        pnusInHeaderAsNumbers.Add(i);
                        divideBy.Add(1.0);
                    }
                }
            }

            // Data is enumerated by position, so value index e1 in every row must match
            // pnusInHeader index e1.
            int nrOfLogs = logContainer.Data.Count();

            DateTime[] dates = new DateTime[nrOfLogs];
            List<double[]> valuesAllLines = new List<double[]>();

            for (int j = 0; j < nrOfLogs; j++)
            {
                // Each row's date_time becomes its X value.
                dates[j] = logContainer.Data.ElementAt(j).date_time;
            }

            //PNU graphs
            for (int e1 = 0; e1 < pnusInHeader.Count; e1++)
            {
                double[] vals = new double[nrOfLogs];
                for (int j = 0; j < nrOfLogs; j++)
                {
                    if (divideBy[e1] != 0)
                    {
                        vals[j] = logContainer.Data.ElementAt(j).values[e1] / divideBy[e1];
                    }
                    else
                    {
                        vals[j] = logContainer.Data.ElementAt(j).values[e1];
                    }
                }
                valuesAllLines.Add(vals);
            }

            var xSourceEnumerableDataSource = new EnumerableDataSource<DateTime>(dates);
            xSourceEnumerableDataSource.SetXMapping(dtat => dateAxis.ConvertToDouble(dtat));

            for (int e1 = 0; e1 < valuesAllLines.Count; e1++)
            {
                var graphProperties = GetPenProperties(e1);
                Pen p = new Pen(graphProperties.Item1, graphProperties.Item2);
                p.DashStyle = GetPenDashStyle(e1);

                try
                {
                    // Lines whose name contains PNU_0 or 61526, or is empty, are not drawn,
                    // although their values were still scaled.
                    if (!pnusInHeader[e1].Contains("PNU_0") && !pnusInHeader[e1].Contains("61526") && !pnusInHeader[e1].Equals(""))
                    {
                        EnumerableDataSource<double> y1 = new EnumerableDataSource<double>(valuesAllLines[e1]);
                        y1.SetYMapping(x => x);
                        CompositeDataSource compositeDataSource = new CompositeDataSource(xSourceEnumerableDataSource, y1);

                        plotter.AddLineGraph(compositeDataSource, p, new PenDescription(pnusInHeader[e1]));
                    }
                }
                catch (Exception ex)
                {
                    Trace.Instance.AddTraceLine("Found exception e1 while plotting linegraph: " + ex, TraceLevel.DEBUG);
                }
            }

            //NOTE: Chart won't display leftmost values, thus we need to move the thing a bit
            DataRect visible = plotter.Viewport.Visible;
            double width = visible.Width;
            visible.Offset(-0.00001 * width, 0);
            plotter.Viewport.Visible = visible;
            plotter.Viewport.FitToView();
        }

        /// <summary>
        /// Gives colour and thickness by index. Colours cycle through seven brushes, and the
        /// thickness rises by 1 every seven indexes: 0 is blue at 1, 8 is red at 2, and 15 is red
        /// at 3. GetPenDashStyle dashes every index from 7 on, so index 8 is also dashed.
        /// </summary>
        public Tuple<Brush, double> GetPenProperties(int i)
        {
            double thickness = 1;
            Brush brush = null;
            int curve = i % 7;
            int thickness2 = i / 7;

            if (curve == 0)
            {
                brush = Brushes.Blue;
            }
            else if (curve == 1)
            {
                brush = Brushes.Red;
            }
            else if (curve == 2)
            {
                brush = Brushes.LawnGreen;
            }
            else if (curve == 3)
            {
                brush = Brushes.Cyan;
            }
            else if (curve == 4)
            {
                brush = Brushes.Magenta;
            }
            else if (curve == 5)
            {
                brush = Brushes.Black;
            }
            else if (curve == 6)
            {
                brush = Brushes.Brown;
            }
            else
            {
                brush = Brushes.Yellow;
            }

            thickness = thickness2 + 1;

            return Tuple.Create(brush, thickness);
        }

        /// <summary>
        /// Indexes 0 to 6 are solid and 7 or more are dashed. Together with the thickness, this
        /// tells apart lines that share a colour.
        /// </summary>
        public DashStyle GetPenDashStyle(int i)
        {
            if ((i / 7) >= 1)
            {
                return DashStyles.Dash;
            }
            return DashStyles.Solid;
        }

        #region IPage Members
        /// <summary>
        /// Only traces that the control has loaded.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            Trace.Instance.AddTraceLine("UserControl_Loaded ", TraceLevel.DEBUG);
        }

        public void UserControl_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            Trace.Instance.AddTraceLine("UserControl_PreviewKeyUp ", TraceLevel.DEBUG);
        }

        /// <summary>
        /// Prepares the page each time it is shown. It clears the lost-connection flag and draws
        /// the demo graph when no log has been loaded. It starts the refresh timer while a device
        /// is connected, empties the combo when the global container holds no logs, and then
        /// refreshes buttons and the graph count before sliding the page in.
        /// </summary>
        public void Show()
        {
            Trace.Instance.AddTraceLine("ReadLog Show() ", TraceLevel.DEBUG);
            cancelUpdate.Visibility = Visibility.Visible;
            myProgress.Visibility = Visibility.Visible;

            ecl_actions_active_temp_disable = false;

            MainWindow.prevPageWasReadLog = true;

            if (!MainWindow.graphLoaded)
            {
                Graph1_Loaded(null, null);

                // The shown-file names are cleared together with the demo graph, so the names of
                // earlier reads do not appear in new report captions.
                fileNameOfShownECLGraph = "";  //for future selectionchanged events, do not read the log again
                fileNameOfShownEstrichGraph = "";
            }

            // The timer refreshes the button states every 10 s. A new timer is created on each
            // Show while a device is connected, and Hide stops it.
            if (MainWindow.Device != null)
            {
                regularUpdate_timer = new System.Windows.Threading.DispatcherTimer();
                regularUpdate_timer.Tick += new EventHandler(RegularUpdate);
                regularUpdate_timer.Interval = new TimeSpan(0, 0, 10); //10 sec
                regularUpdate_timer.Start();
            }

            try
            {
                // An empty container also resets the combo's items and extendedLogType, so no old
                // entry can be selected. An exception here, for example from a missing container,
                // is only traced.
                if (MainWindow.globalLogContainer.Size() <= 0)
                {
                    extendedLogCount = 0;
                    extendedLogType = 0;
                    ExtendedLogCombo.SelectedIndex = -1;
                    ExtendedLogCombo.Items.Clear();
                    ExtendedLogCombo.Visibility = Visibility.Visible;
                }
            }
            catch (Exception expt)
            {
                Trace.Instance.AddTraceLine("ExtendedLogCombo exception: " + expt, TraceLevel.DEBUG);
            }

            EnsureUI_control();
            NumberOfGraphs.Text = "" + MainWindow.graphList.Count;
            DynoAnimator.RunSlideFunction(this, 2000, 0, 800, "x", 7);
            this.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Index -1, which comes from clearing or resetting the combo, is ignored. Any other
        /// selection replots that container first and then sets extendedLogType from whether its
        /// Header_Info contains "_Estrich_".
        /// </summary>
        private void ExtendedLogCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ExtendedLogCombo.SelectedIndex >= 0)
            {
                GraphEstrichContainer_Loaded(null, null, MainWindow.globalLogContainer.GetLogContainer(ExtendedLogCombo.SelectedIndex));

                if (MainWindow.globalLogContainer.GetLogContainer(ExtendedLogCombo.SelectedIndex).Header_Info != null && MainWindow.globalLogContainer.GetLogContainer(ExtendedLogCombo.SelectedIndex).Header_Info.Contains("_Estrich_"))
                {
                    extendedLogType = 2;
                }
                else
                {
                    extendedLogType = 1;
                }
            }
        }

        /// <summary>
        /// The slide-out animation starts, and the UI thread then sleeps 250 ms before the page is
        /// hidden.
        /// </summary>
        public void Hide()
        {
            // Show starts a new timer while a device is connected.
            if (regularUpdate_timer != null)
                regularUpdate_timer.Stop();
            DynoAnimator.RunSlideFunction(this, 0, -2000, 800, "x", 7);
            System.Threading.Thread.Sleep(250);
            this.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The page takes no part in search, so Search does nothing.
        /// </summary>
        public Boolean IsSearchable()
        {
            return false; // No search wanted
        }

        public void Search(string searchstr)
        {
        }

        /// <summary>
        /// Only sets the flag. The read loop notices it at its next dispatched step and ends
        /// reading, and the data read so far is still converted and saved.
        /// </summary>
        private void cancelUpdate_Click(object sender, RoutedEventArgs e)
        {
            StopReading = true;
        }
        #endregion

        /// <summary>
        /// Static, so connection code can call it without a page instance. It takes effect at the
        /// next EnsureUI_control run, such as the next timer tick, and the next Show clears it.
        /// </summary>
        public static void SetLostConnection()
        {
            ecl_actions_active_temp_disable = true;
            Trace.Instance.AddTraceLine("SetLostConnection()", TraceLevel.ALL);
        }

        // Default update frequency controller
        private void RegularUpdate(object sender, EventArgs e)
        {
            EnsureUI_control();
        }

        // Ensure GUI controls are set as wanted.

        private void EnsureUI_control()
        {
            Boolean ecl_action_allowed = ecl_actions_active;
            if (ecl_actions_active_temp_disable)
            {
                ecl_action_allowed = false;
            }

            double myOpacity = 0.2;
            if (ecl_action_allowed)
            {
                myOpacity = 1;
            }

            // Without a data model or a device, the read buttons keep whatever state they had.
            if (MainWindow.ECLDataModel != null && MainWindow.Device != null)
            {
                var ecl_version_pnu = MainWindow.ECLDataModel.Param.Where(n => n.PNU == "8").ToArray()[0];

                try
                {
                    int device_ecl_version = 0;
                    // The version comes from the value of PNU "8". A value that is not a number is
                    // handled like a low version: "8400" enables the Estrich controls and "8396"
                    // disables them.
                    if (int.TryParse(ecl_version_pnu.Value, out device_ecl_version) && device_ecl_version >= 8397)
                    {
                        ReadEstrichLog.IsEnabled = (ecl_action_allowed);
                        ReadEstrichLog.Opacity = myOpacity;

                        if (extendedLogCount > 0)
                        {
                            ExtendedLogCombo.IsEnabled = true;
                            ExtendedLogCombo.Opacity = 1;
                        }
                        else
                        {
                            ExtendedLogCombo.IsEnabled = false;
                            ExtendedLogCombo.Opacity = 0.2;
                        }
                    }
                    else
                    {
                        ReadEstrichLog.IsEnabled = false;
                        ReadEstrichLog.Opacity = 0.2;

                        ExtendedLogCombo.IsEnabled = false;
                        ExtendedLogCombo.Opacity = 0.2;
                    }
                    ReadECLLog.IsEnabled = (ecl_action_allowed);
                    ReadECLLog.Opacity = myOpacity;
                }
                catch (Exception e)
                {
                    Trace.Instance.AddTraceLine("EnsureUI_control, parse int exception: " + e, TraceLevel.ALL);
                }
            }

            if (graphType == 0)
            {
                UIElement[] uiel2 = new UIElement[] { CopyToReportPage, RemoveFromReportPage };
                foreach (UIElement uie in uiel2)
                {
                    uie.IsEnabled = false;
                    uie.Opacity = 0.2;
                }
                return;
            }

            if (MainWindow.graphList.Count == 0)
            {
                RemoveFromReportPage.IsEnabled = false;
                RemoveFromReportPage.Opacity = 0.2;

                CopyToReportPage.IsEnabled = true;
                CopyToReportPage.Opacity = 1;

                return;
            }

            // Ten matches the limit in CopyToReportPage_Click, so copy is disabled exactly when a
            // copy would be refused.
            if (MainWindow.graphList.Count >= 10)
            {
                RemoveFromReportPage.IsEnabled = true;
                RemoveFromReportPage.Opacity = 1;

                CopyToReportPage.IsEnabled = false;
                CopyToReportPage.Opacity = 0.2;

                return;
            }

            RemoveFromReportPage.IsEnabled = true;
            RemoveFromReportPage.Opacity = 1;

            CopyToReportPage.IsEnabled = true;
            CopyToReportPage.Opacity = 1;
        }

        /// <summary>
        /// The must_lock argument is not used; each call only re-runs EnsureUI_control.
        /// </summary>
        private void NavigationControl(Boolean must_lock)
        {
            EnsureUI_control();
        }

        /// <summary>
        /// This function read the ECL log from ECL, standard log.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ReadECLLog_Click(object sender, RoutedEventArgs e)
        {
            // prep. to read
            ECLLog myLog = MainWindow.Device.PrepareLog();

            myProgress.Value = 0;
            // The progress bar counts read steps: its maximum is the log's Max and each step adds
            // 1.
            myProgress.Maximum = myLog.Max;

            ReadStatusBlock.Visibility = Visibility.Visible;

            NavigationControl(true);
            StopReading = false;

            Boolean StopError = false;

            // read the data
            try
            {
                Boolean stop_reading = false;
                // The loop ends when the device is gone or disconnected (StopError), when the user
                // cancels, or when a read step returns false. In all three cases, the data read so
                // far goes on to conversion.
                while (!stop_reading)
                {
                    if (StopError)
                    {
                        Trace.Instance.AddTraceLine("ReadLog stopped by error", TraceLevel.DEBUG);
                        break;
                    }

                    // Each read step runs through Dispatcher.Invoke at ApplicationIdle priority,
                    // and StopReading is checked inside it, so a cancel can only end the loop
                    // between steps.
                    this.Dispatcher.Invoke(
                            System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                            new Action(delegate()
                    {
                        if (MainWindow.Device == null)
                        {
                            StopError = true;
                            return;
                        }

                        if (MainWindow.Device.IsConnected == false)
                        {
                            StopError = true;
                            return;
                        }

                        if ((StopReading == true) || MainWindow.Device.Read_ECL_Datalog_Async(myLog) == false)
                        {
                            Trace.Instance.AddTraceLine("Readlog stopped by user", TraceLevel.DEBUG);
                            stop_reading = true;
                            return;
                        }

                        // Percentage of the address range read, which is Max times 242. With
                        // address 1210 and Max 10, this gives 100 · 1210 / 2420 = 50.
                        double done = 100 * myLog.address / (myLog.Max * 242);

                        myStatus.Text = "Reading: " + done + " %  (" + myLog.address + " / " + (myLog.Max * 242) + ")";
                        myProgress.Value = myProgress.Value + 1;
                    }));
                }

                myStatus.Text = "Converting and save log data to file";
                this.Dispatcher.Invoke(
                                System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                                new Action(delegate()
                {
                    // Integrate runs before SaveLogToFile, so the saved file holds the converted
                    // data.
                    myLog.Integrate(MainWindow.Device, MainWindow.ECLDataModel);
                    myLog.SaveLogToFile();
                }));

                Trace.Instance.AddTraceLine("Log file " + myLog.FileName + " created", TraceLevel.DEBUG);

                // Only the ECL logs are replaced. The new read is added as container 0 of the log
                // just read.
                MainWindow.globalLogContainer.ClearECLLogs();

                MainWindow.globalLogContainer.AddLogContainer(myLog.GetLogInContainer(0));
                extendedLogCount = MainWindow.globalLogContainer.Size();

                // Rebuilds the combo with one entry per container in the same order, so a combo
                // index can be passed straight to GetLogContainer.
                ExtendedLogCombo.Items.Clear();
                for (int i = 0; i < MainWindow.globalLogContainer.Size(); i++)
                {
                    char[] ca = new char[] { ' ', '\t' };
                    string headerInfo = MainWindow.globalLogContainer.GetLogContainer(i).Header_Info;
                    // Split never returns an empty array for a string, so "Empty log" appears only
                    // when Header_Info is null.
                    string[] str = headerInfo == null ? new string[0] : headerInfo.Split(ca);
                    string tempstr = "";
                    if (str.Length != 0)
                    {
                        for (int j = 0; j < str.Length; j++)
                        {
                            // The entry starts with the two words after "App:". Headers without
                            // "App:" get the device's app info plus " ECL log", with underscores
                            // turned into dots.
                            if (str[j].Contains("App:"))
                            {
                                tempstr = str[j + 1] + " " + str[j + 2];
                            }
                        }

                        if (MainWindow.globalLogContainer.GetLogContainer(i).Header_Info.Contains("_Estrich_"))
                        {
                            tempstr += " Estrich log";
                        }
                        else if (MainWindow.globalLogContainer.GetLogContainer(i).Header_Info.Contains("App:"))
                        {
                            tempstr += " Extended ECL log";
                        }
                        else
                        {
                            tempstr += MainWindow.Device.DeviceAppInfo + " ECL log";
                            tempstr = tempstr.Replace("_", "."); //v1_0_10 becomes v1.0.10
                        }

                        ExtendedLogCombo.Items.Add(tempstr);
                    }
                    else
                    {
                        ExtendedLogCombo.Items.Add("Empty log");
                    }
                }

                ExtendedLogCombo.SelectedIndex = ExtendedLogCombo.Items.Count - 1; //causes selectionChanged event of combobox

                // Recorded so that CopyToReportPage_Click can put the saved file's name in the
                // caption.
                fileNameOfShownECLGraph = myLog.FileName; //so that future selectionchanged events will not read the log again
                MainWindow.graphLoaded = true;

                // Gives the estimate shown in the message. An address of 95238 gives 95238 /
                // 47619.0476 = 2.0, shown as "~2 days" with the {0:0.#} format.
                double conversionToDays = 47619.0476; //this is nr of time steps per day

                if (MessageBox.Show("Log file " + myLog.FileName + " created \n\n(Read log equals ~" + String.Format("{0:0.#}", myLog.address / conversionToDays) + " days)\n\nOpen in external program?", "Log",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    Process proc = new Process();
                    ProcessStartInfo starter = new ProcessStartInfo();

                    starter.FileName = myLog.FileName;
                    // UseShellExecute opens the file with the program the system associates with
                    // its type.
                    starter.UseShellExecute = true;
                    proc.StartInfo = starter;
                    proc.Start();
                }

                // Plots the last container, the same one the new combo selection points to.
                // extendedLogType is set only through the selection handler.
                GraphEstrichContainer_Loaded(null, null, MainWindow.globalLogContainer.GetLogContainer(MainWindow.globalLogContainer.Size() - 1));
            }
            catch (Exception ex)
            {
                Trace.Instance.AddTraceLine("Log read failed: " + ex.Message, TraceLevel.ERROR);
                MessageBox.Show("Log file error", "Log", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }

            // Runs after success and failure alike, hiding the status block and refreshing the
            // buttons.
            myStatus.Text = "";
            ReadStatusBlock.Visibility = Visibility.Hidden;

            NavigationControl(false);
        }

        /// <summary>
        /// This function read the estrich log from ECL.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ReadEstrichLog_Click(object sender, RoutedEventArgs e)
        {
            // prep. to read
            extendedLog = MainWindow.Device.PrepareEstrichLog();

            myProgress.Value = 0;
            myProgress.Maximum = extendedLog.Max;

            ReadStatusBlock.Visibility = Visibility.Visible;

            NavigationControl(true);
            StopReading = false;

            Boolean StopError = false;
            // The same value goes to the read step and to SaveLogToFile, so both use the same
            // settings PNU.
            int estrichLogSettingsPNU = 60006;

            // read the data
            try
            {
                Boolean stop_reading = false;
                while (!stop_reading)
                {
                    if (StopError)
                    {
                        Trace.Instance.AddTraceLine("ReadEstrichLog stopped by error", TraceLevel.DEBUG);
                        break;
                    }

                    this.Dispatcher.Invoke(
                            System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                            new Action(delegate()
                    {
                        if (MainWindow.Device == null)
                        {
                            StopError = true;
                            return;
                        }

                        if (MainWindow.Device.IsConnected == false)
                        {
                            StopError = true;
                            return;
                        }

                        if ((StopReading == true) || MainWindow.Device.Read_ECL_Estrichlog_Async(extendedLog, estrichLogSettingsPNU) == false)
                        {
                            Trace.Instance.AddTraceLine("ReadEstrichlog stopped by user", TraceLevel.DEBUG);
                            stop_reading = true;
                            return;
                        }

                        // Same percentage as the standard read: the address read over Max times
                        // 242.
                        double done = 100 * extendedLog.address / (extendedLog.Max * 242);

                        myStatus.Text = "Reading: " + done + " %  (" + extendedLog.address + " / " + (extendedLog.Max * 242) + ")";
                        myProgress.Value = myProgress.Value + 1;
                    }));
                }

                myStatus.Text = "Converting and saving Estrich log data to file";
                this.Dispatcher.Invoke(
                                System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                                new Action(delegate()
                {
                    extendedLog.Integrate(MainWindow.Device, MainWindow.ECLDataModel);
                    extendedLog.SaveLogToFile(estrichLogSettingsPNU);
                }));

                MainWindow.globalLogContainer.ClearEstrichLogs();
                // A single Estrich read can give several containers, and each of them is added.
                for (int i = 0; i < extendedLog.GetNumberOfLogsInContainer(); i++)
                {
                    MainWindow.globalLogContainer.AddLogContainer(extendedLog.GetLogInContainer(i));
                }

                Trace.Instance.AddTraceLine("Estrich log file " + extendedLog.FileName + " created", TraceLevel.DEBUG);
                Trace.Instance.AddTraceLine("Estrich log file contains " + MainWindow.globalLogContainer.Size() + " log containers", TraceLevel.DEBUG);
                Trace.Instance.AddTraceLine("Estrich log type " + extendedLog.GetType(), TraceLevel.DEBUG);

                extendedLogCount = MainWindow.globalLogContainer.Size();

                // The combo lists every container now in the global container, including any that
                // came from other reads, one entry per container.
                ExtendedLogCombo.Items.Clear();
                for (int i = 0; i < MainWindow.globalLogContainer.Size(); i++)
                {
                    char[] ca = new char[] { ' ', '\t' };
                    string headerInfo = MainWindow.globalLogContainer.GetLogContainer(i).Header_Info;
                    // A container without Header_Info gives an empty word list here and is listed
                    // as an empty log, so the combo's indices stay those of the containers.
                    string[] str = headerInfo == null ? new string[0] : headerInfo.Split(ca);
                    string tempstr = "";
                    if (str.Length != 0)
                    {
                        for (int j = 0; j < str.Length; j++)
                        {
                            if (str[j].Contains("App:"))
                            {
                                tempstr = str[j + 1] + " " + str[j + 2];
                            }
                        }

                        if (MainWindow.globalLogContainer.GetLogContainer(i).Header_Info.Contains("_Estrich_"))
                        {
                            tempstr += " Estrich log";
                        }
                        else if (MainWindow.globalLogContainer.GetLogContainer(i).Header_Info.Contains("App:"))
                        {
                            tempstr += " Extended ECL log";
                        }
                        else
                        {
                            tempstr += MainWindow.Device.DeviceAppInfo + " ECL log";
                            tempstr = tempstr.Replace("_", "."); //v1_0_10 becomes v1.0.10
                        }

                        ExtendedLogCombo.Items.Add(tempstr);
                    }
                    else
                    {
                        ExtendedLogCombo.Items.Add("Empty log");
                    }
                }

                ExtendedLogCombo.SelectedIndex = ExtendedLogCombo.Items.Count - 1; //causes selectionChanged event of combobox

                fileNameOfShownEstrichGraph = extendedLog.FileName; //so that future selectionchanged events will not read the log again
                MainWindow.graphLoaded = true;

                // Unlike the standard read, this message gives no day estimate.
                if (MessageBox.Show("Log file " + extendedLog.FileName + " created \n\nOpen in external program?", "Log",
                    MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    Process proc = new Process();
                    ProcessStartInfo starter = new ProcessStartInfo();

                    starter.FileName = extendedLog.FileName;
                    starter.UseShellExecute = true;
                    proc.StartInfo = starter;
                    proc.Start();
                }

                GraphEstrichContainer_Loaded(null, null, MainWindow.globalLogContainer.GetLogContainer(MainWindow.globalLogContainer.Size() - 1));
            }
            catch (Exception ex)
            {
                Trace.Instance.AddTraceLine("Estrich log read failed: " + ex.Message, TraceLevel.ERROR);
                MessageBox.Show("Estrich log file error", "Log", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }

            myStatus.Text = "";
            ReadStatusBlock.Visibility = Visibility.Hidden;

            NavigationControl(false);
        }

        /// <summary>
        /// Data validation is forced before the print page is opened.
        /// </summary>
        public void PrintBtn_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.ForceDataValidation();
            MainWindow.thePresenter.NavigateTo(Pages.PRINT_ECL);
        }

        public void CopyToReportPage_Click(object sender, RoutedEventArgs e)
        {
            if (MainWindow.graphList.Count < 10) //limit number of graphs
            {
                MemoryStream destStream = new MemoryStream();
                plotter.SaveScreenshotToStream(destStream, "png");

                // The three MainWindow lists are appended together so that index i in each
                // describes the same snapshot.
                MainWindow.graphList.Add(destStream);
                // ActualWidth is truncated to whole pixels.
                MainWindow.graphListWidth.Add((int)plotter.ActualWidth);

                if (graphType == 1)
                {
                    MainWindow.graphListType.Add(ExtendedLogCombo.Items.GetItemAt(ExtendedLogCombo.SelectedIndex) + " \nFile name: " + fileNameOfShownECLGraph);
                }
                else if (graphType == 2)
                {
                    MainWindow.graphListType.Add(ExtendedLogCombo.Items.GetItemAt(ExtendedLogCombo.SelectedIndex) + " \nFile name: " + fileNameOfShownEstrichGraph);
                }
                else if (graphType == 3)
                {
                    MainWindow.graphListType.Add("Extended Estrich log example. \nFile name: " + fileNameOfDefaultEstrichGraph);
                }
                else if (graphType == 4)
                {
                    MainWindow.graphListType.Add("Extended ECL log example. \nFile name: " + fileNameOfDefaultECLGraph);
                }
                else //graphType == 0
                {
                    MainWindow.graphListType.Add("Test log");
                }
            }
            else
            {
                Trace.Instance.AddTraceLine("CopyToReportPage_Click limit reached", TraceLevel.ALL);
            }
            NumberOfGraphs.Text = "" + MainWindow.graphList.Count;

            NavigationControl(true);
        }

        /// <summary>
        /// Removes the newest snapshot from all three lists, so entries are removed last-in,
        /// first-out. With no snapshots, nothing changes.
        /// </summary>
        public void RemoveFromReportPage_Click(object sender, RoutedEventArgs e)
        {
            int logGraphCount = MainWindow.graphList.Count;
            if (logGraphCount > 0)
            {
                MainWindow.graphList.RemoveAt(logGraphCount - 1);
                MainWindow.graphListType.RemoveAt(logGraphCount - 1);
                MainWindow.graphListWidth.RemoveAt(logGraphCount - 1);
                Trace.Instance.AddTraceLine("Removed item: " + logGraphCount, TraceLevel.ALL);
            }
            NumberOfGraphs.Text = "" + MainWindow.graphList.Count;

            NavigationControl(true);
        }

        /// <summary>
        /// Converts a DateTime to the plotter's date-axis coordinate, the same conversion the X
        /// mappings in the plotting methods use.
        /// </summary>
        private double bw(DateTime x)
        {
            return dateAxis.ConvertToDouble(x);
        }
    }
}
