/*
 * Holds one shared LogService instance, created eagerly in a static field.
 */
using ECL.Communication.ModbusCom;
using ECL.Communication.RawLogConverter;
using System.Xml.Serialization;

namespace DranoLix
{
    internal class LogService
    {
        public static LogService logService = new LogService();
    }
}
