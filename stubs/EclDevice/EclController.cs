// Stand-in for the heating controller (a device that cannot be had here): it answers the
// Modbus requests of the program from its own state. Registers are kept by PNU; the display,
// the M-bus gateway, the key copy and the logs are built from those registers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Modbus.Device;

namespace EclDevice
{
    public class EclController
    {
        /// <summary>The PNUs sampled by the standard log (file 60000), in column order.</summary>
        public static readonly ushort[] LogPnus = { 11200, 11201, 11202, 11203, 11204, 11205, 11206, 11207, 11208, 11209, 11210, 11211, 11212, 11213 };
        /// <summary>The PNUs logged by the floor-drying log (file 60006).</summary>
        public static readonly ushort[] DryingPnus = { 11201, 11202, 11209 };
        /// <summary>Identity PNUs: writes to them are refused.</summary>
        public static readonly ushort[] IdentityPnus = { 8, 19, 35, 36, 37, 2060, 2061, 2062, 2063 };

        public const int Width = 128, Height = 96, MenuRows = 5;
        const ushort DisplayFile = 222, GatewayFile = 11, KeyFile = 50007;
        const ushort StandardLog = 60000, DryingLog = 60006, EventLog = 60007;
        const int ChunkSize = 241, PageSamples = 8, SampleMinutes = 10;

        static readonly Dictionary<int, int> Defaults = new Dictionary<int, int>
        {
            // identity: "A266_1 V03" on an ECL310, software 3_18, build 8400, serial 2 * 65536 + 4660
            { 2060, 'A' }, { 2061, 266 }, { 2062, 1 }, { 2063, 0x0300 }, { 8, 8400 }, { 19, 3040 }, { 35, 0x0312 }, { 36, 2 }, { 37, 4660 },
            // heating parameters of the shipped parameter files
            { 11174, 90 }, { 11177, 10 }, { 11011, 210 }, { 11012, 165 }, { 11175, 18 },
            { 10300, 1 }, { 10301, 57920 }, { 10302, 0xFFFF }, { 10303, 0xFF06 },
            // measured values, also the columns of the standard log
            { 11200, 52 }, { 11201, 455 }, { 11202, 312 }, { 11203, 205 }, { 11204, 530 }, { 11205, 470 }, { 11206, 460 },
            { 11207, 300 }, { 11208, 210 }, { 11209, 35 }, { 11210, 100 }, { 11211, 1 }, { 11212, 42 }, { 11213, 64 },
            // M-bus: one heat meter (type 0) at address 1; the other slots have no meter type
            { 6000, 1 }, { 6051, 15 }, { 6101, 15 }, { 6151, 15 }, { 6201, 15 },
        };

        readonly ushort[] registers = new ushort[65536];
        readonly ushort[] gateway = new ushort[128];
        readonly Dictionary<ushort, byte[]> files = new Dictionary<ushort, byte[]>();
        TimeSpan clockOffset = TimeSpan.Zero;

        /// <summary>Menu row the dial points at, and whether the dial was pushed on it.</summary>
        public int Cursor { get; private set; }
        public bool Pushed { get; private set; }
        /// <summary>Primary address of the simulated M-bus meter behind the gateway.</summary>
        public byte MeterAddress { get; private set; }
        /// <summary>The registers as copied to the key, null until a copy was made.</summary>
        public ushort[] KeyCopy { get; private set; }
        public bool ApplicationErased { get; private set; }
        public bool GatewayMode { get { return registers[5999] == 4; } }

        /// <param name="settings">PNU values that replace the defaults, identity included.</param>
        public EclController(IDictionary<int, int> settings = null)
        {
            for (int pnu = 2165; pnu <= 2233; pnu++)
                registers[pnu] = ' ';
            foreach (KeyValuePair<int, int> setting in Defaults.Concat(settings ?? new Dictionary<int, int>()))
                registers[setting.Key] = (ushort)setting.Value;
            MeterAddress = 1;
            DateTime now = DateTime.UtcNow;
            DateTime start = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0).AddHours(-24);
            files[StandardLog] = BuildStandardLog(start);
            files[DryingLog] = BuildDryingLog(start);
            files[EventLog] = BuildEventLog(start);
        }

        public ushort this[int pnu]
        {
            get { return pnu >= 64045 && pnu <= 64049 ? ClockValue(pnu) : registers[pnu]; }
        }

        /// <summary>One pixel of the display: true is black.</summary>
        public bool Pixel(int x, int y)
        {
            if (x == 0 || y == 0 || x == Width - 1 || y == Height - 1)
                return true;
            if (x >= 8 && x < 104 && y >= 8 && (y - 8) / 16 == Cursor && (y - 8) % 16 < 12)
                return true;
            return Pushed && x >= 110 && x < 120 && y >= 8 && y < 18;
        }

        /// <summary>
        /// Answers one request PDU (function code first); null when the request wants no answer.
        /// </summary>
        public byte[] Handle(byte[] pdu)
        {
            lock (this)
            {
                try
                {
                    return Answer(pdu);
                }
                catch (ArgumentException)
                {
                    return new byte[] { (byte)(pdu[0] | 0x80), 2 };
                }
                catch (InvalidOperationException)
                {
                    return new byte[] { (byte)(pdu[0] | 0x80), 3 };
                }
            }
        }

        /// <summary>
        /// The length of a request PDU once its function code and the byte after it are known,
        /// or 0 for a function code this controller does not serve.
        /// </summary>
        public static int RequestLength(byte code, byte next)
        {
            switch (code)
            {
                case ModbusMaster.ReadHoldingRegistersCode:
                case ModbusMaster.WriteSingleRegisterCode: return 5;
                case ModbusMaster.ReadFileRecordCode:
                case ModbusMaster.WriteFileRecordCode: return 2 + next;
                case ModbusMaster.CompressedReadCode: return 2 + 2 * next;
                case ModbusMaster.EclFileReadCode:
                case ModbusMaster.EclFileWriteCode: return 10;
                default: return 0;
            }
        }

        static int Word(byte[] data, int offset)
        {
            return (data[offset] << 8) | data[offset + 1];
        }

        static void AddWord(List<byte> data, int value)
        {
            data.Add((byte)(value >> 8));
            data.Add((byte)value);
        }

        byte[] Answer(byte[] pdu)
        {
            List<byte> answer = new List<byte> { pdu[0] };
            switch (pdu[0])
            {
                case ModbusMaster.ReadHoldingRegistersCode:
                    {
                        int first = Word(pdu, 1) + 1, count = Word(pdu, 3);
                        if (count < 1 || count > 125 || first + count > 65536)
                            throw new ArgumentException("address");
                        answer.Add((byte)(2 * count));
                        for (int pnu = first; pnu < first + count; pnu++)
                            AddWord(answer, this[pnu]);
                        return answer.ToArray();
                    }
                case ModbusMaster.WriteSingleRegisterCode:
                    Write(Word(pdu, 1) + 1, (ushort)Word(pdu, 3));
                    return pdu;
                case ModbusMaster.CompressedReadCode:
                    answer.Add((byte)(4 * pdu[1]));
                    for (int i = 0; i < pdu[1]; i++)
                    {
                        int pnu = Word(pdu, 2 + 2 * i);
                        AddWord(answer, pnu == 0 ? 0 : this[pnu]);
                        AddWord(answer, pnu == 0 ? 2 : 0);
                    }
                    return answer.ToArray();
                case ModbusMaster.ReadFileRecordCode:
                    {
                        ushort[] words = ReadRecord((ushort)Word(pdu, 3), Word(pdu, 5), Word(pdu, 7));
                        answer.Add((byte)(2 + 2 * words.Length));
                        answer.Add((byte)(1 + 2 * words.Length));
                        answer.Add(6);
                        foreach (ushort word in words)
                            AddWord(answer, word);
                        return answer.ToArray();
                    }
                case ModbusMaster.WriteFileRecordCode:
                    if (Word(pdu, 3) != GatewayFile || Word(pdu, 5) != 0 || Word(pdu, 7) > gateway.Length)
                        throw new ArgumentException("file");
                    for (int i = 0; i < Word(pdu, 7); i++)
                        gateway[i] = (ushort)Word(pdu, 9 + 2 * i);
                    return pdu;
                case ModbusMaster.EclFileReadCode:
                    {
                        byte[] data = ReadEclFile((ushort)Word(pdu, 2), (uint)((Word(pdu, 4) << 16) | Word(pdu, 6)), Word(pdu, 8));
                        answer.Add((byte)data.Length);
                        answer.AddRange(data);
                        return answer.ToArray();
                    }
                case ModbusMaster.EclFileWriteCode:
                    // Address 3 of the compile file erases the application; nothing is answered.
                    if (Word(pdu, 2) == KeyFile && Word(pdu, 6) == 3)
                    {
                        ApplicationErased = true;
                        for (int pnu = 2060; pnu <= 2063; pnu++)
                            registers[pnu] = 0;
                    }
                    return null;
                default:
                    return new byte[] { (byte)(pdu[0] | 0x80), 1 };
            }
        }

        void Write(int pnu, ushort value)
        {
            if (IdentityPnus.Contains((ushort)pnu))
                throw new ArgumentException("read only");
            if (pnu >= 64045 && pnu <= 64049)
            {
                SetClock(pnu, value);
                return;
            }
            registers[pnu] = value;
            switch (pnu)
            {
                case 60056:
                    Cursor = (Cursor + (short)value + MenuRows) % MenuRows;
                    break;
                case 60057:
                    Pushed = !Pushed;
                    break;
                case 2160:
                    SetPortalPassword(value == 1);
                    break;
                case 5998:
                    // 3 enters gateway mode (and reads back 0 when done), 1 leaves it.
                    registers[5999] = (ushort)(value == 3 ? 4 : 0);
                    registers[5998] = 0;
                    break;
                case 5994:
                    if (value == 1)
                        SendTelegram();
                    else if (value == 10)
                        registers[5999] = 0;
                    registers[5994] = 0;
                    break;
            }
        }

        /// <summary>The controller clock as PNUs 64045-64049: hour, minute, day, month, year.</summary>
        int[] ClockParts(DateTime now)
        {
            return new[] { now.Hour, now.Minute, now.Day, now.Month, now.Year };
        }

        ushort ClockValue(int pnu)
        {
            return (ushort)ClockParts(DateTime.Now + clockOffset)[pnu - 64045];
        }

        void SetClock(int pnu, ushort value)
        {
            DateTime now = DateTime.Now + clockOffset;
            int[] parts = ClockParts(now);
            parts[pnu - 64045] = value;
            try
            {
                clockOffset = new DateTime(parts[4], parts[3], parts[2], parts[0], parts[1], now.Second) - DateTime.Now;
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new InvalidOperationException("no such date");
            }
        }

        /// <summary>
        /// Enrolling (2160 = 1) makes a four-letter password from the portal name in 2165-2229;
        /// 2160 = 0 clears it to spaces.
        /// </summary>
        void SetPortalPassword(bool enroll)
        {
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            int hash = 17;
            for (int pnu = 2165; pnu <= 2229; pnu++)
                hash = hash * 31 + registers[pnu];
            for (int i = 0; i < 4; i++)
                registers[2230 + i] = enroll ? letters[(hash >> (5 * i)) & 31] : (ushort)' ';
        }

        ushort[] ReadRecord(ushort file, int record, int count)
        {
            if (file == GatewayFile && record == 0 && count <= gateway.Length)
                return gateway.Take(count).ToArray();
            if (file != DisplayFile || record >= Height / 8 || count > Width / 2)
                throw new ArgumentException("file");
            ushort[] words = new ushort[count];
            for (int r = 0; r < count; r++)
                words[r] = (ushort)((DisplayColumn(2 * r, record) << 8) | DisplayColumn(2 * r + 1, record));
            return words;
        }

        /// <summary>Eight pixels of one column of a display band, the top one in the lowest bit.</summary>
        int DisplayColumn(int x, int band)
        {
            int bits = 0;
            for (int b = 0; b < 8; b++)
                if (Pixel(x, 8 * band + b))
                    bits |= 1 << b;
            return bits;
        }

        /// <summary>
        /// Sends the telegram in the gateway buffer (its length in 5996) to the meter; the answer
        /// goes back into the buffer with its length in 5996, and 5995 reads 1 when done.
        /// </summary>
        void SendTelegram()
        {
            byte[] telegram = new byte[registers[5996]];
            for (int i = 0; i < telegram.Length && i / 2 < gateway.Length; i++)
                telegram[i] = (byte)(i % 2 == 0 ? gateway[i / 2] >> 8 : gateway[i / 2]);
            byte[] reply = GatewayMode ? MeterAnswer(telegram) : new byte[0];
            Array.Clear(gateway, 0, gateway.Length);
            for (int i = 0; i < reply.Length; i++)
                gateway[i / 2] |= (ushort)(i % 2 == 0 ? reply[i] << 8 : reply[i]);
            registers[5996] = (ushort)reply.Length;
            registers[5995] = 1;
        }

        /// <summary>
        /// The meter acknowledges (0xE5) a valid SND_NKE short frame or a long frame addressed to
        /// it or to 254; a long frame with CI 0x51 and data 01 7A n gives it primary address n.
        /// </summary>
        byte[] MeterAnswer(byte[] t)
        {
            byte[] ack = { 0xE5 };
            if (t.Length == 5 && t[0] == 0x10 && t[4] == 0x16 && (byte)(t[1] + t[2]) == t[3])
                return t[1] == 0x40 && (t[2] == MeterAddress || t[2] == 254) ? ack : new byte[0];
            if (t.Length < 9 || t[0] != 0x68 || t[3] != 0x68 || t[1] != t[2] || t.Length != t[1] + 6 || t[t.Length - 1] != 0x16)
                return new byte[0];
            byte sum = 0;
            for (int i = 4; i < t.Length - 2; i++)
                sum += t[i];
            if (sum != t[t.Length - 2] || (t[5] != MeterAddress && t[5] != 254))
                return new byte[0];
            if (t[6] == 0x51 && t.Length == 12 && t[7] == 0x01 && t[8] == 0x7A)
                MeterAddress = t[9];
            return ack;
        }

        byte[] ReadEclFile(ushort file, uint address, int count)
        {
            if (file == KeyFile && address == 4)
            {
                // Copy the settings to the key; the answer 1, 0 means done.
                KeyCopy = (ushort[])registers.Clone();
                return new byte[count].Select((b, i) => (byte)(i == 0 ? 1 : 0)).ToArray();
            }
            byte[] data;
            if (!files.TryGetValue(file, out data) || address >= data.Length)
                throw new ArgumentException("end of file");
            return data.Skip((int)address).Take(count).ToArray();
        }

        static uint UnixTime(DateTime utc)
        {
            return (uint)(utc - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        /// <summary>
        /// The standard log: a 240-byte header naming the PNUs, then pages of eight samples of all
        /// 14 PNUs taken every ten minutes, each value near the register's current value.
        /// </summary>
        byte[] BuildStandardLog(DateTime start)
        {
            List<byte> log = new List<byte>(Encoding.ASCII.GetBytes(("PNUlist;" + string.Join(";", LogPnus) + ";").PadRight(240)));
            int pages = 24 * 60 / SampleMinutes / PageSamples;
            for (int page = 0; page < pages; page++)
            {
                uint time = UnixTime(start.AddMinutes(page * PageSamples * SampleMinutes));
                AddWord(log, (int)(time >> 16));
                AddWord(log, (int)time);
                AddWord(log, 0);
                AddWord(log, page);
                for (int s = 0; s < PageSamples; s++)
                {
                    AddWord(log, s * SampleMinutes * 60);
                    foreach (ushort pnu in LogPnus)
                        AddWord(log, (short)registers[pnu] + Variation(page * PageSamples + s));
                }
                log.AddRange(new byte[8]);
            }
            return log.ToArray();
        }

        static int Variation(int sample)
        {
            return sample % 7 - 3;
        }

        static byte[] Frame(List<byte> payload)
        {
            List<byte> frame = new List<byte> { 0x53, (byte)payload.Count };
            frame.AddRange(payload);
            frame.Add((byte)payload.Count);
            frame.Add(0x45);
            return frame.ToArray();
        }

        /// <summary>
        /// Packs frames into 241-byte chunks so no frame crosses a chunk, and stores the chunks
        /// newest first, as the controller keeps them.
        /// </summary>
        static byte[] Chunked(IEnumerable<byte[]> frames)
        {
            List<List<byte>> chunks = new List<List<byte>> { new List<byte>() };
            foreach (byte[] frame in frames)
            {
                if (chunks.Last().Count + frame.Length > ChunkSize)
                    chunks.Add(new List<byte>());
                chunks.Last().AddRange(frame);
            }
            List<byte> file = new List<byte>();
            for (int i = chunks.Count - 1; i >= 0; i--)
            {
                file.AddRange(chunks[i]);
                file.AddRange(new byte[ChunkSize - chunks[i].Count]);
            }
            return file.ToArray();
        }

        /// <summary>
        /// The floor-drying log: a header frame naming the logged PNUs and the controller's
        /// versions, then one data frame an hour.
        /// </summary>
        byte[] BuildDryingLog(DateTime start)
        {
            List<byte[]> frames = new List<byte[]>();
            List<byte> header = new List<byte> { 0x12 };
            header.AddRange(BitConverter.GetBytes(UnixTime(start)));
            header.AddRange(BitConverter.GetBytes((ushort)0));
            foreach (ushort pnu in DryingPnus.Concat(new ushort[] { 0, registers[35], registers[8], registers[2060], registers[2061], registers[2062], registers[2063] }))
                header.AddRange(BitConverter.GetBytes(pnu));
            header.Add(0);
            header.AddRange(BitConverter.GetBytes((ushort)0));
            header.AddRange(BitConverter.GetBytes(registers[10513]));
            frames.Add(Frame(header));
            for (int hour = 0; hour < 24; hour++)
            {
                List<byte> data = new List<byte> { 1 };
                data.AddRange(BitConverter.GetBytes(UnixTime(start.AddHours(hour))));
                data.AddRange(BitConverter.GetBytes((ushort)hour));
                foreach (ushort pnu in DryingPnus)
                    data.AddRange(BitConverter.GetBytes((short)((short)registers[pnu] + Variation(hour))));
                frames.Add(Frame(data));
            }
            return Chunked(frames);
        }

        /// <summary>The event log: a few events with their time, values and text.</summary>
        byte[] BuildEventLog(DateTime start)
        {
            string[] texts = { "Power on", "Sensor S3 disconnected", "Sensor S3 connected", "Alarm reset" };
            List<byte[]> frames = new List<byte[]>();
            for (int i = 0; i < texts.Length; i++)
            {
                List<byte> payload = new List<byte> { 1, 2 };
                payload.AddRange(BitConverter.GetBytes((ushort)(100 + i)));
                payload.AddRange(BitConverter.GetBytes((ushort)i));
                payload.Add((byte)(i % 2));
                payload.Add(3);
                payload.AddRange(BitConverter.GetBytes(UnixTime(start.AddHours(5 * i))));
                foreach (ushort pnu in DryingPnus)
                    payload.AddRange(BitConverter.GetBytes(registers[pnu]));
                payload.AddRange(Encoding.ASCII.GetBytes(texts[i]));
                frames.Add(Frame(payload));
            }
            return Chunked(frames);
        }
    }
}
