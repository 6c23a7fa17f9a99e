/*
 * Lets the user pick a report file and a system file, XML files listed by bare name from the
 * Reports and SystemFiles folders, and builds the configuration model from them. AutoSelectReport
 * preselects the names that contain the connected device's app, type and version strings.
 * checkModelMatch records in found_app and found_sys whether both choices match exactly;
 * IsLoadMatchPerfect reads these flags, and they drive MainWindow's match flags. LoadFiles reads
 * both files into a fresh MainWindow.ECLDataModel, localises texts, adds device info, loads the
 * device from the model and then prunes parameters and groups. A report selection change reloads
 * only while the page is visible, and LoadECL loads explicitly.
 */
using DranoLix;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using ECL.Communication.ModbusCom;

namespace DalriNor
{
    /// <summary>
    /// Interaction logic for SelectReport.xaml
    /// </summary>
    public partial class SelectReport : UserControl,IPage
    {
        /// <summary>
        /// Report base names from the Reports folder, listed in fileListbox and matched against
        /// DeviceAppInfo; Search filters a view of this list.
        /// </summary>
        List<string> files = new List<string>();
        /// <summary>
        /// System file base names from the SystemFiles folder, listed in systemListbox and matched
        /// against DeviceTypeInfo and DeviceSysInfo.
        /// </summary>
        List<string> SystemFiles = new List<string>();
        /// <summary>
        /// 1 when the selected report name contains the whole DeviceAppInfo, else 0; set by
        /// checkModelMatch, reset on a report selection change, read by IsLoadMatchPerfect.
        /// </summary>
        int found_app = 0;
        /// <summary>
        /// 1 when the selected system name contains both DeviceTypeInfo and DeviceSysInfo, else 0;
        /// set, reset and read together with found_app.
        /// </summary>
        int found_sys = 0;
        public SelectReport()
        {
            this.InitializeComponent();
            // Skipped in the designer so no folder is read there.
            if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(this)) 
                return;

            //Load files names without extension
            foreach (string path in System.IO.Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "\\Reports"))
            {
                // Each full path becomes its bare name, e.g. ...\Reports\abc.xml gives abc;
                // LoadFiles later adds the folder and ".xml" back.
                files.Add(System.IO.Path.GetFileNameWithoutExtension(path));
            }
            fileListbox.ItemsSource = files;

            // A missing folder makes Directory.GetFiles throw, which ends the constructor here.
            foreach (string path in System.IO.Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "\\SystemFiles"))
            {
                SystemFiles.Add(System.IO.Path.GetFileNameWithoutExtension(path));
            }
            systemListbox.ItemsSource = SystemFiles;
            Trace.Instance.AddTraceLine("SelectReport, elapsed " + MainWindow.StopWatch.ElapsedMilliseconds, TraceLevel.NORMAL);
        }

        /// <summary>
        /// Both lists need a selected item, since SelectedItem.ToString() is called on each. Both
        /// flags are recomputed from the current selections. A perfect match clears MainWindow's
        /// UnknownModelMatch and ImperfectModelMactch; otherwise they are left as they were, and
        /// callers set the imperfect flag themselves.
        /// </summary>
        private void checkModelMatch()
        {
            {
                String app = MainWindow.Device.DeviceAppInfo.Substring(0, 4);
                String sys = MainWindow.Device.DeviceTypeInfo;
                // The whole DeviceAppInfo must appear in the report name, not only the first word
                // that AutoSelectReport also accepts.
                if(fileListbox.SelectedItem.ToString().Contains(MainWindow.Device.DeviceAppInfo))
                {
                    found_app = 1;
                }
                else
                {
                    found_app = 0;
                }

                // The device type and its system version must both appear in the system file name.
                if (systemListbox.SelectedItem.ToString().Contains(sys) && systemListbox.SelectedItem.ToString().Contains(MainWindow.Device.DeviceSysInfo))
                {
                    found_sys = 1;
                }
                else
                {
                    found_sys = 0;
                }
            }
            if (IsLoadMatchPerfect())
            {
                MainWindow.UnknownModelMatch = false;
                MainWindow.ImperfectModelMactch = false;
            }

        }
        // auto highlight the report based on system, device and device info.
        public void AutoSelectReport()
        {
            // DeviceAppInfo must contain a space: t is the text before the first one, and IndexOf
            // returning -1 would make Substring throw.
            String di = MainWindow.Device.DeviceAppInfo;
            String t = di.Substring(0, di.IndexOf(" "));
            // Fallback: the second entry stays selected when no name matches.
            fileListbox.SelectedIndex = 1;

            // A name containing t is selected but the scan goes on, so the last such name wins. A
            // name containing the whole DeviceAppInfo is selected and ends the scan. E.g.
            // DeviceAppInfo "X1 Y" with names "X1 a", "X1 Y b", "X1 c": "X1 a" is selected, then
            // "X1 Y b" stops the loop and "X1 c" is never reached.
            foreach (string app in files)
            {
                if (app.Contains(t))
                {
                    fileListbox.SelectedItem = app;

                }
                if (app.Contains(MainWindow.Device.DeviceAppInfo))
                {
                    fileListbox.SelectedItem = app;
                    break;
                }

            }
            String sy = MainWindow.Device.DeviceTypeInfo;
            systemListbox.SelectedIndex = 1;
            // Same two-tier choice for system files: any name containing the device type, then the
            // first name with both the type and DeviceSysInfo, which stops the scan.
            foreach (string sys in SystemFiles)
            {
                if (sys.Contains(MainWindow.Device.DeviceTypeInfo))
                {
                    systemListbox.SelectedItem = sys;

                }
                if (sys.Contains(sy) && sys.Contains(MainWindow.Device.DeviceSysInfo))
                {
                    systemListbox.SelectedItem = sys;
                    break;
                }

            }
            fileListbox.ScrollIntoView(fileListbox.SelectedItem);
            systemListbox.ScrollIntoView(systemListbox.SelectedItem);
            // Sets the match flags from the selections just made.
            this.checkModelMatch();

        }

        /// <summary>
        /// Shows this page.
        /// </summary>
        public void Show()
        {
            // Runs before Visibility becomes Visible, and fileListbox_SelectionChanged reloads
            // only for a visible page.
            AutoSelectReport();

            this.Visibility = Visibility.Visible;
            if (systemListbox.Visibility == Visibility.Visible)
            {
                DynoAnimator.RunSlideFunction(this, 2000, 0, 800);
            }
            else
            {
                DynoAnimator.RunSlideFunction(this, 2000, 0, 800);

            }

            // Only sets the flag; clearing it is left to checkModelMatch on a perfect match.
            if (!IsLoadMatchPerfect())
            {
                MainWindow.ImperfectModelMactch = true;
            }
            // Scrolled again now that the page is visible.
            fileListbox.ScrollIntoView(fileListbox.SelectedItem);
            systemListbox.ScrollIntoView(systemListbox.SelectedItem);

        }

        /// <summary>
        /// Hides this page.
        /// </summary>
        public void Hide()
        {
            // Blocks the UI thread for 250 ms before hiding.
            System.Threading.Thread.Sleep(250);
            this.Visibility = Visibility.Hidden;
        }

        private void fileListbox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selections made while hidden, such as those from AutoSelectReport during Show, are
            // ignored.
            if (this.Visibility == Visibility.Visible)
            {
                // Flags are cleared first, so if LoadFiles returns before checkModelMatch runs (no
                // system file selected), the match counts as imperfect.
                found_app = 0;
                found_sys = 0;
                LoadFiles();
                if (!IsLoadMatchPerfect())
                {
                    MainWindow.ImperfectModelMactch = true;


                }
            }

        }

        private void LoadFiles()
        {
            // Without a selected report nothing is loaded and the previous model stays as it is.
            if (fileListbox.SelectedIndex < 0)
                return;

            // The previous model and the device's datapoints are dropped and a new empty model is
            // built; both files below are read into this one model, the report first.
            MainWindow.ECLDataModel = null;
            MainWindow.Device.Datapoints.Clear();
            GC.Collect();
            MainWindow.ECLDataModel = new ECL_configuration();
            string selectedFilename = fileListbox.SelectedValue.ToString();
            // MakePNUFileReadable gets the full path of the selected name plus ".xml", and its
            // returned string is parsed through a StringReader.
            StringReader strReader = new StringReader(DranoLix.ModbusCom.ModbusDevice.MakePNUFileReadable(AppDomain.CurrentDomain.BaseDirectory + "\\Reports\\" + selectedFilename + ".xml"));
            // The prototype flag is only ever set here, never cleared; either file name can set
            // it, in any letter case.
            if (selectedFilename.ToLower().Contains("prototype"))
            {
                MainWindow.PrototypeAppSys = true;
            }
            MainWindow.ECLDataModel.ReadXml(strReader);


            // With no system file selected the method stops after the report is read, with no
            // match check, localisation, device info or device load.
            if (systemListbox.SelectedIndex < 0)
                return;

            selectedFilename = systemListbox.SelectedValue.ToString();
            strReader = new StringReader(DranoLix.ModbusCom.ModbusDevice.MakePNUFileReadable(AppDomain.CurrentDomain.BaseDirectory + "\\SystemFiles\\" + selectedFilename + ".xml"));
            MainWindow.ECLDataModel.ReadXml(strReader);
            if (selectedFilename.ToLower().Contains("prototype"))
            {
                MainWindow.PrototypeAppSys = true;
            }

            // Both lists have a selection at this point, as checkModelMatch requires.
            checkModelMatch();

            //Assemble description information to load:
            foreach (var g in MainWindow.ECLDataModel.Group)
            {
                // Every group number and PNU must parse as an int here, or int.Parse throws out of
                // LoadFiles; the cast to ushort keeps the low 16 bits. The current text is passed
                // as the fallback.
                int groupNumber = int.Parse(g._GroupNo_);
                g.Name = Languages.Instance.getGroup_text((ushort)groupNumber, g.Name);
            }

            foreach (var pnu in MainWindow.ECLDataModel.Param)
            {
                // Text and description are each looked up by PNU, with the file's own value as the
                // fallback.
                pnu.Param_Text = Languages.Instance.getPNU_text((ushort)int.Parse(pnu.PNU), pnu.Param_Text);
                pnu.Descrip = Languages.Instance.getPNU_description((ushort)int.Parse(pnu.PNU), pnu.Descrip);
            }

            // E.g. type "T", app "A", system "1_2" and build "3" give "T A\r\nV1.2 (3)";
            // underscores in the system version become dots.
            string devInfoStr = MainWindow.Device.DeviceTypeInfo + " " + MainWindow.Device.DeviceAppInfo +
  "\r\nV" + MainWindow.Device.DeviceSysInfo.Replace("_",".") + " (" + MainWindow.Device.DeviceBuildNum + ")";
            // Stored before the template is expanded, because descriptionKeywordReplace reads it
            // for <deviceinfo>.
            MainWindow.DeviceInfoDescription = devInfoStr;

            // Same DescriptionTemplate value that the Settings page edits and saves;
            // "<deviceinfo><br><modify>" is passed as the default here.
            string template = MainWindow.GetRegistryKey("DescriptionTemplate", "<deviceinfo><br><modify>");
            string info = devInfoStr;
            // Expands the keywords in place; the empty start and end strings add nothing.
            SelectReport.descriptionKeywordReplace(ref template, "", "");
            info = template;

            // A DeviceInfo row is added carrying the expanded description and the device's info
            // strings.
            MainWindow.ECLDataModel.DeviceInfo.AddDeviceInfoRow("", info, MainWindow.Device.DeviceInfo, MainWindow.Device.DeviceAppInfo, "false", "false");
            //BEFORE LOAD
            MainWindow.Device.LoadFromModel(MainWindow.ECLDataModel, false, false);
            //AFTER LOAD
            // The files just matched by checkModelMatch count too, since callers set the flag
            // only after this load.
            if (MainWindow.ImperfectModelMactch || !IsLoadMatchPerfect())
            {
                MainWindow.ECLDataModel.DeviceInfo[0].ImperfectModelMatch = bool.TrueString;
            }
            if (MainWindow.UnknownModelMatch)
            {
                // Written only when the flag is true, so the stored string is "True", as
                // bool.TrueString is above.
                MainWindow.ECLDataModel.DeviceInfo[0].UnknownModelMatch = MainWindow.UnknownModelMatch.ToString();
            }


            if (MainWindow.ProductionMode)
            {
                // Production mode adds one ProductionInfo row with all 14 fields empty.
                MainWindow.ECLDataModel.ProductionInfo.AddProductionInfoRow("", "", "", "", "", "", "", "", "", "", "", "", "", "");
            }


            // Both SelectedValue reads are non-null here, since both early returns have been
            // passed.
            Trace.Instance.AddTraceLine("LoadFiles " + fileListbox.SelectedValue.ToString() + " " + systemListbox.SelectedValue.ToString(), TraceLevel.NORMAL);

            //
            // There can be multiple Groups which have the same GroupNo (and Name)
            // In this case, we want to "merge" their parameters into one of the groups.
            // This is applied if Group's have the same Name and are from the same GroupNo
            //
            for (int g1Index = 0; g1Index < MainWindow.ECLDataModel.Group.Count; g1Index++)
            {
                var group1 = MainWindow.ECLDataModel.Group[g1Index];
                for (int g2Index = g1Index + 1; g2Index < MainWindow.ECLDataModel.Group.Count; g2Index++)
                {
                    var group2 = MainWindow.ECLDataModel.Group[g2Index];
                    if ((group1._GroupNo_ == group2._GroupNo_) && (group1.Name == group2.Name))
                    {
                        foreach (var par in MainWindow.ECLDataModel.Param)
                        {
                            // A parameter moves only when both its Group_Id and its GroupRow point
                            // at group2. The group left empty is removed later by the empty-group
                            // pass.
                            if ((par.Group_Id == group2.Group_Id) && (par.GroupRow == group2))
                            {
                                par.Group_Id = group1.Group_Id;
                                par.GroupRow = group1;
                            }
                        }
                        group2.GetParamRows();
                    }
                }
            }

            // Each parameter has its own try, and any exception (an unparsable PNU, a failed
            // device read) is swallowed, leaving that parameter as it was.
            foreach (var par in MainWindow.ECLDataModel.Param)
            {
                try
                {
                    if (par.PNU != "")
                    {
                        ushort pnu = (ushort)int.Parse(par.PNU);
                        if (pnu >= 6000 && pnu < 6250)
                        {
                            // PNUs 6000–6249 form five blocks of 50, and the first four of each
                            // block get texts 28206–28209. E.g. 6103: 103 % 50 = 3, so text 28209;
                            // 6104 gives 4 and keeps its text.
                            ushort rpmindex = (ushort)((pnu - 6000) % 50);
                            if (rpmindex == 0)
                            {
                                par.Param_Text = Languages.Instance.getPNU_text(28206, par.Param_Text);
                            }
                            if (rpmindex == 1)
                            {
                                par.Param_Text = Languages.Instance.getPNU_text(28207, par.Param_Text);
                            }
                            if (rpmindex == 2)
                            {
                                par.Param_Text = Languages.Instance.getPNU_text(28208, par.Param_Text);
                            }
                            if (rpmindex == 3)
                            {
                                par.Param_Text = Languages.Instance.getPNU_text(28209, par.Param_Text);
                            }
                        }
                        // Fixed units: 10215 and 10218 are percent, and the rest of 10201–10206
                        // and 10213–10218 are °C.
                        if (pnu >= 10201 && pnu <= 10206 || pnu >= 10213 && pnu <= 10218)
                        {
                            if (pnu == 10215 || pnu == 10218)
                            {
                                par.Unit = "%";
                            }
                            else
                            {
                                par.Unit = "°C";
                            }
                        }
                        else if (pnu >= 10207 && pnu <= 10212 || pnu >= 10219 && pnu <= 10224)
                        {
                            // 10207–10212 map to offsets 0–5 and 10219–10224 to offsets 6–11; the
                            // unit comes from the device's current value of PNU 4100 + offset.
                            // E.g. 10220 gives offset 7 and reads PNU 4107.
                            int offs = 0;
                            if (pnu >= 10207 && pnu <= 10212)
                            {
                                offs = pnu - 10207;
                            }
                            else if (pnu >= 10219 && pnu <= 10224)
                            {
                                offs = pnu - 10219 + 6;
                            }
                            int pnu4100 = 4100 + offs;
                            // A live read from the connected device during the load; only the
                            // first returned value is used.
                            ushort[] funcSetting =
                                MainWindow.Device.ReadSinglePNU(pnu4100);
                            // 1 gives °C, 2 gives V, 3–5 set Scale to "1" and keep the unit, 6
                            // gives Hz; any other value leaves the parameter unchanged.
                            if (funcSetting[0] == 1)
                            {
                                par.Unit = "°C";
                            }
                            else if (funcSetting[0] == 2)
                            {
                                par.Unit = "V";
                            }
                            else if (funcSetting[0] >= 3 && funcSetting[0] <= 5)
                            {
                                par.Scale = "1";
                            }
                            else if (funcSetting[0] == 6)
                            {
                                par.Unit = "Hz";
                            }
                        }
                    }
                }
                catch { }
            }

            //Remove features not existing on this ECL:
            if (!MainWindow.Device.DeviceAppInfo.Contains("A302"))
            {
                // One try covers the whole loop, so an exception ends the pruning for the rows not
                // yet visited.
                try
                {
                    // Rows are walked from the end so that a removal never shifts a row still to
                    // be visited.
                    for (int i = MainWindow.ECLDataModel.Param.Count - 1; i >= 0; i--)
                    {
                        var par = MainWindow.ECLDataModel.Param[i];
                        if (par.PNU != "")
                        {
                            ushort pnu = (ushort)int.Parse(par.PNU);
                            if (4440 <= pnu && pnu <= 4463)
                            {
                                MainWindow.ECLDataModel.Param.RemoveParamRow(par);
                            }
                        }
                    }
                }
                catch(Exception)
                {
                }
            }
            
            // Exact type strings only. The unit pass above has already read PNUs 4100–4111 from
            // the device before these rows go.
            if (MainWindow.Device.DeviceTypeInfo == "ECL210" || MainWindow.Device.DeviceTypeInfo == "ECL296")
            {
                try
                {
                    for (int i = MainWindow.ECLDataModel.Param.Count - 1; i >= 0; i--)
                    {
                        var par = MainWindow.ECLDataModel.Param[i];
                        if (par.PNU != "")
                        {
                            ushort pnu = (ushort)int.Parse(par.PNU);
                            if ((4102 <= pnu && pnu <= 4111) || (4122 <= pnu && pnu <= 4131))
                            {
                                Trace.Instance.AddTraceLine("Removed parameter: " + par.PNU, TraceLevel.NORMAL);
                                MainWindow.ECLDataModel.Param.RemoveParamRow(par);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                    Trace.Instance.AddTraceLine("Caught exception when trying to remove ECL 310 parameters if ECL is an ECL 210/296: " + msg, TraceLevel.NORMAL);
                }
            }

            try
            {
                // Runs after the merge and the removals, so groups emptied by any of them are
                // dropped here too; it walks backwards for the same reason as above.
                for (int i = MainWindow.ECLDataModel.Group.Count - 1; i >= 0; i--)
                {
                    var group = MainWindow.ECLDataModel.Group[i];
                    int num = group.GetParamRows().Count();
                    if (num == 0)// PNU list empty
                    {
                        Trace.Instance.AddTraceLine("Removed empty group: " + group.Name, TraceLevel.NORMAL);
                        MainWindow.ECLDataModel.Group.RemoveGroupRow(group);
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                Trace.Instance.AddTraceLine("Caught exception when trying to remove empty groups without parameters: " + msg, TraceLevel.NORMAL);
            }           
            


            try
            {
                for(int i = MainWindow.ECLDataModel.Group.Count -1; i >= 0; i--)
                {
                    var group = MainWindow.ECLDataModel.Group[i];
                    int num = group.GetParamRows().Count();
                    // A group left with exactly one parameter is removed when that parameter's PNU
                    // is in 4211–4216.
                    if (num == 1)// single PNU in list
                    {
                        foreach(var par in group.GetParamRows())
                        {                            
                            // There is no empty-PNU check here; if int.Parse throws, the catch
                            // ends this pass.
                            int pnu = int.Parse(par.PNU);
                            if(pnu >= 4211 && pnu <= 4216)
                            {
                                Trace.Instance.AddTraceLine("Removed group with only 1 entry: " + group.Name, TraceLevel.NORMAL);
                                MainWindow.ECLDataModel.Group.RemoveGroupRow(group);
                            }
                        }                        
                    }
                }
            }
            catch (Exception ex)
            {
                string msg = ex.Message;
                Trace.Instance.AddTraceLine("Caught exception when trying to remove empty groups without parameters: " + msg, TraceLevel.NORMAL);
            }


        }

        public static void descriptionKeywordReplace(ref string descString, string ensureStartsWith, string ensureEndsWith)
        {
            // Null or empty input becomes "". Otherwise every occurrence of each keyword is
            // replaced: <br> by CRLF, <tab> by a tab, <date> by the local date and time in the
            // current culture's format, <deviceinfo> by MainWindow.DeviceInfoDescription and
            // <modify> by a localised text with "(modify description)" as the fallback. E.g.
            // "<deviceinfo><br><modify>" gives "T A\r\nV1.2 (3)\r\n(modify description)".
            if (descString != null && descString.Length > 0)
            {
                string dt = DateTime.Now.ToString();
                descString = descString.Replace("<br>", "\r\n");
                descString = descString.Replace("<tab>", "\t");
                descString = descString.Replace("<date>", dt);
                descString = descString.Replace("<deviceinfo>", MainWindow.DeviceInfoDescription);
                descString = descString.Replace("<modify>", Languages.Instance.getTool_textEx("gt_modify_description", "(modify description)"));
                // The prefix and suffix are added only when missing. An empty string always counts
                // as present, so "" arguments add nothing.
                if (!descString.StartsWith(ensureStartsWith))
                {
                    descString = ensureStartsWith + descString;
                }
                if (!descString.EndsWith(ensureEndsWith))
                {
                    descString = descString + ensureEndsWith;
                }
            }
            else
            {
                descString = "";
            }
        }

        public bool IsSearchable()
        {
            return true;
        }

        public void Search(string searchstr)
        {
            // Case-insensitive match on any part of the name, and an empty string keeps every
            // name. Only the report list is filtered, and Where is evaluated lazily over files
            // when the list box enumerates it.
            fileListbox.ItemsSource =
                files.Where(n => n.ToLower().Contains(searchstr.ToLower()));
        }

        /// <summary>
        /// Called, before an actual ECL load is attempted. The LoadECL functions returns true, if this 
        /// page takes responsibility of loading the configuration. The configuration then needs to be
        /// loaded into the Device object (MainWindow.Device)
        /// </summary>
        /// <returns>true, if loading configuration successful and device object already initialized.</returns>
        public bool LoadECL()
        {
            // Loads explicitly because fileListbox_SelectionChanged loads only for a visible page.
            // Always returns false, even after loading.
            AutoSelectReport();
            LoadFiles();
            return false;
        }

        public bool IsLoadMatchPerfect()
        {            
            
            // Both flags are needed. Each call also writes a trace line.
            if (found_app > 0 && found_sys > 0)
            {
                Trace.Instance.AddTraceLine("MatchPerfect", TraceLevel.NORMAL);
                return true;
            }
            else
            {
                Trace.Instance.AddTraceLine("Imperfect Match!", TraceLevel.NORMAL);
                return false;
            }
        }


        public void UserControl_PreviewKeyUp(object sender, KeyEventArgs e)
        {

        }
    }
}
