/*
 * Declares an empty internal helper class in the Modbus communication namespace.
 */
namespace ECL.Communication.ModbusCom
{
    internal class ModbusHelper
    {
    }
}
