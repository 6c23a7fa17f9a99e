/*
 * Converts a received byte buffer into a readable log of parameter values and saves it as text.
 * Callers fill my_b_list, then Integrate parses a copy into a RawLog. It attaches a display name
 * and scaling factor, looked up in the configuration model, for each parameter number the log
 * contains. SaveLogToFile and the container accessors read that RawLog, so Integrate must run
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
    public class ECLLog 
    {

        #region ECL params --------------------------------------------------------------------------------
        public List<byte> my_b_list = new List<byte>(0);

        public int Max = 2040; // total values that can be transferred in one batch

        public uint address;

        public int retry;

        private string _file_name = "";

        private RawLog raw;

        public string FileName
        {
            get { return _file_name; }
            set { _file_name = value; }
        }

        #endregion

        #region ECL methods -------------------------------------------------------------------------------

        public void Integrate(ModbusDevice device, ECL_configuration model = null)
        {
            raw = new RawLog(my_b_list.ToArray());

            // fill scaling factors
            ushort[] pnus = raw.getPNUs();
            // Both arrays are filled in the same order as pnus, one entry per parameter number.
            double[] scaling = new double[pnus.Length];
            string[] names = new string[pnus.Length];

            for (int i = 0; i < pnus.Length; i++)
            {
                try
                {
                    // PNU is compared as text, so 42 matches only a row whose PNU string is
                    // exactly "42".
                    ECL_configuration.ParamRow[] matches = model.Param.Where(
                    n => n.PNU == pnus[i].ToString()).ToArray();
                    // Only the first match is used; an empty result throws here, as does a null
                    // model or datapoint, and all of these land in the catch.
                    ECL_configuration.ParamRow match = matches[0];

                    // E.g. text Temperature, unit °C and PNU 42 give "Temperature °C (42)".
                    names[i] = match.Param_Text + " " + match.Unit + " (" + match.PNU + ")";
                    scaling[i] = match.datapoint.ScalingFactor;
                }
                catch
                {
                    // Fallback label and neutral factor, e.g. PNU 42 becomes "PNU_42" scaled by 1.
                    names[i] = "PNU_" + pnus[i].ToString();
                    scaling[i] = 1;
                }
            }
            // Names and factors are handed over only after every parameter number has been
            // resolved.
            raw.setPNU_names(names);
            raw.setPNU_scaling(scaling);
        }


        public bool SaveLogToFile()
        {

            String fName = "";

            if (FileName != null && FileName != "")
            {
                fName = FileName;
            }
            else
                fName = AppDomain.CurrentDomain.BaseDirectory + @"Logfiles\" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + " log.csv";

            // This call is outside the try block, so its exceptions reach the caller instead of
            // returning false.
            string file = raw.getString();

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
            // On short text or a failed write, FileName is cleared so the next save uses a fresh
            // timestamped name.
            FileName = "";
            return false;
        }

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
