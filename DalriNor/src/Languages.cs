/*
 * Loads localized texts from tab-separated Unicode files in the application's Language folder and
 * answers lookups for parameter, group and tool texts. One lazily created instance reads a column
 * key such as "Text_English" from the registry. When that key differs from the one already loaded,
 * the instance refills its three dictionaries and raises PropertyChanged with "LanguageChanged".
 * Each loader picks the column whose header equals the key and uses an English column for empty
 * cells. Every getter tries its dictionary first and otherwise returns the caller's fallback text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.IO;

namespace DalriNor
{
    internal class Languages : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        private static Languages instance;
     
        /// <summary>
        /// The key field starts null, so unless the registry lookup also yields null, the first
        /// call to LanguageChanged loads every table during construction.
        /// </summary>
        private Languages()
        {
            LanguageChanged();
        }
       
        /// <summary>
        /// Header of the loaded language column, for example "Text_English"; GetLanguage returns it
        /// and LanguageChanged compares against it.
        /// </summary>
        private string language_setting_res_key;

        /// <summary>
        /// Keyed by parameter number; filled from both database files.
        /// </summary>
        private SortedDictionary<UInt16, String> parameter_dictonary = new SortedDictionary<UInt16, string>();
        /// <summary>
        /// Keyed by group number from the group texts file.
        /// </summary>
        private SortedDictionary<UInt16, String> group_dictonary = new SortedDictionary<UInt16, string>();
        /// <summary>
        /// Keyed by the resource name in column 1 of the tool texts file.
        /// </summary>
        private SortedDictionary<String, String> tool_dictonary = new SortedDictionary<string, string>();
        /// <summary>
        /// One entry per "Text_" column of the first database file, rebuilt on each parameter load.
        /// </summary>
        private List<Language_option> languge_options = new List<Language_option>();

        StreamReader sr;

        char[] seps = new char[1] { '\t' };

        /// <summary>
        /// Indexed by the numeric language code in row 1 of the first database file, so code 1
        /// gives "FI".
        /// </summary>
        public string[] language_table = new string[] { "UK" , "FI" , "DK" , "RU" , "PL" , "SE" , "DE" , "LT" , "LV" , "HR" , "RS" , "HU" , "SI" , "EE" , "RO" , "BG" , "CZ" , "SK" , "IT" , "FR" , "NL" , "ES" , "CN" };
        /// <summary>
        /// Same order as language_table.
        /// </summary>
        public string[] language_table_full = new string[] { "English", "Suomi", "Dansk", "Русский", "Polski", "Svenska", "Deutsch", "Lietuvių", "Latviešu", "Hrvatski", "Srpski", "Magyar", "Slovensko", "Eesti keel", "Român", "Бълг.ез.", "Čeština", "Slovensky", "Italiano", "Français", "Nederlands", "Español", "英语" };

        

        /// <summary>
        /// Reads the two database files in order. In each file, row 0 holds column headers and row
        /// 1 holds numeric language codes. If either file is missing the method returns at once, so
        /// a missing first file leaves both the dictionary and the option list empty.
        /// </summary>
        private void LoadParameterDictonary(string lan)
        {
            parameter_dictonary.Clear();
            languge_options.Clear();

            string[] db_files = new string[] { "\\Language\\ECL7Gen languages Db.txt", "\\Language\\Extended_ECL7Gen languages Db.txt" };
            
            foreach (string f in db_files)
            {
                string filename = AppDomain.CurrentDomain.BaseDirectory + f;
                if (!File.Exists(filename))
                    return;
                sr = new StreamReader(filename, Encoding.Unicode);
                if (sr == null)
                    return;
                string[] lines = File.ReadAllLines(filename);
                sr.Close();
                string[] cols = lines[0].Split(seps);

                string[] lan_codes = lines[1].Split(seps);
                string[] loc_names = lines[0].Split(seps);
                // Only the first file builds the option list; local names come from the first row
                // containing "65534", or else from the header row.
                if (f == db_files[0])
                {
                    foreach (string line in lines)
                    {
                        if (line.Contains("65534"))
                        {
                            loc_names = line.Split(seps);
                            break;
                        }
                    }
                    for (int i = 0; i < cols.Length; i++)
                    {
                        if (cols[i].Contains("Text_"))
                        {
                            Language_option lo = new Language_option();
                            lo.LocalName = loc_names[i];
                            // The parsed code must be a valid index into language_table or this
                            // line throws and the load stops.
                            lo.LanID = int.Parse(lan_codes[i]);
                            lo.TwoCharName = language_table[lo.LanID];
                            lo.ResName = cols[i];
                            languge_options.Add(lo);
                        }
                    }
                }
                // Position of the Text_English header, found by counting; it stays 0 when that
                // header is absent.
                int colEN = 0;
                if (cols.Contains("Text_English"))
                {
                    foreach (string s in cols)
                    {
                        if (s == "Text_English") break;
                        colEN++;
                    }
                }
                int col = 0;
                if (cols.Contains(lan))
                {
                    foreach (string s in cols)
                    {
                        if (s == lan) break;
                        col++;
                    }
                }
                // Column 0 holds the row number, so a result of 0 means the requested header was
                // not found and this file adds nothing.
                if (col <= 0)
                    continue;

                int n = 0;
                foreach (string row in lines)
                {
                    // Only rows that start with a digit are data rows; blank rows are skipped.
                    if (row != "" && char.IsDigit(row[0]))
                    {
                        cols = row.Split(seps);
                        int num = 0;
                        // Dictionary.Add throws on a duplicate number, and the empty catch
                        // swallows it along with parse errors and short rows. The first occurrence
                        // therefore wins, also across files, so the extended file only adds
                        // numbers that the first file lacks.
                        try
                        {
                            num = int.Parse(cols[0]);
                            if (f == db_files[0])
                            {
                                // Rows 3995 to 3997 of the first file are never loaded.
                                if (num >= 3995 && num <= 3997)
                                    continue;
                            }
                            if (num > 0)
                            {
                                if (cols[col] != "")
                                    parameter_dictonary.Add((UInt16)num, cols[col]);
                                else if (cols[colEN] != "")
                                    parameter_dictonary.Add((UInt16)num, cols[colEN]);
                            }
                        }
                        catch { }
                        n++;
                    }
                }
            }
        }

        /// <summary>
        /// Reads a header row, then data rows that start with a digit. The English column is fixed
        /// at index 2. If the language header is missing, or a row's cell is empty, or its number
        /// is not positive, the English cell is used instead. Failures, duplicates included, are
        /// traced with the group number.
        /// </summary>
        private void LoadGroupTextDictonary(string lan)
        {
            group_dictonary.Clear();
            string filename = AppDomain.CurrentDomain.BaseDirectory + "\\Language\\Group texts.txt";
            sr = new StreamReader(filename, Encoding.Unicode);
            string[] lines = File.ReadAllLines(filename);
            sr.Close();
            string[] cols = lines[0].Split(seps);
            const int colEN = 2;
            int col = 0;
            if (cols.Contains(lan))
            {
                foreach (string s in cols)
                {
                    if (s == lan) break;
                    col++;
                }
            }

            int n = 0;
            foreach (string row in lines)
            {
                if (row != "" && char.IsDigit(row[0]))
                {
                    cols = row.Split(seps);
                    int num = 0;
                    try
                    {
                        num = int.Parse(cols[0]);
                        if (num > 0 && col > 0 && cols[col] != "")
                            group_dictonary.Add((UInt16)num, cols[col]);
                        else
                            group_dictonary.Add((UInt16)num, cols[colEN]);
                    }
                    catch
                    {
                        Trace.Instance.AddTraceLine(string.Format("Group {0} exception", num), TraceLevel.ERROR);
                    }
                    n++;
                }
            }
        }

        /// <summary>
        /// The key is the resource name in column 1 and English is fixed at column 4. Rows with an
        /// empty name are skipped, and errors or duplicate names are silently dropped.
        /// </summary>
        private void LoadToolDictonary(string lan)
        {
            tool_dictonary.Clear();
            string filename = AppDomain.CurrentDomain.BaseDirectory + "\\Language\\Tool texts.txt";
            sr = new StreamReader(filename, Encoding.Unicode);
            string[] lines = File.ReadAllLines(filename);
            sr.Close();
            string[] cols = lines[0].Split(seps);
            const int colEN = 4;
            int col = 0;
            if (cols.Contains(lan))
            {
                foreach (string s in cols)
                {
                    if (s == lan) break;
                    col++;
                }
            }
            int n = 0;

            foreach (string row in lines)
            {
                if (row != "" && char.IsDigit(row[0]))
                {
                    cols = row.Split(seps);
                    try
                    {
                        if (cols[1] != "")
                        {
                            if ((col > 0) && cols[col] != "")
                                tool_dictonary.Add(cols[1], cols[col]);
                            else
                                tool_dictonary.Add(cols[1], cols[colEN]);
                        }
                    }
                    catch { }
                    n++;
                }
            }
        }

        /// <summary>
        /// Any registry value without "Text_" is replaced by "Text_English". Each loader runs in
        /// its own try, so one failing file still leaves the other tables loaded. The elapsed time
        /// is taken from MainWindow.StopWatch.
        /// </summary>
        private void loadLanguages()
        {
            language_setting_res_key = MainWindow.GetRegistryKey("Language", "Text_English");
            if (!language_setting_res_key.Contains("Text_"))
                language_setting_res_key = "Text_English";

            try
            {
                LoadParameterDictonary(language_setting_res_key);
            }
            catch { Trace.Instance.AddTraceLine("LoadParameterDictonary failed", TraceLevel.FATAL); }

            try
            {
                LoadGroupTextDictonary(language_setting_res_key);
            }
            catch { Trace.Instance.AddTraceLine("LoadGroupTextDictonary failed", TraceLevel.FATAL); }

            try
            {
                LoadToolDictonary(language_setting_res_key);
            }
            catch { Trace.Instance.AddTraceLine("LoadGroupTextDictonary failed", TraceLevel.FATAL); }

            Trace.Instance.AddTraceLine("Load language, elapsed " + MainWindow.StopWatch.ElapsedMilliseconds);
        }


        /// <summary>
        /// Reloads only when the registry value differs from the loaded key, so repeated calls
        /// without a change do no file work; subscribers to PropertyChanged refresh their texts
        /// after a reload.
        /// </summary>
        public void LanguageChanged()
        {
            if (language_setting_res_key != MainWindow.GetRegistryKey("Language", "Text_English"))
            {
                loadLanguages();
                NotifyPropertyChanged("LanguageChanged");
            }
        }

        public string GetLanguage()
        {
            return language_setting_res_key;
        }

        public List<Language_option> getLanguages
        {
            get
            {
                return languge_options;
            }
        }

        /// <summary>
        /// Created on first access; the private constructor prevents other instances.
        /// </summary>
        public static Languages Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Languages();
                }
                return instance;
            }
        }

        /// <summary>
        /// Tries the exact number first, then shared entries. Numbers 4201 to 4209 share 4201's
        /// text and 4211 to 4219 share 4211's. In 12000 to 19999, for example 13045 gives 45 +
        /// 11000, so 11045. In 3120 to 3675, for example 3127 gives 7 + 3110, so 3117. Otherwise
        /// native_text is returned, or "" when it is null.
        /// </summary>
        public String getPNU_text(UInt16 pnu, String native_text = null)
        {
            string s;

            if (parameter_dictonary.TryGetValue(pnu, out s) && s != "")
                return s;
            if (4201 <= pnu && pnu <= 4209)
            {
                if (parameter_dictonary.TryGetValue(4201, out s) && "" != s)
                    return s;
            }
            if (4211 <= pnu && pnu <= 4219)
            {
                if (parameter_dictonary.TryGetValue(4211, out s) && "" != s)
                    return s;
            }
            if (12000 <= pnu && pnu <= 19999)
            {
                UInt16 um = (UInt16)(pnu%1000);
                um += 11000;
                if (parameter_dictonary.TryGetValue(um, out s) && s != "")
                    return s;
            }
            if (3120 <= pnu && pnu <= 3675)
            {
                UInt16 um = (UInt16)(pnu % 10);
                um += 3110;
                if (parameter_dictonary.TryGetValue(um, out s) && s != "")
                    return s;
            }

            return native_text ?? "";
        }

        /// <summary>
        /// Fixed English value lists are returned only when native_text is exactly empty and the
        /// number is in one of the two ranges; otherwise native_text passes through unchanged.
        /// </summary>
        public String getPNU_description(UInt16 pnu, String native_text)
        {
            if (native_text == "")
            {
                if (4201 <= pnu && pnu <= 4209)
                {
                    return "0=Manual; 1=Schedule; 2=Comfort; 3=Constant setback; 4=Constant comfort; 5=Cooling";
                }
                if (4211 <= pnu && pnu <= 4219)
                {
                    return "0=Setback; 1=Pre-comfort; 2=Comfort; 3=Pre-setback";
                }
            }
            return native_text;
        }

        /// <summary>
        /// An empty stored text counts as missing.
        /// </summary>
        public String getGroup_text(UInt16 number, String native_text)
        {
            string s = "";
            if (group_dictonary.TryGetValue(number, out s) && s != "")
                return s;
            return native_text ?? "";
        }

        /// <summary>
        /// When there is no translation, the resource name itself is returned.
        /// </summary>
        public String getTool_text(String resource_name)
        {
            string s = "";
            if (tool_dictonary.TryGetValue(resource_name, out s) && s != "")
                return s;
            return resource_name ?? "";
        }

        // Tool text from resource, and if not found then from hardcoded text
        public String getTool_textEx(string resource_name, string native_text)
        {
            string s = "";
            if (tool_dictonary.TryGetValue(resource_name, out s) && s != "")
                return s;
            return native_text ?? "";
        }
    }
}
