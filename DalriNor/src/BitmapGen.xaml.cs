/*
 * Shows a live picture from the connected device in a user control, polling it with a timer and
 * offering dial-style controls, snapshot saving, clipboard copy and a small report-page list. Each
 * tick runs UpdateImage, which stops the timer, reads a bitmap from MainWindow.Device, shows it
 * and restarts the timer. A lost connection or a failed read leaves the timer off and the dial
 * buttons locked. The dial and wink handlers write a device parameter and then call UpdateImage
 * straight away. The last shown frame is kept in lastBitmap, and saving, copying and the report
 * list all use it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Windows.Threading;
using DranoLix;
using System.Windows.Media.Animation;
using MessageBox = System.Windows.MessageBox;
using Microsoft.Win32;

namespace DalriNor
{
    /// <summary>
    /// Interaction logic for BitmapGen.xaml
    /// </summary>
    public partial class BitmapGen : ECLUSerControl
    {
        /// <summary>
        /// Last frame that was decoded and shown. It stays null until the first successful read,
        /// and saving, Ctrl+C and report copy do nothing while it is null.
        /// </summary>
        private Bitmap lastBitmap = null;
        /// <summary>
        /// Drives polling: each tick runs UpdateImage, which keeps the timer off while it works and
        /// switches it back on only after a read that raised no exception.
        /// </summary>
        private DispatcherTimer timer = new DispatcherTimer();

        /// <summary>
        /// Count of frames shown so far. It is used only in trace messages, as is _update_err_cnt
        /// for reads that returned no bitmap.
        /// </summary>
        private long _update_ok_cnt = 0;
        private long _update_err_cnt = 0;
        public BitmapGen()
        {
            InitializeComponent();

            // The timer is only set up here and not started; polling begins once UpdateImage or
            // SaveSnap_Click switches it on. Because UpdateImage stops it during each read, the
            // 0.85 s gap is counted from the end of one update to the next tick.
            timer.Interval = TimeSpan.FromSeconds(0.85);
            timer.Tick += timer_Tick;
            _update_ok_cnt = 0;
            _update_err_cnt = 0;

            // Unlocks the dial buttons and sets the report buttons from the current graph list.
            NavigationControl(false);

            Trace.Instance.AddTraceLine("Bitmap opened, elapsed " + MainWindow.StopWatch.ElapsedMilliseconds, TraceLevel.DEBUG);

            Languages.Instance.PropertyChanged += Language_PropertyChanged;
            // Called once by hand so the current language is applied now rather than only after
            // the next language change.
            Language_PropertyChanged(null, null);
        }
        /// <summary>
        /// Runs only when the garbage collector finalizes the object, not when the control is
        /// hidden. The trace line can therefore appear long after closing, or not before exit.
        /// </summary>
        ~BitmapGen()
        {
            Trace.Instance.AddTraceLine("Bitmap closed", TraceLevel.DEBUG);
        }

        private void Language_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            FrameworkElement[] ui_elements = { tl_tt_DialLeft, tl_tt_DialPush, tl_tt_DialRight, tl_tt_Wink, tl_tt_SaveSnap, tl_tt_CopyToReportPage, tl_tt_RemoveFromReportPage, tl_tt_NumberOfGraphs };
            LanguageReplacer(ui_elements);
        }

        void timer_Tick(object sender, EventArgs e)
        {
            UpdateImage();
        }

        /// <summary>
        /// must_lock true disables the dial buttons and dims them to 0.2 opacity; false enables
        /// them at full opacity. The report controls ignore the argument. When the view was opened
        /// from the parameter overview, remove is usable with at least one stored graph, and copy
        /// is usable while fewer than 10 are stored, the same limit BitmapGenCopyToReportPage_Click
        /// checks. Otherwise all three report controls are disabled and made invisible with opacity
        /// 0.
        /// </summary>
        private void NavigationControl(bool must_lock)
        {
            bool _enabled = !must_lock;
            double _opacity = 0.2;
            if (_enabled)
            {
                _opacity = 1.0;
            }

            foreach (UIElement _element in new UIElement[] { RotRight, RotLeft, ClickBtn, Wink })
            {
                _element.IsEnabled = _enabled;
                _element.Opacity = _opacity;
            }

            if (MainWindow.bitmapGenPictureCalledFromParameterOverview == true)
            {
                if (MainWindow.graphList.Count > 0)
                {
                    RemoveFromReportPage_Click.IsEnabled = true;
                    RemoveFromReportPage_Click.Opacity = 1.0;
                }
                else
                {
                    RemoveFromReportPage_Click.IsEnabled = false;
                    RemoveFromReportPage_Click.Opacity = 0.2;
                }

                if (MainWindow.graphList.Count < 10)
                {
                    CopyToReportPage.IsEnabled = true;
                    CopyToReportPage.Opacity = 1.0;
                }
                else
                {
                    CopyToReportPage.IsEnabled = false;
                    CopyToReportPage.Opacity = 0.2;
                }

                NumberOfGraphs.IsEnabled = true;
                NumberOfGraphs.Opacity = 1.0;
            }
            else
            {
                RemoveFromReportPage_Click.IsEnabled = false;
                RemoveFromReportPage_Click.Opacity = 0.0;
                CopyToReportPage.IsEnabled = false;
                CopyToReportPage.Opacity = 0.0;
                NumberOfGraphs.IsEnabled = false;
                NumberOfGraphs.Opacity = 0.0;
            }
        }

        public void UpdateImage()
        {
            // A closed device (Connection.Show sets it to null) ends the live view as its X button does.
            if (MainWindow.Device == null)
            {
                Button_Click_Close(null, null);
                return;
            }

            // Refreshes the stored graph count on every poll.
            NumberOfGraphs.Text = MainWindow.graphList.Count.ToString();

            // Stops ticks from starting another update while this one runs; each branch below
            // decides whether polling resumes.
            timer.IsEnabled = false;

            if (MainWindow.Device.IsConnected == false)
            {
                NavigationControl(true);
                MessageBox.Show("Connection lost - update will be stopped", "Connection error", MessageBoxButton.OK, MessageBoxImage.Hand);
                Trace.Instance.AddTraceLine("Bitmap Connection lost - disable UI", TraceLevel.DEBUG);
            }
            else
            {
                NavigationControl(false);

                Bitmap img = null;

                // GAIA-721: Protect from exceptions. Some are occurring within DranoLix (WriteSinglePnu_ExceptionThen).
                try
                {
                    long start = MainWindow.StopWatch.ElapsedMilliseconds;
                    // The read is queued at ApplicationIdle priority and Invoke waits for it. img
                    // is therefore set, or the exception from GetBitmap is raised, before the
                    // timing and the null check below.
                    this.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, (Action)delegate 
                    { 
                        img = MainWindow.Device.GetBitmap();
                    });
                    // Milliseconds spent on the read, logged with the success count.
                    long duration = MainWindow.StopWatch.ElapsedMilliseconds - start;
                    if (img != null)
                    {
                        try
                        {
                            // Show Picture
                            MemoryStream ms = new MemoryStream();
                            img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                            // Save leaves the stream at its end. Rewinding lets BitmapImage read
                            // the PNG from the start instead of finding no data.
                            ms.Position = 0;
                            BitmapImage bi = new BitmapImage();
                            bi.BeginInit();
                            bi.StreamSource = ms;
                            bi.EndInit();
                            image1.Source = bi;
                            // Only a frame that decoded and was shown replaces lastBitmap, so a
                            // failed conversion keeps the previous frame for saving and copying.
                            lastBitmap = img;

                            // Restart timer
                            timer.IsEnabled = true;

                            ((Storyboard)MyRectangle.Resources["MyStoryBoardKey"]).Begin(MyRectangle);

                            _update_ok_cnt = _update_ok_cnt + 1;
                            Trace.Instance.AddTraceLine("Image updated " + _update_ok_cnt + " (" + duration + ")", TraceLevel.DEBUG);
                        }
                        catch (Exception e)
                        {
                            // A frame that cannot be shown counts as a failed read and keeps polling.
                            timer.IsEnabled = true;
                            Trace.Instance.AddTraceLine("Image updated, picture excep " + e.Message, TraceLevel.DEBUG);
                        }
                    }
                    else
                    {
                        // A null bitmap is treated as a passing failure: polling continues and the
                        // error count grows.
                        timer.IsEnabled = true;
                        _update_err_cnt = _update_err_cnt + 1;
                        Trace.Instance.AddTraceLine("GetBitmap failed " + _update_err_cnt, TraceLevel.DEBUG);
                    }
                }
                catch
                {
                    // Any exception from the read itself ends polling. The timer stays off, and
                    // the dial buttons stay locked until UpdateImage runs again with a connected
                    // device.
                    NavigationControl(true);
                    MessageBox.Show("Connection lost - Update will be stopped", "Connection error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    Trace.Instance.AddTraceLine("Bitmap Catch Connection lost - disable UI", TraceLevel.DEBUG);
                }
            }
        }

        private void Button_Click_Close(object sender, RoutedEventArgs e)
        {
            // Stop timer
            timer.IsEnabled = false;

            // The timer is stopped first so no further poll runs against the hidden control.
            DynoAnimator.RunSlideFunction(this, 0, 2000, 1500, "y", 1.0);
            this.Visibility = System.Windows.Visibility.Hidden;
        }

        private void ClickBtn_Click(object sender, RoutedEventArgs e)
        {
            // Stop timer
            timer.IsEnabled = false;

            // Writes 1 to parameter 60057 and polls at once, so the result shows without waiting
            // for the next tick.
            MainWindow.Device.WriteSinglePnu(60057, 1);
            Trace.Instance.AddTraceLine("Dial push", TraceLevel.DEBUG);
            // UpdateImage restarts the timer, or leaves it off after a lost connection.
            UpdateImage();
        }

        private void RotLeft_Click(object sender, RoutedEventArgs e)
        {
            // Stop timer
            timer.IsEnabled = false;

            // RotLeft writes +1 and RotRight writes -1 to the same parameter 60056.
            MainWindow.Device.WriteSinglePnu(60056, 1);
            Trace.Instance.AddTraceLine("Dial +1", TraceLevel.DEBUG);
            UpdateImage();
        }

        private void RotRight_Click(object sender, RoutedEventArgs e)
        {
            // Stop timer
            timer.IsEnabled = false;

            MainWindow.Device.WriteSinglePnu(60056, -1);
            Trace.Instance.AddTraceLine("Dial -1", TraceLevel.DEBUG);
            UpdateImage();
        }

        private void Wink_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the dial handlers, this does not stop the timer before the write; UpdateImage
            // sets its state.
            MainWindow.Device.WriteSinglePnu(2097, 3);
            UpdateImage();
        }

        private void SaveSnap_Click(object sender, RoutedEventArgs e)
        {
            // Nothing has been shown yet, so there is nothing to save.
            if (lastBitmap == null) return;

            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "Bitmap image|*.bmp|JPEG image|*.jpg|GIF image|*.gif|PNG image|*.png";
            dlg.FileName = "ECL picture";
            // FilterIndex is 1-based, so 4 preselects the PNG entry. The format array below is
            // indexed by FilterIndex minus one: choosing JPEG image gives FilterIndex 2 and array
            // entry 1, Jpeg.
            dlg.FilterIndex = 4;
            // A cancelled dialog returns without touching the timer.
            if (dlg.ShowDialog() == false) return;

            // The file is written in the format of the chosen filter. The timer is switched on
            // afterwards even if it was stopped after a lost connection.
            lastBitmap.Save(dlg.FileName, new[] { System.Drawing.Imaging.ImageFormat.Bmp, System.Drawing.Imaging.ImageFormat.Jpeg, System.Drawing.Imaging.ImageFormat.Gif, System.Drawing.Imaging.ImageFormat.Png }[dlg.FilterIndex - 1]);
            timer.IsEnabled = true;
        }

        public void UserControl_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (Visibility.Hidden == this.Visibility)
            {
                // Do not catch key when screen is not visible.
                return;
            }

            Trace.Instance.AddTraceLine("Bitmap Key " + e.Key + " " + System.Windows.Forms.Control.ModifierKeys, TraceLevel.DEBUG);
            // Ctrl+S is checked before the connection test, so the last frame can be saved even
            // while disconnected. The Ctrl state is read from Windows Forms rather than from the
            // event.
            if (e.Key == Key.S && (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control)
            {
                Trace.Instance.AddTraceLine("Save bitmap", TraceLevel.DEBUG);
                SaveSnap_Click(sender, e);
            }
            // Everything below needs a live device; returning here also leaves e.Handled false.
            if (MainWindow.Device == null || MainWindow.Device.IsConnected == false)
            {
                return;
            }
            // Shortcuts for navigation
            if (e.Key == System.Windows.Input.Key.Left)
            {
                // Left runs RotRight_Click, which writes -1, and Right runs RotLeft_Click, which
                // writes +1.
                RotRight_Click(sender, e);
            }
            else if (e.Key == System.Windows.Input.Key.Right)
            {
                RotLeft_Click(sender, e);
            }
            else if ((e.Key == System.Windows.Input.Key.Up) || (e.Key == System.Windows.Input.Key.Down) || (e.Key == System.Windows.Input.Key.Enter))
            {
                ClickBtn_Click(sender, e);
            }
            // Ctrl+C is tested after the connection check, so copying to the clipboard works only
            // while connected.
            if (e.Key == Key.C && (System.Windows.Forms.Control.ModifierKeys & System.Windows.Forms.Keys.Control) == System.Windows.Forms.Keys.Control)
            {
                // COP-1822
                Trace.Instance.AddTraceLine("Copy bitmap to clip board ", TraceLevel.DEBUG);
                if (lastBitmap != null)
                {
                    System.Windows.Clipboard.SetDataObject(lastBitmap);
                }
            }

            // Marks every key that reached this point as handled, including keys that matched no
            // shortcut.
            e.Handled = true;
        }

        public void BitmapGenCopyToReportPage_Click(object sender, RoutedEventArgs e)
        {
            Trace.Instance.AddTraceLine("BitmapGenCopyToReportPage_Click", TraceLevel.NONE);

            // With no frame shown, the list, the count and the buttons are left as they are.
            if (lastBitmap == null) return;

            // Up to 10 entries are kept; the limit matches the copy button rule in
            // NavigationControl.
            if (MainWindow.graphList.Count < 10)
            {
                MemoryStream _img_imageStream = new MemoryStream(); ;

                // Mark screen width
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(lastBitmap))
                {
                    // The border is drawn on the frame in place, so lastBitmap and any later save
                    // or copy of it keep the border. With a 1-pixel pen, a rectangle at 0,0 sized
                    // 255 by 191 outlines columns 0 to 255 and rows 0 to 191. That is a 256 by 192
                    // area, matching the 256 width recorded below.
                    g.DrawRectangle(new System.Drawing.Pen(System.Drawing.Brushes.Black, 1), 0, 0, 255, 191);
                }

                lastBitmap.Save(_img_imageStream, System.Drawing.Imaging.ImageFormat.Png);
                // The three graph lists are appended together, so index i in each describes the
                // same entry; BitmapGenRemoveFromReportPage_Click relies on that.
                MainWindow.graphList.Add(_img_imageStream);

                MainWindow.graphListWidth.Add(256); // fixed size of ECL bitmap

                MainWindow.graphListType.Add("Live ECL screenshot");

                Trace.Instance.AddTraceLine("graphList.Count = " + MainWindow.graphList.Count, TraceLevel.NONE);
            }
            else
            {
                Trace.Instance.AddTraceLine("CopyToReportPage_Click limit reached", TraceLevel.NONE);
            }

            NumberOfGraphs.Text = MainWindow.graphList.Count.ToString();
            // Locks the dial buttons and reapplies the report button rules for the new count. The
            // dial buttons come back on the next UpdateImage while connected.
            NavigationControl(true);
        }

        public void BitmapGenRemoveFromReportPage_Click(object sender, RoutedEventArgs e)
        {
            Trace.Instance.AddTraceLine("BitmapGenRemoveFromReportPage_Click", TraceLevel.NONE);

            // Removes the most recently added entry from all three lists at the same index. With 3
            // entries, index 2 is removed from each, leaving 2. An empty list is left as is.
            int _items_in_list = MainWindow.graphList.Count;

            if (_items_in_list > 0)
            {
                MainWindow.graphList.RemoveAt(_items_in_list - 1);
                MainWindow.graphListType.RemoveAt(_items_in_list - 1);
                MainWindow.graphListWidth.RemoveAt(_items_in_list - 1);
                Trace.Instance.AddTraceLine("Removed item: " + _items_in_list, TraceLevel.NONE);
            }

            NumberOfGraphs.Text = MainWindow.graphList.Count.ToString();
            NavigationControl(true);
        }
    }

    /// <summary>
    /// Base user control that calls TranslateMe once it is loaded, except in the designer.
    /// LanguageReplacer translates given elements using each element's Name as the lookup key.
    /// </summary>
    public class ECLUSerControl : System.Windows.Controls.UserControl
    {
        public ECLUSerControl()
        {
            this.Loaded += new RoutedEventHandler(ECLUSerControl_Loaded);
        }

        private void ECLUSerControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }
            TranslateMe();
        }

        public void TranslateMe()
        {
            RecursiveLanguageReplacer(this);
        }

        /// <summary>
        /// Text is replaced only when the lookup result is non-empty and differs from the name;
        /// otherwise the element is left unchanged. The type test is exact, so only plain TextBlock
        /// and ToolTip instances change, not subclasses, and other element types are skipped.
        /// </summary>
        public void LanguageReplacer(FrameworkElement[] ui_elements)
        {
            foreach (FrameworkElement _ele in ui_elements)
            {
                string _text = _ele.Name;
                string _translation = Languages.Instance.getTool_text(_text);
                if ("" != _translation && _translation != _text)
                {
                    if (_ele.GetType() == typeof(System.Windows.Controls.TextBlock))
                    {
                        ((_ele as System.Windows.Controls.TextBlock)).Text = _translation;
                    }
                    else if (_ele.GetType() == typeof(System.Windows.Controls.ToolTip))
                    {
                        (_ele as System.Windows.Controls.ToolTip).Content = _translation;
                    }
                }
            }
        }

        public void RecursiveLanguageReplacer(DependencyObject dp)
        {
        }
        /// <summary>
        /// An empty string is returned as is without a lookup; any other text is passed to the
        /// language table.
        /// </summary>
        public static string _T(string text)
        {
            if (text == "")
            {
                return "";
            }
            return Languages.Instance.getTool_text(text);
        }
    }
}
