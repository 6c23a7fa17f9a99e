using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using DranoLix;
using ECL.Communication.ModbusCom;
using Modbus;
using Xunit;

namespace ECL.Tests
{
    public class DeviceJobTests
    {
        [Fact]
        public void ConnectByIpDiscoversTheControllersIdentity()
        {
            using (ControllerConnection c = new ControllerConnection())
            {
                Assert.True(c.Device.IsConnected);
                Assert.Equal("ECL310 v3_18 r8400", c.Device.DeviceInfo);
                Assert.Equal("A266_1 V03", c.Device.DeviceAppInfo);
                // The serial is the high word 2 and the low word 4660 joined into one uint: 2 ×
                // 65536 + 4660 = 135732.
                Assert.Equal((uint)(2 * 65536 + 4660), c.Device.DeviceSerial);
                Assert.False(c.Device.EndUserLock);
                Assert.True(c.Device.DeviceHasEthernet);
            }
        }

        [Fact]
        public void DiscoverDeviceReadsTypeFromSalesNumberAndTheEndUserLock()
        {
            using (ControllerConnection locked = new ControllerConnection(new Dictionary<int, int> { { 19, 3020 }, { 2071, 3 } }))
            using (ControllerConnection open = new ControllerConnection(new Dictionary<int, int> { { 19, 3000 }, { 2071, 0x1F } }))
            using (ControllerConnection oldBuild = new ControllerConnection(new Dictionary<int, int> { { 8, 6000 }, { 2071, 3 } }))
            {
                Assert.Equal("ECL210", locked.Device.DeviceTypeInfo);
                // ECL210 reports no Ethernet although it is reached over TCP here, so the flag
                // follows the discovered type, not the link in use.
                Assert.False(locked.Device.DeviceHasEthernet);
                Assert.True(locked.Device.EndUserLock);
                Assert.Equal("ECL296", open.Device.DeviceTypeInfo);
                Assert.False(open.Device.EndUserLock);
                // builds before 6394 have no lock register
                Assert.False(oldBuild.Device.EndUserLock);
            }
        }

        [Fact]
        public void ConnectBySerialPortDiscoversTheController()
        {
            // CreateSerialDevice opens "COM" + n: one end of a pty pair is linked under that name
            // in the working directory, and the controller serves RTU on the other end.
            int number = 200 + Environment.ProcessId % 50;
            // The number falls in 200..249 from the process id (pid 12345 gives 12345 % 50 = 45,
            // so COM245), so runs in different processes usually use different link names.
            string portLink = Path.GetFullPath("COM" + number);
            string controllerLink = Path.Combine(Path.GetTempPath(), "ecl-controller-" + number);
            // socat joins two raw pseudo-terminals with echo off, and its link= options create
            // symlinks at both paths; the device opens one end and the server the other.
            using (Process socat = Process.Start("socat", "pty,raw,echo=0,link=" + portLink + " pty,raw,echo=0,link=" + controllerLink))
            {
                try
                {
                    // socat creates the links asynchronously, so this polls up to 50 times at 100
                    // ms, about 5 s, and then carries on whether or not both links exist.
                    for (int i = 0; i < 50 && !(File.Exists(portLink) && File.Exists(controllerLink)); i++)
                        Thread.Sleep(100);
                    EclDevice.EclController controller = new EclDevice.EclController();
                    // The device below must use the same 38400 baud, and its CPUAddress of 1
                    // matches the last argument given here.
                    using (EclDevice.EclServer server = EclDevice.EclServer.StartRtu(controller, controllerLink, 38400, 1))
                    {
                        DranoLix.ModbusCom.ModbusDevice device = new DranoLix.ModbusCom.ModbusDevice();
                        device.CreateSerialDevice(number, 38400);
                        device.CPUAddress = 1;
                        device.DiscoverDevice();
                        Assert.True(device.IsConnected);
                        Assert.Equal("A266_1 V03", device.DeviceAppInfo);
                        Assert.Equal((uint)(2 * 65536 + 4660), device.DeviceSerial);
                        device.CloseConnection();
                    }
                }
                finally
                {
                    // This runs even when an assertion fails, so no socat process or stale COM
                    // link is left to disturb the next run; File.Delete does not throw for a
                    // missing file.
                    socat.Kill();
                    socat.WaitForExit();
                    File.Delete(portLink);
                    File.Delete(controllerLink);
                }
            }
        }

        [Fact]
        public void LoadDatapointsFromXmlMakesOneDatapointPerParameter()
        {
            using (ControllerConnection c = new ControllerConnection())
            {
                // Without ReadAtOnce the rows carry datapoints but no values, which is why
                // energy.Value is still null below.
                ECL_configuration model = c.Device.LoadDatapointsFromXML(ControllerConnection.ReportFile);
                Assert.Equal(new[] { "Heating", "Measured values", "M-bus", "Portal" }, model.Group.Select(g => g.Name));
                Assert.Equal(6, model.Group[0].GetParamRows().Length);
                ECL_configuration.ParamRow energy = model.Param.Single(p => p.PNU == "10300");
                Assert.Equal("Heat energy", energy.Param_Text);
                Assert.Equal("UI32", energy.datapoint.DataType);
                Assert.Equal(10, energy.datapoint.ScalingFactor);
                Assert.False(energy.IsWritable);
                Assert.Null(energy.Value);
                // The device keeps one Datapoint per parameter row it built, so its list and the
                // model grow together.
                Assert.Equal(model.Param.Count, c.Device.Datapoints.Count);
                Assert.Equal(102, model.Param.Count);

                // ReadAtOnce reads each point from the controller as it is made
                ECL_configuration read = c.Device.LoadDatapointsFromXML(ControllerConnection.ReportFile, true);
                Assert.Equal(21.0, read.Param.Single(p => p.PNU == "11011").datapoint.DValue);
            }
        }

        [Fact]
        public void ShippedParameterFilesMatchTheControllerAndEveryParameterReads()
        {
            using (ControllerConnection c = new ControllerConnection())
            {
                // the connect job picks the files named for the discovered identity
                ECL_configuration model = new ECL_configuration();
                // The application file is named by DeviceAppInfo (here "Reports/A266_1 V03.xml"),
                // and the system file by type plus system info. Both are read into one DataSet, so
                // their rows merge into a single model.
                model.ReadXml(new StringReader(DranoLix.ModbusCom.ModbusDevice.MakePNUFileReadable("Reports/" + c.Device.DeviceAppInfo + ".xml")));
                model.ReadXml(new StringReader(DranoLix.ModbusCom.ModbusDevice.MakePNUFileReadable("SystemFiles/" + c.Device.DeviceTypeInfo + " " + c.Device.DeviceSysInfo + ".xml")));
                // Passing true reads every parameter; the PNU 8 check confirms that the build 8400
                // seen in DeviceInfo was actually fetched.
                c.Device.LoadFromModel(model, true);
                Assert.Equal(8400, model.Param.Single(p => p.PNU == "8").datapoint.DValue);
                // the logged PNUs get their names from the model
                Assert.All(EclDevice.EclController.LogPnus, pnu => Assert.Single(model.Param, r => r.PNU == pnu.ToString()));
                Assert.Equal(DateTime.Now.Year, model.Param.Single(p => p.PNU == "64049").datapoint.DValue);
            }
        }

        [Fact]
        public void ProductionSetupIsWrittenToTheController()
        {
            using (ControllerConnection c = new ControllerConnection())
            {
                ECL_configuration setup = new ECL_configuration();
                setup.ReadXml("ProductionSetups/Floor heating house.ecl");
                Assert.Equal("A266_1 V03", setup.ProductionInfo[0].Application);
                // Unlike the tests above, this attaches datapoints without reading them first; the
                // production values come from the setup file itself.
                c.Device.LoadFromModel(setup, false, true);
                // Only rows whose ProdWrite is exactly the string "TRUE" are written, each with
                // its setup value converted to a double.
                foreach (ECL_configuration.ParamRow row in setup.Param.Where(p => p.ProdWrite == "TRUE"))
                    c.Device.WriteDatapoint(row.datapoint, Convert.ToDouble(row.Value));
                Assert.Equal(new ushort[] { 220, 175, 45, 20, 18 }, new[] { 11011, 11012, 11174, 11177, 11175 }.Select(p => c.Controller[p]));
                // An I32 spans two registers, high word first. For -150 the high word 0xFFFF
                // shifted left 16 gives -65536 as an int, and OR with 0xFF6A (65386) gives -150.
                Assert.Equal(-150, (c.Controller[10302] << 16) | c.Controller[10303]);
            }
        }

        [Fact]
        public void ReadsI16Ui32AndI32ValuesWithTheirScaling()
        {
            using (ControllerConnection c = new ControllerConnection())
            {
                ECL_configuration model = c.Device.LoadDatapointsFromXML(ControllerConnection.ReportFile);
                // The four points cover the data types named in the test, including UI32 (10300)
                // and a signed 32-bit value (10302).
                string[] pnus = { "11011", "10300", "10302", "11201" };
                List<Datapoint> points = pnus.Select(pnu => model.Param.Single(p => p.PNU == pnu).datapoint).ToList();
                // All four points are read in one batched call. Zeroing them afterwards proves
                // that the single reads below refill each value rather than leaving the batch's
                // result in place.
                c.Device.ReadDatapointsCompressed(points);
                Assert.Equal(new[] { 21.0, 12345.6, -2.5, 45.5 }, points.Select(p => p.DValue).ToArray());

                foreach (Datapoint p in points)
                    p.DValue = 0;
                foreach (Datapoint p in points)
                    c.Device.ReadDatapoint(p);
                Assert.Equal(new[] { 21.0, 12345.6, -2.5, 45.5 }, points.Select(p => p.DValue).ToArray());
            }
        }

        [Fact]
        public void WriteDatapointReachesTheRegistersAndARefusedWriteThrows()
        {
            using (ControllerConnection c = new ControllerConnection())
            {
                ECL_configuration model = c.Device.LoadDatapointsFromXML(ControllerConnection.ReportFile);
                c.Device.WriteDatapoint(model.Param.Single(p => p.PNU == "11011").datapoint, 22.5);
                // A negative I32 is sign-extended into the high word, so 10302 becomes 0xFFFF and
                // 10303 the low 16 bits of -115. The write must yield -115, not -114, even though
                // 1.15 × 100 is not exact in binary.
                c.Device.WriteDatapoint(model.Param.Single(p => p.PNU == "10302").datapoint, -1.15);
                Assert.Equal(225, c.Controller[11011]);
                Assert.Equal(0xFFFF, c.Controller[10302]);
                Assert.Equal(unchecked((ushort)-115), c.Controller[10303]);

                Datapoint build = c.Device.AddDatapoint("Build", 8, 1, true, "");
                SlaveException refused = Assert.Throws<SlaveException>(() => c.Device.WriteDatapoint(build, 1));
                Assert.Equal(2, refused.SlaveExceptionCode);
                Assert.Equal(8400, c.Controller[8]);
            }
        }

        [Fact]
        public void StandardLogIsReadIntegratedAndSaved()
        {
            using (ControllerConnection c = new ControllerConnection())
            {
                ECL_configuration model = c.Device.LoadDatapointsFromXML(ControllerConnection.ReportFile);
                ECLLog log = c.Device.PrepareLog();
                // Each call reads one more part of the log and returns true while more remains, so
                // the empty loop drains it.
                while (c.Device.Read_ECL_Datalog_Async(log))
                {
                }
                // Integrate converts the raw bytes, taking names and units from the model; the
                // header text "name unit (pnu)" below comes from those rows.
                log.Integrate(c.Device, model);
                log.FileName = Path.GetTempFileName();
                Assert.True(log.SaveLogToFile());

                string[] lines = File.ReadAllLines(log.FileName);
                string[] header = lines[0].Split('\t');
                Assert.Equal("Date & Time", header[0]);
                Assert.Equal("Outdoor temperature °C (11200)", header[1]);
                Assert.Equal("Pump speed % (11210)", header[11]);
                // 24 hours of samples every ten minutes
                Assert.Equal(1 + 144, lines.Length);
                // the flow temperature (455) scaled by 10, with the first sample's variation of -3
                Assert.Equal("45.2", lines[1].Split('\t')[2]);

                Assert.Equal(1, log.GetNumberOfLogsInContainer());
                ECL.Communication.RawLogConverter.ExtendedLog container = log.GetLogInContainer(0);
                Assert.Equal(EclDevice.EclController.LogPnus.Select(p => (float)p), container.Header);
                Assert.Equal(143, container.Data.Count);
            }
        }

        [Fact]
        public void FloorDryingAndEventLogsAreReadAndSaved()
        {
            // the records carry Unix (UTC) times, shown in local time: read them 5:30 ahead of UTC
            string zone = Environment.GetEnvironmentVariable("TZ");
            // On Unix .NET takes the local zone from TZ. ClearCachedData makes TimeZoneInfo.Local
            // read it again, both here and after it is restored.
            Environment.SetEnvironmentVariable("TZ", "Asia/Kolkata");
            TimeZoneInfo.ClearCachedData();
            try
            {
                ReadFloorDryingAndEventLogs();
            }
            finally
            {
                // Setting the variable to a null value removes it, so a run that had no TZ is
                // returned to that state.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        /// <summary>
        /// Kept separate so that the caller's finally restores the time zone even when an assertion
        /// in here fails.
        /// </summary>
        static void ReadFloorDryingAndEventLogs()
        {
            using (ControllerConnection c = new ControllerConnection())
            {
                ECLEstrichLog drying = c.Device.PrepareEstrichLog();
                // 60006 selects the floor-drying log and 60007 (below) the event log; each PNU is
                // also passed to SaveLogToFile for the matching layout.
                while (c.Device.Read_ECL_Estrichlog_Async(drying, 60006))
                {
                }
                drying.Integrate(c.Device);
                drying.FileName = Path.GetTempFileName();
                Assert.True(drying.SaveLogToFile(60006));
                string[] lines = File.ReadAllLines(drying.FileName);
                // One header line plus 24 hourly records.
                Assert.Equal(25, lines.Length);
                Assert.Contains("_Estrich_", lines[0]);
                Assert.Contains("App: A266.1 V03", lines[0]);
                Assert.Equal(1, drying.GetNumberOfLogsInContainer());
                Assert.Equal(new float[] { 11201, 11202, 11209 }, drying.GetLogInContainer(0).Header);
                Assert.Equal(24, drying.GetLogInContainer(0).Data.Count);
                // The container holds the values as the words arrived, unscaled.
                Assert.Equal(new float[] { 452, 309, 32 }, drying.GetLogInContainer(0).Data[0].values);
                // one record an hour, the last one an hour before the controller started
                Assert.InRange(DateTime.Now - drying.GetLogInContainer(0).Data[23].date_time, TimeSpan.FromHours(1), TimeSpan.FromMinutes(125));

                ECLEstrichLog events = c.Device.PrepareEstrichLog();
                while (c.Device.Read_ECL_Estrichlog_Async(events, 60007))
                {
                }
                events.Integrate(c.Device);
                events.FileName = Path.GetTempFileName();
                Assert.True(events.SaveLogToFile(60007));
                lines = File.ReadAllLines(events.FileName);
                Assert.Equal(5, lines.Length);
                Assert.EndsWith("Sensor S3 disconnected", lines[2]);
            }
        }

        [Fact]
        public void GetBitmapDrawsTheControllerDisplay()
        {
            using (ControllerConnection c = new ControllerConnection())
            {
                c.Device.WriteSinglePnu(60056, -1);
                c.Device.WriteSinglePnu(60057, 1);
                Bitmap bitmap = c.Device.GetBitmap();
                Assert.Equal(256, bitmap.Width);
                Assert.Equal(192, bitmap.Height);
                Assert.Equal(4, c.Controller.Cursor);
                for (int y = 0; y < 96; y++)
                    for (int x = 0; x < 128; x++)
                        Assert.Equal(c.Controller.Pixel(x, y), bitmap.GetPixel(2 * x + 1, 2 * y + 1).ToArgb() == Color.Black.ToArgb());
            }
        }

        [Fact]
        public void GatewayTelegramIsSentAndTheMeterAnswerRead()
        {
            using (ControllerConnection c = new ControllerConnection())
            {
                c.Device.WriteSinglePnu(5998, 3);
                Assert.Equal(0, c.Device.ReadSinglePNU(5998)[0]);
                Assert.Equal(4, c.Device.ReadSinglePNU(5999)[0]);
                // SND_NKE to the meter at address 1, odd length
                byte[] telegram = { 0x10, 0x40, 0x01, 0x41, 0x16 };
                // Order matters: the telegram bytes go in first, then the length to 5996, and only
                // then 1 to 5994. Afterwards 5996 holds the answer length, and 0xE5 is the M-Bus
                // single-character acknowledgement.
                c.Device.WriteGatewayTelegram(telegram);
                c.Device.WriteSinglePnu(5996, (short)telegram.Length);
                c.Device.WriteSinglePnu(5994, 1);
                Assert.True(c.Device.ReadSinglePNU(5995)[0] <= 1);
                Assert.Equal(1, c.Device.ReadSinglePNU(5996)[0]);
                Assert.Equal(0xE5, c.Device.ReadGatewayTelegram(20)[0]);
            }
        }

        [Fact]
        public void CopySettingsToKeyAndEraseApplication()
        {
            using (ControllerConnection c = new ControllerConnection())
            {
                c.Device.WriteSinglePnu(11011, 199);
                Assert.True(c.Device.copy_settings_to_key());
                Assert.Equal(199, c.Controller.KeyCopy[11011]);

                Assert.True(c.Device.erase_application());
                Assert.False(c.Device.IsConnected);
                for (int i = 0; i < 50 && !c.Controller.ApplicationErased; i++)
                    Thread.Sleep(20);
                Assert.True(c.Controller.ApplicationErased);
            }
        }

        [Fact]
        public void KeepAliveMarksTheLinkLostWhenTheControllerStops()
        {
            using (ControllerConnection c = new ControllerConnection())
            {
                Assert.True(c.Device.IsConnected);
                // Only the server stops while the device stays open. Detection relies on the
                // keep-alive, polled here for up to 100 × 100 ms.
                c.Server.Dispose();
                for (int i = 0; i < 100 && c.Device.IsConnected; i++)
                    Thread.Sleep(100);
                Assert.False(c.Device.IsConnected);
            }
        }
    }
}
