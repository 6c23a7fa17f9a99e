/*
 * Checks the log and datapoint rules that need no controller: how ExtendedLogContainer filters and
 * groups entries, RawLog conversion of a hand-built standard log page, ECLEstrichLog conversion of
 * a short event frame, and Datapoint change events and log points. StandardLog writes the layout
 * RawLog parses: a 240-byte ASCII PNU list, an 8-byte block starting with Day's big-endian Unix
 * seconds, eight samples of a 2-byte offset and 14 big-endian words, and 8 trailing zero bytes. In
 * these tests an entry of type 0xF0 or 0x12 with a text opens a log, and type 1 adds a data row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DranoLix;
using ECL.Communication.ModbusCom;
using ECL.Communication.RawLogConverter;
using Xunit;

namespace ECL.Tests
{
    public class LogRuleTests
    {
        /// <summary>
        /// A fixed noon date inside 2009..2099, so the container keeps every entry stamped with it.
        /// </summary>
        static readonly DateTime Day = new DateTime(2024, 3, 1, 12, 0, 0);

        [Fact]
        public void ContainerDropsDatesOutside2009To2099()
        {
            ExtendedLogContainer container = new ExtendedLogContainer();
            container.AddEntry(new DateTime(2008, 12, 31), new float[] { 1, 2 }, 0xF0, "old");
            container.AddEntry(new DateTime(2100, 1, 1), new float[] { 1, 2 }, 0xF0, "future");
            // Both header entries were dropped, so the container's single log still has a null
            // Header.
            Assert.Null(container.Logs.Single().Header);

            container.AddEntry(new DateTime(2009, 1, 1), new float[] { 1, 2 }, 0xF0, "first");
            // Both boundary years are kept, and this row matches the header's width of two, so it
            // is the one data row.
            container.AddEntry(new DateTime(2099, 12, 31), new float[] { 3, 4 }, 1);
            Assert.Equal("first", container.Logs.Single().Header_Info);
            Assert.Single(container.Logs.Single().Data);
        }

        [Fact]
        public void ContainerOpensALogForANewHeaderAndDropsRowsOfAnotherWidth()
        {
            ExtendedLogContainer container = new ExtendedLogContainer();
            container.AddEntry(Day, new float[] { 7 }, 1);
            container.AddEntry(Day, new float[] { 11, 12 }, 0xF0, "ECL log");
            // The row of width one before any header was dropped; this two-wide row and the one at
            // minute 4 are kept, while the three-wide row is not.
            container.AddEntry(Day.AddMinutes(1), new float[] { 1, 2 }, 1);
            container.AddEntry(Day.AddMinutes(2), new float[] { 1, 2, 3 }, 1);
            // Repeating the same header does not open another log, so only the 0x12 header adds a
            // second one, for a total of two.
            container.AddEntry(Day.AddMinutes(3), new float[] { 11, 12 }, 0xF0, "ECL log");
            container.AddEntry(Day.AddMinutes(4), new float[] { 3, 4 }, 1);
            container.AddEntry(Day.AddMinutes(5), new float[] { 11, 13 }, 0x12, "_Estrich_ log");
            container.AddEntry(Day.AddMinutes(6), new float[] { 5, 6 }, 1);

            Assert.Equal(2, container.Size());
            Assert.Equal(new[] { 1f, 3f }, container.Logs[0].Data.Select(d => d.values[0]));
            Assert.Equal(0x12, container.Logs[1].Type);
            Assert.Equal(new[] { 5f }, container.Logs[1].Data.Select(d => d.values[0]));
        }

        [Fact]
        public void ClearEstrichLogsAndClearEclLogsKeepTheOtherKind()
        {
            ExtendedLogContainer container = new ExtendedLogContainer();
            container.AddEntry(Day, new float[] { 1 }, 0xF0, "Date & Time;Flow");
            container.AddEntry(Day, new float[] { 2 }, 0x12, "App: A266.1 V03 _Estrich_");
            container.AddLogContainer(new ExtendedLog());

            // Only the log of type 0x12 goes, leaving the ECL log and the empty one.
            container.ClearEstrichLogs();
            Assert.Equal(new[] { "Date & Time;Flow", null }, container.Logs.Select(l => l.Header_Info));

            // the empty log takes the next header
            container.AddEntry(Day, new float[] { 2 }, 0x12, "App: A266.1 V03 _Estrich_");
            container.AddLogContainer(new ExtendedLog());
            // Before this call the logs are ECL, Estrich and a new empty one; dropping the ECL log
            // leaves Estrich then empty.
            container.ClearECLLogs();
            Assert.Equal(new[] { "App: A266.1 V03 _Estrich_", null }, container.Logs.Select(l => l.Header_Info));
        }

        /// <summary>A standard log of one page with the given samples (offset, 14 words).</summary>
        static byte[] StandardLog(ushort[] pnus, params (ushort offset, short[] words)[] samples)
        {
            // The list is padded with spaces to exactly 240 bytes after its final semicolon.
            List<byte> log = new List<byte>(Encoding.ASCII.GetBytes(("PNUlist;" + string.Join(";", pnus) + ";").PadRight(240)));
            uint time = (uint)(Day - new DateTime(1970, 1, 1)).TotalSeconds;
            log.AddRange(new[] { (byte)(time >> 24), (byte)(time >> 16), (byte)(time >> 8), (byte)time, (byte)0, (byte)0, (byte)0, (byte)1 });
            // A page always holds eight samples; unused ones get offset 0xFFFF and zero words.
            for (int s = 0; s < 8; s++)
            {
                ushort offset = s < samples.Length ? samples[s].offset : (ushort)0xFFFF;
                log.Add((byte)(offset >> 8));
                log.Add((byte)offset);
                for (int w = 0; w < 14; w++)
                {
                    short word = s < samples.Length ? samples[s].words[w] : (short)0;
                    log.Add((byte)(word >> 8));
                    log.Add((byte)word);
                }
            }
            log.AddRange(new byte[8]);
            return log.ToArray();
        }

        [Fact]
        public void RawLogDropsUnusedColumnsAndScalesValues()
        {
            // Columns for PNU 0 and 61526 are dropped, leaving 12 of the 14.
            ushort[] pnus = { 11, 0, 12, 61526, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22 };
            short[] first = Enumerable.Range(1, 14).Select(i => (short)(i * 100)).ToArray();
            short[] second = Enumerable.Range(1, 14).Select(i => (short)(-i * 10)).ToArray();
            // The later sample (offset 60) comes first to show that rows are sorted by time.
            byte[] bytes = StandardLog(pnus, (60, second), (0, first));

            RawLog unscaled = new RawLog(bytes);
            string[] lines = unscaled.getString().Split("\r\n");
            Assert.Equal("Date & Time;PNU_11;PNU_12;PNU_13;", lines[0].Substring(0, 33));
            Assert.Equal(12, lines[0].Split(';', StringSplitOptions.RemoveEmptyEntries).Length - 1);
            // sorted by time; without scaling the words are divided by 100
            Assert.Equal(new[] { "1", "3", "5" }, lines[1].Split(';').Skip(1).Take(3));
            // The kept columns are words 1, 3 and 5. The first row gives 100/100, 300/100 and
            // 500/100, so 1, 3 and 5; the second row gives -10, -30 and -50 over 100.
            Assert.Equal(new[] { "-0.1", "-0.3", "-0.5" }, lines[2].Split(';').Skip(1).Take(3));
            // the earliest row becomes the container's header of the kept PNUs
            ExtendedLog container = unscaled.GetLogInContainer(0);
            Assert.Equal(pnus.Where(p => p != 0 && p != 61526).Select(p => (float)p), container.Header);
            Assert.Equal(new[] { -0.1f, -0.3f }, container.Data.Single().values.Take(2));

            RawLog scaled = new RawLog(bytes);
            // Scaling 10 replaces the default division: 100 / 10 = 10 and 300 / 10 = 30. There are
            // names for all 14 PNUs, but dropped columns do not appear in the header.
            scaled.setPNU_scaling(Enumerable.Repeat(10.0, 14).ToArray());
            scaled.setPNU_names(pnus.Select(p => "N" + p).ToArray());
            lines = scaled.getString().Split("\r\n");
            Assert.StartsWith("Date & Time;N11;N12;N13;N14;", lines[0]);
            Assert.Equal(new[] { "10", "30", "50" }, lines[1].Split(';').Skip(1).Take(3));
        }

        [Fact]
        public void AnEventLogShorterThanAChunkIsConverted()
        {
            byte[] frame = { 0x53, 21, 1, 2, 100, 0, 0, 0, 0, 3, 0, 0, 0, 0, 1, 0, 2, 0, 3, 0, (byte)'O', (byte)'n', (byte)'!', 21, 0x45 };
            ECLEstrichLog events = new ECLEstrichLog();
            events.my_b_list.AddRange(frame);
            // No device is needed: the frame is converted from the bytes already in my_b_list.
            events.Integrate(null);
            events.FileName = Path.GetTempFileName();
            Assert.True(events.SaveLogToFile(60007));
            string[] lines = File.ReadAllLines(events.FileName);
            // One header line and one event line.
            Assert.Equal(2, lines.Length);
            Assert.EndsWith("\t100\t0\t0\t3\t1\t2\t3 FormatTestStr:On ", lines[1]);
        }

        [Fact]
        public void DatapointNamesTheChangedPropertyAndKeepsItsType()
        {
            Datapoint point = new Datapoint(new Device(), "Flow", 11201, 10, "C", true, -1, "UI32");
            Assert.Equal("UI32", point.DataType);
            List<string> changed = new List<string>();
            point.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);
            point.Name = "Return";
            point.DValue = 4;
            // Events fire in assignment order, one per changed property, and DataType keeps the
            // string given to the constructor.
            Assert.Equal(new[] { "Name", "DValue" }, changed);
        }

        [Fact]
        public void AddLogPointDropsARepeatedValue()
        {
            Datapoint point = new Datapoint(new Device(), "Flow", 11201);
            List<LogPoint> added = new List<LogPoint>();
            point.LogpointAdded += added.Add;
            point.AddLogPoint(Day, 21.5);
            point.AddLogPoint(Day.AddMinutes(1), 21.5);
            point.AddLogPoint(Day.AddMinutes(2), 22);
            point.AddLogPoint(Day.AddMinutes(3), 21.5);
            // Only a value equal to the one just before is dropped; 21.5 is kept again after 22.
            // LogpointAdded fires for exactly the kept points, in order.
            Assert.Equal(new[] { Day, Day.AddMinutes(2), Day.AddMinutes(3) }, point.Log.Select(p => p.Timestamp));
            Assert.Equal(point.Log, added);
        }
    }
}
