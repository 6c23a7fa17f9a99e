/*
 * Drives a WPF page for an ECL device's parameter model. It lets the user browse the model by
 * group, search it, read values from the connected device in batches, write edited values back,
 * save or compare .ecl files, and mark rows for production writing. Show binds the lists and
 * performs the first full read; later reads and writes run as loops that hand each batch to the
 * dispatcher, poll StopReading and StopError, and finish with a re-read. NavigationControl and
 * EnsureUI_control derive which buttons are usable from ecl_actions_active,
 * ecl_actions_active_temp_disable, demo mode and the device's end-user lock. UpdateMbusModel
 * regenerates the M-bus value rows whenever the setup values at 6001, 6051, 6101, 6151 and 6201
 * change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using DranoLix;
using System.Linq;
using System;
using Microsoft.Win32;
using System.IO;
using System.Drawing.Imaging;
using System.Collections;
using System.Collections.Generic;

using System.Windows.Media.Effects;
using System.Diagnostics;
using Modbus;

using DalriNor.Parameters;
using System.ComponentModel;
using System.Windows.Input;

namespace DalriNor
{
    public partial class ParameterOverview : ECLUSerControl, IPage
    {
        private bool ProjectStarted = false;
        /// <summary>
        /// Cancel flag set by cancelUpdate_Click and checked before each batch of the read loops
        /// and WriteAllParameters. The read loops clear it when they end, and WriteAllParameters
        /// clears it when it starts.
        /// </summary>
        private bool StopReading = false;
        /// <summary>
        /// Becomes true when Show finishes with a device object present. Read and write actions
        /// return at once while it is false, and ConnectionCheck clears it when the link drops.
        /// </summary>
        private bool ecl_actions_active = false;
        /// <summary>
        /// Set by NavigationControl for the duration of a long read or write; EnsureUI_control
        /// treats it as an override that disables the device buttons even while ecl_actions_active
        /// is true.
        /// </summary>
        private bool ecl_actions_active_temp_disable = false;

        /// <summary>
        /// While true, both selection-changed handlers return immediately, so selections changed by
        /// code do not rebuild the parameter list. Code that changes selections sets it, makes the
        /// change, then clears or restores it.
        /// </summary>
        private bool DONOTHANDLETHISEVENT = false;
        /// <summary>
        /// Template list for generated M-bus rows. It stays null until UpdateMbusModel first runs
        /// with a device, and after that it is kept for the lifetime of this control.
        /// </summary>
        private List<MbusConfig> mbus_config = null;
        /// <summary>
        /// One template for a generated M-bus value row. type must equal the meter type read from a
        /// block's base+1 row, pnu_offset is added to the block base to give the row's PNU, and
        /// data_type 0 produces an I16 row while any other value produces a UI32 row.
        /// </summary>
        class MbusConfig
        {
            public ushort type { get; set; }
            public ushort data_type;
            public ushort pnu_offset { get; set; }
            public string unit { get; set; }
            public ushort text_id { get; set; }
            public string text { get; set; }

            public MbusConfig(ushort t, ushort dt, ushort po, string u, ushort ti, string text_append = "")
            {
                data_type = dt;
                type = t;
                pnu_offset = po;
                unit = u;
                text_id = ti;
                // A text_id of 0 skips the language lookup, so the label is just the appendix.
                // Otherwise the appendix, such as " MAX", " Storage" or "2", follows the looked-up
                // text. The text is fixed here, so a later language change does not relabel rows
                // built from this template.
                if (text_id != 0)
                    text = Languages.Instance.getPNU_text(text_id)+text_append;
                else
                    text = text_append;
            }

        }
        //  6001    1. Installed units, Heat meters (allows up to 4)
        //  6051    2. Installed units, Heat meters
        //  6101    3. Installed units, Heat meters
        //  6151    4. Installed units, Heat meters
        //  6201    Installed units, Water meters
        List<int> mbus_setup_old = null;
        

        /// <summary>
        /// Created by Show. A DispatcherTimer ticks on the UI thread, so ConnectionCheck can update
        /// controls directly.
        /// </summary>
        public DispatcherTimer connection_check_timer = null;
        private void ConnectionCheck(object sender, EventArgs e)
        {
            // Nothing is checked until Show has enabled device actions, so a page opened without a
            // device never reports a lost connection.
            if (ecl_actions_active)
            {
                if (MainWindow.Device == null || !MainWindow.Device.IsConnected)
                {
                    // The flag is cleared and the timer stopped before the modal MessageBox,
                    // because the box keeps the dispatcher pumping. A tick that arrives while the
                    // box is open finds ecl_actions_active false and does not open a second one.
                    ecl_actions_active = false;
                    EnsureUI_control();
                    connection_check_timer.Stop();
                    System.Windows.MessageBox.Show("Connection lost", "Connection error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                    Trace.Instance.AddTraceLine("Connection lost - disable UI", TraceLevel.WARNING);
                    myProgress.Value = 0;
                    myStatus.Text = "Connection lost";
                    cancelUpdate.Visibility = Visibility.Hidden;
                    myProgress.Visibility = Visibility.Hidden;
                    ReadStatusBlock.Visibility = Visibility.Visible;
                    ReadLog.SetLostConnection();

                }
            }
        }


        /// <summary>
        /// In the designer the constructor stops after InitializeComponent, so the language
        /// singleton is not touched there. At runtime the handler is subscribed and then called
        /// once with null arguments so the current language is applied immediately.
        /// </summary>
        public ParameterOverview()
        {

            InitializeComponent();
            if (DesignerProperties.GetIsInDesignMode(this))
                return;

            Languages.Instance.PropertyChanged += Language_PropertyChanged;
            Language_PropertyChanged(null, null);
        }
       /// <summary>
       /// The event arguments are ignored, which is why the constructor can pass nulls. Every
       /// language change hands the same fixed set of tooltip elements to LanguageReplacer.
       /// </summary>
       void Language_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            var tooltips = new[] { tl_tt_ReadComplteBtn, tl_tt_LiveDev, tl_tt_ReadLogBtn, tl_tt_WriteBtn, tl_tt_ReadBtn, tl_tt_PrintBtn, tl_tt_btnSave, tl_tt_WriteComplteBtn, tl_tt_ShowAdvFunctions, tl_tt_CompareBtn };
            LanguageReplacer(tooltips);
            
        }
        /// <summary>
        /// True only when a device object exists and reports IsConnected. UserControl_PreviewKeyUp
        /// uses it to gate the F5, F6 and F12 shortcuts.
        /// </summary>
        public bool OfflineMode { get { return MainWindow.Device!=null && MainWindow.Device.IsConnected; } }
        /// <summary>
        /// Slides the page in each time it is shown. On the first show after a model is loaded, it
        /// also binds groups and descriptions, reads every parameter from the device in batches,
        /// rebuilds the M-bus rows and enables the device buttons.
        /// </summary>
        public void Show()
        {
            MainWindow.thePresenter.producttest.hide_prod_item = false;

            cancelUpdate.Visibility = Visibility.Visible;
            myProgress.Visibility = Visibility.Visible;
            DynoAnimator.RunSlideFunction(this, 2000, 0, 800, "x");

            Visibility = Visibility.Visible;
            MainWindow.prevPageWasReadLog = false;

            MainWindow.bitmapGenPictureCalledFromParameterOverview=true;
            if (MainWindow.ProductionMode)
            {
                ProdWriteHeader.Visibility = Visibility.Visible ;
                prod_info_section.Visibility = Visibility.Visible;
                prod_information_expander.IsExpanded = false;
            }

            // Everything below runs only on the first show after a model is loaded.
            // HasParameterRead is set at the end, so later calls only replay the slide-in and keep
            // the existing lists and values.
            if (!MainWindow.HasParameterRead)
            {
                // Events stay suppressed while the lists are cleared and rebound, so the group and
                // all-parameters handlers do not run against a half-bound model.
                DONOTHANDLETHISEVENT = true;
                ToolPanel.Visibility = Visibility.Hidden;
                lstViewAll.SelectedIndex = -1;

                // Both sources are cleared first, so that assigning the group table again rebinds
                // the list even when it is the same object as before.
                Groups.ItemsSource = null;
                Parameters.ItemsSource = null;

                Groups.ItemsSource = MainWindow.ECLDataModel.Group;

                DataContext = MainWindow.ECLDataModel;

                lstViewAll.SelectedValue = null;
                DescriptionBox.DataContext = MainWindow.ECLDataModel.DeviceInfo[0];

                if (MainWindow.ProductionMode)
                {
                    try
                    {
                        // Assigning null first forces a rebind. The empty catch leaves the section
                        // unbound when the model has no production-info row, because indexing row
                        // 0 of an empty typed table throws.
                        prod_info_section.DataContext = null;
                        prod_info_section.DataContext = MainWindow.ECLDataModel.ProductionInfo[0];
                    }
                    catch
                    {
                    }
                }

                // Dropping the snapshot makes the later UpdateMbusModel call treat the setup as
                // changed, so the M-bus rows are rebuilt for this model.
                mbus_setup_old = null;

                // When the skip flag is set, the read and the M-bus rebuild are bypassed once and
                // the flag is reset, so the next first show reads again.
                if (!MainWindow.SkipInitialParameterRead)
                {
                    //read all parameters
                    if (MainWindow.Device != null)
                    {
                        // Unsubscribing before subscribing keeps exactly one handler attached,
                        // even when Show runs for several models against the same device.
                        MainWindow.Device.PropertyChanged -= ModbusDevice_PropertyChanged;
                        MainWindow.Device.PropertyChanged += ModbusDevice_PropertyChanged;
                        if (connection_check_timer != null)
                            connection_check_timer.Stop();
                        connection_check_timer = new DispatcherTimer();
                        connection_check_timer.Tick += new EventHandler(ConnectionCheck);
                        // "0:0:0.25" parses as 250 milliseconds, so a dropped link is noticed
                        // within about a quarter second while device actions are active.
                        connection_check_timer.Interval = TimeSpan.Parse("0:0:0.25");
                        connection_check_timer.Start();

                        ReadStatusBlock.Visibility = Visibility.Visible;
                        // Locks navigation and the file buttons for the duration of the read. The
                        // matching unlock follows after the M-bus update below.
                        NavigationControl(true);
                        myProgress.Value = 0;
                        myProgress.Minimum = 0;
                        myProgress.Maximum = MainWindow.ECLDataModel.Param.Count;
                        // idx is captured by the lambda below, so each dispatched batch continues
                        // where the previous one stopped. StopError is also set inside the lambda
                        // and checked at the top of this loop.
                        int idx = 0;
                        bool StopError = false;
                        while (idx < myProgress.Maximum)
                        {
                            if (StopError)
                            {
                                Trace.Instance.AddTraceLine("Initial read all stopped by error", TraceLevel.WARNING);
                                break;
                            }

                            if (StopReading)
                            {
                                Trace.Instance.AddTraceLine("Initial read all stopped by user", TraceLevel.WARNING);
                                break;
                            }
                           

                            // Invoking at ApplicationIdle from the UI thread lets pending
                            // rendering and input run before each batch. That is how the progress
                            // bar repaints and how a Cancel click can set StopReading between
                            // batches.
                            Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                           {
                               if (MainWindow.Device == null || !MainWindow.Device.IsConnected)
                               {
                                   StopError = true;
                                   return;
                               }
                               int nextsize = 0;
                               List<DranoLix.Datapoint> dp_list = new List<DranoLix.Datapoint>(0);
                               List<ECL.Communication.ModbusCom.ECL_configuration.ParamRow> pr_list = new List<ECL.Communication.ModbusCom.ECL_configuration.ParamRow>(0);
                               // A batch closes once its size count reaches 15, with 32-bit types
                               // counting twice. Example: 14 I16 rows give 14, and a following
                               // UI32 row adds 2 to reach 16 and closes the batch, so a batch ends
                               // at 15 or 16.
                               while (idx < MainWindow.ECLDataModel.Param.Count && nextsize < 15)
                               {
                                   dp_list.Add(MainWindow.ECLDataModel.Param[idx].datapoint);
                                   pr_list.Add(MainWindow.ECLDataModel.Param[idx]);
                                   string dt = MainWindow.ECLDataModel.Param[idx].datapoint.DataType;
                                   if (dt == "UI32" || dt == "I32")
                                       nextsize++;
                                   nextsize++;
                                   idx++;
                               }
                               if (dp_list.Count > 0)
                               {
                                   try
                                   {
                                       // The device call fills the listed datapoints. Values are
                                       // copied back to the rows even after a failure, and
                                       // StopError then ends the outer loop before the next batch.
                                       MainWindow.Device.ReadDatapointsCompressed(dp_list);
                                   }
                                   catch (Exception e)
                                   {
                                       string msg = e.Message;
                                       Trace.Instance.AddTraceLine("Show Compressed catch:" + msg, TraceLevel.ERROR);
                                       StopError = true;
                                   }
                                   foreach (var item in pr_list)
                                   {
                                       // A row without a datapoint keeps its old Value but still
                                       // advances the progress bar, so the bar reaches Param.Count
                                       // when every batch completes.
                                       if (item.datapoint != null)
                                           item.Value = item.datapoint.DValue.ToString();
                                       myProgress.Value++;
                                       myStatus.Text = "Reading: " + item.Param_Text;
                                   }
                               }
                           }));

                        }
                    }
                    myStatus.Text = "Updating M-bus parameter";
                    // Passing false applies a changed setup without asking. Because mbus_setup_old
                    // was cleared above, this always rebuilds when the model contains any setup
                    // PNU.
                    UpdateMbusModel(false);
                }
                else
                {
                    MainWindow.SkipInitialParameterRead = false;
                }
                // The device buttons are shown only when a device object exists. A model opened
                // without a device leaves them hidden and ecl_actions_active false, so reads and
                // writes also refuse to run.
                Visibility readComponentVisibility = Visibility.Hidden;
                if (MainWindow.Device != null)
                {
                    readComponentVisibility = Visibility.Visible;
                    ecl_actions_active = true;
                }
                ReadBtn.Visibility = readComponentVisibility;
                WriteBtn.Visibility = readComponentVisibility;
                ReadComplteBtn.Visibility = readComponentVisibility;
                WriteComplteBtn.Visibility = readComponentVisibility;
                LiveDev.Visibility = readComponentVisibility;
                ReadLogBtn.Visibility = readComponentVisibility;
                AdvMbus.Visibility = readComponentVisibility;

                ReadStatusBlock.Visibility = Visibility.Hidden;
                NavigationControl(false);
                ToolPanel.Visibility = Visibility.Visible;
                // Events are re-enabled before the first group is selected, so this selection runs
                // Groups_SelectionChanged and fills the parameter list.
                DONOTHANDLETHISEVENT = false;
                Groups.SelectedIndex = 0;
                // A Cancel click made during the initial read is discarded here, so it does not
                // stop the next operation.
                StopReading = false;


                MainWindow.HasParameterRead = true;

                DescriptionBox.Focus();
                DescriptionBox.SelectAll();

            }

        }
        /// <summary>
        /// Rebuilds the generated M-bus value rows when the five setup values differ from the last
        /// snapshot. With prompt_for_change true the user is asked first, with Yes as the default;
        /// with false the change is applied silently. The method does nothing when the model has
        /// none of the setup PNUs.
        /// </summary>
        void UpdateMbusModel(bool prompt_for_change)
        {

            bool mbus_setup_changed = false;
            // The setup rows are taken in model order, and the snapshot compares values by
            // position, so each entry in mbus_setup_old lines up with the same setup row on every
            // call.
            var modbus_settings = MainWindow.ECLDataModel.Param.Where(n => n.PNU == "6001" || n.PNU == "6051" || n.PNU == "6101" || n.PNU == "6151" || n.PNU == "6201").ToArray();
            if (modbus_settings.Count() == 0)
                return;

            try
            {
                // The first call after a snapshot reset only records the values and marks the
                // setup as changed, so the rows are always rebuilt once.
                if (mbus_setup_old == null)
                {
                    mbus_setup_old = new List<int>(0);
                    foreach (var item in modbus_settings)
                    {
                        // Empty values count as 0 here as in the comparison below, so the
                        // snapshot holds one value per setup PNU.
                        if ("" != item.Value)
                        {
                            mbus_setup_old.Add(int.Parse(item.Value));
                        }
                        else
                        {
                            mbus_setup_old.Add(0);
                        }
                    }
                    mbus_setup_changed = true;
                }
                int id = 0;
                foreach (var item in modbus_settings)
                {
                    int value = 0;
                    if ("" != item.Value)
                    {
                        value = int.Parse(item.Value);
                    }
                    // Example: a snapshot of [1,0,0,0,0] and a new reading of [2,0,0,0,0] record a
                    // change at position 0. The snapshot is updated in the same pass, so the next
                    // call compares against 2.
                    if (value != mbus_setup_old[id])
                    {
                        mbus_setup_changed = true;
                    }
                    mbus_setup_old[id] = value;
                    id++;
                }

            }
            catch
            {

            }

            // If a setup value does not parse as an int, the empty catch ends the comparison
            // early. The rebuild then runs only if a change was already recorded.
            if (!mbus_setup_changed)
                return;

            if (prompt_for_change)
            {
                if (System.Windows.MessageBox.Show("M-bus setup changed - update parameter list?", "M-bus setup changed",System.Windows.MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.Yes) != MessageBoxResult.Yes)
                {
                    return;
                }
            }
            // The previous flag is saved and restored at the end, because Show calls this while
            // events are already suppressed and they must stay suppressed there.
            bool old = DONOTHANDLETHISEVENT;
            // When events are live, the list is cleared and the first group is selected before
            // suppression begins. If that changes the selection, Groups_SelectionChanged runs once
            // at this point.
            if (!DONOTHANDLETHISEVENT)
            {
                Parameters.ItemsSource = null;
                Groups.SelectedIndex = 0;
                Groups.ScrollIntoView(Groups.SelectedItem);
                DONOTHANDLETHISEVENT = true;
            }

            // The meter template list is built once per control lifetime, on the first rebuild
            // with a device. Its MAX and Storage entries depend on that device's build number;
            // without a device no M-bus rows are generated below.
            if (mbus_config == null && MainWindow.Device != null)
            {
                // The build number decides the MAX and Storage templates: a device reporting 8969
                // or higher gets them, an older one gets only the base entries. In each type
                // group, data_type 1 entries advance the offset by two and data_type 0 entries by
                // one, so the generated PNUs of one type never overlap.
                ushort build = MainWindow.Device.DeviceBuildNum;

                mbus_config = new List<MbusConfig>();
                //heat meter common
                mbus_config.Add(new MbusConfig(0, 0, 6, "°C", (ushort)28212));
                mbus_config.Add(new MbusConfig(0, 0, 7, "°C", (ushort)28213));
                mbus_config.Add(new MbusConfig(0, 1, 8, "L/h", (ushort)28214));
                mbus_config.Add(new MbusConfig(0, 1, 10, "kW", (ushort)28216));
                mbus_config.Add(new MbusConfig(0, 1, 12, "m³", (ushort)28218));
                mbus_config.Add(new MbusConfig(0, 1, 14, "kWh", (ushort)28220));
                if (build>=8969)
                {
                //heat meter common MAX
                mbus_config.Add(new MbusConfig(0, 1, 16, "L/h", (ushort)28214," MAX"));
                mbus_config.Add(new MbusConfig(0, 1, 18, "kW", (ushort)28216, " MAX"));
                mbus_config.Add(new MbusConfig(0, 0, 20, "°C", (ushort)28212, " MAX"));
                mbus_config.Add(new MbusConfig(0, 0, 21, "°C", (ushort)28213, " MAX"));

                //heat meter storage
                mbus_config.Add(new MbusConfig(0, 1, 22, "kWh", (ushort)28220, " Storage"));
                }
                //heat meter low precision
                mbus_config.Add(new MbusConfig(1, 0, 6, "°C", (ushort)28212));
                mbus_config.Add(new MbusConfig(1, 0, 7, "°C", (ushort)28213));
                mbus_config.Add(new MbusConfig(1, 1, 8, "L/h", (ushort)28214));
                mbus_config.Add(new MbusConfig(1, 1, 10, "kW", (ushort)28216));
                mbus_config.Add(new MbusConfig(1, 1, 12, "m³", (ushort)28218));
                mbus_config.Add(new MbusConfig(1, 1, 14, "MWh", (ushort)28220));
                if (build>=8969)
                {
                    //heat meter low precision MAX
                    mbus_config.Add(new MbusConfig(1, 1, 16, "L/h", (ushort)28214, " MAX"));
                    mbus_config.Add(new MbusConfig(1, 1, 18, "kW", (ushort)28216, " MAX"));
                    mbus_config.Add(new MbusConfig(1, 0, 20, "°C", (ushort)28212, " MAX"));
                    mbus_config.Add(new MbusConfig(1, 0, 21, "°C", (ushort)28213, " MAX"));

                    //heat meter storage
                    mbus_config.Add(new MbusConfig(1, 1, 22, "MWh", (ushort)28220, " Storage"));
                }
                //heat meter short
                mbus_config.Add(new MbusConfig(2, 0, 6, "°C", (ushort)28212));
                mbus_config.Add(new MbusConfig(2, 0, 7, "°C", (ushort)28213));
                mbus_config.Add(new MbusConfig(2, 1, 8, "L/h", (ushort)28214));
                mbus_config.Add(new MbusConfig(2, 1, 10, "kW", (ushort)28216));
                mbus_config.Add(new MbusConfig(2, 1, 12, "m³", (ushort)28218));
                mbus_config.Add(new MbusConfig(2, 1, 14, "kWh", (ushort)28220));
                mbus_config.Add(new MbusConfig(2, 1, 16, "kWh", (ushort)28221));
                mbus_config.Add(new MbusConfig(2, 1, 18, "kWh", (ushort)28222));
                if (build>=8969)
                {
                    //heat meter short MAX
                    mbus_config.Add(new MbusConfig(2, 1, 24, "L/h", (ushort)28214, " MAX"));
                    mbus_config.Add(new MbusConfig(2, 1, 26, "kW", (ushort)28216, " MAX"));
                    mbus_config.Add(new MbusConfig(2, 0, 28, "°C", (ushort)28212, " MAX"));
                    mbus_config.Add(new MbusConfig(2, 0, 29, "°C", (ushort)28213, " MAX"));

                    //heat meter storage
                    mbus_config.Add(new MbusConfig(2, 1, 30, "kWh", (ushort)28220, " Storage"));
                }

                //heat meter short low precision

                mbus_config.Add(new MbusConfig(3, 0, 6, "°C", (ushort)28212));
                mbus_config.Add(new MbusConfig(3, 0, 7, "°C", (ushort)28213));
                mbus_config.Add(new MbusConfig(3, 1, 8, "L/h", (ushort)28214));
                mbus_config.Add(new MbusConfig(3, 1, 10, "kW", (ushort)28216));
                mbus_config.Add(new MbusConfig(3, 1, 12, "m³", (ushort)28218));
                mbus_config.Add(new MbusConfig(3, 1, 14, "MWh", (ushort)28220));
                mbus_config.Add(new MbusConfig(3, 1, 16, "MWh", (ushort)28221));
                mbus_config.Add(new MbusConfig(3, 1, 18, "MWh", (ushort)28222));
                if (build>=8969)
                {
                    //heat meter short low precision MAX
                    mbus_config.Add(new MbusConfig(3, 1, 24, "L/h", (ushort)28214, " MAX"));
                    mbus_config.Add(new MbusConfig(3, 1, 26, "kW", (ushort)28216, " MAX"));
                    mbus_config.Add(new MbusConfig(3, 0, 28, "°C", (ushort)28212, " MAX"));
                    mbus_config.Add(new MbusConfig(3, 0, 29, "°C", (ushort)28213, " MAX"));

                    //heat meter storage
                    mbus_config.Add(new MbusConfig(3, 1, 30, "MWh", (ushort)28220, " Storage"));
                }

                //water meter
                mbus_config.Add(new MbusConfig(4, 1, 6, "m³", (ushort)28218));
                mbus_config.Add(new MbusConfig(4, 1, 8, "kWh", (ushort)28220));
                mbus_config.Add(new MbusConfig(4, 1, 10, "m³", (ushort)28218, "2"));
                mbus_config.Add(new MbusConfig(4, 1, 12, "kWh", (ushort)28220, "2"));
                mbus_config.Add(new MbusConfig(4, 1, 14, "m³", (ushort)28218, "3"));
                mbus_config.Add(new MbusConfig(4, 1, 16, "kWh", (ushort)28220, "3"));
                mbus_config.Add(new MbusConfig(4, 1, 18, "m³", (ushort)28218, "4"));
                mbus_config.Add(new MbusConfig(4, 1, 20, "kWh", (ushort)28220, "4"));
            }

            // Old generated rows are removed from all five blocks (bases 6000, 6050, 6100, 6150
            // and 6200), covering base+6 to base+49; for the first block that is 6006–6049. This
            // runs for every device, so devices other than ECL310 and ECL296, and a missing
            // device, end up with no generated rows.
            for (int pnu_base = 6000; pnu_base <= 6200; pnu_base += 50)
            {
                try
                {
                    var old_prow = MainWindow.ECLDataModel.Param.Where(n => pnu_base + 6 <= int.Parse(n.PNU) && int.Parse(n.PNU) <= pnu_base + 49).ToArray();
                    foreach (var item in old_prow)
                    {
                        MainWindow.ECLDataModel.Param.RemoveParamRow(item);
                        
                    }
                }
                catch
                {

                }
            }
            // Generated rows are added only for ECL310 and ECL296 devices.
            if (MainWindow.Device != null)
                if (MainWindow.Device.DeviceTypeInfo == "ECL310" || MainWindow.Device.DeviceTypeInfo == "ECL296")
                {
                for (int pnu_base = 6000; pnu_base <= 6200; pnu_base += 50)
                {
                    // In each block, the row held in system_time (the base PNU) must have a
                    // non-empty Value, and the base+1 row supplies the meter type. Example: if row
                    // 6051 reads 2, every type-2 template matches, so the MAX entry at offset 24
                    // becomes PNU 6074.
                    var system_time = MainWindow.ECLDataModel.Param.Where(n => n.PNU == pnu_base.ToString()).ToArray()[0];
                    var system_time_mbus_conv = MainWindow.ECLDataModel.Param.Where(n => n.PNU == (pnu_base + 1).ToString()).ToArray()[0];
                    if (system_time != null && ("" != system_time.Value))
                        foreach (var item in mbus_config)
                        {
                            if (item.type == (ushort)int.Parse(system_time_mbus_conv.Value))
                            {
                                int pnu_pos = pnu_base + item.pnu_offset;
                                ECL.Communication.ModbusCom.ECL_configuration.ParamRow prow;
                                // data_type 0 templates become I16 rows and all others become UI32
                                // rows. Both are placed in the base row's group, so they appear
                                // wherever that setup row does.
                                if (item.data_type == 0)
                                {
                                    prow = MainWindow.ECLDataModel.Param.AddParamRow(pnu_pos.ToString(), "33", "I16", "100", item.unit, "Simple M-bus values", "0", "65535", "0", "FALSE", "0", item.text, "string Conversion_ID", system_time.GroupRow, null, null);
                                }
                                else
                                {
                                    prow = MainWindow.ECLDataModel.Param.AddParamRow(pnu_pos.ToString(), "7", "UI32", "10", item.unit, "Simple M-bus values", "0", "65535", "0", "FALSE", "0", item.text, "string Conversion_ID", system_time.GroupRow, null, null);
                                }
                                // A datapoint is registered from the new row's PNU, Writable and
                                // Scale fields and read immediately, one request per row. The
                                // rebuilt rows therefore show device values without a full
                                // re-read.
                                int addr = int.Parse(prow.PNU);
                                bool wirtable = bool.Parse(prow.Writable);
                                double scale = double.Parse(prow.Scale);
                                Datapoint dp = MainWindow.Device.AddDatapoint(prow.Param_Text, addr, scale, wirtable, "", prow.Type);
                                prow.datapoint = dp;
                                MainWindow.Device.ReadDatapoint(dp);
                                if (prow.datapoint != null)
                                    prow.Value = prow.datapoint.DValue.ToString();
                            }
                        }
                }
            }
            // Restores whatever suppression state the caller had when it entered.
            DONOTHANDLETHISEVENT = old;
        }

        /// <summary>
        /// Starts the slide-out, then blocks the UI thread for 250 ms with Thread.Sleep before
        /// hiding the page.
        /// </summary>
        public void Hide()
        {
            DynoAnimator.RunSlideFunction(this, 0, -2000, 800, "x");
            System.Threading.Thread.Sleep(250);

            Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Always true, so the host offers the search box for this page.
        /// </summary>
        public bool IsSearchable()
        {
            return true;
        }

        /// <summary>
        /// Matches rows whose text contains the phrase ignoring case, whose PNU equals it exactly,
        /// or whose description contains it with matching case. Results are ordered by group name.
        /// Example: searching "1175" finds PNU 1175 and any text or description containing "1175".
        /// </summary>
        public void Search(string searchstr)
        {
            DONOTHANDLETHISEVENT = true;
            lstViewAll.SelectedItem = null;
            Groups.SelectedItems.Clear();

            DONOTHANDLETHISEVENT = false;
            Groups.SelectedIndex = -1;
            Parameters.ItemsSource =
          from p in MainWindow.ECLDataModel.Param
          where
              (p.Param_Text.ToLower().Contains(searchstr.ToLower())
              || p.PNU == searchstr || p.Descrip.Contains(searchstr))
          orderby p.GroupRow.Name
          select p;
            ListStatus.Text = "Showing parameters containg the phrase '" + searchstr + "'";

            // The query is deferred, so counting enumerates it once more on top of the list's own
            // enumeration.
            int _c = 0;
            foreach (var item in Parameters.ItemsSource)
            {
                ECL.Communication.ModbusCom.ECL_configuration.ParamRow r = (ECL.Communication.ModbusCom.ECL_configuration.ParamRow)item;
                _c++;
            }
            ListStatus.Text = ListStatus.Text + " (" + _c + " parameters)";
        }

        /// <summary>
        /// Shows the rows of all selected groups. The all-parameters selection is cleared with
        /// events suppressed, so lstViewAll_SelectionChanged does not replace the list partway
        /// through.
        /// </summary>
        private void Groups_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DONOTHANDLETHISEVENT)
                return;
            DONOTHANDLETHISEVENT = true;
            lstViewAll.SelectedItem = null;
            DONOTHANDLETHISEVENT = false;
            Stopwatch watch = Stopwatch.StartNew();


            // Each selected item is a DataRowView. Its Row is the typed GroupRow, which is matched
            // against each parameter's GroupRow with List.Contains.
            List<ECL.Communication.ModbusCom.ECL_configuration.GroupRow> SelectedGroups = new List<ECL.Communication.ModbusCom.ECL_configuration.GroupRow>();
            foreach (System.Data.DataRowView row in Groups.SelectedItems)
            {
                SelectedGroups.Add(row.Row as ECL.Communication.ModbusCom.ECL_configuration.GroupRow);
            }

            if (SelectedGroups.Count == 0)
            {
                Parameters.ItemsSource = null;
                ListStatus.Text = "No parameters selected.";
                return;
            }

            Parameters.ItemsSource =
            from p in MainWindow.ECLDataModel.Param
            where (SelectedGroups.Contains(p.GroupRow))
            select p;
            ListStatus.Text = "Showing parameters for selected groups.";
            int _c = 0;
            foreach (var item in Parameters.ItemsSource)
            {
                ECL.Communication.ModbusCom.ECL_configuration.ParamRow r = (ECL.Communication.ModbusCom.ECL_configuration.ParamRow)item;
                _c++;
            }
            ListStatus.Text = ListStatus.Text + " (" + _c + " parameters)";

            
            // The elapsed time includes building and counting the query and is logged only at
            // verbose level.
            Trace.Instance.AddTraceLine("Groups_SelectionChanged, showing: " + _c + " parameters, " + watch.ElapsedMilliseconds, TraceLevel.DEBUG_VERBOSE);

        }

        /// <summary>
        /// Saves the model to the chosen .ecl file after reconciling each row's edited Value with
        /// its device value.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "ECL File|*.ecl";
            if (dlg.ShowDialog().Value)
            {
                // Pending edits are pushed into the model first, so the comparison below sees what
                // the user typed.
                MainWindow.ForceDataValidation();

                // use_all true means edited rows revert to the device value. The question is asked
                // at most once, at the first writable row whose edit differs: Yes keeps every
                // unconfirmed edit in the file, and No, the default, replaces all of them with
                // device values.
                bool use_all = true;
                bool confirmed_asked = false;
                foreach (ECL.Communication.ModbusCom.ECL_configuration.ParamRow prow in MainWindow.ECLDataModel.Param)
                {
                    if (prow.datapoint != null)
                    {
                        string datapoint_val = prow.datapoint.DValue.ToString();
                        if (prow.IsWritable)
                        {
                            if (!confirmed_asked && prow.Value != datapoint_val)
                            {
                                if (MessageBox.Show("Use unconfirmed values?\r\n(Example PNU " + prow.PNU + " Value: " + datapoint_val + " changed to " + prow.Value + ")", "Save", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                                {
                                    use_all = false;
                                }
                                confirmed_asked = true;
                            }
                            if (use_all && prow.Value != datapoint_val)
                            {
                                prow.Value = datapoint_val;
                            }
                        }
                        else
                        {
                            // Read-only rows always take the device value. Rows without a
                            // datapoint are saved unchanged.
                            prow.Value = datapoint_val;
                        }
                    }
                }
                // The model-match flags are stored in the file as text.
                MainWindow.ECLDataModel.DeviceInfo[0].ImperfectModelMatch = MainWindow.ImperfectModelMactch.ToString();
                MainWindow.ECLDataModel.DeviceInfo[0].UnknownModelMatch = MainWindow.UnknownModelMatch.ToString();
                MainWindow.ECLDataModel.WriteXml(dlg.FileName);

            }

        }

        private void AdvancedBtn_Checked(object sender, RoutedEventArgs e)
        {
            MainWindow.GWindow.SetAdvancedMode(true);
        }

        private void AdvancedBtn_Unchecked(object sender, RoutedEventArgs e)
        {
            MainWindow.GWindow.SetAdvancedMode(false);
        }

        /// <summary>
        /// Shows every model row. Group selection is cleared with events suppressed, so
        /// Groups_SelectionChanged does not run with an empty selection in between.
        /// </summary>
        private void lstViewAll_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DONOTHANDLETHISEVENT)
                return;
            DONOTHANDLETHISEVENT = true;

            Groups.SelectedItems.Clear();

            DONOTHANDLETHISEVENT = false;
            Stopwatch watch = Stopwatch.StartNew();

            int c = 0;
            // c is written inside the lambda and read after Invoke returns. This works because
            // Dispatcher.Invoke waits for the lambda to finish.
            Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                var param = from p in MainWindow.ECLDataModel.Param
                            select p;
                Parameters.ItemsSource = param;

                c = param.Count();
            }));

            ListStatus.Text = "Showing all parameters";
            ListStatus.Text = ListStatus.Text + " (" + c + " parameters)";

            Trace.Instance.AddTraceLine("lstViewAll_SelectionChanged: " + watch.ElapsedMilliseconds, TraceLevel.DEBUG_VERBOSE);

        }

        private void ReadBtn_Click(object sender, RoutedEventArgs e)
        {
            ReadSelectedParameters();
        }
        /// <summary>
        /// Reads every model row in batches, like the initial read, then asks before rebuilding
        /// changed M-bus rows and refreshes the list. Here the connection check runs only after a
        /// batch has been assembled.
        /// </summary>
        private void _readAllParameters()
        {
            ReadStatusBlock.Visibility = Visibility.Visible;
            NavigationControl(true);
            myProgress.Value = 0;
            myProgress.Minimum = 0;
            myProgress.Maximum = MainWindow.ECLDataModel.Param.Count;
            bool StopError = false;
            int idx = 0;
            while (idx < myProgress.Maximum)
            {
                if (StopError)
                {
                    Trace.Instance.AddTraceLine("Read all stopped by error", TraceLevel.WARNING);
                    break;
                }

                if (StopReading)
                {
                    Trace.Instance.AddTraceLine("Read all stopped by user", TraceLevel.WARNING);
                    break;
                }
                              

                Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    int nextsize = 0;

                    List<DranoLix.Datapoint> dp_list = new List<DranoLix.Datapoint>(0);
                    List<ECL.Communication.ModbusCom.ECL_configuration.ParamRow> pr_list = new List<ECL.Communication.ModbusCom.ECL_configuration.ParamRow>(0);
                    while (idx < MainWindow.ECLDataModel.Param.Count && nextsize < 15)
                    {
                        dp_list.Add(MainWindow.ECLDataModel.Param[idx].datapoint);
                        pr_list.Add(MainWindow.ECLDataModel.Param[idx]);
                        string dt= MainWindow.ECLDataModel.Param[idx].datapoint.DataType;
                        if (dt == "UI32" || dt == "I32")
                            nextsize++;
                        nextsize++;
                        idx++;
                    }
                    if (dp_list.Count > 0)
                    {
                        if (MainWindow.Device == null || !MainWindow.Device.IsConnected)
                        {
                            StopError = true;
                            return;
                        }

                        try
                        {
                            MainWindow.Device.ReadDatapointsCompressed(dp_list);
                        }
                        catch (Exception e)
                        {
                            string msg = e.Message;
                            Trace.Instance.AddTraceLine("_readAllParameters Compressed catch:" + msg, TraceLevel.ERROR);
                            StopError = true;
                        }
                        foreach (var item in pr_list)
                        {
                            if (item.datapoint != null)
                                item.Value = item.datapoint.DValue.ToString();
                            myProgress.Value++;
                            myStatus.Text = "Reading: " + item.Param_Text;
                        }
                    }
                }));

            }
            // StopReading is cleared before the M-bus check, so a cancelled read still offers to
            // apply a setup change that was read before the cancel.
            StopReading = false;
            UpdateMbusModel(true);
            ReadStatusBlock.Visibility = Visibility.Hidden;
            NavigationControl(false);
            // Refreshing makes the list show the Values updated in the rows during the read.
            Parameters.Items.Refresh();
        }

        /// <summary>
        /// Reads the rows currently in the parameter list, or delegates to _readAllParameters when
        /// readAll is true. The call is a no-op while device actions are inactive.
        /// </summary>
        private void ReadSelectedParameters(bool readAll = false)
        {
            Stopwatch watch = Stopwatch.StartNew();
            if (!ecl_actions_active)
                return;
            Trace.Instance.AddTraceLine("ReadSelectedParameters(" + readAll + ")", TraceLevel.DEBUG_VERBOSE);

            if (readAll)
            {
                _readAllParameters();
                Trace.Instance.AddTraceLine("ReadSelectedParameters(" + readAll + ") done elapsed: " + watch.ElapsedMilliseconds, TraceLevel.DEBUG_VERBOSE);

                return;
            }
            ReadStatusBlock.Visibility = Visibility.Visible;
            NavigationControl(true);
            myProgress.Value = 0;

            myProgress.Minimum = 0;
            // Maximum is the number of visible items, so this reads exactly the rows listed by the
            // current group, search or all-parameters view.
            myProgress.Maximum = Parameters.Items.Count;
            bool validate_mbus = false;
            bool StopError = false;
            try
            {
                int idx = 0;


                while (idx < myProgress.Maximum)
                {
                    if (StopError)
                    {
                        Trace.Instance.AddTraceLine("Read selected stopped by error", TraceLevel.WARNING);
                        break;
                    }

                    if (StopReading)
                    {
                        Trace.Instance.AddTraceLine("Read selected stopped by user", TraceLevel.WARNING);
                        break;
                    }

                    Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                    {
                        if (MainWindow.Device == null || !MainWindow.Device.IsConnected)
                        {
                            StopError = true;
                            return;
                        }
                        int nextsize = 0;
                        List<DranoLix.Datapoint> dp_list = new List<DranoLix.Datapoint>(0);
                        List<ECL.Communication.ModbusCom.ECL_configuration.ParamRow> pr_list = new List<ECL.Communication.ModbusCom.ECL_configuration.ParamRow>(0);
                        while (idx < Parameters.Items.Count && nextsize < 15)
                        {
                            ECL.Communication.ModbusCom.ECL_configuration.ParamRow p = Parameters.Items[idx] as ECL.Communication.ModbusCom.ECL_configuration.ParamRow;
                            dp_list.Add(p.datapoint);
                            // Any row with an address in 6000–6249 marks the read as touching the
                            // M-bus blocks. Only then is UpdateMbusModel run afterwards, with a
                            // prompt.
                            if (6000 <= p.datapoint.Address && p.datapoint.Address <= 6249)
                                validate_mbus = true;
                            pr_list.Add(p);
                            string dt = p.datapoint.DataType;
                            if (dt == "UI32" || dt == "I32")
                                nextsize++;
                            nextsize++;
                            idx++;
                        }
                        if (dp_list.Count > 0)
                        {
                            try
                            {
                                MainWindow.Device.ReadDatapointsCompressed(dp_list);
                            }
                            catch (Exception e)
                            {
                                string msg = e.Message;
                                Trace.Instance.AddTraceLine("Selected Compressed catch:" + msg, TraceLevel.ERROR);
                                StopError = true;
                            }
                            foreach (var item in pr_list)
                            {
                                if (item.datapoint != null)
                                    item.Value = item.datapoint.DValue.ToString();
                                myProgress.Value++;
                                myStatus.Text = "Reading: " + item.Param_Text;
                            }
                        }
                    }));

                }
            }
            catch (Exception e)
            {
                // An exception thrown inside a dispatched batch comes back through
                // Dispatcher.Invoke and is logged here, which ends the read. The cleanup below
                // still runs.
                string msg =e.Message;
                Trace.Instance.AddTraceLine("ReadSelectedParameters catch:" + msg, TraceLevel.ERROR);
            }

            StopReading = false;
            Trace.Instance.AddTraceLine("ReadSelectedParameters(" + readAll + ") done elapsed: " + watch.ElapsedMilliseconds, TraceLevel.DEBUG_VERBOSE);

            if (validate_mbus)
                UpdateMbusModel(true);
            ReadStatusBlock.Visibility = Visibility.Hidden;
            NavigationControl(false);
            Parameters.Items.Refresh();
        }

        private void WriteBtn_Click(object sender, RoutedEventArgs e)
        {
            WriteSelectedParameters();
        }

        /// <summary>
        /// Writes the changed, writable rows of the current list in two passes. The first pass
        /// settles heat-curve versus six-point conflicts per circuit, and the second writes each
        /// remaining change one datapoint at a time. Errors are then shown and the same rows are
        /// re-read so they display device values.
        /// </summary>
        private void WriteSelectedParameters()
        {
            // Demo mode, an end-user lock or inactive device actions turn the call into a no-op.
            // The F6 shortcut reaches this method directly, without going through the buttons that
            // EnsureUI_control disables.
            if (MainWindow.Demo)
                return;
            if (MainWindow.Device != null && MainWindow.Device.EndUserLock)
                return;
            if (!ecl_actions_active)
                return;
            myProgress.Value = 0;

            myProgress.Minimum = 0;
            myProgress.Maximum = Parameters.Items.Count;
            ReadStatusBlock.Visibility = Visibility.Visible;
            NavigationControl(true);
            MainWindow.ForceDataValidation();
            String err_list = "";
            bool ignore_heat_curve = false;
            bool ignore_six_point = false;
            ushort prev6 = 0;
            bool StopError = false;

            for (int idx = 0; idx < Parameters.Items.Count; idx++)
            {
                ECL.Communication.ModbusCom.ECL_configuration.ParamRow prow = Parameters.Items[idx] as ECL.Communication.ModbusCom.ECL_configuration.ParamRow;
                ushort pnu = (ushort)int.Parse(prow.PNU);
                // Only PNUs 11000–14999 take part. Example: 12175 splits into par_index 175 and
                // circuit_part 12000, and 12402 gives 402 and 12000, so when both are changed the
                // user is asked whether to ignore 12175.
                if (11000 <= pnu && pnu <= 14999)
                    if (prow.IsWritable)
                        if (prow.Value != prow.datapoint.DValue.ToString())
                        {
                            ushort par_index = (ushort)(pnu % 1000);
                            ushort circuit_part = (ushort)(pnu - par_index);
                            // The flags belong to one circuit and are cleared when a changed row
                            // from another circuit is met, so pairs are detected only among the
                            // rows of the circuit currently being scanned.
                            if (prev6 != circuit_part)
                            {
                                ignore_heat_curve = false;
                                ignore_six_point = false;
                                prev6 = circuit_part;

                            }
                            if (par_index == 175)
                                ignore_heat_curve = true;

                            if (par_index >= 400 && par_index <= 405)
                                ignore_six_point = true;

                            if (ignore_heat_curve && ignore_six_point)
                            {
                                if (System.Windows.MessageBox.Show("Both Heat curve & 6 pt. values has been set!\nIgnore " + (circuit_part + 175) + "?", "Write conflict", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Exclamation, MessageBoxResult.Yes) == MessageBoxResult.Yes)
                                {
                                    // Yes reverts the 175 row to its device value, so the second
                                    // pass sees no change and skips it. No leaves both rows to be
                                    // written. The flags are reset either way, so the question is
                                    // asked once per detected pair.
                                    var heatcurve_prow = Parameters.Items.Cast<ECL.Communication.ModbusCom.ECL_configuration.ParamRow>().Where(n => n.PNU == (circuit_part + 175).ToString()).ToArray()[0];
                                    heatcurve_prow.Value = heatcurve_prow.datapoint.DValue.ToString();
                                }


                                ignore_heat_curve = false;
                                ignore_six_point = false;
                            }
                        }
            }

            // Rows 64045–64049 are never written from their edited values. The first one met
            // triggers a single SyncECL_time, which compares the device clock with the PC clock
            // itself.
            bool ecl_time_written = false;
            Trace.Instance.AddTraceLine("WriteSelectedParameters (" + Parameters.Items.Count + ")", TraceLevel.WARNING);
            for (int idx = 0; idx < Parameters.Items.Count; idx++)
            {
                if (StopError)
                {
                    Trace.Instance.AddTraceLine("Write selected stopped by error", TraceLevel.WARNING);
                    break;
                }
                ECL.Communication.ModbusCom.ECL_configuration.ParamRow prow = Parameters.Items[idx] as ECL.Communication.ModbusCom.ECL_configuration.ParamRow;
                var pnu = Convert.ToInt32(prow.PNU);
                if (64045 <= pnu && pnu <= 64049)
                {
                    if (!ecl_time_written)
                    {
                        try
                        {
                            Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                             {
                                 if (MainWindow.Device == null || !MainWindow.Device.IsConnected)
                                 {
                                     StopError = true;
                                     return;
                                 }
                                 SyncECL_time();
                                 ecl_time_written = true;

                             }));
                        }
                        catch (System.Exception e)
                        {
                            err_list += "Write of time & date error! (must be set manually)\r\n";
                            string msg = e.Message;
                            Trace.Instance.AddTraceLine("WriteTime catch:" + msg, TraceLevel.ERROR);
                        }
                    }

                }
                else
                {
                    try
                    {
                        Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                        {
                            if (MainWindow.Device == null || !MainWindow.Device.IsConnected)
                            {
                                StopError = true;
                                return;
                            }
                            if (prow.IsWritable)
                                if (prow.Value != prow.datapoint.DValue.ToString())
                                {
                                    double v = Convert.ToDouble(prow.Value);
                                    try
                                    {
                                        // The return value of WriteDatapoint replaces the row
                                        // Value, so the row shows what the device call reports
                                        // rather than the text the user typed.
                                        prow.Value = MainWindow.Device.WriteDatapoint(prow.datapoint, v).ToString();
                                    }
                                    catch (Exception st)
                                    {
                                        // A SlaveException is added to the error list and writing
                                        // continues with the next row. Any other exception sets
                                        // StopError, which ends the loop before the next row.
                                        if (st is SlaveException)
                                        {
                                            err_list += prow.PNU + " " + prow.Param_Text + " value: " + v + " write failed\r\n";
                                        }
                                        else
                                        {
                                            StopError = true;
                                        }
                                    }
                                    // Progress advances only for rows actually written, so the bar
                                    // may stop short of Maximum.
                                    myProgress.Value++;
                                    myStatus.Text = "Writing: " + prow.Param_Text;
                                }
                        }));
                    }
                    catch (Exception e)
                    {
                        string msg = e.Message;
                        Trace.Instance.AddTraceLine("WriteSelectedParameters " + msg, TraceLevel.NORMAL);
                    }
                }
            }


            if (err_list != "")
            {
                System.Windows.MessageBox.Show(err_list, "Write errors");
                Trace.Instance.AddTraceLine("Write errors " + err_list, TraceLevel.NORMAL);
            }

            // ReadSelectedParameters re-reads the same list. It shows the status block again and
            // hides it itself when done.
            ReadStatusBlock.Visibility = Visibility.Hidden;
            ReadSelectedParameters();
            NavigationControl(false);
        }
        /// <summary>
        /// Reads hour, minute, day, month and year from PNUs 64045–64049. If the device clock
        /// differs from the PC clock by more than 180 seconds, the PC time is written. A read
        /// failure, or values the DateTime constructor rejects, ends the method without writing.
        /// </summary>
        static void SyncECL_time()
        {
            if (MainWindow.Device != null && MainWindow.Device.IsConnected)
            {

                DateTime ECL_DateTime;
                try
                {
                    int ecl_hour = MainWindow.Device.ReadSinglePNU(64045)[0];
                    int ecl_minute = MainWindow.Device.ReadSinglePNU(64046)[0];
                    int ecl_day = MainWindow.Device.ReadSinglePNU(64047)[0];
                    int ecl_mon = MainWindow.Device.ReadSinglePNU(64048)[0];
                    int ecl_year = MainWindow.Device.ReadSinglePNU(64049)[0];

                    ECL_DateTime = new DateTime(ecl_year, ecl_mon, ecl_day, ecl_hour, ecl_minute, 0);
                    Trace.Instance.AddTraceLine("ECL time " + ECL_DateTime.ToString(), TraceLevel.WARNING);


                }
                catch (System.Exception e)
                {
                    Trace.Instance.AddTraceLine("Error ECL time read " + e.Message, TraceLevel.WARNING);
                    return;
                }
                DateTime current_DateTime = DateTime.Now;
                TimeSpan diff_DateTime = current_DateTime - ECL_DateTime;

                // Example: a device clock at 10:00 and a PC clock at 10:04 differ by 240 s, so the
                // clock is written. A difference of 120 s is only logged.
                if (Math.Abs(diff_DateTime.TotalSeconds) > 180)
                {
                    //we do not set seconds as we have no control over when this new value is written
                    MainWindow.Device.WriteSinglePnu(64045, (short)current_DateTime.Hour);
                    MainWindow.Device.WriteSinglePnu(64046, (short)current_DateTime.Minute);
                    // The day is set to 1 before year and month change and written last, so no
                    // in-between combination such as day 31 with a 30-day month is ever formed.
                    MainWindow.Device.WriteSinglePnu(64047, (short)1);
                    MainWindow.Device.WriteSinglePnu(64049, (short)current_DateTime.Year);
                    MainWindow.Device.WriteSinglePnu(64048, (short)current_DateTime.Month);
                    MainWindow.Device.WriteSinglePnu(64047, (short)current_DateTime.Day);
                    Trace.Instance.AddTraceLine("ECL time sync done, new ECL time " + current_DateTime.ToString(), TraceLevel.WARNING);

                }
                else
                {
                    Trace.Instance.AddTraceLine("ECL time sync skipped, only " + diff_DateTime.TotalSeconds + " seconds diff", TraceLevel.WARNING);
                }
            }
        }
        private void WriteComplteBtn_Click(object sender, RoutedEventArgs e)
        {
            WriteAllParameters();
        }
        /// <summary>
        /// Writes every writable model row except the excluded ranges below, in ascending PNU order
        /// with one reorder inside 10700–10839. Then it syncs the clock, reports slave errors and
        /// re-reads the whole model.
        /// </summary>
        private void WriteAllParameters()
        {
            if (MainWindow.Demo)
                return;
            if (MainWindow.Device != null && MainWindow.Device.EndUserLock)
                return;
            if (!ecl_actions_active)
                return;
            // Clearing at the start discards an older Cancel click, so only a click made during
            // this write can stop it.
            StopReading = false;
            myProgress.Value = 0;

            myProgress.Minimum = 0;
            myProgress.Maximum = MainWindow.ECLDataModel.Param.Count;
            ReadStatusBlock.Visibility = Visibility.Visible;
            NavigationControl(true);
            MainWindow.ForceDataValidation();

            String err_list = "";
            bool StopError = false;
            List<ECL.Communication.ModbusCom.ECL_configuration.ParamRow> write_param_list = new List<ECL.Communication.ModbusCom.ECL_configuration.ParamRow>(0);
            List<ECL.Communication.ModbusCom.ECL_configuration.ParamRow> heatcurve_ignored = new List<ECL.Communication.ModbusCom.ECL_configuration.ParamRow>(0);

            // Set from PNU 258 when its row is reached: a value of 0 turns on skipping of 278–289
            // and 2240–2247. It affects only rows that come after 258 in model order.
            bool apply_regulation_writable = false;
            for (int idx = 0; idx < MainWindow.ECLDataModel.Param.Count; idx++)
            {
                ECL.Communication.ModbusCom.ECL_configuration.ParamRow prow = MainWindow.ECLDataModel.Param[idx];

                if (prow.Writable == "TRUE")
                {
                    ushort pnu = (ushort)int.Parse(prow.PNU);

                    if (258 == pnu)
                    {
                        if (int.Parse(prow.Value) == 0)
                            apply_regulation_writable = true;
                        else
                            apply_regulation_writable = false;
                    }
                    /* Do not auto write parameter 175 for heat curve, since the 6 value must be taken from the device*/
                    if (11000 < pnu && pnu < 15999 && (pnu % 1000 == 175))
                    {
                        // A changed value in these rows is recorded and announced, and an
                        // unchanged one is skipped silently. Either way the row stays out of the
                        // write list.
                        if (prow.Value != prow.datapoint.DValue.ToString())
                        {
                            heatcurve_ignored.Add(prow);
                            System.Windows.MessageBox.Show("Changed value " + pnu + " " + prow.Param_Text + " will ignored", "Write ignore", MessageBoxButton.OK, MessageBoxImage.Information);

                        }
                        continue;
                    }

                    /* Do not auto write Version*/
                    if (pnu == 1 || pnu == 2229)
                        continue;

                    /* Do not Separation of Common M-bus values*/
                    if (3000 <= pnu && pnu <= 3075)
                    {
                        // Handled like the heat-curve rows: changed values go into
                        // heatcurve_ignored, so they also appear in the skip trace below.
                        if (prow.Value != prow.datapoint.DValue.ToString())
                        {
                            heatcurve_ignored.Add(prow);
                            System.Windows.MessageBox.Show("Changed value " + pnu + " " + prow.Param_Text + " will ignored", "Write ignore", MessageBoxButton.OK, MessageBoxImage.Information);

                        }
                        continue;
                    }

                    /* Do not read datalogger*/
                    if (5994 == pnu || pnu == 5995 || pnu == 5996 || pnu == 5998)
                        continue;

                    /* Do not write heat/cooling meter set time/date */
                    if (10400 <= pnu && pnu <= 10410)
                        continue;

                    /* Do not write heat/cooling meter set time/date */
                    if (64045 <= pnu && pnu <= 64049)
                        continue;


                    /* Ignore Regulation/regulation parameter if application is disable */
                    if (apply_regulation_writable)
                        if ((278 <= pnu && pnu <= 289) || (2240 <= pnu && pnu <= 2247))
                            continue;

                    // Only writable rows that passed every exclusion above reach the list.
                    // Read-only rows never enter it.
                    write_param_list.Add(prow);

                }
            }
            if (heatcurve_ignored.Count > 0)
                foreach (var item in heatcurve_ignored)
                {
                    Trace.Instance.AddTraceLine("Write " + item.PNU + " skipped", TraceLevel.WARNING);

                }
            Trace.Instance.AddTraceLine("WriteAllParameters " + write_param_list.Count, TraceLevel.WARNING);

            // Sorting compares the numbers, not the text, so 900 comes before 10000. A PNU that is
            // not an integer makes the sort throw.
            write_param_list.Sort(new MyListSorter());

            //let 6 version be written last in a 6xxx cluster
            for (int i = 0; i < write_param_list.Count; i++)
            {
                var prow = write_param_list.ElementAt(i);
                if (prow == null)
                    break;
                ushort pnu = (ushort)int.Parse(prow.PNU);
                // Clusters are seven PNUs wide, giving 20 from 10700 to 10839. Example: with
                // 10700–10706 at positions 0–6, reaching 10706 (index 6) removes 10700 and
                // reinserts it at position 6, so the cluster is written as 10701–10706 and then
                // 10700.
                if (10700 <= pnu && pnu <= 10839)
                {
                    ushort cluster = (ushort)((pnu - 10700) / 7);
                    ushort param_index = (ushort)((pnu - 10700) % 7);
                    if (param_index == 6)
                    {
                        for (int c = 0; c < write_param_list.Count; c++)
                        {

                            // Only the cluster's index-0 row is moved. Since it sorts before the
                            // index-6 row, removing it shifts that row back by one, so the
                            // reinsert lands directly after it. If the index-0 row is absent,
                            // nothing moves.
                            if (cluster * 7 + 10700 == (ushort)int.Parse(write_param_list[c].PNU))
                            {
                                var swap_prow = write_param_list[c];
                                write_param_list.RemoveAt(c);
                                write_param_list.Insert(i, swap_prow);
                                break;
                            }
                        }

                    }
                }
            }


            for (int idx = 0; idx < write_param_list.Count; idx++)
            {
                try
                {
                    if (StopError)
                    {
                        Trace.Instance.AddTraceLine("WriteAllParameters stopped by error", TraceLevel.WARNING);
                        break;
                    }

                    if (StopReading)
                    {
                        Trace.Instance.AddTraceLine("WriteAllParameters stopped by user", TraceLevel.WARNING);
                        break;
                    }
                    // Each write is dispatched at ApplicationIdle, so progress repaints and a
                    // Cancel click can set StopReading between rows.
                    Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                     {
                         if (MainWindow.Device == null || !MainWindow.Device.IsConnected)
                         {
                             StopError = true;
                             return;
                         }


                         ECL.Communication.ModbusCom.ECL_configuration.ParamRow prow = write_param_list[idx];

                         if (prow.Writable == "TRUE")
                         {
                             double v = Convert.ToDouble(prow.Value);
                             try
                             {
                                 prow.Value = MainWindow.Device.WriteDatapoint(prow.datapoint, v).ToString();
                             }
                             catch (Exception e)
                             {
                                 if (e is SlaveException)
                                 {
                                     string err_line = prow.PNU + " " + prow.Param_Text + " value: " + v + " write failed\r\n";
                                     string err_line_log = prow.PNU + " " + prow.Param_Text + " value: " + v + " write failed\t"+e.Message+"\r\n";
                                     err_list += err_line;
                                     Trace.Instance.AddTraceLine("Write catch:" + err_line_log, TraceLevel.ERROR);
                                 }
                                 else
                                 {
                                     StopError = true;
                                 }
                             }
                             myProgress.Value++;
                             myStatus.Text = "Writing all: " + prow.Param_Text;
                         }

                     }));
                }
                catch (Exception e)
                {
                    string msg = e.Message;
                    Trace.Instance.AddTraceLine("WriteAll catch:" + msg, TraceLevel.ERROR);
                }
            }
            // The clock is synced only after an uninterrupted write. A cancel or a non-slave error
            // skips it.
            if (!StopError && !StopReading)
            {
                try
                {
                    Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                        {
                            SyncECL_time();
                        }));
                }
                catch (System.Exception e)
                {
                    err_list += "Write of time & date error! (must be set manually)\r\n";
                    string msg = e.Message;
                    Trace.Instance.AddTraceLine("WriteTime catch:" + msg, TraceLevel.ERROR);
                }
            }

            if (err_list != "")
            {
                System.Windows.MessageBox.Show(err_list, "Write errors");
                Trace.Instance.AddTraceLine("WriteAllParameters failed", TraceLevel.ERROR);


            }
            else
            {
                Trace.Instance.AddTraceLine("WriteAllParameters success", TraceLevel.WARNING);

            }

            ReadStatusBlock.Visibility = Visibility.Hidden;
            // If the write was cancelled, StopReading is still set, so the full re-read stops at
            // its first check and then clears the flag.
            ReadSelectedParameters(true);
            NavigationControl(false);
        }

        /// <summary>
        /// Loads another .ecl file into a separate model and links each of its rows, as
        /// Comparative, to the live row with the same PNU. File rows with no match are ignored, and
        /// live rows without a match keep any earlier comparison.
        /// </summary>
        private void CompareBtn_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "ECL File|*.ecl";
            if (dlg.ShowDialog().Value)
            {
                ECL.Communication.ModbusCom.ECL_configuration eclDataModel = new ECL.Communication.ModbusCom.ECL_configuration();
                eclDataModel.ReadXml(dlg.FileName);
                foreach (ECL.Communication.ModbusCom.ECL_configuration.ParamRow prow in eclDataModel.Param)
                {
                    ECL.Communication.ModbusCom.ECL_configuration.ParamRow[] r = MainWindow.ECLDataModel.Param.Where(n => (n.PNU == prow.PNU)).ToArray();
                    if (r.Length != 0)
                    {
                        r[0].Comparative = prow;
                    }

                }
            }
            // The list is refreshed even when the dialog was cancelled.
            Parameters.Items.Refresh();

        }
        /// <summary>
        /// Only sets the flag. The running loop sees it at its next batch, and the current batch
        /// finishes first.
        /// </summary>
        private void cancelUpdate_Click(object sender, RoutedEventArgs e)
        {
            StopReading = true;
        }

        void UserControl_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
        }

        /// <summary>
        /// While a device is connected, F5 reads and F6 writes: with Shift they act on the whole
        /// model, without Shift on the listed rows. F12 opens settings.
        /// </summary>
        public void UserControl_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (OfflineMode)
            {
                switch (e.Key)
                {
                    case Key.F5:
                        // Shift is read through Windows Forms ModifierKeys, which reports the
                        // keyboard state at the moment the key is released.
                        if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) ==
                            System.Windows.Forms.Keys.Shift)
                        {
                            ReadSelectedParameters(true);
                        }
                        else
                        {
                            ReadSelectedParameters();
                        }
                        break;
                    case Key.F6:
                        if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Shift) ==
                            System.Windows.Forms.Keys.Shift)
                        {
                            WriteAllParameters();
                        }
                        else
                        {
                            WriteSelectedParameters();
                        }
                        break;
                    case Key.F12:
                        MainWindow.thePresenter.NavigateTo(Pages.SETTINGS);
                        break;
                }
            }

        }

        /// <summary>
        /// Renders the device picture, moves focus off the description box and slides the picture
        /// panel into view.
        /// </summary>
        private void LiveDev_Click(object sender, RoutedEventArgs e)
        {
            theBitmapGen.UpdateImage();
            theBitmapGen.Visibility = Visibility.Visible;

            FrameworkElement parent = (FrameworkElement)DescriptionBox.Parent;

            // Walks up from the description box's parent to the first ancestor that is focusable,
            // or to null if there is none.
            while (parent != null && !(parent is IInputElement && ((IInputElement)parent).Focusable))
            {
                parent = (FrameworkElement)parent.Parent;
            }

            // Making that ancestor the focused element of the description box's focus scope moves
            // logical focus away from the box before keyboard focus goes to the picture panel.
            System.Windows.Input.FocusManager.SetFocusedElement(System.Windows.Input.FocusManager.GetFocusScope(DescriptionBox), (IInputElement)parent);

            theBitmapGen.Focus();

            DynoAnimator.RunSlideFunction(theBitmapGen, 5000, 0, 500, "y");

        }

        private void searchText_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Search(searchText.Text);
            }
        }

        /// <summary>
        /// Pending edits are pushed into the model before navigation, so the print page sees them.
        /// </summary>
        private void PrintBtn_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.ForceDataValidation();
            MainWindow.thePresenter.NavigateTo(Pages.PRINT_ECL);
        }
        private void ReadLogBtn_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.ForceDataValidation();
            MainWindow.thePresenter.NavigateTo(Pages.READ_LOG);
        }

        private void ReadComplteBtn_Click(object sender, RoutedEventArgs e_args)
        {
            ReadSelectedParameters(true);
        }

        /// <summary>
        /// Only the end-user lock change is handled. Dispatcher.Invoke blocks the raising thread
        /// until the UI has been updated.
        /// </summary>
        private void ModbusDevice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "EndUserLockChanged")
            {
                //check for lock has the smallest priority
                Dispatcher.Invoke(DispatcherPriority.SystemIdle, (Action)(() =>
                    {
                        Trace.Instance.AddTraceLine("EndUserLockChanged - dispatch", TraceLevel.NORMAL);
                        EnsureUI_control();
                    }));
            }
        }
        /// <summary>
        /// Enables or dims the device buttons. They are usable only while actions are active and no
        /// long operation holds the temporary lock, and disabled ones get opacity 0.2.
        /// </summary>
        private void EnsureUI_control()
        {

            bool ControlState = ecl_actions_active;
            if (ecl_actions_active_temp_disable)
                ControlState = false;

            double OpacityState = 0.2;
            if (ControlState)
                OpacityState = 1;

            UIElement[] peripheral_enable = { ReadBtn, WriteBtn, ReadComplteBtn, WriteComplteBtn, ReadLogBtn, LiveDev, AdvMbus };
            foreach (var item in peripheral_enable)
            {

                if (AdvMbus == item)
                {
                    // AdvMbus is hidden and disabled for device types other than ECL310 and
                    // ECL296. With no device object its visibility is left unchanged, and only its
                    // enabled state follows ControlState.
                    if (MainWindow.Device != null && !(MainWindow.Device.DeviceTypeInfo == "ECL310" || MainWindow.Device.DeviceTypeInfo == "ECL296"))
                    {
                        (item).Visibility = Visibility.Hidden;
                        item.IsEnabled = false;
                    }
                    else
                    {
                        if (MainWindow.Device != null)
                            (item).Visibility = Visibility.Visible;
                        item.IsEnabled = ControlState;
                        item.Opacity = OpacityState;
                    }
                }
                else
                {
                    item.IsEnabled = ControlState;
                    item.Opacity = OpacityState;
                }
            }
            // Demo mode or an end-user lock disables both write buttons, whatever the state set
            // above.
            if (MainWindow.Demo || (MainWindow.Device != null && MainWindow.Device.EndUserLock))
            {
                UIElement[] end_user_disable = { WriteBtn, WriteComplteBtn };
                foreach (var item in end_user_disable)
                {
                    item.IsEnabled = false;
                    item.Opacity = 0.2;
                }
            }

            
        }
        /// <summary>
        /// Locks or unlocks the page and the host's navigation around a long operation. It sets the
        /// temporary override, updates the file buttons, then re-derives the device buttons.
        /// </summary>
        private void NavigationControl(bool must_lock)
        {
            bool ControlState = !must_lock;

            ecl_actions_active_temp_disable = must_lock;

            double OpacityState = 0.2;
            if (ControlState)
                OpacityState = 1;
            // ReadLogBtn appears in this list and in EnsureUI_control. Because EnsureUI_control
            // runs after this loop, its setting is the one that remains.
            UIElement[] peripheral_enable = { btnSave, PrintBtn, ReadLogBtn };
            foreach (var item in peripheral_enable)
            {
                item.IsEnabled = ControlState;
                item.Opacity = OpacityState;

            }
            EnsureUI_control();

            MainWindow.thePresenter.NavigationControl(must_lock);
        }

        /// <summary>
        /// Lets the user pick an image file and stores its path, relative to the application folder
        /// when possible, in the bound icon field.
        /// </summary>
        private void IconUrlButton_Click(object sender, RoutedEventArgs e)
        {
            // Configure open file dialog box

            var dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "";

            ImageCodecInfo[] info = ImageCodecInfo.GetImageEncoders();
            var join = string.Empty;
            foreach (var ici in info)
            {
                // The first eight characters are dropped and "Codec" becomes "Files", so a codec
                // name such as "Built-in PNG Codec" gives "PNG Files". Each entry has the form
                // "name (ext)|ext".
                string txt = ici.CodecName.Substring(8).Replace("Codec", "Files").Trim();
                dlg.Filter = String.Format("{0}{1}{2} ({3})|{3}", dlg.Filter, join, txt, ici.FilenameExtension);
                join = "|";
            }

            // The catch-all entry is appended last, after the encoder entries.
            dlg.Filter = String.Format("{0}{1}{2} ({3})|{3}", dlg.Filter, join, "All Files", "*.*");

            // Default file extension
            dlg.DefaultExt = ".png";

            // Show open file dialog box
            if (dlg.ShowDialog() == true)
            {
                string path = dlg.FileName;
                Uri ufp = new Uri(path);
                Uri appUri = new Uri(AppDomain.CurrentDomain.BaseDirectory);
                try
                {
                    // MakeRelativeUri gives a path relative to the application folder, and
                    // UnescapeDataString turns escapes such as %20 back into characters. If either
                    // throws, the full path is kept.
                    Uri relativeUri = appUri.MakeRelativeUri(ufp);
                    path = Uri.UnescapeDataString(relativeUri.ToString());
                }
                catch
                {
                }

                String msg = "Ofd, Full path: " + dlg.FileName + " res: " + path;
                Trace.Instance.AddTraceLine(msg, TraceLevel.NORMAL);
                IconUrlPath.Text = path;
                // UpdateSource writes the chosen path into the bound model at once, instead of
                // waiting for the text box to lose focus.
                IconUrlPath.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            }
        }

        /// <summary>
        /// Decides whether a writable row is auto-marked for production writing. The checks run in
        /// order and the first match wins. Example: 4203 passes the 4201–4206 rule before the
        /// 3995–4463 exclusion is reached, so it returns true, while 4207 returns false. 12175
        /// returns false because its index within the thousand is 175.
        /// </summary>
        private bool auto_select_filter(string PNU)
        {
            if (PNU == null || PNU == "")
                return false;

            // ushort.Parse throws on a PNU above 65535 or one that is not numeric.
            ushort pnu = ushort.Parse(PNU);

            if (10197 == pnu || (10400 <= pnu && pnu <= 10513))
                return false;

            if (10000 <= pnu && pnu <= 19999)
            {
                ushort par_index = (ushort)(pnu % 1000);
                if (175 == par_index)
                    return false;
                return true;
            }

            if ((4201 <= pnu && pnu <= 4206) ||
                (3110 <= pnu && pnu <= 3975))
            {
                return true;
            }

            if (1 == pnu ||
                258 == pnu ||
                2097 == pnu ||
                2049 == pnu ||
                60056 == pnu ||
                60057 == pnu ||
                60058 == pnu ||
                60059 == pnu ||
                (1032 <= pnu && pnu <= 1033) ||
                (2052 <= pnu && pnu <= 2055) ||
                (278 <= pnu && pnu <= 289) ||
                (2150 <= pnu && pnu <= 2247) ||
                (3000 <= pnu && pnu <= 3075) ||
                (5994 <= pnu && pnu <= 6250) ||
                (3995 <= pnu && pnu <= 4463) ||
                (64045 <= pnu && pnu <= 64049))

                return false;

            return true;
        }
        /// <summary>
        /// Marks rows for production writing, either in the current list or, with select_all, in
        /// the whole model. The loop runs at SystemIdle so the "busy" status can render first.
        /// </summary>
        private void auto_select_production_write_parameters(bool select_all = false)
        {
            Dispatcher.Invoke(DispatcherPriority.SystemIdle, new Action(() =>
            {
                var loop = Parameters.ItemsSource;
                if (select_all)
                    loop = MainWindow.ECLDataModel.Param;

                myStatus.Text = "busy";
                foreach (ECL.Communication.ModbusCom.ECL_configuration.ParamRow prow in loop)
                {

                    // Only rows that pass the filter are marked. Rows already marked that fail it
                    // keep their mark, since nothing is cleared here.
                    if (prow.Writable == "TRUE" && auto_select_filter(prow.PNU))
                    {
                        prow.ProdWrite = "TRUE";
                    }
                }
                Parameters.Items.Refresh();
                myStatus.Text = "";

            }));
        }
        /// <summary>
        /// Clears both production marks on every writable row in the current list, or in the whole
        /// model when select_all is true, whatever the filter would say.
        /// </summary>
        private void auto_deselect_production_write_parameters(bool select_all = false)
        {
            Dispatcher.Invoke(DispatcherPriority.SystemIdle, new Action(() =>
            {
                var loop = Parameters.ItemsSource;
                if (select_all)
                    loop = MainWindow.ECLDataModel.Param;

                myStatus.Text = "busy";
                foreach (ECL.Communication.ModbusCom.ECL_configuration.ParamRow prow in loop)
                {
                    if (prow.Writable == "TRUE")
                    {
                        prow.ProdWrite = null;
                        prow.ProdFlexible = null;
                    }
                }
                Parameters.Items.Refresh();
                myStatus.Text = "";
            }));
        }
        /// <summary>
        /// With Ctrl held, the whole model is marked instead of only the listed rows.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0)
            {
                auto_select_production_write_parameters(true);
            }
            else
                auto_select_production_write_parameters();
        }

        /// <summary>
        /// A right-click clears the marks, with Ctrl again widening the scope to the whole model.
        /// </summary>
        private void Button_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if ((System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) != 0)
            {
                auto_deselect_production_write_parameters(true);
            }
            else
                auto_deselect_production_write_parameters();
        }

        private void AdvMbus_Click(object sender, RoutedEventArgs e)
        {

            MainWindow.thePresenter.NavigateTo(Pages.ADV_M_BUS);

        }

        /// <summary>
        /// Orders rows by PNU parsed as an integer. Used to sort the write-all list so writes go
        /// out in ascending PNU order.
        /// </summary>
        public class MyListSorter : System.Collections.Generic.IComparer<ECL.Communication.ModbusCom.ECL_configuration.ParamRow>
        {
            public int Compare(ECL.Communication.ModbusCom.ECL_configuration.ParamRow obj1,
               ECL.Communication.ModbusCom.ECL_configuration.ParamRow obj2)
            {
                return int.Parse(obj1.PNU).CompareTo(int.Parse(obj2.PNU));
            }
        }
    }

}
