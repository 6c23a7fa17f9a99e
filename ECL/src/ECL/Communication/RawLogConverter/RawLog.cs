using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace ECL.Communication.RawLogConverter
{
    /// <summary>
    /// Parses a raw sample log: a 240-byte ASCII header naming 14 PNUs, then fixed-size big-endian
    /// pages of timestamped samples, regrouped by date into an ExtendedLogContainer.
    /// </summary>
    public class RawLog
    {
        const int HeaderSize = 240;
        const int Samples_in_set = 14;
        /// <summary>
        /// Each page is 4 bytes timestamp, 4 bytes sequence number, 8 samples of 2 + 14*2 = 30
        /// bytes and 8 filler bytes, 256 bytes in all.
        /// </summary>
        const int Samples_per_page = 8;
        const int filler_byte_size = 8;

        byte[] input_raw_log_byte_array;

        List<ushort> pnu_list;

        string[] dictate_pnu_names;
        double[] dictate_pnu_scaling;

        string converted_string;

        public Raw_Data raw_data;

        string first_line;

        public int GetNumberOfLogsInContainer()
        {
            return logContainer.Size();
        }
        public ExtendedLog GetLogInContainer(int index)
        {
            return logContainer.Logs[index];
        }

        ExtendedLogContainer logContainer = new ExtendedLogContainer();

        /// <summary>
        /// Throws if the array is shorter than 240 bytes, or if the header holds fewer than 14
        /// numeric PNU fields after "PNUlist;".
        /// </summary>
        public RawLog(byte[] raw_log_byte_array)
        {
            input_raw_log_byte_array = raw_log_byte_array;
            converted_string = "";

            first_line = "";

            raw_data = new Raw_Data();


            first_line = System.Text.Encoding.ASCII.GetString(input_raw_log_byte_array, 0, HeaderSize);

            //eliminate PNUlist text including the semicolon
            int start_position = first_line.IndexOf("PNUlist;");

            // IndexOf returns -1 when the marker is absent, so the substring then starts at index
            // 7 of the header instead of failing.
            string[] string_pnu_names = first_line.Substring(start_position + 8).Split(new char[] { ';', ' ', ',', '.', ':', '\t' });

            pnu_list = new List<ushort>();
            for (int x = 0; x < Samples_in_set; x++)
            {
                // Empty fields from adjacent delimiters make ushort.Parse throw, so the header
                // must hold exactly one separator between the first 14 numbers.
                pnu_list.Add(ushort.Parse(string_pnu_names[x]));
            }
        }

        /// <summary>
        /// Runs once, lazily from getString, and rebuilds logContainer so the container is empty
        /// until the string has been requested.
        /// </summary>
        private void convert()
        {
            int read_pointer = HeaderSize;

            DateTime now = DateTime.Now;
            //read header up until first page number

            raw_data.header = System.Text.Encoding.UTF8.GetString(input_raw_log_byte_array, 0, HeaderSize);

            raw_data.pages = new List<Page>();

            // Caps parsing at 2048 pages; with 248-byte pages that is about 508 KB of data after
            // the header.
            for (int x = 0; x < 2048; x++)
            {

                // Stops when fewer bytes remain than a page's time, sequence number and samples,
                // so a truncated last page is not read.
                if (read_pointer + 8 + Samples_per_page * (2 + 2 * Samples_in_set) > input_raw_log_byte_array.Length)
                {
                    break;
                }

                Page raw_page = new Page();

                raw_page.sample = new List<Sample>();

                //convert big endian to little endian
                raw_page.dwTimeStampUnix = input_raw_log_byte_array[read_pointer++];
                raw_page.dwTimeStampUnix <<= 8;
                raw_page.dwTimeStampUnix += input_raw_log_byte_array[read_pointer++];
                raw_page.dwTimeStampUnix <<= 8;
                raw_page.dwTimeStampUnix += input_raw_log_byte_array[read_pointer++];
                raw_page.dwTimeStampUnix <<= 8;
                raw_page.dwTimeStampUnix += input_raw_log_byte_array[read_pointer++];

                double page_unix_time = raw_page.dwTimeStampUnix;
                // Time is taken as seconds after 1970-01-01 with unspecified kind, with no
                // local-time conversion, unlike RawEstrichLog.
                DateTime start_date_time = new DateTime(1970, 1, 1, 0, 0, 0, 0); //1-1-1970
                start_date_time = start_date_time.AddSeconds(page_unix_time);
                raw_page.dateTime = start_date_time;

                raw_page.dwSequenceNo = input_raw_log_byte_array[read_pointer++];
                raw_page.dwSequenceNo <<= 8;
                raw_page.dwSequenceNo += input_raw_log_byte_array[read_pointer++];
                raw_page.dwSequenceNo <<= 8;
                raw_page.dwSequenceNo += input_raw_log_byte_array[read_pointer++];
                raw_page.dwSequenceNo <<= 8;
                raw_page.dwSequenceNo += input_raw_log_byte_array[read_pointer++];

                for (int y = 0; y < Samples_per_page; y++)
                {
                    Sample raw_sample = new Sample();

                    raw_sample.wTimeOffset = input_raw_log_byte_array[read_pointer++];
                    raw_sample.wTimeOffset <<= 8;
                    raw_sample.wTimeOffset += input_raw_log_byte_array[read_pointer++];

                    //if this is a non sample, skip it
                    if (raw_sample.wTimeOffset == 65535)
                    {
                        // An offset of 0xFFFF marks an empty slot; skipping 28 bytes jumps over
                        // its 14 data words so the next sample stays aligned.
                        read_pointer += 28;
                    }
                    else
                    {
                        int time_of_offset = raw_sample.wTimeOffset;
                        DateTime sample_date_time = start_date_time.AddSeconds(time_of_offset);

                        List<ushort> sample_array_of_data = new List<ushort>();
                        // The bounds check can leave a sample with fewer than 14 words at the end
                        // of the array.
                        for (int v = 0; v < Samples_in_set && read_pointer + 2 < input_raw_log_byte_array.Length; v++)
                        {
                            ushort temp = input_raw_log_byte_array[read_pointer++];
                            temp <<= 8;
                            temp += input_raw_log_byte_array[read_pointer++];
                            sample_array_of_data.Add(temp);
                        }
                        raw_sample.wData = sample_array_of_data.ToArray();

                        raw_sample.dateTime = sample_date_time;
                        raw_page.sample.Add(raw_sample);
                    }
                }


                //fillers
                read_pointer += filler_byte_size;
                raw_data.pages.Add(raw_page);
            }

            TimeSpan tm;
            tm = System.DateTime.Now - now;

            Console.WriteLine("Conversion time: " + tm.TotalSeconds + " s");

            string output_string = "Date & Time;";

            //header names
            if (dictate_pnu_names != null)
            {
                int counter = dictate_pnu_names.Count();
                for (int x = 0; x < counter; x++)
                {
                    // PNU 0 and 61526 mark unused columns and are dropped here and at every later
                    // column pass so that names, values and header stay aligned.
                    if (pnu_list[x] == 0 || pnu_list[x] == 61526)
                        continue;

                    // Names are indexed by PNU position, so dictate_pnu_names must follow the
                    // header's PNU order and be no longer than 14 entries.
                    string data = dictate_pnu_names[x];
                    output_string += data + ";";
                }
            }
            else
            {
                int counter = pnu_list.Count();
                for (int x = 0; x < counter; x++)
                {
                    if (pnu_list[x] == 0 || pnu_list[x] == 61526)
                        continue;

                    UInt16 data = pnu_list[x];
                    output_string += "PNU_" + data.ToString() + ";";
                }
            }
            output_string += "\r\n";


            int supported_size = pnu_list.Where(_p => _p > 0 && _p != 61526).Count();

            // Duplicate timestamps make Add throw; the empty catch keeps the first sample for each
            // time and drops the rest.
            var sorted_pages_by_date = new SortedList<DateTime, Sample>(0);
            foreach (Page p in raw_data.pages)
            {
                foreach (Sample sample in p.sample)
                {
                    try
                    { sorted_pages_by_date.Add(sample.dateTime, sample); } catch { }
                }
            }

            logContainer = new ExtendedLogContainer();

            // 240 has high-nibble bits set, so the first AddEntry call is treated as a header
            // entry; afterwards type 1 marks plain data rows.
            byte header_type = 240;
            string output_string_two = output_string;
            string converted_entries = "";

            StringBuilder builder =
                new StringBuilder("", 4194304);

            foreach (KeyValuePair<DateTime, Sample> entry_sample in sorted_pages_by_date)
            {
                Sample value_sample = entry_sample.Value;

                builder.Append(value_sample.dateTime + ";");

                List<float> entry_values = new List<float>();

                for (int p = 0; p < value_sample.wData.Length; p++)
                {
                    if (pnu_list[p] == 0 || pnu_list[p] == 61526)
                        continue;

                    // Words are read as signed 16-bit, so 0xFFFF becomes -1, then scaled; with no
                    // scaling array, 2150 becomes 21.5.
                    float value = (Int16)value_sample.wData[p];

                    if (dictate_pnu_scaling != null)
                    {
                        // The scaling array is indexed by raw PNU position, not by kept column, so
                        // it needs at least 14 entries.
                        value = (float)(value / dictate_pnu_scaling[p]);
                        entry_values.Add(value);
                    }
                    else
                    {
                        value /= 100f;
                        entry_values.Add(value);
                    }

                    builder.Append(value + ";");
                }

                builder.Append("\r\n");

                // The first row's values are overwritten with the kept PNU numbers, so the
                // container header is the PNU list and this first row is not stored as data.
                if (header_type == 240)
                {
                    int mindex = 0;
                    for (int index = 0; index < value_sample.wData.Length; index++)
                    {
                        if (pnu_list[index] != 0 && pnu_list[index] != 61526)
                        {
                            entry_values[mindex] = pnu_list[index];
                            mindex++;
                        }
                    }
                    logContainer.AddEntry(value_sample.dateTime, entry_values.ToArray(), header_type, output_string_two);
                    header_type = 1;
                }
                else
                {
                    logContainer.AddEntry(value_sample.dateTime, entry_values.ToArray(), header_type, output_string_two);
                }
            }

            converted_entries = builder.ToString();
            converted_string = output_string + converted_entries;
        }



        /// <summary>
        /// Converts on first call only; an empty result leaves converted_string empty, so
        /// conversion reruns on the next call.
        /// </summary>
        public string getString()
        {
            if (converted_string.Length == 0)
            {
                convert();
            }

            return converted_string;
        }

        public void setPNU_names(string[] pnu_names)
        {
            dictate_pnu_names = pnu_names;
        }

        public void setPNU_scaling(double[] scaling)
        {
            dictate_pnu_scaling = scaling;
        }

        /// <summary>
        /// Returns a copy, so callers cannot alter the parsed PNU order.
        /// </summary>
        public ushort[] getPNUs()
        {
            if (pnu_list == null)
                return null;


            return pnu_list.ToArray();
        }
    }
}
