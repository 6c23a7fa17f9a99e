using System;
using System.Collections.Generic;
using DranoLix.ModbusCom;
using EclDevice;
using Xunit;

// Devices register in one static list (Project.Devices), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ECL.Tests
{
    /// <summary>
    /// A controller stand-in on a free port and a ModbusDevice connected to it as the Ethernet
    /// connect does (address 254, then DiscoverDevice).
    /// </summary>
    public class ControllerConnection : IDisposable
    {
        /// <summary>The application parameter file the program ships for the stand-in's identity.</summary>
        public const string ReportFile = "Reports/A266_1 V03.xml";

        public EclController Controller { get; private set; }
        public EclServer Server { get; private set; }
        public ModbusDevice Device { get; private set; }

        public ControllerConnection(IDictionary<int, int> settings = null)
        {
            Controller = new EclController(settings);
            Server = EclServer.StartTcp(Controller, 0);
            Device = new ModbusDevice();
            Device.CreateIpDevice("127.0.0.1", Server.Port);
            Device.CPUAddress = 254;
            Device.DiscoverDevice();
        }

        public void Dispose()
        {
            Device.CloseConnection();
            Server.Dispose();
        }
    }
}
