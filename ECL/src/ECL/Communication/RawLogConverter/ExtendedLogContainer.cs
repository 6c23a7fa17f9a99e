using System;
using System.Collections.Generic;
using System.Linq;

namespace ECL.Communication.RawLogConverter
{
    /// <summary>
    /// Starts with one empty log so Logs.Last() always has a target; a new log opens whenever a
    /// header entry differs from the current header.
    /// </summary>
    public class ExtendedLogContainer
    {
        private List<ExtendedLog> _logs;
        public List<ExtendedLog> Logs
        {
            get
            {
                if (_logs == null)
                {
                    _logs = new List<ExtendedLog>();
                }
                return _logs;
            }
            set { _logs = value; }
        }

        public ExtendedLogContainer()
        {
            ExtendedLog Temp_Log = new ExtendedLog();
            Logs.Add(Temp_Log);
        }

        public void AddEntry(DateTime date_time, float[] values, byte type = 0, string info = "")
        {
            // Rows dated before 2009 or from 2100 on are logged and dropped, so zeroed or garbled
            // timestamps never enter a log.
            if (date_time.Year >= 2100 || date_time.Year <= 2008)
            {
                Trace.Instance.AddTraceLine("Found invalid date, date_time: " + date_time, TraceLevel.ERROR);
                return;
            }
            // Any type with a bit in the high nibble, such as 240 or physical IDs 16 and up, is a
            // header entry rather than a data row.
            if ((type & 0xF0) > 0)
            {
                if (Logs.Last().Header == null || Logs.Last().Header.Count() == 0)
                {
                    Logs.Last().Type = type;
                    Logs.Last().Header_Info = info;
                    Logs.Last().Header = values;
                }
                else
                {
                    // An identical header continues the current log instead of opening a new one.
                    if (Logs.Last().Header.SequenceEqual(values))
                    {
                    }
                    else if (!Logs.Last().Header.SequenceEqual(values))
                    {
                        var Temp_Log = new ExtendedLog();
                        Temp_Log.Type = type;
                        Temp_Log.Header_Info = info;
                        Temp_Log.Header = values;
                        Logs.Add(Temp_Log);
                    }
                }
            }
            else
            {
                string txt = "";
                // Rows are kept only if their value count matches the current header; a row with
                // no header or a different width is dropped.
                if (Logs.Last().Header == null)
                {
                    txt += "Logs.Last().Header is null";
                }
                else if (Logs.Last().Header.Count() != values.Count())
                {
                    txt += Logs.Last().Header.Count() + " vs " + values.Count();
                }
                else
                {
                    Logs.Last().Data.Add(new LogEntry(date_time, values));
                }
            }
        }

        public int Size()
        {
            return Logs.Count();
        }

        public ExtendedLog GetLogContainer(int index)
        {
            return Logs[index];
        }

        public void AddLogContainer(ExtendedLog newLog)
        {
            Logs.Add(newLog);
        }

        /// <summary>
        /// Leaves no logs, so a later AddEntry would throw on Logs.Last() until one is added.
        /// </summary>
        public void Clear()
        {
            Logs.Clear();
            _logs.Clear();
        }

        /// <summary>
        /// Removes, from the end backwards so indexes stay valid, every log whose header text
        /// contains "Estrich"; logs without header text are kept.
        /// </summary>
        public void ClearEstrichLogs()
        {
            if (Logs == null || Logs.Count() == 0) return;
            for (int i = Logs.Count() - 1; i >= 0; i--)
            {
                if (Logs[i].Header_Info != null)
                {
                    if (Logs[i].Header_Info.Contains("Estrich"))
                    {
                        Logs.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only logs whose header text contains "Estrich"; logs without header text are also
        /// kept.
        /// </summary>
        public void ClearECLLogs()
        {
            if (Logs == null || Logs.Count() == 0) return;
            for (int i = Logs.Count() - 1; i >= 0; i--)
            {
                if (Logs[i].Header_Info != null)
                {
                    if (!Logs[i].Header_Info.Contains("Estrich"))
                    {
                        Logs.RemoveAt(i);
                    }
                }
            }
        }
    }
}
