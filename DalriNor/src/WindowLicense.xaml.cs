/*
 * Builds a license from the typed request through MainWindow.MakeLicense, puts the resulting file
 * on the clipboard as a file drop, and shows its path.
 */
using System;
using System.Management;
using System.Windows;
using System.IO;
using System.Collections.Specialized;

namespace DalriNor
{
    public partial class WindowLicense : Window
    {
        public WindowLicense()
        {
            InitializeComponent();
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            String license_text = "";

            // A checked admin box adds a fixed prefix to the request and, below, changes the
            // output name to license.txt.
            if (AdminCheckBox.IsChecked == true)
            {
                license_text += "Pro License Maker ";
            }
            license_text += textBox_license_request.Text;
            // Only an empty request with the box unchecked stops here, because the prefix keeps
            // the text non-empty.
            if (license_text.Length == 0) return;
            String license_name = "user_license.txt";
            if (AdminCheckBox.IsChecked == true) license_name = "license.txt";
            String license_path = MainWindow.MakeLicense(license_text, license_name);
            if ( File.Exists(license_path) ) 
            {
                String[] text = File.ReadAllLines(license_path);
            }
            StringCollection filenames = new StringCollection();
            filenames.Add(license_path);
            // The clipboard holds the file path as a drop list, so pasting gives the file rather
            // than its text.
            if (filenames.Count > 0) Clipboard.SetFileDropList(filenames);
            MessageBox.Show("License generation: " + license_path + "\r\n\r\nCopied to Clipboard");
        }
    }
}
