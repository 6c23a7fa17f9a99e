/*
 * Drives the connection page: it fills the Ethernet and serial inputs from registry values, opens
 * a ModbusDevice over TCP or a serial port, stores the settings that worked, and shows the load
 * and device options once a device answers. Both connect handlers follow the same order. They
 * clear the shared graph and log state in MainWindow, close any previous MainWindow.Device, create
 * and discover the new device, load the report selector, persist settings, then refresh visibility
 * and subscribe to the device's property changes. A one-shot timer, armed from the constructor,
 * the COM port list or the tab load depending on command-line switches, clicks a connect button
 * once and, after a good connection, the standard-files button. The page also loads a saved
 * configuration file and checks it against the connected device, enumerates serial ports with a
 * cached description lookup, selects the UI language, and writes a host name into device
 * parameters before polling for a returned code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using ECL.Communication.ModbusCom;
using DranoLix.ModbusCom;
using System.IO.Ports;
using System.ComponentModel;
using System.IO;
using System.Timers;
using System.Diagnostics;

namespace DalriNor
{
    /// <summary>
    /// Interaction logic for Connection.xaml
    /// </summary>
    public partial class Connection : ECLUSerControl, IPage
    {
        /// <summary>
        /// One-shot timer for the command-line auto connect. A non-null value means an auto connect
        /// is still pending; AutoplayConnectOk and AutoplayStop clear it after the first connect
        /// attempt, so later manual connects skip the autoplay steps.
        /// </summary>
        Timer autoplay_timer;
        /// <summary>
        /// Set as soon as an auto connect is armed or run. Each AutoPlayInit entry returns early
        /// when it is true, and _AutoPlayInit sets it before creating the timer, so at most one
        /// timer is started for this control.
        /// </summary>
        bool autoplaystop;

        public Connection()
        {
            InitializeComponent();
            Trace.Instance.AddTraceLine("Conn init", TraceLevel.ALL);

            // Combobox for IP Addresses: registry value first, then the most recently used list
            ComboIP.Items[0] = MainWindow.GetRegistryKey("IP", "192.168.1.100");
            ComboIP.SelectedIndex = 0;
            // Each MRU entry has the form written by BtnConnectEthernet_Click: address:port;cpu,
            // optionally followed by a space and an alias. The part from the first space on is
            // kept and the rest is cut at the first ':' or ';', so "host:502;254 Plant" becomes
            // "host Plant" in the list.
            foreach (string MRU in MainWindow.GetRegistryIP_MRU() )
            {
                string newIPart = MRU;
                string itail = "";
                if( newIPart.Contains(" ") )
                {
                    itail = newIPart.Substring(newIPart.IndexOf(" "));
                }
                newIPart = newIPart.Split(new char[] {';', ':' }, StringSplitOptions.RemoveEmptyEntries)[0];
                newIPart += itail;
                ComboIP.Items.Add(newIPart);
            }

            Port.Text = MainWindow.GetRegistryKey("Port", "502");
            // The Ethernet address box starts at 254 every time. The stored EthernetModbusAdr
            // value is written on connect but is not read back in this constructor.
            CPU.Text = "254";

            // Restore baud rate
            string baud = MainWindow.GetRegistryKey("Baud", "38400");
            BaudCombo.SelectedValue = baud;
            ComCPU.Text = MainWindow.GetRegistryKey("SerialModbusAddr", "1");

            // Serial connect to online test
            test_comport_no.Text = MainWindow.GetRegistryKey("ProdSerialModbusAddr", "1");

            // Both language boxes share the same list from Languages and show each entry's
            // PresentName. The selection itself is restored in language_selector_Loaded.
            language_selector.ItemsSource =  Languages.Instance.getLanguages;
            language_selector.DisplayMemberPath = "PresentName";

            serial_language_selector.ItemsSource = Languages.Instance.getLanguages;
            serial_language_selector.DisplayMemberPath = "PresentName";

            Trace.Instance.AddTraceLine("Conn init2", TraceLevel.ALL);

            Unloaded += Connection_Unloaded;

            // In the designer the constructor stops here, so no language subscription and no auto
            // connect happen at design time.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            Languages.Instance.PropertyChanged += Language_PropertyChanged;
            // Called once with null arguments so the current language texts are applied
            // immediately, before any change event arrives.
            Language_PropertyChanged(null, null);

            // Arms the auto connect only when /IP is on the command line. The serial case is armed
            // later from the COM port list, and the case with no port switch from TabLoaded.
            AutoPlayInitEthernet();
        }

        private void ECLUSerControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Shared by the three entry points. When /Connect is present, it sets autoplaystop first
        /// and then starts a System.Timers.Timer with a 1 ms interval and AutoReset off, so
        /// AutoPlay runs once on a thread-pool thread shortly afterwards.
        /// </summary>
        private void _AutoPlayInit()
        {
            if (autoplaystop)
                return;

            if (MainWindow.CmdLineArg("/Connect") != null)
            {
                autoplaystop = true;
                Trace.Instance.AddTraceLine("AutoConnect active", TraceLevel.ALL);

                autoplay_timer = new Timer();
                autoplay_timer.Elapsed += this.AutoPlay;
                double t = 1;
                autoplay_timer.Interval = t;
                autoplay_timer.AutoReset = false;
                autoplay_timer.Start();
            }
        }
        /// <summary>
        /// Entry point for the Ethernet case, reached from the constructor.
        /// </summary>
        private void AutoPlayInitEthernet()
        {
            if (autoplaystop)
                return;

            if (MainWindow.CmdLineArg("/IP") != null)
            {
                _AutoPlayInit();
            }
       }

        /// <summary>
        /// Entry point for the serial case, reached whenever the COM port list is filled.
        /// autoplaystop keeps repeated list refreshes from arming the timer again.
        /// </summary>
        private void AutoPlayInitComPort()
        {
            if (autoplaystop)
                return;

            if (MainWindow.CmdLineArg("/ComPort") != null)
            {
                _AutoPlayInit();
            }
        }

        /// <summary>
        /// Called from TabLoaded, when neither a COM port nor an IP address is given on the command line
        /// </summary>
        private void AutoPlayInitTabLoaded()
        {
            string autoplay_arg = MainWindow.CmdLineArg("/Connect");
            string _comport = MainWindow.CmdLineArg("/ComPort");
            string _ip = MainWindow.CmdLineArg("/IP");
            // Only the bare /Connect switch arms the timer here; when /IP or /ComPort is present,
            // the other entry points own the start. _AutoPlayInit still checks autoplaystop, so
            // this cannot start a second timer.
            if( (autoplay_arg != null) && (_comport == null)  && (_ip == null) )
            {
                _AutoPlayInit();
            }
        }

        /// <summary>
        /// Runs on the timer thread, so every UI access goes through Dispatcher.Invoke, which waits
        /// for its delegate. That is why values assigned inside the first delegate are visible to
        /// the checks after it.
        /// </summary>
        private void AutoPlay(object sender, ElapsedEventArgs e)
        {
            // A null timer means a connect already finished or was stopped, so nothing is clicked.
            if (autoplay_timer == null) { return; }
            autoplaystop = true;
            autoplay_timer.Stop();

            string autoplay_arg = MainWindow.CmdLineArg("/Connect");
            if (autoplay_arg != null)
            {
                string _ip = MainWindow.CmdLineArg("/IP");
                string _comport = MainWindow.CmdLineArg("/ComPort");

                // Without /IP or /ComPort, the selected tab decides: index 0 marks Ethernet and
                // index 1 serial, and the "1" values serve only as markers for the branch below.
                // Any other tab index leaves both null, and no button is clicked.
                if ((_ip == null) && (_comport == null))
                {
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(delegate
                    {
                        int tabIndex = ConnectTabCtrl.SelectedIndex;
                        if (tabIndex == 0)
                        {
                            _ip = "1";
                        }
                        else if (tabIndex == 1)
                        {
                            _comport = "1";
                        }
                    } ));
                }


                if (_ip != null)
                {
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(delegate
                    {
                        Trace.Instance.AddTraceLine("AutoPlay BtnConnectEthernet - dispatch", TraceLevel.ALL);
                        // Raising Click runs the normal connect handler on the UI thread, so the
                        // auto connect follows the manual path, including its AutoplayConnectOk
                        // and AutoplayStop calls.
                        BtnConnectEthernet.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    } ));
                }
                else if (_comport != null)
                {
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(delegate
                    {
                        Trace.Instance.AddTraceLine("AutoPlay BtnConnectEthernet - dispatch", TraceLevel.ALL);
                        BtnConnectCom.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    } ));
                }
            }
        }
        /// <summary>
        /// Called only after a successful connect. Clearing the timer reference first makes this a
        /// one-time step and makes the AutoplayStop call that follows return at once.
        /// </summary>
        private void AutoplayConnectOk()
        {
            if (autoplay_timer == null) { return; }

            autoplay_timer = null;

            // Any /Connect value loads the standard files, when they match the device
            if ((MainWindow.CmdLineArg("/Connect").Length > 0) && MainWindow.reportSelector.IsLoadMatchPerfect())
            {
                Debug.Print("load file ok");
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(delegate
                {
                    Trace.Instance.AddTraceLine("AutoPlay Load standard xml - dispatch", TraceLevel.ALL);
                    LoadStdFiles.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                } ));
            }
        }
        /// <summary>
        /// Runs after every connect attempt. After a connect that leaves the device unconnected, it
        /// stops and drops the timer, so a later success does not trigger the standard-file load.
        /// </summary>
        private void AutoplayStop()
        {
            if (autoplay_timer == null) { return; }

            autoplay_timer.Stop();
            autoplay_timer = null;
        }

        /// <summary>
        /// Returns the text before the first ':', ';' or space, so "host:502;254 Plant" and "host
        /// Plant" both yield "host".
        /// </summary>
        private string GetIP_address()
        {
            return ComboIP.Text.Split(new char[]{':', ';', ' '}, StringSplitOptions.RemoveEmptyEntries)[0];
        }

        /// <summary>
        /// Returns everything after the first space, or an empty string when there is none; for
        /// "host Plant" the result is "Plant".
        /// </summary>
        private string GetIP_alias()
        {
            string s = ComboIP.Text;
            if (s.Contains(" "))
            {
                return s.Substring(s.IndexOf(" ") + 1);
            }

            return "";

        }

        void Connection_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        ~Connection()
        {
        }

        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Clears the graph lists, the graph-loaded flag and the global log in MainWindow before
        /// connecting, so nothing gathered from a previous device survives. The tab control is
        /// dimmed and disabled during the attempt and enabled again afterwards, whether the attempt
        /// succeeds or lands in the catch.
        /// </summary>
        private void BtnConnectEthernet_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.graphList.Clear();
            MainWindow.graphListType.Clear();
            MainWindow.graphListWidth.Clear();
            MainWindow.graphLoaded = false;
            MainWindow.globalLogContainer.Clear();

            ConnectTabCtrl.IsEnabled = false;
            ConnectTabCtrl.Opacity = 0.2;

            try
            {
                ConnectionStatus.Text = "Attempting to connect, please wait.";

                // The earlier device is closed and released before a new one is created, since
                // MainWindow.Device holds the one active connection.
                if (MainWindow.Device != null)
                {
                    MainWindow.Device.CloseConnection();
                    MainWindow.Device = null;
                }

                // The connect steps run through the dispatcher at ApplicationIdle, and the call
                // waits for them. Work of higher priority, such as rendering the status text set
                // above, can run first.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(delegate
                {

                    MainWindow.Device = new ModbusDevice();
                    string[] ipStrings = GetIP_address().Split(new char[] { ' ' });
                    string ip = "127.0.0.1";
                    int port = 502;
                    // A port text that is not a number throws here, before CreateIpDevice is
                    // called. The attempt then ends in the catch below, which shows the message in
                    // ConnectionStatus.
                    port = (Int32.Parse(Port.Text));
                    if(ipStrings.Length > 1)
                    {
                        Debug.Print("IP address has a space, when " + ipStrings.Length);
                        ip = ipStrings[0];
                    }
                    else
                    {
                        ip = GetIP_address();
                    }
                    MainWindow.Device.CreateIpDevice(ip, port);
                    Trace.Instance.AddTraceLine("Create IP " + ip + " Port: " + port, TraceLevel.NORMAL);

                    // The Ethernet path always discovers at address 254. The CPU box text is only
                    // stored in the registry and in the MRU entry.
                    MainWindow.Device.CPUAddress = 254;
                    MainWindow.Device.DiscoverDevice();

                    // The report selector is created on demand and loaded for the newly discovered
                    // device before UpdateVisibleGraphics asks it whether the standard files
                    // match.
                    MainWindow.lasy_reportSelector_init();
                    MainWindow.reportSelector.LoadECL();

                    ConnectionStatus.Text = "Connection established to " + MainWindow.Device.DeviceInfo + " " + MainWindow.Device.DeviceAppInfo + " (" + MainWindow.Device.DeviceSerial + ")";

                    // These settings are written only after DiscoverDevice returns without
                    // throwing, so a failed attempt keeps the last working values. ConnMode
                    // records the selected tab for TabLoaded.
                    MainWindow.SetRegistryKey("IP", GetIP_address());
                    MainWindow.SetRegistryKey("Port", this.Port.Text);
                    MainWindow.SetRegistryKey("EthernetModbusAdr", this.CPU.Text);
                    MainWindow.SetRegistryKey("ConnMode", this.ConnectTabCtrl.SelectedIndex.ToString());

                    // Save IP as Most Recent Used
                    if (GetIP_alias().Length > 0)
                        MainWindow.AddRegistryIP_MRU(GetIP_address() + ":" + Port.Text + ";" + CPU.Text + " " + GetIP_alias());
                    else
                        MainWindow.AddRegistryIP_MRU(GetIP_address() + ":" + Port.Text + ";" + CPU.Text);


                    // Visibility is refreshed before the IsConnected check, so the option boxes
                    // stay hidden when discovery left the device unconnected.
                    UpdateVisibleGraphics();
                    if(MainWindow.Device.IsConnected)
                    {
                        Trace.Instance.AddTraceLine("Create IP Connected", TraceLevel.NORMAL);
                        DynoAnimator.RunSlideFunction(this.LoadOptions, 200, 0, 500, "y", 7);
                        DynoAnimator.RunSlideFunction(this.DeviceChangeOptions, 200, 0, 500, "y", 7);
                        // Each successful connect subscribes this page to the new device's
                        // property changes, which is how a later drop of the connection reaches
                        // ConnectionLost.
                        MainWindow.Device.PropertyChanged += new PropertyChangedEventHandler(ModbusDevice_PropertyChanged);


                        AutoplayConnectOk();
                    }

                    AutoplayStop();
                }));

                // The status text slides in here only when the whole dispatched block finished
                // without an exception; the catch path uses a shorter slide.
                DynoAnimator.RunSlideFunction(ConnectionStatus, -90, 0, 1000, "x", 7);
            }
            catch (Exception ex)
            {
                String errStr = "Ethernet Error: " + ex.Message;
                ConnectionStatus.Text = errStr;
                Trace.Instance.AddTraceLine(errStr, TraceLevel.NORMAL);
                
                DynoAnimator.RunSlideFunction(ConnectionStatus, -50, 0, 800, "x", 7);
            }

            ConnectTabCtrl.IsEnabled = true;
            ConnectTabCtrl.Opacity = 1;
        }

        /// <summary>
        /// Connect to the serial device
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void BtnConnectCom_Click(object sender, RoutedEventArgs e)
        {
            // Follows the same sequence as the Ethernet handler, but the port number comes from
            // the selected list item and the Modbus address from the ComCPU box.
            MainWindow.graphList.Clear();
            MainWindow.graphListType.Clear();
            MainWindow.graphListWidth.Clear();
            MainWindow.graphLoaded = false;
            MainWindow.globalLogContainer.Clear();

            ConnectTabCtrl.IsEnabled = false;
            ConnectTabCtrl.Opacity = 0.2;

            try
            {
                ConnectionStatus.Text = "Attempting to connect, please wait.";

                if (MainWindow.Device != null)
                {
                    MainWindow.Device.CloseConnection();
                    MainWindow.Device = null;
                }

                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(delegate
                {
                    MainWindow.Device = new ModbusDevice();

                    string s = "";
                    s = comport_combox.SelectedItem as string;
                    s = s.ToLower();
                    int number = 1;
                    // List items look like "COM3 USB Serial" or a bare number. The text is
                    // lowered, and the part after "com" is cut at the first space or tab and
                    // parsed, so "COM3 USB Serial" gives "3 usb serial" and then 3. A text without
                    // "com" must be a whole number such as "7".
                    if (s.Contains("com"))
                    {
                        int comIx = s.IndexOf("com");
                        if (0 <= comIx) { comIx += 3; }
                        string sNo = s.Substring(comIx);
                        number = int.Parse(sNo.Split(new char[] {' ', '\t' })[0]);
                    }
                    else
                    {
                        number = int.Parse(s);
                    }

                    // Baud comes from the combo's SelectedValue as text and is parsed to an
                    // integer for CreateSerialDevice.
                    string baud = BaudCombo.SelectedValue as String;
                    MainWindow.Device.CreateSerialDevice(number, Int32.Parse(baud));

                    Trace.Instance.AddTraceLine("Create Serial COM" + number + " Baud: " + baud, TraceLevel.NORMAL);

                    MainWindow.Device.CPUAddress = Int32.Parse(ComCPU.Text);
                    MainWindow.Device.DiscoverDevice();

                    MainWindow.lasy_reportSelector_init();
                    MainWindow.reportSelector.LoadECL();

                    ConnectionStatus.Text = "Connection established to " + MainWindow.Device.DeviceInfo + " " + MainWindow.Device.DeviceAppInfo + " (" + MainWindow.Device.DeviceSerial + ")";

                    // The full item text, description included, is stored. UpdateSerialList later
                    // reselects the item whose text contains this stored value.
                    string com_port = comport_combox.SelectedItem.ToString();
                    MainWindow.SetRegistryKey("ComPort", com_port);
                    MainWindow.SetRegistryKey("Baud", baud);
                    MainWindow.SetRegistryKey("SerialModbusAddr", ComCPU.Text);
                    MainWindow.SetRegistryKey("ConnMode", this.ConnectTabCtrl.SelectedIndex.ToString());

                    UpdateVisibleGraphics();
                    if (MainWindow.Device.IsConnected)
                    {
                        Trace.Instance.AddTraceLine("Create Serial Connected", TraceLevel.NORMAL);
                        DynoAnimator.RunSlideFunction(this.LoadOptions, 200, 0, 500, "y", 7);
                        DynoAnimator.RunSlideFunction(this.DeviceChangeOptions, 200, 0, 500, "y", 7);
                        MainWindow.Device.PropertyChanged += new PropertyChangedEventHandler(ModbusDevice_PropertyChanged);

                        AutoplayConnectOk();
                    }
                    AutoplayStop();


                }));
            }
            catch (Exception ex)
            {
                String errStr = "COM Port Error: " + ex.Message;
                // Reads the address from the device created in the dispatched block, and adds the
                // hint only when that address is not 254.
                if (MainWindow.Device.CPUAddress != 254)
                {
                    // Hint at 254 in one-to-one configuration, even if no-host
                    errStr += "\r\n\r\nHint: For One-to-One connection, the Modbus address 254 \"service address\" may be used, e.g. USB or single connected ECL";
                    errStr += "\r\n(Address 254 should not be used in serial networks)";
                }
                ConnectionStatus.Text = errStr;
                Trace.Instance.AddTraceLine(errStr, TraceLevel.NORMAL);

                DynoAnimator.RunSlideFunction(ConnectionStatus, -50, 0, 800, "x", 7);
            }

            ConnectTabCtrl.IsEnabled = true;
            ConnectTabCtrl.Opacity = 1;
        }

        /// <summary>
        /// Checks only that the OS lists a port named "com" plus the test box text, ignoring case
        /// in the port name, so "4" matches "COM4". No port is opened.
        /// </summary>
        public bool ProbeTestConnection()
        {
            string text = test_comport_no.Text;
            foreach (string port in System.IO.Ports.SerialPort.GetPortNames())
            {
                if( port.ToLower() == "com" + text)
                {
                    Trace.Instance.AddTraceLine("ProbeTestConnection Ok", TraceLevel.NORMAL);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Opens the serial link for production testing, using the same parsing, baud and address
        /// sources as BtnConnectCom_Click, with the port taken from test_comport_no. No status
        /// text, registry value, report selector or property subscription is touched.
        /// </summary>
        public void OpenTestConnection()
        {
            try
            {
                if (MainWindow.Device != null)
                {
                    MainWindow.Device.CloseConnection();
                    MainWindow.Device = null;
                }
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(delegate
                {
                    // The inner catch keeps a failed open from reaching the caller and logs the
                    // port text; the outer catch covers closing the previous device and the
                    // dispatch itself.
                    try
                    {
                        MainWindow.Device = new ModbusDevice();

                        string s = "";
                        s = test_comport_no.Text;
                        s = s.ToLower();
                        int number = 1;
                        if (s.Contains("com"))
                        {
                            int comIx = s.IndexOf("com");
                            if (0 <= comIx) { comIx += 3; }
                            string sNo = s.Substring(comIx);
                            number = int.Parse(sNo.Split(new char[] { ' ', '\t' })[0]);
                        }
                        else
                        {
                            number = int.Parse(s);
                        }

                        string baud = BaudCombo.SelectedValue as String;
                        MainWindow.Device.CreateSerialDevice(number, Int32.Parse(baud));

                        Trace.Instance.AddTraceLine("Create Serial COM" + number + " Baud: " + baud, TraceLevel.NORMAL);

                        MainWindow.Device.CPUAddress = Int32.Parse(ComCPU.Text);
                        MainWindow.Device.DiscoverDevice();
                        if (MainWindow.Device.IsConnected)
                        {
                            Trace.Instance.AddTraceLine("Create Serial Connected", TraceLevel.NORMAL);
                        }
                    }
                    catch (Exception ex)
                    {
                        String errStr = "Open COM Port Error: " + test_comport_no.Text + " exception: " + ex.Message;
                        Trace.Instance.AddTraceLine(errStr, TraceLevel.NORMAL);
                    }
                }));
            }
            catch (Exception ex)
            {
                String errStr = "COM Port Error: " + ex.Message;
                Trace.Instance.AddTraceLine(errStr, TraceLevel.NORMAL);
            }
        }


        /// <summary>
        /// Makes this page the starting point again. It clears the model-match, prototype and
        /// parameter-read flags in MainWindow, stops the parameter overview's connection check
        /// timer, closes the device, and slides the page in from the left.
        /// </summary>
        public void Show()
        {
            Visibility = Visibility.Visible;
            MainWindow.ImperfectModelMactch = false;
            MainWindow.PrototypeAppSys = false;
            MainWindow.UnknownModelMatch = false;
            MainWindow.HasParameterRead = false;

            MainWindow.bitmapGenPictureCalledFromParameterOverview = false;

            ConnectionStatus.Text = "";

            // Close device: connection, events, timers ...
            if (MainWindow.Device != null)
            {
                // Each step has its own empty catch, so a failure while stopping the timer still
                // lets the device close, and neither failure stops the page from showing.
                try
                {
                    MainWindow.thePresenter.myParaOver.connection_check_timer.Stop();
                }catch
                {
                }
                try
                {
                    MainWindow.Device.CloseConnection();
                    MainWindow.Device = null;
                }
                catch
                {
                }
            }


            // After a successful close MainWindow.Device is null here, so the load and
            // device-change boxes are hidden.
            UpdateVisibleGraphics();
            DynoAnimator.RunSlideFunction(this, -2000, 0, 800, "x", 7);
        }

        /// <summary>
        /// What boxes are visible according to the devices connection state etc.
        /// </summary>
        private void UpdateVisibleGraphics()
        {
            // Ethernet buttons - hide buttons not valid for current device
            Visibility ethernetVisibility = Visibility.Hidden;
            // The load and device-change options appear only for a connected device. The
            // standard-file button is enabled and fully opaque only when the report selector
            // matches perfectly; otherwise it is disabled and dimmed to 0.2.
            if (MainWindow.Device != null && MainWindow.Device.IsConnected)
            {
                this.LoadOptions.Visibility = Visibility.Visible;
                this.DeviceChangeOptions.Visibility = Visibility.Visible;

                MainWindow.lasy_reportSelector_init();

                if (MainWindow.reportSelector.IsLoadMatchPerfect())
                {
                    LoadStdFiles.IsEnabled = true;
                    LoadStdFiles.Opacity = 1;
                }
                else
                {
                    LoadStdFiles.IsEnabled = false;
                    LoadStdFiles.Opacity = 0.2;
                }

                // The portal buttons and their status rectangle are shown only when the connected
                // device reports Ethernet; in every other case they stay hidden.
                if (MainWindow.Device.DeviceHasEthernet)
                {
                    ethernetVisibility = Visibility.Visible;
                }
            }
            else
            {
                this.LoadOptions.Visibility = Visibility.Hidden;
                this.DeviceChangeOptions.Visibility = Visibility.Hidden;
            }

            this.btnActivatePortal.Visibility = ethernetVisibility;
            this.btnActivateEnspire.Visibility = ethernetVisibility;
            this.MyRectangle.Visibility = ethernetVisibility;


            // Outside ProductionMode the test button and port box are collapsed, so they take no
            // layout space.
            if (MainWindow.ProductionMode)
            {
                this.btnGotoTest.Visibility = Visibility.Visible;
                this.test_comport_no.Visibility = Visibility.Visible;
            }
            else
            {
                this.btnGotoTest.Visibility = Visibility.Collapsed;
                this.test_comport_no.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Starts an 800 ms slide to the right, then blocks the calling thread for 250 ms before
        /// setting the page hidden.
        /// </summary>
        public void Hide()
        {
            DynoAnimator.RunSlideFunction(this, 0, 2000, 800, "x", 7);
            System.Threading.Thread.Sleep(250);
            Visibility = Visibility.Hidden;
        }

        public bool IsSearchable()
        {
            return false;
        }

        public void Search(String searchstr)
        {
        }

        /// <summary>
        /// Reads an .ecl file into a new ECL_configuration and sets it as MainWindow.ECLDataModel.
        /// With a connected device, the model is loaded into the device and then compared: a hard
        /// mismatch discards the model and returns, and a soft one asks the user. Match flags
        /// stored in the file are merged afterwards, and the parameter overview opens with
        /// SkipInitialParameterRead set.
        /// </summary>
        private void OpenFileBtn_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Filter = "ECL|*.ecl";
            bool? result = dlg.ShowDialog();
            if (result != true)
            {
                return;
            }

            MainWindow.ECLDataModel = new ECL_configuration();
            MainWindow.ECLDataModel.ReadXml(dlg.FileName);

            if (MainWindow.Device != null)
            {
                if (MainWindow.Device.IsConnected)
                {
                    MainWindow.Device.LoadFromModel(MainWindow.ECLDataModel, false, true);
                    // Only the first DeviceInfo row of the file is used, both for the comparison
                    // and for the flags below.
                    ECL_configuration.DeviceInfoRow devRowFirst = MainWindow.ECLDataModel.DeviceInfo[0];

                    String app1 = MainWindow.Device.DeviceAppInfo;
                    String dev1 = MainWindow.Device.DeviceInfo;

                    String app2 = devRowFirst.AppInfo;
                    String dev2 = devRowFirst.DeviceInfo;

                    dev1 = dev1.Substring(0, dev1.IndexOf(" r"));    // skip version e.g. "[2210] r2033"
                    dev2 = dev2.Substring(0, dev2.IndexOf(" r"));

                    // Compare only database-number - not running version
                    if (app1.Substring(0, 4) != app2.Substring(0, 4))
                    {
                        string _message = "Applications:\r\n";
                        _message += app1.Substring(0, 4);
                        _message += " & ";
                        _message += app2.Substring(0, 4);
                        _message += "\r\ndon't match";
                        MessageBox.Show(
                                _message,
                                "Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning
                            );
                        MainWindow.ECLDataModel = null;
                        Trace.Instance.AddTraceLine(_message, TraceLevel.ALL);
                        return;
                    }

                    // The device check compares the first six characters of the trimmed device
                    // texts. Either prefix mismatch shows a warning, drops the loaded model and
                    // returns before navigation.
                    if (dev1.Substring(0, 6) != dev2.Substring(0, 6))
                    {
                        string _message = "Devices:\r\n";
                        _message += dev1.Substring(0, 6);
                        _message += " & ";
                        _message += dev2.Substring(0, 6);
                        _message += "\r\ndon't match";
                        MessageBox.Show(
                                _message,
                                "Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning
                            );
                        MainWindow.ECLDataModel = null;
                        Trace.Instance.AddTraceLine(_message, TraceLevel.ALL);
                        return;
                    }

                    // Past both prefix checks, any remaining difference in the full texts is left
                    // to the user. The default answer No discards the model, and Yes marks
                    // ImperfectModelMactch.
                    if (app1 != app2 || dev1 != dev2)
                    {
                        if (MessageBox.Show(
                                "File: " + dev2 + " " + app2 +
                                "\r\nDevice: " + dev1 + " " + app1 + "\r\n\r\n" +
                                "The file don't mach the ECL - ignore?",
                                "err",
                                MessageBoxButton.YesNo,
                                MessageBoxImage.Question,
                                MessageBoxResult.No
                            ) != MessageBoxResult.Yes
                        ) {
                            MainWindow.ECLDataModel = null;
                            return;
                        }

                        Trace.Instance.AddTraceLine("User accepts imperfect model!!! " + app1 + " <> " + app2 + " or " + dev1 + " <> " + dev2, TraceLevel.ALL);
                        MainWindow.ImperfectModelMactch = true;
                    }
                }
            }

            // Load file may also have imperfect model match flag (if loaded with previous imperfect device)
            if (!MainWindow.ImperfectModelMactch && MainWindow.ECLDataModel.DeviceInfo[0].ImperfectModelMatch != null)
            {
                // The file's flag is a string read with bool.Parse, which accepts "True" or
                // "false" in any letter case. A true value also sets UnknownModelMatch.
                MainWindow.ImperfectModelMactch = bool.Parse(MainWindow.ECLDataModel.DeviceInfo[0].ImperfectModelMatch);
                if (MainWindow.ImperfectModelMactch)
                {
                    MainWindow.UnknownModelMatch = true;    // Unknown
                }
            }
            // Load file may also have unknown model match flag
            if (!MainWindow.UnknownModelMatch && MainWindow.ECLDataModel.DeviceInfo[0].UnknownModelMatch != null)
            {
                // Runs only while UnknownModelMatch is still false, so a true value from the step
                // above is never overwritten by the file.
                MainWindow.UnknownModelMatch = bool.Parse(MainWindow.ECLDataModel.DeviceInfo[0].UnknownModelMatch);
            }

            // This point is also reached without a connected device; in that case no comparison
            // was made and only the file's own flags apply.
            MainWindow.SkipInitialParameterRead = true;
            MainWindow.thePresenter.NavigateTo(Pages.PARAMETER_OVERVIEW);
        }

        /// <summary>
        /// Only reports the loss and refreshes visibility, which hides the options as soon as
        /// IsConnected reads false. The device object itself stays in MainWindow.Device.
        /// </summary>
        private void ConnectionLost()
        {
            Trace.Instance.AddTraceLine("Connection, Connection lost", TraceLevel.NORMAL);

            ConnectionStatus.Text = "Connection lost";
            UpdateVisibleGraphics();
        }

        private void ModbusDevice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // EndUserLockChanged is accepted and ignored. Any IsConnected notification, in either
            // direction, is handled as a lost connection on the UI thread, since the event may
            // arrive from another thread.
            if (e.PropertyName == "EndUserLockChanged")
            {
           }
            else if (e.PropertyName == "IsConnected")
            {
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(delegate
                {
                    Trace.Instance.AddTraceLine("Connection, IsConnected changed - dispatch", TraceLevel.ALL);
                    ConnectionLost();
                } ));
                return;
            }
        }

        /// <summary>
        /// Loads the report selector for the current device and opens the parameter overview.
        /// Unlike OpenFileBtn_Click, it leaves SkipInitialParameterRead as it is.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            
            MainWindow.lasy_reportSelector_init();
            MainWindow.reportSelector.LoadECL();

            MainWindow.thePresenter.NavigateTo(Pages.PARAMETER_OVERVIEW);
        }

        private void btnLoadCustom_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.thePresenter.NavigateTo(Pages.SELECT_REPORT);
        }

        /// <summary>
        /// Restores the last used tab from ConnMode, which the connect handlers store as the tab
        /// index; byte.Parse accepts only 0 to 255. The model-match flags are reset, and then the
        /// auto connect without a port switch may be armed.
        /// </summary>
        private void TabLoaded(object sender, RoutedEventArgs e)
        {
            Trace.Instance.AddTraceLine("Conn Tab load", TraceLevel.ALL);

            int mode = byte.Parse(MainWindow.GetRegistryKey("ConnMode", "0"));
            this.ConnectTabCtrl.SelectedIndex = mode;

            MainWindow.ImperfectModelMactch = false;
            MainWindow.UnknownModelMatch = false;
            MainWindow.PrototypeAppSys = false;

            AutoPlayInitTabLoaded();

        }

        /// <summary>
        /// Refreshes the bitmap generator's image before it becomes visible, then slides it in from
        /// below.
        /// </summary>
        private void connectionLiveDev_Click(object sender, RoutedEventArgs e)
        {
            connection_theBitmapGen.UpdateImage();

            connection_theBitmapGen.Visibility = Visibility.Visible;

            DynoAnimator.RunSlideFunction(connection_theBitmapGen, 5000, 0, 500, "y", 7);
        }

        private void goto_test_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.thePresenter.NavigateTo(Pages.PRODUCT_SELECTOR);
        }

        /// <summary>
        /// The comparison with the stored name matters because language_selector_Loaded sets
        /// SelectedItem from the registry, which raises this event. An equal value returns without
        /// calling LanguageChanged again.
        /// </summary>
        private void language_selector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if( sender.GetType() != typeof(ComboBox))
                return;

            ComboBox theBox = (sender as ComboBox);

            Language_option selected = theBox.SelectedItem as Language_option;
            String oldValue = MainWindow.GetRegistryKey("Language", "");
            if (oldValue == selected.ResName)
            {
                return;
            }

            MainWindow.SetRegistryKey("Language", selected.ResName);
            Languages.Instance.LanguageChanged();
        }
        
        /// <summary>
        /// Generated on propertychanged event from class Languages. This will set various literals
        /// according to the current language.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Language_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the elements listed here get their text or tooltip replaced for the current
            // language, so a new translatable element has to be added to this array.
            FrameworkElement[] elements = {
                                            tl_tt_BtnConnectEthernet, tl_tt_BtnConnectCom,      // Tooltips on Ethernet and COM button
                                            tl_OpenFileBtn, tl_tt_OpenFileBtn,                  // text and tooltip of the button
                                            tl_LoadStdFiles, tl_tt_LoadStdFiles,
                                            tl_btnLoadCustom, tl_tt_btnLoadCustom,
                                            tl_tt_LiveDev
                                          };
            LanguageReplacer(elements);
        }

        /// <summary>
        /// Port enumeration is skipped while the Ethernet tab is selected. Errors while filling the
        /// list are swallowed so that loading the page is not interrupted.
        /// </summary>
        private void comport_combox_loaded(object sender, RoutedEventArgs e)
        {
            if (this.ConnectTabCtrl.SelectedIndex == 0) { return; }

            try
            {
                UpdateSerialList();
                AutoPlayInitComPort();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// The list is rebuilt every time the drop-down opens, so ports plugged in since the last
        /// look appear.
        /// </summary>
        private void comport_OnDropDownOpened(object sender, EventArgs e)
        {
            if (this.comport_combox.IsDropDownOpen)
            {
                UpdateSerialList();
                AutoPlayInitComPort();
            }
        }

        /// <summary>
        /// Port names from the last enumeration. They are compared, in order, with the next
        /// enumeration to decide whether the slower description lookup has to run again.
        /// </summary>
        private string [] last_port = null;
        /// <summary>
        /// Descriptions from the last successful GetCOMPortsInfo call, reused while the port names
        /// equal last_port.
        /// </summary>
        private List<COMPortInfo> last_comPort = new List<COMPortInfo>();
        /// <summary>
        /// Rebuilds the COM list in two groups. Ports with a description come first as "name
        /// description", followed by ports the OS lists without one, each group sorted by the
        /// number after the first three characters. The method then selects the item containing the
        /// stored ComPort value, or the first item.
        /// </summary>
        private void UpdateSerialList()
        {
            var sw = MainWindow.StopWatch.ElapsedMilliseconds;
            try
            {
                Trace.Instance.AddTraceLine("UpdateSerialList start, elapsed " + MainWindow.StopWatch.ElapsedMilliseconds, TraceLevel.ALL);
                comport_combox.Items.Clear();
                if (this.comport_combox.Items.Count == 0)
                {
                    string[] serialPortNames = System.IO.Ports.SerialPort.GetPortNames();

                    // lookup becomes 1 on the first call, or when the OS list differs from
                    // last_port in content or order; only then is GetCOMPortsInfo called.
                    int lookup = 0;

                    if( last_port != null)
                    {
                        // Port names changed since last lookup
                        if (!Enumerable.SequenceEqual<string>(serialPortNames, last_port))
                        {
                            lookup = 1;
                        }
                    }
                    else
                    {
                        lookup = 1;
                    }

                    last_port = new string[serialPortNames.Length];
                    serialPortNames.CopyTo(last_port, 0);

                    List<COMPortInfo> _comPort;
                    if (lookup > 0)
                    {
                        _comPort = new List<COMPortInfo>();
                        try
                        {
                            // If the lookup throws, the empty list stays and the cache is not
                            // replaced, so only bare port names are shown this time.
                            _comPort = COMPortInfo.GetCOMPortsInfo();
                            last_comPort = new List<COMPortInfo>(_comPort);
                        }
                        catch( Exception Ex)
                        {
                            Trace.Instance.AddTraceLine("ComPortsInfo exception " + Ex.Message, TraceLevel.ALL);
                        }
                    }
                    else
                    {
                        _comPort = last_comPort;
                    }

                    Trace.Instance.AddTraceLine("GetPortNames, elapsed " + MainWindow.StopWatch.ElapsedMilliseconds + "lookup: " + lookup, TraceLevel.ALL);
                    Trace.Instance.AddTraceLine("GetPortNames done, count " + serialPortNames.Count() + " , elapsed " + MainWindow.StopWatch.ElapsedMilliseconds, TraceLevel.ALL);

                    // Entries with an empty name are skipped. A name whose tail after three
                    // characters is not a number makes int.Parse throw, and the outer catch then
                    // ends the method.
                    foreach (COMPortInfo i in _comPort.Where(c => c.Name != "").OrderBy(c => int.Parse(c.Name.Substring(3))))
                    {
                        comport_combox.Items.Add(i.Name + " " + i.Description);
                        Trace.Instance.AddTraceLine(i.Name + " " + i.Description, TraceLevel.ALL);
                        // Remove this name, because we have now filled the list item with more information
                        if(serialPortNames.Contains(i.Name))
                        {
                            // Matched names are blanked in serialPortNames, so the second loop
                            // adds only ports that had no description. For example, with COM1
                            // described and COM2 not, the list reads "COM1 description", then
                            // "COM2".
                            for(int j = 0; j < (serialPortNames.Count()); j++)
                            {
                                if( serialPortNames[j] == i.Name )
                                    serialPortNames[j] = "";
                            }
                        }
                    }

                    // add & sort remaining OS port names
                    foreach (string port in serialPortNames.Where(c => c != "").OrderBy( c => int.Parse(c.Substring(3))))
                    {
                        if (port != "")
                        {
                            comport_combox.Items.Add(port);
                            Trace.Instance.AddTraceLine(port, TraceLevel.ALL);
                        }
                    }
                }

                // The stored value may be a bare number or the full item text saved by
                // BtnConnectCom_Click. A leading digit gets "COM" put in front, so "3" is searched
                // as "COM3".
                String registryValue = MainWindow.GetRegistryKey("ComPort", "1");
                if(Char.IsDigit(registryValue, 0))
                {
                    registryValue = "COM" + registryValue;
                }
                foreach (string s in comport_combox.Items)
                {
                    if (s.Contains(registryValue))
                    {
                        this.comport_combox.SelectedValue = s;
                        return;
                    }
                }
                // No item contains the stored value, so the first item is chosen.
                this.comport_combox.SelectedIndex = 0;

                return;
            }
            catch
            {
                return;
            }
            finally
            {
                // The trace reports the total time since start and, in parentheses, this call's
                // own duration, measured from the value read on entry.
                Trace.Instance.AddTraceLine("UpdateSerialList done, elapsed " + MainWindow.StopWatch.ElapsedMilliseconds + " (" + (MainWindow.StopWatch.ElapsedMilliseconds - sw) + ")", TraceLevel.ALL);
            }
        }

        /// <summary>
        /// Selects the item whose ResName equals the stored Language value, which defaults to
        /// Text_English. When nothing matches, the box keeps its current selection.
        /// </summary>
        private void language_selector_Loaded(object sender, RoutedEventArgs e)
        {
            if( sender.GetType() != typeof(ComboBox))
                return;

            Trace.Instance.AddTraceLine("Lan sel load", TraceLevel.ALL);

            ComboBox theBox = (sender as ComboBox);

            String initValue = MainWindow.GetRegistryKey("Language", "Text_English");    // "English" - full name in xml file, badly chosen name
            foreach ( Language_option s  in  theBox.Items)
            {
                if (s.ResName == initValue)
                {
                    theBox.SelectedItem = s;
                    return;
                }
            }
        }

        public void UserControl_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
 
        }
        /// <summary>
        /// Stores the typed production port number only when it parses as an integer; other text is
        /// ignored, and the key keeps its previous value.
        /// </summary>
        private void test_comport_noChanged(object sender, TextChangedEventArgs e)
        {
            if (test_comport_no.IsLoaded && test_comport_no.Text.Length > 0)
            {
                String comNumberStr = test_comport_no.Text;
                try
                {
                    int comNumber = Int32.Parse(comNumberStr);
                    MainWindow.SetRegistryKey("ProdSerialModbusAddr", comNumber.ToString());

                }
                catch
                {
                }
            }
        }

        private void btnAdvMbus_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.thePresenter.NavigateTo(Pages.ADV_M_BUS);
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            e.ToString();
        }

        /// <summary>
        /// The portal host depends on the current UI language: a language name containing danish or
        /// dansk, in any case, selects the first host, and every other language selects the second.
        /// </summary>
        private void connectionActivatePortal_Click(object sender, RoutedEventArgs e)
        {
            if (Languages.Instance.GetLanguage().ToLower().Contains("danish") || Languages.Instance.GetLanguage().ToLower().Contains("dansk"))
            {
                activatePortalServer("remote-dk.example");
            }
            else
            {
                activatePortalServer("remote.example");
            }
        }

        private void connectionActivateEnspire_Click(object sender, RoutedEventArgs e)
        {
            activatePortalServer("remote-alt.example");
        }

        /// <summary>
        /// Enrolls the connected device with the given host. It writes the host name into device
        /// parameters, switches enrollment on, then polls for a four-character code and shows it
        /// next to the device serial. Any exception, including one from a missing device, is only
        /// traced at ERROR level.
        /// </summary>
        private void activatePortalServer(string hostname)
        {
            Trace.Instance.AddTraceLine("Fast " + hostname + " enrollment", TraceLevel.DEBUG);

            try
            {
                 // PASSWORD code 0 (not active)
                MainWindow.Device.WriteSinglePnu(2160, 0);


                // The name fills 65 consecutive parameters starting at 2165, one character code
                // each. Positions past the end of the name, and any zero character, are written as
                // 32, the space code, so a 10-character name uses 2165 to 2174 and pads 2175 to
                // 2229.
                char[] enrolement = hostname.ToArray();

                for (int i = 0; i < 65; i++)
                {
                    short cs = 32;
                    if( i < enrolement.Length )
                    {
                        cs = (short) enrolement[i];
                    }
                    if(cs == 0)
                    {
                        cs = 32;
                    }
                    MainWindow.Device.WriteSinglePnu(2165 + i, cs);
                }

                // PASSWORD code 1 (active / Enroll)
                MainWindow.Device.WriteSinglePnu(2160, 1);
                // Assembly 0 (PDM Portal Connected)
                MainWindow.Device.WriteSinglePnu(258, 0);

                ((Storyboard)MyRectangle.Resources["PortalBlink"]).Begin(MyRectangle);

                String pw_str = "";
                ushort[] pw = null;
                // Polling runs through the dispatcher after a 750 ms pause. It reads four
                // parameters from 2230 every 250 ms for up to 3 seconds, stopping early once the
                // fourth value is not a space, and each value becomes one character of pw_str.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(delegate
                {
                    System.Threading.Thread.Sleep(750);

                    Stopwatch sw = new Stopwatch();
                    sw.Start();
                    while( sw.ElapsedMilliseconds < 3000 )
                    {
                        pw = MainWindow.Device.ReadMultiplePNU(2230, 4);
                        pw_str = "";
                        foreach (ushort u in pw)
                        {
                            pw_str += ((char)u).ToString();
                        }
                        if( (pw != null) && (pw.Length == 4) && (pw[3] != ' ') )
                        {
                            break;
                        }
                        System.Threading.Thread.Sleep(250);
                    }
                }));
                // The same test decides the status: a finished read shows the serial and the code,
                // and otherwise the user is told to read later.
                if ((pw != null) && (pw.Length == 4) && (pw[3] != ' '))
                {
                    txtPortalStatus.Text = MainWindow.Device.DeviceSerial + " : " + pw_str;
                }
                else
                {
                    txtPortalStatus.Text = "No password, try read later";
                }
            }
            catch (Exception Ex)
            {
                Trace.Instance.AddTraceLine("Fast " + hostname + " enrollment exception: " + Ex.Message, TraceLevel.ERROR);
            }
        
        }
    }
}
