using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Linq;

namespace ECL.Communication.RawLogConverter
{
    /// <summary>
    /// One timestamped row of scaled values belonging to an ExtendedLog.
    /// </summary>
    public class LogEntry
    {
        public DateTime date_time { get; set; }
        public float[] values { get; set; }

        public LogEntry(DateTime date, float[] values)
        {
            this.date_time = date;
            this.values = values;
        }
    }

    /// <summary>
    /// A group of rows sharing one column header; Data is created on first access so it is never
    /// null when read.
    /// </summary>
    public class ExtendedLog
    {
        public byte Type { get; set; }
        public float[] Header { get; set; }
        public string Header_Info { get; set; }
        private List<LogEntry> _data;
        public List<LogEntry> Data
        {
            get
            {
                if (_data == null)
                {
                    _data = new List<LogEntry>();
                }
                return _data;
            }
            set { _data = value; }
        }

        public int Size()
        {
            return Data.Count();
        }
    }
}
