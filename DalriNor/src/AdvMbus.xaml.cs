/*
 * Drives an advanced M-bus page that slides in and out, enables its buttons when a connected
 * device is present, and disables the writing ones in demo mode or under end-user lock. A block of
 * parameters in the shared data model holds a portal name, password and enabled flag; the read and
 * write buttons move that block between model and device in batches, and UpdatePortalInfoFromModel
 * refreshes the text boxes from the model afterwards. Three button actions build raw M-bus
 * telegrams (address change, SNK, application reset). Each one enters gateway mode, writes the
 * telegram and its length, triggers sending, polls until done, reads the reply and then leaves
 * gateway mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Modbus;
using Microsoft.Win32;
using ECL.Communication;
using DranoLix;
using ECL.Communication.ModbusCom;
using System.Windows.Interop;

namespace DalriNor
{
	/// <summary>
	/// Interaction logic for AdvMbus.xaml
	/// </summary>
	public partial class AdvMbus : ECLUSerControl, IPage
	{
		/// <summary>
		/// In the designer it returns right after InitializeComponent, so no language subscription
		/// is made there.
		/// </summary>
		public AdvMbus()
		{
			this.InitializeComponent();
            if (DesignerProperties.GetIsInDesignMode(this))
                return;
            Languages.Instance.PropertyChanged += new PropertyChangedEventHandler(Language_PropertyChanged);
            // Calling the handler once with nulls applies the current language texts at
            // construction, before any change event arrives.
            Language_PropertyChanged(null, null);
		}

        private void Language_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            FrameworkElement[] element_list = new FrameworkElement[]{ 
			tl_tt_ReadSpecialComplteBtn						,
			tl_tt_WriteSpecialComplteBtn					,
			tl_tt_AdvMbus									,
			tl_tt_AdvMbus3,
			tl_tt_AdvMbus4
            };
            LanguageReplacer(element_list);
        }

		public void Show()
		{
            // The registry value is searched as a substring, so both flags can sit in one value.
            // MbusExpert also shows the advanced tab. Neither branch collapses anything, so a
            // missing flag leaves the visibility as it was.
            if (MainWindow.GetRegistryKey("AdvancedFunction", "").Contains("MbusAdrChange"))
            {
                AdvancedMbusTab.Visibility = Visibility.Visible;
            }
            if (MainWindow.GetRegistryKey("AdvancedFunction", "").Contains("MbusExpert"))
            {
                AdvancedMbusTab.Visibility = Visibility.Visible;
                MbusExpert.Visibility = Visibility.Visible;
            }

            // The page subscribes each time it is shown and unsubscribes when hidden, so a later
            // lock change is reapplied through EnsureUI_control.
            if (MainWindow.Device != null) MainWindow.Device.PropertyChanged += new PropertyChangedEventHandler(ModbusDevice_PropertyChanged);
            // A missing or unconnected device locks all five buttons. Otherwise they are enabled,
            // and EnsureUI_control may disable the writing ones again.
            if (MainWindow.Device == null || !MainWindow.Device.IsConnected)
                NavigationControl(true);
            else
                NavigationControl(false);

            // Fills the portal boxes from the cached model values, not from the device.
            UpdatePortalInfoFromModel();

            this.Visibility = Visibility.Visible;
            DynoAnimator.RunSlideFunction(this, 2000, 0, 800, "x", 7);
		}

        public void Hide()
		{
            // Pairs with the subscription in Show. Without it, each Show would add another
            // handler.
            if (MainWindow.Device != null) MainWindow.Device.PropertyChanged -= ModbusDevice_PropertyChanged;
            DynoAnimator.RunSlideFunction(this, 0, -2000, 800, "x", 7);
            // The slide lasts 800 ms. The control is set hidden 250 ms after the slide starts, and
            // the calling thread blocks meanwhile.
            Thread.Sleep(250);
			this.Visibility = Visibility.Hidden;
		}

        public bool IsSearchable() { return false; }
        public void Search(string searchstr) { }

        /// <summary>
        /// Only the "EndUserLockChanged" notification is handled. Dispatcher.Invoke runs the UI
        /// update on the page's UI thread, whichever thread raised the event.
        /// </summary>
        void ModbusDevice_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "EndUserLockChanged")
            {
                this.Dispatcher.Invoke(DispatcherPriority.SystemIdle, new Action(delegate
                {
                    Trace.Instance.AddTraceLine("EndUserLockChanged - dispatch");
                    this.EnsureUI_control();
                    return;
                }));
            }
        }
        /// <summary>
        /// Only disables, never enables: in demo mode or under end-user lock, the write button and
        /// the three telegram buttons get IsEnabled false and opacity 0.2. Enabling comes only from
        /// NavigationControl, so an unlock seen here is not reflected until the next Show.
        /// ReadComplteBtn is not in this list, so reading stays possible under lock.
        /// </summary>
        private void EnsureUI_control()
        {
            if (MainWindow.Demo || (MainWindow.Device != null && MainWindow.Device.EndUserLock))
            {
                foreach (UIElement xx in new UIElement[] { WriteComplteBtn, btnAdvMbus, btnAdvMbusSnk, btnAdvMbusSubcode })
                {
                    xx.IsEnabled = false;
                    xx.Opacity = 0.2;
                }
            }
        }
        /// <summary>
        /// Sets all five buttons on or off first, then calls EnsureUI_control. The order matters:
        /// the lock rule must come last or this loop would overwrite its disabling.
        /// </summary>
        private void NavigationControl(bool must_lock)
        {
            bool enabled = !must_lock;
            double opacity = 0.2;
            if (enabled) 
                opacity = 1.0;

            foreach (UIElement xx in new UIElement[] { ReadComplteBtn, WriteComplteBtn, btnAdvMbus, btnAdvMbusSnk, btnAdvMbusSubcode })
            {
                xx.IsEnabled = enabled;
                xx.Opacity = opacity;
            }

            EnsureUI_control();
        }

        public void UserControl_PreviewKeyUp(object sender, KeyEventArgs e)
        {
        }
   

        /// <summary>
        /// Unless PNU 5999 reads 4, it writes 3 to PNU 5998 and polls 5998 every 250 ms until it
        /// reads 0, for at most 50 reads (about 12.5 s). Retries above 3 are traced. Running out of
        /// retries raises nothing, so the caller goes on regardless.
        /// </summary>
        private void EnsureGatewayMode()
        {
            Trace.Instance.AddTraceLine("Ensure GW", TraceLevel.NORMAL);
            ushort gw_mode = MainWindow.Device.ReadSinglePNU(5999)[0];
            if (gw_mode != 4)
            {
                MainWindow.Device.WriteSinglePnu(5998, (short)3);
                int gw_retry = 0;
                while (gw_retry++ < 50)
                {
                    ushort mode = MainWindow.Device.ReadSinglePNU(5998)[0];
                    if (mode == 0) break;
                    else if (gw_retry > 3)
                        Trace.Instance.AddTraceLine("Enter GW retry " + gw_retry, TraceLevel.NORMAL);
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// The frame is a start byte, the length twice, the start byte again, six body bytes (0x53,
        /// current address, 0x51, 1, 0x7A, new address), a checksum and 0x16. The length 6 counts
        /// exactly those body bytes.
        /// </summary>
        private void ChangeMbusAddress()
        {
            myStatus.Text = "Wait";
            // Both fields are parsed again here. The click handler has already checked them, so a
            // bad entry never reaches this point.
            byte _currentAdr = byte.Parse(CurrentAdr.Text);
            byte _newAdr = byte.Parse(NewAdr.Text);

            Trace.Instance.AddTraceLine("Change M-bus adr " + _currentAdr + " -> " + _newAdr, TraceLevel.NORMAL);
            var telegram = new List<byte>();
            telegram.Add(0x68);
            telegram.Add(6);
            telegram.Add(6);
            telegram.Add(0x68);
            telegram.Add(0x53);
            telegram.Add(_currentAdr);
            telegram.Add(0x51);
            telegram.Add(1);
            telegram.Add(0x7A);
            telegram.Add(_newAdr);
            byte temp = 0;
            // The checksum is the sum of the body bytes, wrapping modulo 256 in the default
            // unchecked context. For current address 5 and new address 6: 0x53+5+0x51+1+0x7A+6 =
            // 298, stored as 42 (0x2A).
            foreach (byte b in telegram.Skip(4)) temp += b;
            telegram.Add(temp);		// CS
            telegram.Add(0x16);
            // The order is telegram bytes, then the length to PNU 5996, then 1 to PNU 5994. The
            // reply is awaited only after all three writes.
            MainWindow.Device.WriteGatewayTelegram(telegram.ToArray());
            Trace.Instance.AddTraceLine("GW send telegram: " + String.Join(String.Empty, Array.ConvertAll(telegram.ToArray(), b => b.ToString("X2") + " ")), TraceLevel.NORMAL);
            MainWindow.Device.WriteSinglePnu(5996, (short)telegram.Count);
            MainWindow.Device.WriteSinglePnu(5994, 1);

            // After 250 ms, it polls PNU 5995 until it reads 0 or 1, up to 50 times. If the
            // retries run out, it still falls through and reads whatever reply is present.
            Thread.Sleep(250);
            int gw_retry = 0;
            while (gw_retry++ < 50)
            {
                ushort gw_mode = MainWindow.Device.ReadSinglePNU(5995)[0];
                if (gw_mode <= 1)
                    break;
                Thread.Sleep(250);
            }
            // PNU 5996 now gives the reply length. Twenty bytes are read and cut to that count, so
            // a count above 20 still yields at most 20 bytes.
            ushort bytecount = MainWindow.Device.ReadSinglePNU(5996)[0];
            var response_telegram = MainWindow.Device.ReadGatewayTelegram(20);
            response_telegram = response_telegram.Take(bytecount).ToArray();
            Trace.Instance.AddTraceLine("GW response telegram: " + String.Join(String.Empty, Array.ConvertAll(response_telegram, b => b.ToString("X2") + " ")), TraceLevel.NORMAL);
            // There are three outcomes: count 0 means no response; a single 0xE5 byte means
            // confirmed; anything else shows the count and a hex dump, e.g. "Return: 2 0x12 34 ".
            if (0 == bytecount)
                myStatus.Text = "No meter response";
            else if (1 == bytecount && 0xe5 == response_telegram[0])
                myStatus.Text = "Meter address change confirmed";
            else
                myStatus.Text = "Return: " + bytecount + " 0x" + String.Join(String.Empty, Array.ConvertAll(response_telegram, b => b.ToString("X2") + " "));
        }

        /// <summary>
        /// Which PNU and value end gateway mode depends only on the device build number: builds up
        /// to 4572 get 1 written to PNU 5998, later builds get 10 written to PNU 5994.
        /// </summary>
        private void ExitGatewayMode()
        {
            if (MainWindow.Device.DeviceBuildNum <= 4572)
                MainWindow.Device.WriteSinglePnu(5998, (short)1);
            else
                MainWindow.Device.WriteSinglePnu(5994, 10);

            Trace.Instance.AddTraceLine("Exit GW", TraceLevel.NORMAL);
        }

        private void btnChangeMbus_Adr_Click(object sender, RoutedEventArgs e)
        {
            myStatus.Text = "Wait";

            // Any exception in the three steps ends as "Failed" plus a trace line, and then
            // ExitGatewayMode is skipped. A bad address entry fails before gateway mode is entered.
            try
            {
                byte.Parse(CurrentAdr.Text);
                byte.Parse(NewAdr.Text);
                // Dispatcher.Invoke returns only after EnsureGatewayMode has run, so the telegram
                // is sent after the gateway setup and its polling have finished.
                this.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(delegate
                {
                    EnsureGatewayMode();
                    return;
                }));

                ChangeMbusAddress();

                ExitGatewayMode();
            }
            catch (Exception ex)
            {
                myStatus.Text = "Failed";
                Trace.Instance.AddTraceLine("M-bus adr change exception: " + ex.Message, TraceLevel.ERROR);
            }
        }
        private void UpdatePortalInfoFromModel()
        {
            // Takes model rows with PNU 2165 to 2233. Rows 2165–2228 give up to 64 name
            // characters, 2229 is skipped, and 2230–2233 give up to 4 password characters,
            // appended in model order.
            var snk_params = MainWindow.ECLDataModel.Param.Where(n => Int32.Parse(n.PNU) >= 2165 && !(Int32.Parse(n.PNU) > 2233)).ToArray();
            String p_name = "";
            String p_pwd = "";
            foreach (var row in snk_params)
            {
                ushort i_pnu = ushort.Parse(row.PNU);
                if (i_pnu == 2229) continue;
                char c_val = (char)0;
                // Each value is a decimal character code. Empty values, 0 and 32 are all dropped,
                // so spaces inside a name vanish too: codes 72, 105, 32, 33 give "Hi!".
                if ("" != row.Value)
                {
                    c_val = (char)Int32.Parse(row.Value);
                }
                switch (c_val)
                {
                    case (char)0: continue;
                    case (char)32: continue;
                }

                if (2165 <= i_pnu && i_pnu <= 2228) p_name += c_val;
                if (2230 <= i_pnu && i_pnu <= 2233) p_pwd += c_val;
           }
            PortalName.Text = p_name;
            PortalPassword.Text = p_pwd;
            int enabled = 0;
            try
            {
                // The flag comes from PNU 2160. If the row is absent or its value does not parse,
                // the exception is swallowed and enabled stays 0, so "No" is shown. Any positive
                // value shows "Yes".
                enabled = Int32.Parse(MainWindow.ECLDataModel.Param.Where(n => 2160 == Int32.Parse(n.PNU)).ToArray()[0].Value);
            }
            catch
            {

            }
            if (0 < enabled)
                PortalEnabled.Text = Languages.Instance.getPNU_text(27648, "Yes");
            else
                PortalEnabled.Text = Languages.Instance.getPNU_text(27649, "No");
        }
        private void Portal_TextChanged(object sender, TextChangedEventArgs e)
        {
            // A name over 64 characters only shows a message and leaves the model unchanged.
            if (PortalName.Text.Length > 64)
            {
                MessageBox.Show("Too long Portal name");
                return;
            }
            var snk_params = MainWindow.ECLDataModel.Param.Where(n => Int32.Parse(n.PNU) >= 2165 && !(Int32.Parse(n.PNU) > 2228)).ToArray();
            int idx = 0;
            // The trimmed name is padded with spaces to 65. Each row from 2165 to 2228, in model
            // order, gets the next character's code, with the cast to byte keeping its low 8 bits.
            // "Ab" gives "65", "98", then "32" for the rest, which the read-back drops.
            var name_chars = PortalName.Text.Trim();
            name_chars = name_chars.PadRight(65);
            foreach (var row in snk_params)
            {
                var c = name_chars.ToArray()[idx++];
                row.Value = ((byte)c).ToString();
            }
        }
  
        private void Adr_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                TextBox t = sender as TextBox;
                // White only for all-digit text from 0 to 254, otherwise red. Empty text passes
                // All but fails Int32.Parse, and too many digits overflow it. The catch swallows
                // either, leaving both the colour and the warning unchanged.
                if (t.Text.All(char.IsDigit) && 0 <= Int32.Parse(t.Text) && Int32.Parse(t.Text) < 255)
                    t.Background = System.Windows.Media.Brushes.White;
                else
                    t.Background = System.Windows.Media.Brushes.Red;

                // Matches "254" anywhere in the CurrentAdr text, whichever box raised the event.
                if (CurrentAdr.Text.Contains("254")) // should be broadcast
                {
                    broadCastWarning.Visibility = Visibility.Visible;
                }
                else
                {
                    broadCastWarning.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
            }
        }

        private void ReadComplteBtn_Click(object sender, RoutedEventArgs e)
        {
            // Reads PNU 2165 to 2233 in batches. Each Invoke takes rows until at least 15 words
            // are counted, with UI32 and I32 counting as two, so a batch holds 15 or 16 words.
            // Sixty-nine single-word rows go in batches of 15, 15, 15, 15 and 9. The next call
            // finds nothing and sets done, which a lost connection also does. idx and done are
            // captured by the delegate and carry over between calls.
            var sp_parameter_list = MainWindow.ECLDataModel.Param.Where(n => Int32.Parse(n.PNU) >= 2165 && !(Int32.Parse(n.PNU) > 2233)).ToArray();
            int idx = 0;
            bool done = false;
            while (!done)
            {
                this.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(delegate
                {
                    if ((MainWindow.Device == null) || !MainWindow.Device.IsConnected)
                    {
                        done = true;
                        return;
                    }
                    int word_length = 0;
                    var selected_datapoints = new List<Datapoint>(0);
                    var selected_rows = new List<ECL_configuration.ParamRow>(0);
                    while (idx < sp_parameter_list.Length && word_length < 15)
                    {
                        var row = sp_parameter_list[idx];
                        selected_datapoints.Add(row.datapoint);
                        selected_rows.Add(row);
                        switch (row.datapoint.DataType)
                        {
                            case "UI32":
                            case "I32": word_length++; break;
                        }
                        word_length++;
                        idx++;
                    }
                    if (selected_datapoints.Count > 0)
                    {
                        try
                        {
                            // A failed read is only traced. The rows below are still copied from
                            // DValue, which then keeps whatever value it held before.
                            MainWindow.Device.ReadDatapointsCompressed(selected_datapoints);
                        }
                        catch (Exception ex)
                        {
                            var msg = ex.Message;
                            Trace.Instance.AddTraceLine("Adv Selected Compressed catch:" + msg, TraceLevel.ERROR);
                        }
                        foreach (var row in selected_rows)
                        {
                            if (row.datapoint != null)
                            {
                                var p_value = row.datapoint.DValue;
                                row.Value = p_value.ToString();
                            }
                        }
                    }
                    else
                        done = true;
                }));
            }
            // Refreshes the portal boxes from the values just copied into the model.
            UpdatePortalInfoFromModel();
        }

        private void WriteComplteBtn_Click(object sender, RoutedEventArgs e)
        {
            // Both guards repeat the lock rule of EnsureUI_control, so nothing is written in demo
            // mode or under end-user lock even if the button is enabled.
            if (MainWindow.Demo)
                return;
            if (MainWindow.Device != null && MainWindow.Device.EndUserLock)
                return;
            // Writes only the name rows 2165–2228; the password rows are read but never written
            // here.
            var wp_parameter_list = MainWindow.ECLDataModel.Param.Where(n => Int32.Parse(n.PNU) >= 2165 && !(Int32.Parse(n.PNU) > 2228)).ToArray();
            String err_list = "";
            bool StopError = false;
            Trace.Instance.AddTraceLine("WriteSelectedParameters (" + wp_parameter_list.Length + ")", TraceLevel.NORMAL);
            for (int i = 0; i < wp_parameter_list.Length; i++)
            {
                if (StopError)
                {
                    Trace.Instance.AddTraceLine("Write selected stopped by error", TraceLevel.NORMAL);
                    break;
                }

                ECL_configuration.ParamRow pr = wp_parameter_list[i];
                var pnu_written = Convert.ToInt32(pr.PNU);
                try
                {
                    this.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(delegate
                    {
                        if ((MainWindow.Device == null) || !MainWindow.Device.IsConnected)
                        {
                            StopError = true;
                            return;
                        }
                        if (pr.IsWritable)
                        {
                            // Only writable rows whose model text differs from the text of the
                            // datapoint's value are written. The value the device returns then
                            // replaces the model text.
                            if (pr.Value != pr.datapoint.DValue.ToString())
                            {
                                double value = Convert.ToDouble(pr.Value);
                                try
                                {
                                    pr.Value = MainWindow.Device.WriteDatapoint(pr.datapoint, value).ToString();
                                }
                                catch (Exception ex)
                                {
                                    // A SlaveException is listed and the loop goes on. Any other
                                    // write error sets StopError, which ends the loop before the
                                    // next row, as a lost connection does.
                                    if (ex is Modbus.SlaveException)
                                        err_list += pr.PNU + " " + pr.Param_Text + " value: " + value + " write failed\r\n";
                                    else
                                        StopError = true;
                                }
                            }
                        }
                    }));
                }
                catch (Exception ex)
                {
                    var msg = ex.Message;
                    Trace.Instance.AddTraceLine("WriteSelectedParameters " + msg, TraceLevel.ERROR);
                }
            }
            if (err_list != "")
            {
                MessageBox.Show(err_list, "Write errors");
                Trace.Instance.AddTraceLine("Write errors " + err_list, TraceLevel.ERROR);
            }
            // Rereads the whole block, password rows included, so the model and boxes show what
            // the device now holds.
            ReadComplteBtn_Click(null, null);
        }

        private void btnSNK_Mbus_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A bad address entry fails before gateway mode is entered.
                byte.Parse(CurrentAdrReset.Text);
                this.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(delegate
                {
                    EnsureGatewayMode();
                    return;
                }));

                // Runs only after gateway setup has finished. If SendSNK throws, ExitGatewayMode
                // is skipped.
                SendSNK();

                ExitGatewayMode();
            }
            catch (Exception ex)
            {
                myStatusChange.Text = "Failed";
                Trace.Instance.AddTraceLine("M-bus adr change exception: " + ex.Message, TraceLevel.ERROR);
            }
        }

        /// <summary>
        /// Builds a short frame: 0x10, 0x40, address, checksum, 0x16. The checksum sums from the
        /// second byte, so address 1 gives 0x40+0x01 = 0x41 and the telegram 10 40 01 41 16.
        /// Sending, polling and reply handling match ChangeMbusAddress.
        /// </summary>
        private void SendSNK()
        {
            myStatusChange.Text = "Wait";
            byte _currentAdr = byte.Parse(CurrentAdrReset.Text);

            Trace.Instance.AddTraceLine("Send NKE " + _currentAdr, TraceLevel.NORMAL);
            var telegram = new List<byte>();
            telegram.Add(0x10);
            telegram.Add(0x40);
            telegram.Add(_currentAdr);
            byte temp = 0;
            foreach (byte b in telegram.Skip(1)) temp += b;
            telegram.Add(temp);		// CS
            telegram.Add(0x16);
            MainWindow.Device.WriteGatewayTelegram(telegram.ToArray());
            Trace.Instance.AddTraceLine("GW send telegram: " + String.Join(String.Empty, Array.ConvertAll(telegram.ToArray(), b => b.ToString("X2") + " ")), TraceLevel.NORMAL);
            MainWindow.Device.WriteSinglePnu(5996, (short)telegram.Count);
            MainWindow.Device.WriteSinglePnu(5994, 1);

            Thread.Sleep(250);
            int gw_retry = 0;
            while (gw_retry++ < 50)
            {
                ushort gw_mode = MainWindow.Device.ReadSinglePNU(5995)[0];
                if (gw_mode <= 1)
                    break;
                Thread.Sleep(250);
            }
            ushort bytecount = MainWindow.Device.ReadSinglePNU(5996)[0];
            var response_telegram = MainWindow.Device.ReadGatewayTelegram(20);
            response_telegram = response_telegram.Take(bytecount).ToArray();
            Trace.Instance.AddTraceLine("GW response telegram: " + String.Join(String.Empty, Array.ConvertAll(response_telegram, b => b.ToString("X2") + " ")), TraceLevel.NORMAL);
            if (0 == bytecount)
                myStatusChange.Text = "No meter response";
            else if (1 == bytecount && 0xe5 == response_telegram[0])
                myStatusChange.Text = "SNK confirmed";
            else
                myStatusChange.Text = "Return: " + bytecount + " 0x" + String.Join(String.Empty, Array.ConvertAll(response_telegram, b => b.ToString("X2") + " "));
        }

        /// <summary>
        /// The subcode is optional. An empty box, non-digits or a value above 255 are all silently
        /// treated as no subcode, and the shorter frame is sent.
        /// </summary>
        private void MbusAppReset()
        {
            myStatusChange.Text = "Wait";
            byte _currentAdr = byte.Parse(CurrentAdrReset.Text);
            var telegram = new List<byte>();
            byte? _subCode = null;
            try
            {
                if (Subcode.Text != null && Subcode.Text.Length > 0)
                {
                    _subCode = Byte.Parse(Subcode.Text);
                }
            }
            catch 
            {

            }
            Trace.Instance.AddTraceLine("Send AppReset " + _currentAdr + " " + (_subCode.HasValue ? _subCode.Value.ToString() : ""), TraceLevel.NORMAL);
            // The length byte counts 0x53, the address, 0x50 and the optional subcode, so it is 3
            // or 4. Address 3 without a subcode gives 68 03 03 68 53 03 50 A6 16, since
            // 0x53+3+0x50 = 166. With subcode 16, the length is 4 and the checksum 0xB6.
            telegram.Add(0x68);
            if (_subCode.HasValue)
            {
                telegram.Add(4);
                telegram.Add(4);
            }
            else
            {
                telegram.Add(3);
                telegram.Add(3);
            }
            telegram.Add(0x68);
            telegram.Add(0x53);
            telegram.Add(_currentAdr);
            telegram.Add(0x50);     // C: SEND_NR
            if (_subCode.HasValue)
            {
                telegram.Add((byte)_subCode);
            }
            byte temp = 0;
            foreach (byte b in telegram.Skip(4)) temp += b;
            telegram.Add(temp);		// CS
            telegram.Add(0x16);
            MainWindow.Device.WriteGatewayTelegram(telegram.ToArray());
            Trace.Instance.AddTraceLine("GW send telegram: " + String.Join(String.Empty, Array.ConvertAll(telegram.ToArray(), b => b.ToString("X2") + " ")), TraceLevel.NORMAL);
            MainWindow.Device.WriteSinglePnu(5996, (short)telegram.Count);
            MainWindow.Device.WriteSinglePnu(5994, 1);

            Thread.Sleep(250);
            int gw_retry = 0;
            while (gw_retry++ < 50)
            {
                ushort gw_mode = MainWindow.Device.ReadSinglePNU(5995)[0];
                if (gw_mode <= 1)
                    break;
                Thread.Sleep(250);
            }
            ushort bytecount = MainWindow.Device.ReadSinglePNU(5996)[0];
            var response_telegram = MainWindow.Device.ReadGatewayTelegram(20);
            response_telegram = response_telegram.Take(bytecount).ToArray();
            Trace.Instance.AddTraceLine("GW response telegram: " + String.Join(String.Empty, Array.ConvertAll(response_telegram, b => b.ToString("X2") + " ")), TraceLevel.NORMAL);
            if (0 == bytecount)
                myStatusChange.Text = "No meter response";
            else if (1 == bytecount && 0xe5 == response_telegram[0])
                myStatusChange.Text = "AppReset confirmed";
            else
                myStatusChange.Text = "Return: " + bytecount + " 0x" + String.Join(String.Empty, Array.ConvertAll(response_telegram, b => b.ToString("X2") + " "));
        }
        private void btnSubcode_Mbus_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A bad address entry fails before gateway mode is entered.
                byte.Parse(CurrentAdrReset.Text);
                this.Dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(delegate
                {
                    EnsureGatewayMode();
                    return;
                }));

                // Runs only after gateway setup. If MbusAppReset throws, "Failed" is shown and
                // ExitGatewayMode is skipped.
                MbusAppReset();

                ExitGatewayMode();
            }
            catch (Exception ex)
            {
                myStatusChange.Text = "Failed";
                Trace.Instance.AddTraceLine("M-bus adr change exception: " + ex.Message, TraceLevel.ERROR);
            }
        }

        private void Subcode_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
    }
}
