/*
 * Runs the application's main window and holds static state that other pages read and write: the
 * current ModbusDevice, model-match flags shown as indicators, the report selector and shared
 * graph buffers. The constructor records the command line, hooks presenter key handlers, logs PC
 * details and reads production mode from the registry. It also starts a one-shot timer that, 30
 * seconds later, runs an update check on the UI thread. Registry helpers keep settings under the
 * current user, let command-line arguments override connection settings, and keep a 25-slot list
 * of recent IP addresses.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Data;

using System.Net;
using System.Text;
using System.Timers;
using System.IO;
using System.Management;

using Microsoft.Win32;

using DranoLix;
using DranoLix.ModbusCom;
using ECL.Communication.ModbusCom;
using ECL.Communication.RawLogConverter;
using System.Diagnostics;
using System.Windows.Documents;
using ECL.Communication;

using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;

namespace DalriNor
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Raised through SetAdvancedMode, so listeners learn when advanced mode is switched on or
        /// off.
        /// </summary>
        public delegate void onAdvancedModeChanged(bool mode);
        public event MainWindow.onAdvancedModeChanged AdvancedModeChanged;

        /// <summary>
        /// Started when the class is first used, so the elapsed times logged during start-up are
        /// measured from that moment.
        /// </summary>
        public static Stopwatch StopWatch = Stopwatch.StartNew();
        /// <summary>
        /// Points to the single live window once the constructor runs. Static setters use it to
        /// reach named controls and do nothing to the UI while it is null.
        /// </summary>
        public static MainWindow GWindow = null;
        
        private WindowLicense license_window = null;
        public static string ProductfilePath = "";
        public static List<String> test_command_list = new List<string>();
        /// <summary>
        /// Filled from Environment.GetCommandLineArgs, so element 0 is the program path. CmdLineArg
        /// returns null while this is unset.
        /// </summary>
        public static string[] startup_arguments = null;
        public static SelectReport reportSelector = null;
        
        /// <summary>
        /// Built in the constructor from machine, domain, user, OS and CPU. MakeLicense appends it
        /// to every license request.
        /// </summary>
        private static string user_info;
        /// <summary>
        /// Filled by checkforUpdate, and only with absolute http or https links, so Update_Click
        /// and Update_Click2 launch nothing else.
        /// </summary>
        private Uri homepage_link = null;
        private Uri direct_update_link = null;

        /// <summary>
        /// A System.Timers.Timer, so its Elapsed handler runs off the UI thread.
        /// </summary>
        private Timer check_for_update_timer;


        public static bool HasParameterRead = false;
        public static bool SkipInitialParameterRead = false;
        public static ModbusDevice _device;
        /// <summary>
        /// Assigning a device, including null, clears both parameter-read flags, so the next device
        /// starts with no parameter read on record.
        /// </summary>
        public static ModbusDevice Device 
        { 
            set { HasParameterRead = false; SkipInitialParameterRead = false; _device = value; } 
            get { return _device; } 
        } 

       
        private static string _device_description;
        public static string DeviceInfoDescription
        { 
            set { _device_description = value; } 
            get { return _device_description; } 
        }

        public static ECL_configuration ECLDataModel = null;

        public static PagePresenter thePresenter = null;
        private static bool _imperfectModelMactch = false;
        private static bool _prototype_app_or_sys = false;
        private static bool _unknownModelMatch = false;

        public static List<MemoryStream> graphList = new List<MemoryStream>();
        public static List<string> graphListType = new List<string>();
        public static bool graphLoaded = false;
        public static List<int> graphListWidth = new List<int>();
        public static bool prevPageWasReadLog = false;
        public static bool bitmapGenPictureCalledFromParameterOverview = false;
        public static ExtendedLogContainer globalLogContainer = new ExtendedLogContainer();

        private void MyPropertyChangedEventHandler(object sender)
        {
        }

        /// <summary>
        /// The setter stores the flag even with no window yet. The indicator only follows it once
        /// GWindow is set, and a true value is also logged as a warning.
        /// </summary>
        public static bool ImperfectModelMactch
        {
            get
            {
                return MainWindow._imperfectModelMactch;
            }

            set
            {
                MainWindow._imperfectModelMactch = value;

                if (GWindow != null)
                {
                    if (MainWindow._imperfectModelMactch)
                    {
                        GWindow.SignalImperfectMatch.Visibility = Visibility.Visible;
                        Trace.Instance.AddTraceLine("Imperfect Model match set", TraceLevel.WARNING);

                    }
                    else
                    {
                        GWindow.SignalImperfectMatch.Visibility = Visibility.Hidden;
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as ImperfectModelMactch, driving the SignalPrototypeAppSys indicator.
        /// </summary>
        public static bool PrototypeAppSys
        {
            get
            {
                return MainWindow._prototype_app_or_sys;
            }

            set
            {
                MainWindow._prototype_app_or_sys = value;

                if (GWindow != null)
                {
                    if (MainWindow._prototype_app_or_sys)
                    {
                        GWindow.SignalPrototypeAppSys.Visibility = Visibility.Visible;
                        Trace.Instance.AddTraceLine("Prototype App or Sys set", TraceLevel.WARNING);

                    }
                    else
                    {
                        GWindow.SignalPrototypeAppSys.Visibility = Visibility.Hidden;
                    }
                }
            }
        }
       
        /// <summary>
        /// Same pattern again, driving the SignalUnknownMatch indicator.
        /// </summary>
        public static bool UnknownModelMatch
        {
            get
            {
                return MainWindow._unknownModelMatch;
            }

            set
            {
                MainWindow._unknownModelMatch = value;

                if (GWindow != null)
                {
                    if (MainWindow._unknownModelMatch)
                    {
                        GWindow.SignalUnknownMatch.Visibility = Visibility.Visible;
                        Trace.Instance.AddTraceLine("Unknown Model match set", TraceLevel.WARNING);

                    }
                    else
                    {
                        GWindow.SignalUnknownMatch.Visibility = Visibility.Hidden;
                    }
                }
            }
        }

        public string DisplayVersion
        {
            get
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format("{0}.{1}.{2}.{3}", version.Major, version.Minor, version.Build, version.Revision);
            }
        }


        private static bool _demo = true;

        /// <summary>
        /// The setter uses GWindow with no null check, so it must only be set after the constructor
        /// has assigned GWindow, as the constructor itself does.
        /// </summary>
        public static Boolean Demo
        {
            get { return _demo; }
            set
            {
                _demo = value;

                if (_demo)
                {
                    GWindow.demoText.Visibility = Visibility.Visible;
                }
                else
                {
                    GWindow.demoText.Visibility = Visibility.Hidden;
                }
            }
        }

        private static bool _pro_license_maker = false;
        public static bool ProLicenceMaker
        {
            get { return _pro_license_maker; }
            set
            {
                _pro_license_maker = value;
            }
        }

        public static bool ProductionMode { get; set; }


        /// <summary>
        /// Creates the selector once. The constructor already assigns Presenter.reportselector, so
        /// this only builds one when that was null.
        /// </summary>
        public static void lasy_reportSelector_init()
        {
            if (reportSelector == null)
            {
                reportSelector = new SelectReport();
                reportSelector.InitializeComponent();
            }
        }

        
        private static string cpuInfo = "Note, No CPU information from PC";

        /// <summary>
        /// Queries WMI for each processor's ProcessorId. With several processors the last one read
        /// wins, and with none the result is "". WMI errors propagate to the caller.
        /// </summary>
        public static string GetProcessorID()
        {
            string id = "";

            ManagementObjectSearcher mbs = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            ManagementObjectCollection mbsList = mbs.Get();

            foreach (ManagementObject mo in mbsList)
            {
                id = (string)mo["ProcessorId"];
            }


            return id;
        }


        public MainWindow()
        {
            try
            {
                // Read before InitializeComponent so that CmdLineArg works for any code that runs
                // during component setup. A failure here leaves startup_arguments null.
                startup_arguments = Environment.GetCommandLineArgs();
                Trace.Instance.AddTraceLine("GetCommandLineArgs: " + String.Join(", ", startup_arguments));
            }
            catch
            {
            
            }

            InitializeComponent();
            // GWindow must be set before any static setter that touches controls, such as Demo
            // below.
            MainWindow.GWindow = this;
            DataContext = this;
            MainWindow.thePresenter = Presenter;
            MainWindow.reportSelector = Presenter.reportselector;

            // set some keyboard shortcuts
            this.PreviewKeyUp += new KeyEventHandler(Presenter.UserControl_PreviewKeyUp);
            // The window's PreviewKeyUp is shared by several presenter children, and each of them
            // receives every key release.
            this.PreviewKeyUp += new KeyEventHandler(MainWindow.thePresenter.connection1.connection_theBitmapGen.UserControl_PreviewKeyUp);
            this.PreviewKeyUp += new KeyEventHandler(MainWindow.thePresenter.myParaOver.theBitmapGen.UserControl_PreviewKeyUp);

            this.PreviewKeyDown += new KeyEventHandler(Presenter.productselector.UserControl_PreviewKeyDown);


            user_info = "PC: " + Environment.MachineName + 
                        " Domain: " + Environment.UserDomainName +
                        " User: " + Environment.UserName +
                        " OS: " + Environment.OSVersion;

            Trace.Instance.AddTraceLine("Find sys info, elapsed: " + StopWatch.ElapsedMilliseconds);

            try
            {
                // When WMI fails, cpuInfo keeps its note text, the CPU part is left out of
                // user_info, and only the message is logged.
                cpuInfo = GetProcessorID();
                user_info = user_info + " CPU: " + cpuInfo;
           }
           catch (Exception e)
           {
               string m = e.Message;
               Trace.Instance.AddTraceLine("CPU & License catch: " + m);
        
           }

            string reg_own = "";
            try
            {
                // Reads the Windows registered owner from the local machine hive for the log. A
                // missing key or value leaves it "".
                reg_own = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion").GetValue("RegisteredOwner") as string;
                if (reg_own == null)
                {
                    reg_own = "";
                }
            }
            catch
            {
            }
            Trace.Instance.AddTraceLine(reg_own);

            Trace.Instance.AddTraceLine("Version " + DisplayVersion);
            Trace.Instance.AddTraceLine(user_info);
            Trace.Instance.AddTraceLine("RegisteredOwner " + reg_own);

            // Safe here only because GWindow was assigned above; the setter hides the demo text.
            MainWindow.Demo = false;

            Trace.Instance.AddTraceLine("Sys info, elapsed: " + StopWatch.ElapsedMilliseconds);
            Trace.Instance.AddTraceLine("App path: " + AppDomain.CurrentDomain.BaseDirectory);

            // GetRegistryKey returns "" when the value is absent, so ToLower cannot fail. Any
            // value containing "true", in any case, turns on production mode and opens the product
            // selector.
            String prod_reg_value = GetRegistryKey("ProductionMode");
          
            if (prod_reg_value.ToLower().Contains("true"))
            {
                MainWindow.ProductionMode = true;

                MainWindow.thePresenter.NavigateTo(Pages.PRODUCT_SELECTOR);
             
            }
            else
            {
                MainWindow.ProductionMode = false;
            }


            // One-shot because AutoReset is false: the update check runs once, about 30 seconds
            // after start-up.
            check_for_update_timer = new Timer(30000);
            check_for_update_timer.Elapsed += Check_for_update_handler;
            check_for_update_timer.AutoReset = false;
            check_for_update_timer.Enabled = true;

            Trace.Instance.AddTraceLine("Main startup end, elapsed: " + StopWatch.ElapsedMilliseconds);

            // The designer stops here so it does not subscribe to language changes.
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                return;
            Languages.Instance.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(Language_PropertyChanged);
            // Applies the current language at once. The handler ignores its arguments, so nulls
            // are fine.
            Language_PropertyChanged(null, null);

        }

        private void Check_for_update_handler(object sender, ElapsedEventArgs e)
        {
            // Stopping is redundant with AutoReset false but makes sure no second check follows.
            check_for_update_timer.Stop();

            Trace.Instance.AddTraceLine("Update check start");

            // Invoke the UI on the UI thread
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, new Action(
               delegate()
               {
                   Trace.Instance.AddTraceLine("Update check start - dispatched");
                   checkforUpdate();
                   Trace.Instance.AddTraceLine("Update check start - ended");
               }
               ));
        }


        /// <summary>
        /// Prefixes the request with a fixed header and the PC details, then encrypts it. The raw
        /// request is written after a CRLF, and the result goes to license_gen\license_name under
        /// the program folder. It returns the file path, or "Error".
        /// </summary>
        public static string MakeLicense(string license_request_string, string license_name)
        {
            string b = license_request_string;
            string license_request = "ECL7 ECL Tool license v1 " + b;
            license_request = license_request + "\r\n" + "License Autor: " + user_info;
            // The "Pro License Maker" text is removed unless ProLicenceMaker is set, so ordinary
            // users cannot request that feature.
            if (license_request.Contains("Pro License Maker") && !MainWindow.ProLicenceMaker)
            {
                license_request = license_request.Replace("Pro License Maker", "");
            }

            LicenseCrypto crypt = new LicenseCrypto();
            string encrpt = crypt.Encrypt(license_request);
            encrpt = encrpt + "\r\n" + b;

            string fPath = AppDomain.CurrentDomain.BaseDirectory + "license_gen";
            try
            {
                // If creating the folder or writing the file fails, the exception is swallowed and
                // the File.Exists check below decides the result. A file left from an earlier run
                // still yields its path.
                if (!Directory.Exists(fPath))
                {
                    Directory.CreateDirectory(fPath);
                }

                fPath = fPath + "\\" + license_name;
                using (StreamWriter sw = new StreamWriter(fPath, false))
                {
                    sw.Write(encrpt);
                }
            }
            catch
            {
            }

            if (File.Exists(fPath))
            {
                return fPath;
            }

            return "Error";
            
        }

        /// <summary>
        /// Tries each version site in turn. The first site that reports a newer version shows
        /// UpdateText and ends the loop; otherwise every site is tried. Returns homepage_link,
        /// which may be null or left from an earlier call.
        /// </summary>
        public Uri checkforUpdate()
        {
            UpdateText.Visibility = Visibility.Hidden;

            Uri publicDorreviaLink = new Uri("https://files.vendor.example/download/Heating/Software/ECL/ECL_Tool_version.txt");
            Uri repositoryDorreviaLink = new Uri("https://repository.vendor.example/tools/ecltool/ECL_Tool_version.txt");

            Uri[] sites_to_try = { publicDorreviaLink, repositoryDorreviaLink };

            // try to get hold of version information
            try
            {
                foreach (Uri site in sites_to_try)
                {
                    // A fresh buffer per site, so text from a failed site never mixes with the
                    // next one.
                    StringBuilder tmp = new StringBuilder("", 500);
                    // A site that cannot be reached or times out after 10 seconds is logged and
                    // skipped. Errors raised later in the loop go to the outer catch and end the
                    // whole check.
                    try
                    {
                        WebRequest wrq = WebRequest.Create(site);
                        wrq.Timeout = 10000;
                        StreamReader sr = new StreamReader(wrq.GetResponse().GetResponseStream());
                        tmp.Append(sr.ReadToEnd());
                    }
                    catch (System.Exception exp)
                    {
                        Trace.Instance.AddTraceLine("Site: " + site + " not reachable, update check failed, " + exp.Message);
                        continue;
                    }

                    // The response is read as CRLF-separated lines of key:=value. Empty lines are
                    // dropped, and when a key repeats, the last occurrence wins.
                    String[] br_sep = tmp.ToString().Split(new String[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                    string current_tool_ver = "";

                    foreach (string s_b in br_sep)
                    {
                        if (s_b.Contains("Version:="))
                        {
                            current_tool_ver = s_b.Substring("Version:=".Length).Replace("\r\n", "");
                        }

                        if (s_b.Contains("HomePage:="))
                        {
                            string tmp_d = s_b.Substring("HomePage:=".Length);
                            tmp_d = tmp_d.Replace("\r\n", "");
                            // A malformed link makes the Uri constructor throw, which the outer
                            // catch turns into a failed check. A link that is not http or https is
                            // ignored.
                            Uri parsed_link = new Uri(tmp_d);
                            if (IsWebLink(parsed_link))
                            {
                                homepage_link = parsed_link;
                            }
                        }

                        if (s_b.Contains("InstallerZipLink:="))
                        {
                            string tmp_d = s_b.Substring("InstallerZipLink:=".Length);
                            tmp_d = tmp_d.Replace("\r\n", "");
                            Uri parsed_link = new Uri(tmp_d);
                            if (IsWebLink(parsed_link))
                            {
                                direct_update_link = parsed_link;
                            }
                        }


                    }

                    if (current_tool_ver != "")
                    {

                        Version VersionNumber = Assembly.GetExecutingAssembly().GetName().Version;
                        int[] localVersion = { VersionNumber.Major, VersionNumber.Minor, VersionNumber.Build, VersionNumber.Revision };

                        string[] versionNumberSplit = current_tool_ver.Split(new Char[] { '.' });
                        int noNumbers = versionNumberSplit.Count();
                        int[] remoteVersion = new int[4];
                        for (int i = 0; i < noNumbers; i++)
                        {
                            remoteVersion[i] = Int32.Parse(versionNumberSplit[i]);
                        }

                        bool updateAvailable = false;
                        // Compares part by part from Major down. The first part that differs
                        // decides, and equal versions leave updateAvailable false.
                        for (int i = 0; i < localVersion.Count(); i++)
                        {
                            if (localVersion[i] > remoteVersion[i])
                            {
                                break;
                            }
                            if (localVersion[i] < remoteVersion[i])
                            {
                                updateAvailable = true;
                                break;
                            }
                        }
                        Trace.Instance.AddTraceLine("Update check, site: " + site + " remote version: " + String.Join(".", versionNumberSplit) + " update available: " + updateAvailable);

                        if (updateAvailable == true)
                        {
                            UpdateText.Visibility = Visibility.Visible;
                            // The tooltip shows the remote version and, when an installer link was
                            // parsed, its address on a second line.
                            UpdateText.ToolTip = "New update available, version " + current_tool_ver + "\r" + (direct_update_link != null ? direct_update_link.AbsoluteUri : "");
                            break;
                        }
                    }
                }

            }
            catch (System.Exception exp)
            {
                Trace.Instance.AddTraceLine("Update check failed, " + exp.Message);
            }

            return homepage_link;
        }

        /// <summary>
        /// Looks up each element's text by its Name and applies it only to exact TextBlock or
        /// ToolTip types, so derived controls are left unchanged. A lookup that returns "" or the
        /// name itself is skipped.
        /// </summary>
        private void LanguageReplacer(FrameworkElement[] ui_elements)
        {
            foreach (FrameworkElement ui_elem in ui_elements)
            {
                string ui_name = ui_elem.Name;
                string expression = Languages.Instance.getTool_text(ui_name);
                if ("" != expression)
                {
                    if (expression != ui_name)
                    {
                        if (ui_elem.GetType() == typeof(TextBlock))
                        {
                            (ui_elem as TextBlock).Text = expression;

                        }
                        else if (ui_elem.GetType() == typeof(ToolTip))
                        {
                            (ui_elem as ToolTip).Content = expression;
                        }
                    }
                }
            }
        }


        public void RecursiveLanguageReplacer( DependencyObject dp)
        {
        }


        /// <summary>
        /// Only tl_tt_HelpInfo is translated here. It runs once at construction and again on every
        /// language PropertyChanged.
        /// </summary>
        void Language_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            FrameworkElement[] ui_elements ={tl_tt_HelpInfo};
            LanguageReplacer(ui_elements);
        }



        /// <summary>
        /// Checking for null avoids a NullReferenceException when nobody has subscribed.
        /// </summary>
        public void SetAdvancedMode(bool mode)
        {
            if (AdvancedModeChanged != null)
            {
                AdvancedModeChanged(mode);
            }
        }

      

        /// <summary>
        /// Shuts down in order: license window, connection-check timer, device connection, then the
        /// window. Each step has its own try, so one failure does not stop the window from closing.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Trace.Instance.AddTraceLine("User closed tool");
            if (license_window != null)
            {
                try
                {
                    license_window.Close();
                }
                catch
                {
                }
            }

            try
            {
                if (Device != null)
                {
                    try
                   {
                        MainWindow.thePresenter.myParaOver.connection_check_timer.Stop();
                        
                   }
                    catch
                    {
                    }
                    
                    try
                    {
                        Device.CloseConnection();
                        // Going through the Device setter also clears both parameter-read flags.
                        Device = null;
                    }
                    catch
                    {
                    }
                    
                }

                this.Close();
             }
            catch
            {
            }
        }

        /// <summary>
        /// Toggles between maximized and normal.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (this.WindowState == System.Windows.WindowState.Maximized)
            {
                this.WindowState = System.Windows.WindowState.Normal;
            }
            else
            {
                this.WindowState = System.Windows.WindowState.Maximized;
            }
        }

        /// <summary>
        /// Opens the default mail handler with a prefilled license request. "%0d%0a" is a
        /// URL-encoded CRLF, used because the body travels inside a mailto URI. Any failure, such
        /// as no mail handler, is swallowed.
        /// </summary>
        private void RequestLicense()
        {
            try
            {
                // Invoke the UI on the UI thread
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(
                   delegate()
                   {
                       string crlf = "%0d%0a";

                       string msg = "Send this mail to your local Dorrevia District Energy representative  and request an ECL Tool license" + crlf + crlf;
                       msg = msg + "Do not change the information below:" + crlf;
                       msg = msg + "ECL Tool Version " + DisplayVersion + crlf;
                       msg = msg + "PC: " + Environment.MachineName +
                       " Domain: " + Environment.UserDomainName +
                       " User: " + Environment.UserName +
                       " OS: " + Environment.OSVersion + " CPU: " + cpuInfo;

                       System.Diagnostics.Process proc = new System.Diagnostics.Process();
                       string fileName = "mailto:?subject=ECL Tool, license request&body=" + msg;
                       proc.StartInfo.FileName = fileName;
                       proc.StartInfo.UseShellExecute = true;
                       proc.Start();
                   }
                   ));


            }
            catch (System.Exception)
            {
            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // Each click opens a new window, and only the latest is remembered for closing in
            // Button_Click_1.
            license_window = new WindowLicense();
            license_window.Show();
        }

        /// <summary>
        /// Pushes the focused TextBox's pending text into its binding source right away. This lets
        /// callers validate a value whose box has not yet lost focus. Read-only and disabled boxes
        /// are skipped.
        /// </summary>
        public static void ForceDataValidation()
        {
            TextBox focusTbox = Keyboard.FocusedElement as TextBox; 
            if (focusTbox != null)
            {
                // force databinding to update
                BindingExpression binding = focusTbox.GetBindingExpression(TextBox.TextProperty);
                if ((binding != null) && (!focusTbox.IsReadOnly) && (focusTbox.IsEnabled))
                {
                    binding.UpdateSource();
                }
            }

        }



        public static string CmdLineArg(string key)
        {
            if (startup_arguments == null)
            {
                return null;
            }

            foreach (string s in startup_arguments)
            {
                if (s.Contains(key))
                {
                    return s.Substring(s.IndexOf('=') + 1);
                }
            }
            return null;
        }

        private void searchText_KeyDown(object sender, KeyEventArgs e)
        {

        }


       

        /// <summary>
        /// Reads a string from HKCU Software\ECL_Tool, creating the key if needed. When the value
        /// is absent and a non-empty default is given, the default is stored first. An absent value
        /// then throws at ToString and is caught, so the default is returned.
        /// </summary>
        public static string GetRegistryKey(string reg, string defaultvalue = "")
        {
            string val = defaultvalue;

            try
            {
                Microsoft.Win32.RegistryKey reading = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\ECL_Tool", true);

                if (reading == null)
                {
                    reading = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\ECL_Tool");
                }

                object temp_val = reading.GetValue(reg);
                if ((temp_val == null) && (defaultvalue != ""))
                {
                    reading.SetValue(reg, defaultvalue, RegistryValueKind.String);
                }
                reading.Close();
                val = temp_val.ToString();
            }
            catch
            {
            }

            //cmd line arguments getting overruled
            if (reg.Contains("ConnMode")) 
            {
                string cmd_ip = CmdLineArg("/IP=");
                string cmd_com = CmdLineArg("/ComPort=");

                if (cmd_ip != null)
                {
                    // Either argument forces the connection mode: "0" for IP and "1" for serial,
                    // with IP taking priority when both are given.
                    val = "0"; //ip modbus
                }
                else if (cmd_com != null)
                {
                    val = "1"; //serial modbus
                }
            }
            else if ((reg.Contains("IP")) && (!reg.Contains("MRU")))
            {
                string cmd_ip = CmdLineArg("/IP=");
                if (cmd_ip != null)
                {
                    val = cmd_ip; //ip modbus
                }
            }
            else if (reg.Contains("ComPort"))
            {
                string cmd_com = CmdLineArg("/ComPort=");
                if (cmd_com != null)
                {
                    val = cmd_com;
                }
            }
            else if (reg.Contains("SerialModbusAddr"))
            {
                 string cmd_addr = CmdLineArg("/Address=");
                 if (cmd_addr != null)
                 {
                     val = cmd_addr;
                 }
            }
            else if (reg.Contains("Port"))
            {
                string cmd_port = CmdLineArg("/Port=");
                if (cmd_port != null)
                {
                    val = cmd_port; //IP
                }
            }
            return val;
        }


        /// <summary>
        /// Opens or creates the same HKCU key as GetRegistryKey and stores the value as a string.
        /// Errors are swallowed, so a failed write leaves the old value.
        /// </summary>
        public static void SetRegistryKey(string key, string value)
        {
            try
            {
                Microsoft.Win32.RegistryKey reading = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\ECL_Tool", true);

                if (reading == null)
                {
                    reading = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\ECL_Tool");
                }
               
                reading.SetValue(key, value);
                reading.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Keeps up to 25 addresses in IP_MRU_0 to IP_MRU_24. A known address moves up one slot by
        /// swapping with its neighbour; an address already in slot 0 stays. A new address shifts
        /// every entry down, drops slot 24 and takes slot 0. For example, adding X to [A, B] gives
        /// [X, A, B].
        /// </summary>
        public static void AddRegistryIP_MRU(string ip_port_adr)
        {
            int max_mru = 25;

            for (int i = 0; i < max_mru; i++)
            {
                string mru_adr = GetRegistryKey("IP_MRU_" + i, "");
                if (ip_port_adr == mru_adr)
                {
                    if (i > 0)
                    {
                        SetRegistryKey("IP_MRU_" + i, GetRegistryKey("IP_MRU_" + (i - 1), ""));
                        SetRegistryKey("IP_MRU_" + (i-1), ip_port_adr);
                    }
                    return;
                }
            }

            //if not found, place as first
            for (int i = max_mru-1; i > 0 ; i--)
            {
                SetRegistryKey("IP_MRU_" + i, GetRegistryKey("IP_MRU_" + (i - 1), ""));
            }
            SetRegistryKey("IP_MRU_" + 0, ip_port_adr);
        }

        /// <summary>
        /// Returns the stored addresses in slot order, skipping empty slots, so an empty registry
        /// gives an empty array.
        /// </summary>
        public static string[] GetRegistryIP_MRU()
        {
            List<string>MRU = new List<string>();

            int max_mru = 25;

            for (int i = 0; i < max_mru; i++)
            {
                String mru_adr = GetRegistryKey("IP_MRU_" + i, "");
                if (mru_adr != "")
                {
                    MRU.Add(mru_adr);
                }
            }


            return MRU.ToArray();
        }


        /// <summary>
        /// Opens the instruction PDF from the program folder with its associated viewer. A missing
        /// file or viewer is logged as an error.
        /// </summary>
        public static void showHelp()
        {
            try
            {
                Process open_pdf;
                open_pdf = new Process();
                open_pdf.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "ECL Tool instruction.pdf";
                open_pdf.StartInfo.UseShellExecute = true;
                open_pdf.Start();
            }
            catch (System.Exception exp)
            {
                Trace.Instance.AddTraceLine("Help file not found, " + exp.Message, TraceLevel.ERROR);
            }
        }
        /// <summary>
        /// F1 on key release opens the help PDF.
        /// </summary>
        private void MainWindowPreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                showHelp();
            }
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {


        }

        /// <summary>
        /// DragMove throws unless the left mouse button is pressed, so other buttons end in the
        /// empty catch.
        /// </summary>
        private void Grid_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            try
            {
                // Begin dragging the window
                this.DragMove();
            }
            catch
            {
            }
        }

        private void Button_Click_3(object sender, System.Windows.RoutedEventArgs e)
        {
            RequestLicense();
        }

        /// <summary>
        /// Accepts only absolute http or https URIs, so shell execution never opens file paths or
        /// other schemes taken from the version file.
        /// </summary>
        private static bool IsWebLink(Uri link)
        {
            return link != null && link.IsAbsoluteUri &&
                   (link.Scheme == Uri.UriSchemeHttp || link.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Opens the homepage link found by the last update check, if there is one.
        /// </summary>
        private void Update_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (IsWebLink(homepage_link))
                {
                    Process.Start(new ProcessStartInfo(homepage_link.AbsoluteUri) { UseShellExecute = true });
                }
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Opens the installer link from the update check, which is the same address the UpdateText
        /// tooltip shows.
        /// </summary>
        private void Update_Click2(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                if (IsWebLink(direct_update_link))
                {
                    Process.Start(new ProcessStartInfo(direct_update_link.AbsoluteUri) { UseShellExecute = true });
                }
            }
            catch 
            {
            }
        }



    } // class mainwindow: Window
}
