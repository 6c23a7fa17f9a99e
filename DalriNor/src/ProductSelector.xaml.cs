/*
 * Lets the user browse a folder tree of production setups and pick a configuration file to test.
 * The base folder comes from a registry value, and browsing state lives in currentfilePath plus a
 * back stack of earlier folders. rebuild_products_list lists the visible subfolders and the
 * parsable .ecl files of the current folder, then replaces products_list only when the result
 * differs. Double-clicking a folder enters it and double-clicking a file opens the product test
 * page. Holding Ctrl reveals a button whose double-click changes the base folder, which resets all
 * browsing state. OutputItemType is a separate bindable item with a name, an integer value and an
 * image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ECL.Communication.ModbusCom;
using DranoLix;
using System.ComponentModel;
namespace DalriNor
{
    /// <summary>
    /// Only IValue and ImageSource raise PropertyChanged; the other properties change silently. The
    /// constructor copies the same string into Name and LocalName, and its "Created" notification
    /// can reach no handler because none can subscribe before construction ends.
    /// </summary>
    public class OutputItemType : INotifyPropertyChanged
    {
        public string Name { get; set; }
        public string LocalName { get; set; }
        public DranoLix.Datapoint datapoint { get; set; }
        private int _Value { get; set; }
        public int IValue
        {
            get { return _Value; }
            set { _Value = value;
                RaiseChangedEvent("IValue"); }
        }
        public OutputItemType(string _name)
        {
            Name = _name;
            LocalName= _name;
            RaiseChangedEvent("Created");
        }
        private System.Windows.Media.ImageSource _ImageSource;
        public System.Windows.Media.ImageSource ImageSource
        {
            get { return _ImageSource; }
            set { _ImageSource = value; RaiseChangedEvent("ImageSource"); }
        }
        public int Id { get; set; }
        /// <summary>
        /// Output type
        /// </summary>
        public string OutputType { get; set; }

        private void RaiseChangedEvent(string property)
        {
            if (PropertyChanged != null)
            {
                var e = new PropertyChangedEventArgs(property);
                PropertyChanged(this, e);
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
    public partial class ProductSelector : ECLUSerControl, IPage, INotifyPropertyChanged
    {
        /// <summary>
        /// Back stack of folders entered by double-click; the last entry is where Back or Backspace
        /// returns to.
        /// </summary>
        public List<string> browserReturnPath = new List<string>();
        /// <summary>
        /// An empty value means "use ProductionDirBase", and rebuild_products_list fills it in.
        /// </summary>
        private string currentfilePath = "";
        /// <summary>
        /// Cache for ProductionDirBase; while empty, the getter reads the registry again.
        /// </summary>
        string _ProductionDirBase = "";
        private List<_product_item> _products_list = new List<_product_item>();

        /// <summary>
        /// Only assignment raises the notification; Clear on the list does not. Callers clear
        /// before rebuilding so that the rebuild sees an empty list and always assigns a new one.
        /// </summary>
        public List<_product_item> products_list 
        { 
            get { return _products_list;} 
            set{ _products_list=value;
            NotifyPropertyChanged("products_list");} }

        public event PropertyChangedEventHandler PropertyChanged;

        public ProductSelector()
        {
            this.InitializeComponent();
        }
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(info));
        }
        /// <summary>
        /// Read from the registry on every access with a default of "150"; Int32.Parse throws if
        /// the stored text is not a number.
        /// </summary>
        public int ProductSelectorFolderWidth
        {
            get { 
                    return Int32.Parse(MainWindow.GetRegistryKey("ProductSelectorFolderWidth","150"));
            }
        }
        /// <summary>
        /// Same pattern as the folder width, with a default of "200" for file items.
        /// </summary>
        public static int ProductSelectorItemWidth
        {
            get
            {
                return Int32.Parse(MainWindow.GetRegistryKey("ProtocdSelectorItemWidth", "200"));
            }
        }
        /// <summary>
        /// The getter resolves the registry value first, then the ProductionSetups folder under the
        /// application base directory. The setter stores the new value, writes it to the registry,
        /// clears the back stack and the list, and rebuilds from the new root.
        /// </summary>
        public string ProductionDirBase
        {
            get {
                if (_ProductionDirBase == "")
                { _ProductionDirBase = MainWindow.GetRegistryKey("ProductionSetupPath", ""); }
                if (_ProductionDirBase == "")
                    _ProductionDirBase = AppDomain.CurrentDomain.BaseDirectory + "\\ProductionSetups";
                return _ProductionDirBase;
                ;}
            set {
                _ProductionDirBase = value; NotifyPropertyChanged("ProductionDirBase");
                MainWindow.SetRegistryKey("ProductionSetupPath", _ProductionDirBase);
                currentfilePath = ""; browserReturnPath.Clear(); products_list.Clear(); rebuild_products_list(); }
        }

        /// <summary> 
        /// Is url an absolute uri
        /// </summary> 
        public static bool IsAbsoluteUrl(string url)
        { 
            // For example, "icons/a.png" gives false and "C:\x\a.png" gives true, because a rooted
            // Windows path parses as an absolute file URI.
            Uri result; return Uri.TryCreate(url, UriKind.Absolute, out result); 
        }


        /// <summary>
        /// Builds a fresh list for currentfilePath, with folders first and then files, and swaps it
        /// in only when it differs from the shown list.
        /// </summary>
        private void rebuild_products_list()
        {
            if (currentfilePath == "")
                currentfilePath = ProductionDirBase;
            // Back is shown only while there is a folder to return to.
            if (browserReturnPath != null && browserReturnPath.Count > 0)
                BackButton.Visibility = Visibility.Visible;
            else
                BackButton.Visibility = Visibility.Hidden;
            
            string filePath = currentfilePath;
            // A missing folder leaves the current list as it is.
            if (!Directory.Exists(filePath))
            {
                MessageBox.Show("No production files found in path:\r"+filePath, "Error", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Subfolders come in file system order, while the later file loop is sorted by name
            // and still includes directories, which the extension test drops.
            string[] directories = Directory.GetDirectories(filePath, "*");
            //Set the directory that is to be browsed.  
            DirectoryInfo DirInfo = new DirectoryInfo(filePath);
            //Use LINQ to sort the results retrieved.  
            var myfile = from f in DirInfo.GetFileSystemInfos()
                         orderby f.Name
                         select f;
            // The counter increases only for hidden entries and for files actually added, so the
            // file loop stops after 101 of them; skipped non-ecl and unreadable files don't count.
            int counter = 0;
            List<_product_item> tmp_product_list = new List<_product_item>();
            foreach (var directory in directories)
            {
                _product_item tmp_product_item = new _product_item();
                DirectoryInfo dinfo = new DirectoryInfo(directory);
                if ((dinfo.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    // A null Name marks a folder item, which shows FolderName instead.
                    tmp_product_item.Name = null;
                    tmp_product_item.FolderName = dinfo.Name;
                    tmp_product_item.FullName = directory;
                    System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                    image.Width = ProductSelectorFolderWidth;
                    BitmapImage logo = new BitmapImage();
                    logo.BeginInit();
                    // A folder "Pumps" uses "Pumps\Pumps.png" inside itself as its icon when that
                    // file exists, and the packed Folder.png otherwise.
                    string icon_fullname = directory + "\\" + dinfo.Name + ".png";
                    if (File.Exists(icon_fullname))
                    {
                        logo.UriSource = new Uri(icon_fullname);
                    }
                    else
                    {
                        logo.UriSource = new Uri("pack://application:,,,/Images/Folder.png");
                    }
                    // Decoding at 300 pixels wide keeps memory down; it must be set between
                    // BeginInit and EndInit.
                    logo.DecodePixelWidth = 300;
                    logo.EndInit();
                    image.Source = logo;
                    tmp_product_item.IconUri = image;
                    tmp_product_list.Add(tmp_product_item);
                }
            }
            foreach (var i in myfile)
            {
                if ((i.Attributes & FileAttributes.Hidden) != FileAttributes.Hidden)
                {
                    // The test is a substring check on the extension, so ".ecl" passes and so
                    // would ".eclx".
                    if (!i.Extension.Contains("ecl"))
                        continue;
                    ECL_configuration myECL_configuration = new ECL_configuration();
                    // Any failure while reading the file or checking ProductionInfo drops the file
                    // from the list.
                    try {
                    // The file text is parsed as XML with DTDs rejected and no resolver for
                    // external resources.
                    StringReader tmpinput =new StringReader(DranoLix.ModbusCom.ModbusDevice.MakePNUFileReadable(i.FullName));
                    System.Xml.XmlReaderSettings xmlSettings = new System.Xml.XmlReaderSettings();
                    xmlSettings.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
                    xmlSettings.XmlResolver = null;
                    myECL_configuration.ReadXml(System.Xml.XmlReader.Create(tmpinput, xmlSettings));
                    // Only the first ProductionInfo entry is used, and it must exist and have a
                    // non-empty Application.
                    if (myECL_configuration.ProductionInfo == null || myECL_configuration.ProductionInfo.Count() == 0 || myECL_configuration.ProductionInfo[0] == null)
                        continue;
                    if( myECL_configuration.ProductionInfo[0].Application == null || myECL_configuration.ProductionInfo[0].Application == "")
                        continue;

                    }
                    catch{
                        continue;
                    }
                    _product_item tmp_product_item = new _product_item();
                    tmp_product_item.Name = myECL_configuration.ProductionInfo[0].Name;
                    tmp_product_item.FileName = i.Name;
                    tmp_product_item.FullName = i.FullName;
                    tmp_product_item.Application = myECL_configuration.ProductionInfo[0].Application;
                    tmp_product_item.Language = myECL_configuration.ProductionInfo[0].Language;
                    tmp_product_item.Description = myECL_configuration.ProductionInfo[0].Description;
                    if (myECL_configuration.ProductionInfo[0].IconUrl != "")
                    {
                        System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                        image.Width = ProductSelectorItemWidth;
                        BitmapImage logo = new BitmapImage();
                        logo.BeginInit();
                        string icon_fullname = myECL_configuration.ProductionInfo[0].IconUrl;
                        if (IsAbsoluteUrl(icon_fullname) == false)
                        {
                            icon_fullname = Uri.UnescapeDataString(new Uri(new Uri(ProductionDirBase), icon_fullname).ToString()).Replace("file:///", "");
                        }
                        // If the icon file is missing, the item is still added, just without an
                        // icon.
                        if (File.Exists(icon_fullname))
                        {
                            Uri xx = new Uri(icon_fullname);
                            logo.UriSource = xx;
                            logo.DecodePixelWidth = 300;
                            logo.EndInit();
                            image.Source = logo;
                            tmp_product_item.IconUri = image;
                        }
                    }
                    
                    tmp_product_list.Add(tmp_product_item);
                }
                counter++;
                if (counter > 100)
                    break;
            }
            // Items are compared pairwise with Equal; a different count or any mismatch triggers a
            // replacement.
            bool rebuild_needed = false;
            if (products_list.Count != tmp_product_list.Count)
                rebuild_needed = true;
            for (int i=0;(i<products_list.Count) && (rebuild_needed==false);i++)
            {
                if (products_list[i].Equal(tmp_product_list[i]) == false)
                    rebuild_needed = true;
            }

            if (products_list.Count == 0 || rebuild_needed)// rebuild of list is needed
            {
                products_list.Clear();
                // Assigning through the property raises the notification that refreshes the bound
                // list view.
                products_list = tmp_product_list;
                Trace.Instance.AddTraceLine("ProductListView.Width " + ProductListView.Width + " " + ProductListView.RenderSize, TraceLevel.NORMAL);
            }

        }

        /// <summary>
        /// Setting DataContext to itself lets the XAML bindings reach products_list before the list
        /// is built.
        /// </summary>
        public void Show()
        {
            this.Visibility = Visibility.Visible;
            this.DataContext = this;
            rebuild_products_list();
        }

        public void Hide()
        {
            // Blocks the calling thread for 250 ms before hiding.
            System.Threading.Thread.Sleep(250);
            this.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// The page has no search support, and Search ignores its argument.
        /// </summary>
        public bool IsSearchable()
        {
            return false;
        }

        public void Search(string searchstr)
        {
            
        }
        private void GoToConnection_Click(object sender, RoutedEventArgs e)
        {
            // Clearing means the next Show rebuilds and reassigns the list.
            products_list.Clear();
            MainWindow.thePresenter.NavigateTo(Pages.CONNECTION);
        }
        /// <summary>
        /// The ".ecl" test runs on the whole path, so a folder whose path contains ".ecl" is also
        /// treated as a file. A file selection sets ProductfilePath and opens the product test
        /// page; a folder pushes the current path, enters the folder and rebuilds.
        /// </summary>
        private void ProductListView_OnMouseDoubleClick(object sender, RoutedEventArgs e)
        {
            _product_item myitem = ProductListView.SelectedItem as _product_item;

            if (myitem == null)
                return;
            if (myitem.FullName.Contains(".ecl"))
            {
                MainWindow.ProductfilePath = myitem.FullName;
                MainWindow.thePresenter.NavigateTo(Pages.PRODUCT_TEST);
                return;
            }
            else
                if (Directory.Exists(myitem.FullName))
                {
                    browserReturnPath.Add(currentfilePath);
                    currentfilePath = myitem.FullName;
                    products_list.Clear();
                    rebuild_products_list();
                }
        }
        /// <summary>
        /// Stores the full path of any selected item, folder or file, in the shared MainWindow
        /// field.
        /// </summary>
        private void ProductListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            _product_item myitem = ProductListView.SelectedItem as _product_item;

            if (myitem == null)
                return;

            MainWindow.ProductfilePath = myitem.FullName;
        }

        private void ECLUSerControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }
        /// <summary>
        /// Pops the last back-stack entry, or returns to the base folder when the stack is empty,
        /// then rebuilds.
        /// </summary>
        private void navigateFolderUp()
        {
            if (browserReturnPath != null && browserReturnPath.Count > 0)
            {
                currentfilePath = browserReturnPath[browserReturnPath.Count - 1];
                browserReturnPath.RemoveAt(browserReturnPath.Count - 1);
            }
            else
                currentfilePath = ProductionDirBase;

            products_list.Clear();
            rebuild_products_list();
        }
        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            navigateFolderUp();
        }

        /// <summary>
        /// The dialog starts at the base folder; OK goes through the ProductionDirBase setter,
        /// which resets browsing. The button is hidden again whether or not the dialog was
        /// confirmed.
        /// </summary>
        private void ProductionPathButton_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            System.IO.DirectoryInfo winDir = new System.IO.DirectoryInfo(ProductionDirBase);
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.SelectedPath = winDir.FullName;
            if (System.Windows.Forms.DialogResult.OK == dlg.ShowDialog())
                ProductionDirBase = dlg.SelectedPath;
            ProductionPathButton.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Keys are ignored while the page is hidden; pressing either Ctrl key reveals the
        /// base-folder button.
        /// </summary>
        public void UserControl_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (System.Windows.Visibility.Hidden == Visibility)
                return;
            if (e.Key == System.Windows.Input.Key.LeftCtrl || e.Key == System.Windows.Input.Key.RightCtrl)
            {
                ProductionPathButton.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Backspace goes up one folder, and releasing either Ctrl key hides the base-folder button
        /// again; every key release is traced with the current modifiers.
        /// </summary>
        public void UserControl_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (System.Windows.Visibility.Hidden == Visibility)
                return;
            Trace.Instance.AddTraceLine("Production Key " + e.Key + " " + System.Windows.Forms.Control.ModifierKeys, TraceLevel.NORMAL);
            if (e.Key == System.Windows.Input.Key.Back)
            {
                navigateFolderUp();
            }
            if (e.Key == System.Windows.Input.Key.LeftCtrl || e.Key == System.Windows.Input.Key.RightCtrl)
            {
                ProductionPathButton.Visibility = Visibility.Hidden;
            }
        }
    }
}
