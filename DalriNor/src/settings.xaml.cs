/*
 * Edits the description template that LoadFiles expands into the loaded device's description. Show
 * reads the DescriptionTemplate registry value into the text box. Template_TextChanged stores
 * typed tabs and line breaks as keywords, marks the page modified and previews the result through
 * SelectReport.descriptionKeywordReplace; btnSave_Click writes the text back. The Save button is
 * enabled only while there are unsaved edits. Its state is refreshed after edits, saves, Show and
 * the device's EndUserLockChanged notification, which the page listens to between Show and Hide.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using Microsoft.Win32;
using System.Threading;
using System.Diagnostics;
using DranoLix;
using System.Management;

namespace DalriNor
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : ECLUSerControl, IPage
    {
        /// <summary>
        /// Set by every template change and cleared by Show and Save; EnsureUI_control enables Save
        /// from it.
        /// </summary>
        bool modified = false; // modified

        public Settings()
        {
            InitializeComponent();
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
                return;

            Languages.Instance.PropertyChanged += new PropertyChangedEventHandler(Language_PropertyChanged);
            // Called once with nulls so the current language applies at construction.
            Language_PropertyChanged(null, null);
        }

        private void Language_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only tl_tt_btnSave is passed to the base class LanguageReplacer.
            FrameworkElement[] buttonGTControls = new FrameworkElement[]{
                tl_tt_btnSave
            };
            LanguageReplacer(buttonGTControls);
        }

        private void UpdateDescriptionExample()
        {
            string template = DescriptionTemplate.Text;

            // The preview uses the DeviceInfoDescription last set by a load, and the current time
            // for <date>.
            SelectReport.descriptionKeywordReplace(ref template, "","");
            ResultingDescription.Text = template;
        }

        /// <summary>
        /// Shows this page.  
        /// </summary>
        public void Show()
        {    
            // Passes an empty default, whereas LoadFiles passes "<deviceinfo><br><modify>" for the
            // same value.
            string template = MainWindow.GetRegistryKey("DescriptionTemplate", "");
            DescriptionTemplate.Text = template;
            // Cleared after the template is loaded, since loading it raises TextChanged.
            modified = false;
            UpdateDescriptionExample();
            if (MainWindow.Device != null)
            {
                // Added on every Show and removed by Hide.
                MainWindow.Device.PropertyChanged += ModbusDevice_PropertyChanged;
            }
            if (MainWindow.Device == null || !MainWindow.Device.IsConnected)
                // May only select Administration Tab if settings affected don't require connection to device                
                NavigationControl(true);
            else
                NavigationControl(false);


            this.Visibility = Visibility.Visible;

            DynoAnimator.RunSlideFunction(this, 2000, 0, 800);
        }

        /// <summary>
        /// Hides this page.
        /// </summary>
        public void Hide()
        {
            // Removing a handler that was never added has no effect.
            if (MainWindow.Device != null)
                MainWindow.Device.PropertyChanged -= ModbusDevice_PropertyChanged;
            DynoAnimator.RunSlideFunction(this, 0, -2000, 800);
            // The slide-out is started, then the UI thread blocks for 250 ms before the page is
            // hidden.
            System.Threading.Thread.Sleep(250);
            this.Visibility = Visibility.Hidden;
        }

        public bool IsSearchable()
        {
            return false;
        } 

        public void Search(string searchstr)
        {
        }

        private void ModbusDevice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "EndUserLockChanged")
            {
                // Invoke runs EnsureUI_control on the page's dispatcher at SystemIdle priority and
                // blocks the raising thread until it has run, since the controls must be touched
                // on that dispatcher's thread.
                this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.SystemIdle, (Action)(() =>
                {
                    Trace.Instance.AddTraceLine("EndUserLockChanged - dispatch", TraceLevel.NORMAL);
                    EnsureUI_control();
                })
                    );
            }
        }

        private void EnsureUI_control()
        {
            // Save is enabled at full opacity only with unsaved edits; otherwise it is disabled at
            // 0.2.
            double newVisualState = 0.2;
            bool isModified = modified;
            if (isModified)
            {
                newVisualState = 1.0;
            }
            // With neither a device nor demo mode, the button keeps its current state.
            if ((MainWindow.Device != null) ||
                (MainWindow.Demo == true))
            {
                UIElement[] buttonGTControls = new UIElement[]{
                            btnSave
                        };
                foreach (UIElement guiElement in buttonGTControls)
                {
                    guiElement.IsEnabled = isModified;
                    guiElement.Opacity = newVisualState;
                }
            }


        }

        private void NavigationControl(bool must_lock)
        {
            EnsureUI_control();
        }

        public void UserControl_PreviewKeyUp(object sender, KeyEventArgs e)
        {
        }


        /// <summary>
        /// Re-entry guard: assigning SelectedText below raises TextChanged again, and the nested
        /// call must return at once.
        /// </summary>
        bool m_bInTextChanged = false;


        // https://msdn.microsoft.com/en-us/library/system.windows.controls.textbox.textchanged(v=vs.110).aspx
        private void Template_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (m_bInTextChanged == true)
                return;
            m_bInTextChanged = true;
            TextBox box = sender as TextBox;
            if (box != null)
            {
                // Caret position before the rewrite, shifted as the replacements lengthen the
                // text.
                int selection = box.CaretIndex;
                if (e.Changes.Any())
                {
                    foreach (var change in e.Changes.Where(tc => tc.AddedLength > 0))
                    {
                        // Typed or pasted tabs and line breaks are stored as keywords, so the
                        // registry value stays on one line; the other added characters stay. The
                        // caret moves right by the length difference: 4 more characters for a tab,
                        // 2 more for a line break.
                        string newText = box.Text.Substring(change.Offset, change.AddedLength);
                        if (newText.Contains("\t"))
                        {
                            box.Select(change.Offset, newText.Length);
                            selection -= newText.Length;
                            newText = newText.Replace("\t", "<tab>");
                            box.SelectedText = newText;
                            selection += newText.Length;
                        }
                        // Works on text whose tabs are already replaced, reselecting at its new
                        // length. E.g. pasted "x\t\r\n" (4 characters) becomes "x<tab>\r\n" (8),
                        // then "x<tab><br>" (10), so the caret moves 6 to the right. A lone \n is
                        // left as it is.
                        if (newText.Contains("\r\n"))
                        {
                            box.Select(change.Offset, newText.Length);
                            selection -= newText.Length;
                            newText = newText.Replace("\r\n", "<br>");
                            box.SelectedText = newText;
                            selection += newText.Length;

                        }
                    }
                }
                box.CaretIndex = selection;
            }
            m_bInTextChanged = false;
            // Nested calls return before this point, so the outer call marks the edit and
            // refreshes the preview and the Save button once.
            modified = true;
            UpdateDescriptionExample();
            EnsureUI_control();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string template = DescriptionTemplate.Text;
            // Stored with its keywords unexpanded; LoadFiles expands them on every load.
            MainWindow.SetRegistryKey("DescriptionTemplate", template);
            modified = false;
            EnsureUI_control();
        }
    }
}
