/*
 * Talks to one controller over Modbus, either TCP or serial RTU, through a single master object
 * that every read and write shares. A Create method must succeed first, because Master stays null
 * until then. DiscoverDevice then fills the identity properties. Datapoint, PNU, file-register,
 * display and log methods all go through Master and convert each 1-based PNU to address PNU-1.
 * Each call reports to shared counters, the last good exchange time and an error count, and a
 * one-shot keep-alive timer reads those counters to decide when to poll and when to latch the
 * connection as lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.IO.Ports;
using Modbus.Device;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.ComponentModel;
using ECL.Communication.ModbusCom;

namespace DranoLix.ModbusCom
{
    /// <summary>
    /// Chooses which transport the Create methods build; IsConnected and CloseConnection branch on
    /// it to decide which object to check or close.
    /// </summary>
    public enum ModbusDeviceType { IPDevice, SerialDevice }

    /// <summary>
    /// ReadData overrides the Device base member and walks the inherited Datapoints collection.
    /// </summary>
    public class ModbusDevice : Device, INotifyPropertyChanged
    {
        /// <summary>
        /// Set only by CreateIpDevice and nulled by CloseConnection; IsConnected reads its
        /// Connected flag when ComType is IPDevice.
        /// </summary>
        TcpClient client;
        SerialPort ComConnection;
        public int CPUAddress { get; set; }
        /// <summary>
        /// Shared by every exchange; calling a read before a Create method succeeds raises
        /// NullReferenceException, which the keep-alive treats as a lost connection.
        /// </summary>
        IModbusMaster Master;
        /// <summary>
        /// Loop flag for ReadContinous, cleared by StopContinousRead and by the finalizer.
        /// </summary>
        bool running;
        public ModbusDeviceType ComType { get; set; }
        public string IPAdress { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// Kept so EnsureConnection can reopen the same serial port with the same speed.
        /// </summary>
        int Comport;
        int Baudrate;

        public event PropertyChangedEventHandler PropertyChanged;

        public string DeviceSysInfo { get; set; }
        public string DeviceTypeInfo { get; set; }
        public string DeviceInfo { get; set; }
        public string DeviceAppInfo { get; set; }

        // Device info is read from device
        public ushort DeviceSW_VersionNum { get; set; }
        public ushort DeviceHW_VersionNum { get; set; }

        public ushort DeviceSalesNum { get; set; }
        public ushort DeviceTypeNum { get; set; }
        public bool DeviceHasEthernet { get; set; }
        public ushort DeviceBuildNum { get; set; }

        public uint DeviceSerial { get; set; }

        public Char AppCharacter { get; set; }
        public ushort AppTypeNum { get; set; }
        public ushort AppSubTypeNum { get; set; }
        public ushort AppVersionNum { get; set; }
        public bool EndUserLock { get; set; }

        /// <summary>
        /// Caps only the checksum-mismatch retries in the two log readers; their timeout retries
        /// are not limited by it.
        /// </summary>
        public int MaxRetry { get { return 3; } }

        /// <summary>
        /// Called with "IsConnected" and with "EndUserLockChanged"; the second is not a property
        /// name, so subscribers must match that exact string.
        /// </summary>
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        /// <summary>
        /// Resets the error count, then reads identity PNUs one at a time; any failure of those
        /// single reads propagates to the caller, but a failure of the compressed read is only
        /// traced.
        /// </summary>
        public void DiscoverDevice()
        {
            _error_exchanges = 0;
            // Convert.ToChar gives the character whose code equals the register value; a zero
            // value becomes '0' so DeviceAppInfo never starts with a NUL character.
            AppCharacter = Convert.ToChar(ReadSinglePNU(2060)[0]);
            if (AppCharacter == 0)
            {
                AppCharacter = '0';
            }

            try
            {
                // Six PNUs in one compressed request; err_list receives a per-address error flag,
                // and only the flags for positions 1 and 2 (PNUs 36 and 37) are checked.
                ushort[] read_list = new ushort[] { 8, 36, 37, 10201, 10203, 2105 };
                ushort[] err_list = new ushort[7];
                Byte slaveId = Convert.ToByte(CPUAddress);
                ushort[] read_answer = Master.ECL_CompressedRead_Registers(slaveId, read_list, ref err_list);
                Trace.Instance.AddTraceLine("DiscoverDevice CR test done: " + read_answer[0].ToString() + " " + read_answer[1].ToString() + " " + read_answer[2].ToString() + " " + read_answer[3].ToString() + " " + read_answer[4].ToString(), TraceLevel.NORMAL);

                if ((err_list[1] == 0) && (err_list[2] == 0))
                {
                    // High word from PNU 36, low word from PNU 37: 0x0001 and 0x86A0 give
                    // 0x000186A0 = 100000. If either flag is nonzero, DeviceSerial keeps its
                    // previous value.
                    DeviceSerial = ((uint)read_answer[1] << 16) + (uint)(read_answer[2]);
                }
            }
            catch (Exception e)
            {
                Trace.Instance.AddTraceLine("DiscoverDevice CR test err: " + e.Message + " " + DeviceAppInfo, TraceLevel.NORMAL);
            }


            AppTypeNum = ReadSinglePNU(2061)[0];
            AppSubTypeNum = ReadSinglePNU(2062)[0];
            AppVersionNum = ReadSinglePNU(2063)[0];
            DeviceBuildNum = ReadSinglePNU(8)[0];

            DeviceSalesNum = ReadSinglePNU(19)[0];
            DeviceSW_VersionNum = ReadSinglePNU(35)[0];
            // The high byte is the major part and the low byte is printed with two digits: 0x010A
            // gives "1_10", and 0x0105 gives "1_05".
            string sw = (DeviceSW_VersionNum >> 8) + "_" + (((DeviceSW_VersionNum & 0xFF).ToString("D2")));

            DeviceHW_VersionNum = ReadSinglePNU(36)[0];
            
            // The lock register is read only when DeviceBuildNum is at least 6394. The lock is set
            // only when the value is nonzero and its low nibble is not all ones: 0x0000 gives
            // false, 0x001F gives false, 0x0003 gives true.
            if (DeviceBuildNum >= 6394)
            {
                ushort enduserlock = ReadSinglePNU(2071)[0];
                if (enduserlock == 0)
                {
                    EndUserLock = false;
                }
                else
                {
                    EndUserLock = ((enduserlock & 0x000F) == 0x000F) ? false : true;
                }
            }
            else
            {
                EndUserLock = false;
            }


            DeviceSysInfo = sw;

            // The sales number picks the type string and number. An unlisted number falls through
            // to the 310 values, but DeviceHasEthernet is left unchanged, which is false on a
            // fresh instance.
            if (DeviceSalesNum == 3000)
            {
                DeviceTypeInfo = "ECL296";
                DeviceTypeNum = 296;
                DeviceHasEthernet = true;
            }
            else if ((DeviceSalesNum == 3040) || (DeviceSalesNum == 3044) || (DeviceSalesNum == 3050))
            {
                DeviceTypeInfo = "ECL310";
                DeviceTypeNum = 310;
                DeviceHasEthernet = true;
            }
            else if ((DeviceSalesNum == 3020) || (DeviceSalesNum == 3030))
            {
                DeviceTypeInfo = "ECL210";
                DeviceTypeNum = 210;
                DeviceHasEthernet = false;
            }
            else
            {
                // new machine
                DeviceTypeInfo = "ECL310";
                DeviceTypeNum = 310;
            }
            DeviceInfo = DeviceTypeInfo + " v" + DeviceSysInfo + " r" + DeviceBuildNum;
            // The version uses only the high byte, padded to two digits: 'A', 12, 3 and 0x0205
            // give "A12_3 V02".
            DeviceAppInfo = AppCharacter.ToString() + AppTypeNum.ToString() + "_" + AppSubTypeNum.ToString() + " V" + String.Format("{0:00}", (AppVersionNum >> 8));
            
            Trace.Instance.AddTraceLine("Device discovered " + DeviceInfo + " " + DeviceAppInfo, TraceLevel.NORMAL);
        }

        /// <summary>
        /// The timer is created but not started. Because AutoReset is false it fires once, one
        /// second after each Start, so ModbusKeepAlive must restart it itself. Elapsed runs on a
        /// thread-pool thread, concurrently with caller-thread exchanges.
        /// </summary>
        public ModbusDevice()
        {
            tcp_keep_alive_timer = new System.Timers.Timer();
            tcp_keep_alive_timer.Elapsed += ModbusKeepAlive;
            double keep_alive_interval = 1000;
            tcp_keep_alive_timer.Interval = keep_alive_interval;
            tcp_keep_alive_timer.AutoReset = false;
        }
        /// <summary>
        /// Only clears the continuous-read flag; it does not close the transport.
        /// </summary>
        ~ModbusDevice()
        {
            running = false;
        }

        /// <summary>
        /// Stops the timer and drops it for good, so RefreshKeepAliveTimer does nothing afterwards
        /// and a later Create call runs without keep-alive. Master is disposed but left assigned,
        /// so IsConnected reports false only because the transport field becomes null.
        /// </summary>
        public void CloseConnection()
        {
            if (tcp_keep_alive_timer != null)
            {
                tcp_keep_alive_timer.Stop();
                tcp_keep_alive_timer = null;
            }
            // if ip
            if (Master != null)
            {
                if (ComType == ModbusDeviceType.IPDevice)
                {
                    if (client != null)
                    {
                        client.Close();
                    }
                    client = null;
                    Trace.Instance.AddTraceLine("IP Connection closed", TraceLevel.NORMAL);
                }
                if (ComType == ModbusDeviceType.SerialDevice)
                {
                    if (ComConnection != null)
                    {
                        ComConnection.Close();
                    }
                    ComConnection = null;
                    Trace.Instance.AddTraceLine("Serial Connection closed", TraceLevel.NORMAL);
                }

                Master.Dispose();
            }
        }

        /// <summary>
        /// Clears the lost latch, connects with 2.5 s send and receive timeouts, and wraps the
        /// client in an IP master. On failure the exception is traced and rethrown; client then
        /// holds an unconnected socket, and Master, IPAdress and Port keep their earlier values.
        /// </summary>
        public void CreateIpDevice(string ipAddress, int port)
        {
            Trace.Instance.AddTraceLine("Create IP device " + ipAddress + " " + port, TraceLevel.NORMAL);
            _Connection_lost_close = false;

            ComType = ModbusDeviceType.IPDevice;
            client = new TcpClient();
            client.SendTimeout = 2500;
            client.ReceiveTimeout = 2500;
            try
            {
                client.Connect(ipAddress, port);
                // Linger off makes Close return at once instead of waiting for unsent data.
                client.LingerState = new System.Net.Sockets.LingerOption(false, 0);

                Master = ModbusIpMaster.CreateIp(client);
                IPAdress = ipAddress;
                Port = port;

                RefreshKeepAliveTimer();
            }
            catch (Exception e)
            {
                Trace.Instance.AddTraceLine("CreateIpDevice exception: " + e.Message, TraceLevel.ERROR);
                throw e;
            }
        }

        System.Timers.Timer tcp_keep_alive_timer;

        /// <summary>
        /// Port number 3 opens "COM3" with even parity and 2.5 s timeouts. Open throws if the port
        /// is missing or busy; there is no catch, so that exception reaches the caller and Master
        /// is not replaced.
        /// </summary>
        public void CreateSerialDevice(int comport, int baudrate)
        {
            Trace.Instance.AddTraceLine("Create Serial device " + comport + " " + baudrate, TraceLevel.NORMAL);
            _Connection_lost_close = false;

            Comport = comport;
            Baudrate = baudrate;
            ComType = ModbusDeviceType.SerialDevice;
            ComConnection = new SerialPort("COM" + comport.ToString(), baudrate);
            ComConnection.Parity = Parity.Even;
            ComConnection.ReadTimeout = 2500;
            ComConnection.WriteTimeout = 2500;
            ComConnection.Open();
            Master = ModbusSerialMaster.CreateRtu(ComConnection);

            RefreshKeepAliveTimer();
        }

        /// <summary>
        /// Does nothing after CloseConnection has nulled the timer.
        /// </summary>
        private void RefreshKeepAliveTimer()
        {
            if (tcp_keep_alive_timer == null)
            {
                return;
            }
            tcp_keep_alive_timer.Start();
        }

        /// <summary>
        /// The keep-alive skips its own poll while any exchange was noted within the last 2.5 s.
        /// </summary>
        DateTime _last_ok_exchange_time;
        /// <summary>
        /// Raised by every failure and by keep-alive penalties, and reset only in DiscoverDevice;
        /// successful exchanges do not lower it.
        /// </summary>
        int _error_exchanges;
        /// <summary>
        /// Latch that forces IsConnected to false. The keep-alive sets it, and only the Create
        /// methods clear it.
        /// </summary>
        bool _Connection_lost_close;

        /// <summary>
        /// When latched, it stops the timer and notifies IsConnected. The following block still
        /// restarts the timer at its end when the timer exists, so the notification repeats every
        /// second until a Create method clears the latch.
        /// </summary>
        private void ModbusKeepAlive(Object source, System.Timers.ElapsedEventArgs e)
        {
            if (_Connection_lost_close == true)
            {
                tcp_keep_alive_timer.Stop();
                NotifyPropertyChanged("IsConnected");
            }
            {
                if (IsConnected && (_Connection_lost_close == false))
                {
                    // Recent traffic already proves the link, so the timer is re-armed without
                    // sending anything.
                    if ((DateTime.Now - _last_ok_exchange_time).TotalMilliseconds < 2.5 * 1000)
                    {
                        tcp_keep_alive_timer.Start();
                        return;
                    }
                    try
                    {
                        bool oldvalue = EndUserLock;
                        // With lock support the poll also refreshes EndUserLock; otherwise PNU 8
                        // is read only to test the link and the value is discarded.
                        if (DeviceBuildNum >= 6394)
                        {
                            ushort enduserlock = ReadSinglePNU(2071)[0];
                            if (enduserlock == 0)
                            {
                                EndUserLock = false;
                            }
                            else
                            {
                                EndUserLock = ((enduserlock & 0x000F) == 0x000F) ? false : true;
                            }
                        }
                        else
                        {
                            EndUserLock = false;
                            ushort temp = ReadSinglePNU(8)[0];
                        }
                        if (oldvalue != EndUserLock)
                        {
                            NotifyPropertyChanged("EndUserLockChanged");
                        }

                        Trace.Instance.AddTraceLine("Keep alive ok " + e.SignalTime.ToString(), TraceLevel.DEBUG_VERBOSE);
                    }
                    catch (Exception E)
                    {
                        // Timeouts and NotImplementedException add 10 and then the common 1, so a
                        // single one (11 > 5) latches the connection at once. Other exceptions add
                        // 1, so six failures in total, including those counted by other methods,
                        // are needed. IOException and NullReferenceException latch directly.
                        if (E is NotImplementedException)
                        {
                            // timeout
                            _error_exchanges += 10;
                        }

                        if (E is System.IO.IOException)
                        {
                            _Connection_lost_close = true;
                        }

                        if (E is TimeoutException)
                        {
                            // timeout
                            _error_exchanges += 10;
                        }

                        if (E is NullReferenceException)
                        {
                            _Connection_lost_close = true;
                        }

                        _error_exchanges++;

                        string facility_message = E.Message;
                        Trace.Instance.AddTraceLine("Keep alive " + facility_message, TraceLevel.ERROR);
                        if (_error_exchanges > 5)
                        {
                            _Connection_lost_close = true;
                        }
                    }
                }

                // Checked because CloseConnection may have nulled the timer while this handler
                // ran.
                if (tcp_keep_alive_timer != null)
                {
                    tcp_keep_alive_timer.Start();
                }
            }
        }

        /// <summary>
        /// Only refreshes the timestamp the keep-alive uses to skip polls; the error count stays as
        /// it is.
        /// </summary>
        private void NoteOkExchange()
        {
            _last_ok_exchange_time = DateTime.Now;
        }
        private void NoteErrorExchange()
        {
            _error_exchanges++;
            Trace.Instance.AddTraceLine("Error exchanges count " + _error_exchanges, TraceLevel.DEBUG_VERBOSE);
        }

        /// <summary>
        /// Returns 1 for a timeout while fewer than 2 errors are counted, 0 after tracing and
        /// notifying on InvalidOperationException, and -1 for everything else, including later
        /// timeouts. WriteSinglePnu ignores the result; ReadDatapointsCompressed and GetBitmap
        /// branch on its sign.
        /// </summary>
        private int GeneralModbusDeviceExceptionHandler(Exception e)
        {
            if (e is TimeoutException)
            {
                if (_error_exchanges < 2)
                {
                    return 1;// do a retry immediately
                }
            }

            if (e is InvalidOperationException)
            {
                Exception ie = e.InnerException;
                if (ie != null)
                {
                    Trace.Instance.AddTraceLine("GeneralModbusDeviceExceptionHandler InvalidOperationException innner e " + ie.Message, TraceLevel.ERROR);

                }
                Trace.Instance.AddTraceLine("GeneralModbusDeviceExceptionHandler InvalidOperationException stactrace " + e.StackTrace, TraceLevel.ERROR);
                NotifyPropertyChanged("IsConnected");
                return 0; // no more retry, exception upwards
            }

            return -1; // throw it upwards
        }

        /// <summary>
        /// Returns false without a master or when latched, and otherwise asks the transport.
        /// TcpClient.Connected reflects the last socket operation, so a silently dropped peer can
        /// still read as connected until an exchange fails.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                if (Master == null) return false;

                if (_Connection_lost_close == true)
                {
                    return false;
                }

                if (ComType == ModbusDeviceType.IPDevice)
                {
                    if ((client != null) && client.Connected)
                    {
                        return true;
                    }
                }
                if (ComType == ModbusDeviceType.SerialDevice)
                {
                    if ((ComConnection != null) && ComConnection.IsOpen)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The probe read decides the result. If it throws, false is returned with no reconnect
        /// attempt. The reconnect branch runs only on a null answer, and it reuses the stored IP
        /// address and port or COM settings.
        /// </summary>
        public bool EnsureConnection()
        {
            try
            {
                var answer = this.ReadSinglePNU(2061);
                if (answer != null)
                {
                    return true; //connected
                }
                else
                {
                    if (ComType == ModbusDeviceType.SerialDevice)
                    {
                        CreateSerialDevice(Comport, Baudrate);
                    }
                    else
                    {
                        CreateIpDevice(IPAdress, Port);
                    }
                    Trace.Instance.AddTraceLine("EnsureConnection reestablished the connection", TraceLevel.NORMAL);
                    return true;
                }
            }
            catch
            {
                Trace.Instance.AddTraceLine("EnsureConnection catch", TraceLevel.ERROR);
                return false;
            }
        }

        /// <summary>
        /// Does nothing when Master is null. erase_application calls it to drop the link after
        /// sending its command.
        /// </summary>
        public void Close()
        {
            if (Master != null)
            {
                CloseConnection();
                Master.Dispose();
                GC.Collect();
            }
        }

        /// <summary>
        /// Blocks the calling thread, reading every datapoint about every 250 ms plus read time. An
        /// exception from ReadDatapoint ends the loop and propagates, so StopContinousRead must be
        /// called from another thread.
        /// </summary>
        public void ReadContinous()
        {
            running = true;
            while (running)
            {
                ReadData();
                Thread.Sleep(250);
            }
        }

        public void StopContinousRead()
        {
            running = false;
        }

        /// <summary>
        /// Multiplies by the scaling factor, where reads divide by it: 21.5 with factor 10 writes
        /// 215. The method returns the caller's newValue rather than a value read back from the
        /// device. Failures are counted, traced and rethrown.
        /// </summary>
        public double WriteDatapoint(Datapoint dp, double newValue)
        {
            double realValue = newValue * dp.ScalingFactor;

            try
            {
                ushort address = Convert.ToUInt16(dp.Address);
                Byte slaveId = Convert.ToByte(CPUAddress);
                // PNU n maps to protocol address n-1, for example PNU 11200 goes to address 11199.
                address -= 1;

                ushort uiv = 0;
                if (dp.DataType == "I32")
                {
                    // Convert.ToInt32 rounds to nearest, so 215.7 becomes 216. The high word goes to
                    // the PNU and the low word to the next one: -2 is 0xFFFFFFFE, written as
                    // 0xFFFF then 0xFFFE. These are two separate requests, so a failure between
                    // them leaves only the high word updated.
                    Int32 ii = Convert.ToInt32(realValue);
                    uiv = (ushort)(ii >> 16);
                    Master.WriteSingleRegister(slaveId, address, uiv);
                    uiv = (ushort)(ii);
                    Master.WriteSingleRegister(slaveId, (ushort)(address + 1), uiv);
                    // Both 32-bit branches return before NoteOkExchange and the "ok" trace, so a
                    // successful 32-bit write does not refresh the last-good time.
                    return newValue;
                }
                else if (dp.DataType == "UI32")
                {
                    // A negative value makes Convert.ToUInt32 throw OverflowException, which the
                    // catch counts and rethrows.
                    UInt32 ii = Convert.ToUInt32(realValue);
                    uiv = (ushort)(ii >> 16);
                    Master.WriteSingleRegister(slaveId, address, uiv);
                    uiv = (ushort)(ii);
                    Master.WriteSingleRegister(slaveId, (ushort)(address + 1), uiv);
                    return newValue;
                }
                else
                {
                    if ((dp.DataType == "I16") || (dp.DataType == "I8"))
                    {
                        // The signed value keeps its bit pattern in the register: -5 is written as
                        // 0xFFFB.
                        uiv = (ushort)Convert.ToInt16(realValue);
                    }
                    else
                    {
                        // Every other type is written unsigned, so a negative value throws
                        // OverflowException here.
                        uiv = System.Convert.ToUInt16(realValue);
                    }

                    Master.WriteSingleRegister(slaveId, address, uiv);
                }

                NoteOkExchange();
                Trace.Instance.AddTraceLine("Write: " + dp.Address + " value: " + realValue + " (" + uiv + ") ok", TraceLevel.NORMAL);

                return newValue;
            }
            catch (Exception e)
            {
                NoteErrorExchange();
                Trace.Instance.AddTraceLine("Write: " + dp.Address + " value: " + realValue + " err", TraceLevel.NORMAL);
                throw e;
            }
        }

        /// <summary>
        /// Points are read one request at a time. The first failure stops the loop, and the points
        /// after it keep their old values.
        /// </summary>
        public override void ReadData()
        {
            foreach (Datapoint dp in this.Datapoints)
            {
                ReadDatapoint(dp);
            }
        }

        /// <summary>
        /// Reads one holding register at PNU-1 and returns the single-element array. The last-good
        /// time is stamped before the request; a failure adds one error and rethrows.
        /// </summary>
        public ushort[] ReadSinglePNU(int PNU)
        {
            try
            {
                ushort dwAddress = Convert.ToUInt16(PNU);
                Byte slaveId = Convert.ToByte(CPUAddress);
                dwAddress -= 1;
                NoteOkExchange();
                ushort[] holdingRegisterResponse = Master.ReadHoldingRegisters(slaveId, dwAddress, 1);
                return holdingRegisterResponse;
            }
            catch (Exception e)
            {
                NoteErrorExchange();
                throw e;
            }
        }

        /// <summary>
        /// Same as ReadSinglePNU but reads count consecutive registers starting at PNU-1.
        /// </summary>
        public ushort[] ReadMultiplePNU(int PNU, int count)
        {
            try
            {
                ushort dwAddress = Convert.ToUInt16(PNU);
                Byte slaveId = Convert.ToByte(CPUAddress);
                dwAddress -= 1;
                NoteOkExchange();
                ushort[] holdingRegisterResponse = Master.ReadHoldingRegisters(slaveId, dwAddress, (ushort)count);
                return holdingRegisterResponse;
            }
            catch (Exception e)
            {
                NoteErrorExchange();
                throw e;
            }
        }

        /// <summary>
        /// The short's bits are reinterpreted as unsigned, so -1 is sent as 0xFFFF. The handler
        /// runs only for its tracing and notification, and the exception is always rethrown.
        /// </summary>
        public void WriteSinglePnu(int PNU, short val)
        {
            try
            {
                ushort dwAddress = Convert.ToUInt16(PNU);
                Byte slaveId = Convert.ToByte(CPUAddress);
                dwAddress -= 1;
                ushort value = BitConverter.ToUInt16(BitConverter.GetBytes(val), 0);
                Master.WriteSingleRegister(slaveId, dwAddress, value);
                NoteOkExchange();
            }
            catch (Exception e)
            {
                NoteErrorExchange();
                GeneralModbusDeviceExceptionHandler(e);
                throw e;
            }
        }

 

        /// <summary>
        /// Reads up to 16 register addresses in one compressed request. These addresses are the
        /// PNUs themselves, not PNU-1, and a 32-bit point takes two slots. For example, 10 UI32
        /// points make 20 addresses and are rejected by the second check. Answers are consumed in
        /// the same order through datapointIndex.
        /// </summary>
        public void ReadDatapointsCompressed(List<Datapoint> datapoints)
        {
            if (datapoints.Count > 16)
            {
                throw new Exception("To many datapoints");
            }

            List<ushort> address_list = new List<ushort>(0);
            foreach (Datapoint dp in datapoints)
            {
                address_list.Add(Convert.ToUInt16(dp.Address));
                if ((dp.DataType == "UI32") || (dp.DataType == "I32"))
                {
                    address_list.Add(Convert.ToUInt16(dp.Address + 1));
                }
            }

            if (address_list.Count > 16)
            {
                throw new Exception("List To many datapoints");
            }

            ushort[] read_error_list = new ushort[datapoints.Count];
            Byte slaveId = Convert.ToByte(CPUAddress);
            ushort[] read_answer;
            try
            {
                read_answer = Master.ECL_CompressedRead_Registers(slaveId, address_list.ToArray(), ref read_error_list);
            }
            catch (Exception e)
            {
                // A negative handler result rethrows at once. Otherwise the failure is counted
                // twice and rethrown anyway, so every failure of the compressed read reaches the
                // caller.
                int retcode = GeneralModbusDeviceExceptionHandler(e);
                // handled, rethrow
                if (retcode < 0)
                {
                    throw e;
                }

                // handled somehow
                NoteErrorExchange();

                if (e is InvalidOperationException)
                {
                    Exception ie = e.InnerException;
                    if (ie != null)
                    {
                        Trace.Instance.AddTraceLine("ReadDatapointsCompressed catch InvalidOperationException innner e " + ie.Message, TraceLevel.ERROR);
                    }
                    Trace.Instance.AddTraceLine("ReadDatapointsCompressed catch InvalidOperationException stactrace " + e.StackTrace, TraceLevel.ERROR);
                }

                NoteErrorExchange();

                throw;
            }
            NoteOkExchange();
            int datapointIndex = 0;
            try
            {
                foreach (Datapoint datapoint in datapoints)
                {
                    // PNUs 10207 to 10212 map to curve_block 0 to 5, and 10219 to 10224 map to 6
                    // to 11. The register at PNU 4100+block is checked; a value of 3 to 5 sets
                    // that datapoint's scaling to 1 for good. For example, PNU 10221 gives block 8
                    // and address 4107. Failures are only traced.
                    if ((datapoint.Address >= 10207) && (datapoint.Address <= 10212))
                    {
                        ushort curve_block = (ushort)(datapoint.Address - 10207);
                        try
                        {
                            Byte slaveId2 = Convert.ToByte(CPUAddress);
                            ushort dwAddress2 = (ushort)(4100 + curve_block - 1);
                            ushort num_registers = 1;
                            ushort[] holdingRegisterResponse = Master.ReadHoldingRegisters(slaveId2, dwAddress2, num_registers);
                            if ((holdingRegisterResponse[0] >= 3) && (holdingRegisterResponse[0] <= 5))
                            {
                                datapoint.ScalingFactor = 1;
                            }
                        }
                        catch (Exception e)
                        {
                            Trace.Instance.AddTraceLine("ReadHoldingRegisters catch InvalidOperationException stacktrace " + e.StackTrace, TraceLevel.ERROR);
                        }
                    }
                    if ((datapoint.Address >= 10219) && (datapoint.Address <= 10224))
                    {
                        ushort curve_block = (ushort)(datapoint.Address - 10219 + 6);
                        try
                        {
                            Byte slaveId2 = Convert.ToByte(CPUAddress);
                            ushort dwAddress2 = (ushort)(4100 + curve_block - 1);
                            ushort num_registers = 1;
                            ushort[] holdingRegisterResponse = Master.ReadHoldingRegisters(slaveId2, dwAddress2, num_registers);
                            if ((holdingRegisterResponse[0] >= 3) && (holdingRegisterResponse[0] <= 5))
                            {
                                datapoint.ScalingFactor = 1;
                            }
                        }
                        catch (Exception e)
                        {
                            Trace.Instance.AddTraceLine("ReadHoldingRegisters catch InvalidOperationException stacktrace " + e.StackTrace, TraceLevel.ERROR);
                        }
                    }

                    if ((datapoint.DataType == "I16") || (datapoint.DataType == "I8"))
                    {
                        // Reinterprets as signed: 0xFFF6 becomes -10, and with factor 10 gives -1.
                        Int16 sval = (Int16)(read_answer[datapointIndex++]);
                        datapoint.DValue = sval / datapoint.ScalingFactor;
                    }
                    else if (datapoint.DataType == "UI32")
                    {
                        // High word first: 0x0001 then 0x0002 gives 65538.
                        UInt32 uival = (UInt32)(read_answer[datapointIndex++]);
                        uival <<= 16;
                        uival += read_answer[datapointIndex++];
                        datapoint.DValue = uival / datapoint.ScalingFactor;
                    }
                    else if (datapoint.DataType == "I32")
                    {
                        // The shift moves the high word into the sign bit: 0xFFFF and 0xFFFE give
                        // -65536 + 65534 = -2.
                        Int32 ival = (Int32)(read_answer[datapointIndex++]);
                        ival <<= 16;
                        ival += (Int32)read_answer[datapointIndex++];
                        datapoint.DValue = ival / datapoint.ScalingFactor;
                    }
                    else
                    {
                        // Any other type is read as unsigned 16-bit, so 0xFFF6 stays 65526.
                        datapoint.DValue = (read_answer[datapointIndex++] / datapoint.ScalingFactor);
                    }
                }
            }
            catch
            {
                Trace.Instance.AddTraceLine("ReadDatapointsCompressed catch", TraceLevel.ERROR);
                throw;
            }
        }

        /// <summary>
        /// I16 and I8 points use a compressed read of the PNU and PNU+1 and keep only the first
        /// value. The other types read one or two holding registers at PNU-1. Success stamps the
        /// last-good time; failure is counted and rethrown.
        /// </summary>
        public void ReadDatapoint(Datapoint dp)
        {
            Byte slaveId = Convert.ToByte(CPUAddress);
            try
            {
                ushort dwAddress = Convert.ToUInt16(dp.Address);
                ushort inputAddr = dwAddress;
                dwAddress -= 1;
                if ((dp.DataType == "I16") || (dp.DataType == "I8"))
                {
                    ushort[] addr_list = new ushort[2];
                    addr_list[0] = inputAddr;
                    addr_list[1] = (ushort)(inputAddr + 1);
                    ushort[] err_list = new ushort[10];
                    ushort[] values = Master.ECL_CompressedRead_Registers(slaveId, addr_list, ref err_list);
                    Int16 sval = (Int16)(values[0]);
                    dp.DValue = sval / dp.ScalingFactor;
                }
                else if (dp.DataType == "UI32")
                {
                    ushort[] holdingRegisterResponse = Master.ReadHoldingRegisters(slaveId, dwAddress, 2);
                    UInt32 uival = (UInt32)(holdingRegisterResponse[0]);
                    uival <<= 16;
                    uival += holdingRegisterResponse[1];
                    dp.DValue = uival / dp.ScalingFactor;
                }
                else if (dp.DataType == "I32")
                {
                    ushort[] holdingRegisterResponse = Master.ReadHoldingRegisters(slaveId, dwAddress, 2);
                    Int32 ival = (Int32)(holdingRegisterResponse[0]);
                    ival <<= 16;
                    ival += (Int32)holdingRegisterResponse[1];
                    dp.DValue = ival / dp.ScalingFactor;
                }
                else
                {
                    ushort[] holdingRegisterResponse = Master.ReadHoldingRegisters(slaveId, dwAddress, 1);
                    dp.DValue = (holdingRegisterResponse[0] / dp.ScalingFactor);
                }
                NoteOkExchange();
            }
            catch
            {
                Trace.Instance.AddTraceLine("ReadDatapoint catch", TraceLevel.ERROR);
                NoteErrorExchange();
                throw;
            }
        }

        /// <summary>
        /// Odd input gets a zero byte appended, then bytes are packed big-endian in pairs: {0x12,
        /// 0x34, 0x56} becomes 0x1234 and 0x5600. This exchange does not touch the ok or error
        /// bookkeeping.
        /// </summary>
        public void WriteGatewayTelegram(byte[] data)
        {
            if ((data.Length % 2) != 0)
            {
                List<byte> tmp_data_list = new List<byte>(data);
                tmp_data_list.Add(0);
                data = tmp_data_list.ToArray();
            }
            List<ushort> gateway_telegram = new List<ushort>();
            for (int i = 0; (i + 1) <= data.Length; i += 2)
            {
                ushort twu = (ushort)(data[i]);
                twu <<= 8;
                twu += (data[i + 1]);
                gateway_telegram.Add(twu);
            }
            Master.WriteFileRegisters((byte)CPUAddress, 0, 8, 11, gateway_telegram.ToArray());
        }

        /// <summary>
        /// Each of the read_size registers becomes two bytes, high byte first, so the result is 2 *
        /// read_size bytes long.
        /// </summary>
        public byte[] ReadGatewayTelegram(ushort read_size)
        {
            ushort[] read_data = Master.ReadFileRegisters((byte)CPUAddress, 0, read_size, (byte)8, (ushort)11);
            List<byte> temp_data = new List<byte>();
            foreach (ushort readData in read_data)
            {
                temp_data.Add((byte)(readData >> 8));
                temp_data.Add((byte)(readData & 0xFF));
            }
            return temp_data.ToArray();
        }

        /// <summary>
        /// Reads 12 file records of 64 registers, which is 1536 bytes, the 128 x 96 bits drawn
        /// here. Each byte is a vertical strip of 8 pixels with bit 0 on top. Byte 130, bit 3 lands
        /// at column 2, row 11, which zoom 2 scales to (4, 22). Set bits paint a black 2 x 2 block.
        /// </summary>
        public Bitmap GetBitmap()
        {
            List<byte> list2 = new List<byte>(0);
            Bitmap b = null;
            try
            {
                int zoom = 2;

                b = new Bitmap(128 * zoom, 96 * zoom);

                for (ushort i = 0; i < 12; i++)
                {
                    ushort[] temp_data1 = Master.ReadFileRegisters((byte)CPUAddress, i, 64, (byte)8, (ushort)222);
                    System.Threading.Thread.Sleep(10);
                    NoteOkExchange();
                    foreach (ushort temp_data in temp_data1)
                    {
                        list2.Add((byte)((temp_data >> 8) & 0xFF));
                        list2.Add((byte)(temp_data & 0xFF));
                    }
                }

                int x, y, a, b1;
                for (a = 0; a < 1536; a++)
                {
                    for (b1 = 0; b1 < 8; b1++)
                    {
                        x = ((a % 128) * zoom);
                        y = ((b1 + (a / 128) * 8) * zoom);
                        if ((list2[a] & 1 << b1) > 0)
                        {
                            for (int i = 0;
                                i < zoom * zoom;
                                i++)
                            {
                                b.SetPixel(x + (i % zoom), y + (i / zoom), Color.Black);
                            }
                        }
                        else
                        {
                            for (int i = 0;
                                i < 2 * zoom;
                                i++)
                            {
                                b.SetPixel(x + (i % zoom), y + (i / zoom), Color.White);
                            }
                        }
                    }
                }

                return b;
            }
            catch (Exception e)
            {
                // The partial bitmap is disposed. A handler result of 0 or 1 (an early timeout or
                // an InvalidOperationException) returns null, so callers must accept null as well
                // as an exception.
                if (b != null)
                    b.Dispose();
                NoteErrorExchange();
                int GeneralModbusDeviceExceptiohandled = GeneralModbusDeviceExceptionHandler(e);
                if (GeneralModbusDeviceExceptiohandled < 0)
                {
                    throw e;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Success requires the first two answer bytes to be 1 and 0. Any exception is swallowed
        /// and yields false, and a failure here is not counted as an error.
        /// </summary>
        public bool copy_settings_to_key()
        {
            Byte slaveId = Convert.ToByte(CPUAddress);
            try
            {
                byte[] copy_answer = Master.ECL_ReadFile_47_Registers(
                    slaveId
                    , 4 //WS_ECL_COPY_CPUtoKEY, ELLO_WS_SEND_cpyCPUtoKEY
                    , 3
                    , 8  //ECL_ADDRESS
                    , 50007 //ECL_WS_COMPILE
                    );
                NoteOkExchange();
                System.Threading.Thread.Sleep(10); // plenty
                if ((copy_answer[0] == 1) && (copy_answer[1] == 0))
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// The command is sent without waiting for a reply, then Close drops the link and the
        /// keep-alive timer. A Create method must run again before any further exchange.
        /// </summary>
        public bool erase_application()
        {
            Byte slaveId = Convert.ToByte(CPUAddress);
            try
            {
                Master.ECL_WriteFile_47_RegistersOnceNoResponse(
                    slaveId
                    , 3 // erase app ELLO_WS_SEND_eraseReload
                    , 3
                    , 8
                    , 50007
                    );
                Close();
                System.Threading.Thread.Sleep(10); // plenty
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Starts with a fresh state object whose address, retry and my_b_list fields drive
        /// Read_ECL_Datalog_Async.
        /// </summary>
        public ECLLog PrepareLog()
        {
            return new ECLLog();
        }

        /// <summary>
        /// Runs synchronously and reads one chunk of up to 241 bytes at step.address per call. A
        /// caller repeats the call while it returns true. Slave exception code 2 ends the read. A
        /// timeout returns true with retry raised and no cap, and the address unchanged. A checksum
        /// mismatch retries up to MaxRetry times.
        /// </summary>
        public bool Read_ECL_Datalog_Async(ECLLog step)
        {
            Byte slaveId = Convert.ToByte(CPUAddress);
            try
            {
                byte[] read_answer = Master.ECL_ReadFile_47_Registers(
                    slaveId
                    , step.address
                    , 241
                    , 8  //ECL_ADDRESS
                    , 60000 // WS_FREE48
                    );
                NoteOkExchange();
                step.retry = 0;
                foreach (var elem in read_answer)
                {
                    step.my_b_list.Add(elem);
                }
                // The address advances by 241 whatever the returned length, so a short final chunk
                // still moves it.
                step.address += 241;
                if (read_answer.Length == 0)
                {
                    return false;
                }

                System.Threading.Thread.Sleep(10); // plenty
                return true; // moore data to read
            }
            catch (Exception e)
            {
                if (e is Modbus.SlaveException)
                {
                    Modbus.SlaveException se = e as Modbus.SlaveException;
                    if (se.SlaveExceptionCode == 2) // not found > end of file
                    {
                        return false;
                    }
                }
                NoteErrorExchange();
                if (e is TimeoutException)
                {
                    step.retry++;
                    return true; // moore data to read
                }
                if (e is InvalidOperationException)
                {
                    return false;
                }
                if (e.Message.Contains("Checksums failed to match"))
                {
                    if (step.retry < MaxRetry)
                    {
                        step.retry++;
                        return true; // moore data to read
                    }
                }
                return false;
            }
        }

        public ECLEstrichLog PrepareEstrichLog()
        {
            return new ECLEstrichLog();
        }

        /// <summary>
        /// Works like Read_ECL_Datalog_Async but reads the file the caller names, and inserts each
        /// chunk at the front. Chunks read as A, B, C therefore end up in the list as C, B, A.
        /// </summary>
        public bool Read_ECL_Estrichlog_Async(ECLEstrichLog step, int fileNo)
        {
            Byte slaveId = Convert.ToByte(CPUAddress);
            try
            {
                byte[] read_answer = Master.ECL_ReadFile_47_Registers(
                    slaveId
                    , step.address //WS_ECL_COPY_CPUtoKEYeestrich, ELLO_WS_SEND_cpyCPUtoKEYeestrich
                    , 241
                    , 8  //ECL_ADDRESS
                    , (ushort)fileNo // ECL_WS_COMPILE = 50007, FILE_DIAGNOSE_DATA = 20006, RESERVED_FREE_48 = 60000
                    );
                NoteOkExchange();
                step.retry = 0;
                step.my_b_list.InsertRange(0, read_answer);
                step.address += 241;
                if (read_answer.Length == 0)
                {
                    return false;
                }

                System.Threading.Thread.Sleep(10); // plenty
                return true; // moore data to read
            }
            catch (Exception e)
            {
                if (e is Modbus.SlaveException)
                {
                    Modbus.SlaveException se = e as Modbus.SlaveException;
                    if (se.SlaveExceptionCode == 2) // not found > end of file
                    {
                        return false;
                    }
                }
                NoteErrorExchange();
                if (e is TimeoutException)
                {
                    step.retry++;
                    return true; // moore data to read
                }
                if (e is InvalidOperationException)
                {
                    return false;
                }
                if (e.Message.Contains("Checksums failed to match"))
                {
                    if (step.retry < MaxRetry)
                    {
                        step.retry++;
                        return true; // moore data to read
                    }
                }
                return false;
            }
        }

        #region ECLPlusLogic

        /// <summary>
        /// Each parameter row's PNU, writable flag and scale are parsed with int.Parse, bool.Parse
        /// and double.Parse; the double uses the current culture. A parse failure throws and leaves
        /// the earlier rows already added. Each datapoint is then read live, or set from its stored
        /// Value divided by the scale unless SuppressScaling is set, and linked back to its row.
        /// </summary>
        public void LoadFromModel(ECL_configuration model, bool ReadAtOnce = false, bool SuppressScaling = false)
        {
            foreach (ECL_configuration.GroupRow gr in model.Group)
            {
                foreach (ECL_configuration.ParamRow pr in gr.GetParamRows())
                {
                    int pnu = int.Parse(pr.PNU);
                    bool writable = bool.Parse(pr.Writable);
                    double scale = double.Parse(pr.Scale);

                    Datapoint dp = AddDatapoint(pr.Param_Text, pnu, scale, writable, "", pr.Type);
                    if (ReadAtOnce)
                    {
                        ReadDatapoint(dp);
                    }
                    else
                    {
                        if ((pr.Value != null) && ("" != pr.Value))
                        {
                            if (SuppressScaling)
                            {
                                dp.DValue = Convert.ToDouble(pr.Value);
                            }
                            else
                            {
                                dp.DValue = Convert.ToDouble(pr.Value) / dp.ScalingFactor;
                            }
                        }
                    }
                    pr.datapoint = dp;
                }
            }
        }

        /// <summary>
        /// loads a configuration
        /// </summary>
        /// <param name="path">Full path to the configuration</param>
        /// <returns>ECL_Configuration</returns>
        public ECL_configuration LoadDatapointsFromXML(string path, bool ReadAtOnce = false)
        {
            // The XML is preprocessed before ReadXml. ReadAtOnce is passed through, and
            // SuppressScaling stays false.
            ECL_configuration conf = new ECL_configuration();
            StringReader sr = new StringReader(MakePNUFileReadable(path));
            conf.ReadXml(sr);
            LoadFromModel(conf, ReadAtOnce);
            return conf;
        }

        /// <summary>
        /// Loads the file without an XML resolver, so external resources are not fetched. It walks
        /// each grandchild of the root named group in any case. Each gets a Name attribute holding
        /// the value of its first child node, so &lt;Group&gt;Heating&lt;Param/&gt;&lt;/Group&gt;
        /// gains Name="Heating". A group with no child throws NullReferenceException.
        /// </summary>
        public static string MakePNUFileReadable(string path)
        {
            XmlDocument doc = new System.Xml.XmlDocument();
            doc.XmlResolver = null;
            doc.Load(path);
            XmlNodeList myNodeList = doc.DocumentElement.ChildNodes;
            foreach (XmlNode node in myNodeList)
            {
                XmlNodeList childnodes = node.ChildNodes;
                foreach (XmlNode childnode in childnodes)
                {
                    if (childnode.Name.ToLower() == "group")
                    {
                        XmlAttribute xa = doc.CreateAttribute("Name");
                        xa.Value = childnode.FirstChild.Value;
                        childnode.Attributes.Append(xa);
                    }
                }

            }
            return doc.InnerXml;
        }

        #endregion
    }
}
