/*
 * Turns a received byte buffer into an extended log and writes selected logs to disk. Callers fill
 * my_b_list, then Integrate wraps a copy of it in a RawEstrichLog. SaveLogToFile and the container
 * accessors all read that object, and raw starts null, so they throw if Integrate has not run
 * first.
 */
using ECL.Communication.RawLogConverter;
using DranoLix;
using DranoLix.ModbusCom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ECL.Communication.ModbusCom
{
    public class ECLEstrichLog
    {
        #region ECL params --------------------------------------------------------------------------------
        public List<byte> my_b_list = new List<byte>(0);

        public int Max = 896; // total values that can be transferred in one batch

        public uint address;

        public int retry;

        private string _file_name = "";

        private RawEstrichLog raw;

        public string FileName
        {
            get { return _file_name; }
            set { _file_name = value; }
        }

        #endregion

        #region ECL methods -------------------------------------------------------------------------------

        public void Integrate(ModbusDevice device, ECL_configuration model = null)
        {
            // Only the bytes present now are used, and the device and model arguments are not
            // read.
            raw = new RawEstrichLog(my_b_list.ToArray());
        }

        public bool SaveLogToFile(int fileNo)
        {

            String fName = "";

            if (FileName != null && FileName != "")
            {
                fName = FileName;
            }
            else
                fName = AppDomain.CurrentDomain.BaseDirectory + @"Logfiles\ECL_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_extended_log.csv";


            // This call is outside the try block, so its exceptions reach the caller instead of
            // returning false.
            string file = raw.getString(fileNo);

            try
            {
                //no value? dont write!
                if (file.Length > 100)
                {
                    // Semicolons become tabs, so the .csv file is actually tab-separated.
                    file = file.Replace(";", "\t");
                    using (System.IO.StreamWriter sw = new System.IO.StreamWriter(fName, false, System.Text.Encoding.Unicode))
                    {
                        sw.Write(file);
                        FileName = fName;
                        return true;

                    }
                }
            }
            catch (Exception)
            {

            }
            // Reached when the text is 100 characters or shorter, or the write failed; clearing
            // FileName makes the next call pick a fresh timestamped name.
            FileName = "";
            return false;
        }

        /// <summary>
        /// A linear scan returns the first matching index or -1; e.g. {10, 20, 20} searched for 20
        /// gives 1.
        /// </summary>
        public int FindPNUIndex(ushort[] pnus, int pnu)
        {
            for (int i = 0; i < pnus.Length; i++)
                if (pnus[i] == pnu)
                    return i;
            return -1;
        }

        public int GetNumberOfLogsInContainer()
        {
            return raw.GetNumberOfLogsInContainer();
        }

        public ExtendedLog GetLogInContainer(int containerNo)
        {
            return raw.GetLogInContainer(containerNo);
        }

        #endregion



    }
}
