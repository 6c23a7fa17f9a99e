using System;
using System.Collections.Generic;
using System.Management;
using System.Text.RegularExpressions;

namespace DalriNor
{
    /// <summary>
    /// A serial port with the description Windows shows for it.
    /// </summary>
    public class COMPortInfo
    {
        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Lists the plug-and-play devices whose caption holds "(COMn)": Name is "COMn" and
        /// Description the caption.
        /// </summary>
        public static List<COMPortInfo> GetCOMPortsInfo()
        {
            List<COMPortInfo> ports = new List<COMPortInfo>();
            ConnectionOptions options = ProcessConnection.ProcessConnectionOptions();
            ManagementScope scope = ProcessConnection.ConnectionScope(Environment.MachineName, options, @"\root\CIMV2");
            ObjectQuery query = new ObjectQuery("SELECT Caption FROM Win32_PnPEntity WHERE Caption LIKE '%(COM%'");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
            {
                foreach (ManagementObject device in searcher.Get())
                {
                    string caption = device["Caption"] as string;
                    Match port = Regex.Match(caption ?? "", @"\((COM\d+)\)");
                    if (port.Success)
                    {
                        ports.Add(new COMPortInfo { Name = port.Groups[1].Value, Description = caption });
                    }
                }
            }
            return ports;
        }
    }
}
