/*
 * Keeps one static, initially empty list of Modbus serial masters for the process.
 */
using System.Collections.Generic;
using Modbus.Device;

namespace DranoLix.ModbusCom
{
    internal class ChannelManager
    {
        private static List<ModbusSerialMaster> SerialMasters = new List<ModbusSerialMaster>();
    }
}
