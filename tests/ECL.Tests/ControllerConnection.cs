using System;
using System.IO;
using DranoLix.ModbusCom;
using EclDevice;

namespace ECL.Tests
{
    /// <summary>
    /// A controller stand-in on a free port and a ModbusDevice connected to it as the Ethernet
    /// connect does (address 254, then DiscoverDevice).
    /// </summary>
    public class ControllerConnection : IDisposable
    {
        public const string ParameterXml =
            "<ECL_configuration><Device_App>" +
            "<Group _GroupNo_=\"1\">Heating" +
            "<Param PNU=\"11011\" Type=\"I16\" Scale=\"10\" Unit=\"C\" Writable=\"TRUE\">Comfort temperature</Param>" +
            "<Param PNU=\"10300\" Type=\"UI32\" Scale=\"10\" Unit=\"kWh\" Writable=\"FALSE\">Heat energy</Param>" +
            "<Param PNU=\"10302\" Type=\"I32\" Scale=\"100\" Unit=\"K\" Writable=\"TRUE\">Flow offset</Param>" +
            "<Param PNU=\"11201\" Type=\"I16\" Scale=\"10\" Unit=\"C\" Writable=\"FALSE\">Flow temperature</Param>" +
            "</Group></Device_App>" +
            "<DeviceInfo><Customer/><Description>d</Description><DeviceInfo>ECL310 v3_18 r8400</DeviceInfo><AppInfo>A266_1 V03</AppInfo></DeviceInfo>" +
            "</ECL_configuration>";

        public EclController Controller { get; private set; }
        public EclServer Server { get; private set; }
        public ModbusDevice Device { get; private set; }

        public ControllerConnection(System.Collections.Generic.IDictionary<int, int> settings = null)
        {
            Controller = new EclController(settings);
            Server = EclServer.StartTcp(Controller, 0);
            Device = new ModbusDevice();
            Device.CreateIpDevice("127.0.0.1", Server.Port);
            Device.CPUAddress = 254;
            Device.DiscoverDevice();
        }

        /// <summary>Writes the parameter file to a temporary path and returns the path.</summary>
        public static string WriteParameterFile()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(path, ParameterXml);
            return path;
        }

        public void Dispose()
        {
            Device.CloseConnection();
            Server.Dispose();
        }
    }
}
