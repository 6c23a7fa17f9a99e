// Stand-in for the Modbus master library the program was built against (no package serves
// one): namespaces Modbus and Modbus.Device with only the members the library calls.
//
// Transports: Modbus TCP (MBAP header, transaction id checked, unit id = slave) and Modbus RTU
// (slave, PDU, CRC16 low byte first). One request at a time per master.
//
// Standard function codes: 0x03 read holding registers, 0x06 write single register, 0x14 read
// file record and 0x15 write file record (reference type 6; the ECL address is not sent).
// An exception response (function code | 0x80, code) throws SlaveException.
//
// ECL calls, on user-defined function codes; every length field is one byte and words are
// big-endian:
//   0x41 compressed read   request  n, n x PNU (PNUs are not shifted)
//                          response byte count, n x (value, error code; 0 = read)
//   0x42 ECL file read     request  ECL address, file, byte offset (4 bytes), count
//                          response byte count, data (at most count bytes; none at the end)
//   0x43 ECL file write    request  ECL address, file, byte offset (4 bytes), count
//                          no response: the request is sent once and nothing is awaited
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;

namespace Modbus
{
    public class SlaveException : Exception
    {
        public SlaveException(byte functionCode, byte slaveExceptionCode)
            : base("Slave exception " + slaveExceptionCode + " for function code " + functionCode)
        {
            SlaveExceptionCode = slaveExceptionCode;
        }

        public byte SlaveExceptionCode { get; private set; }
    }
}

namespace Modbus.Device
{
    public interface IModbusMaster : IDisposable
    {
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
        ushort[] ReadFileRegisters(byte slaveAddress, ushort record, ushort count, byte eclAddress, ushort fileNumber);
        void WriteFileRegisters(byte slaveAddress, ushort record, byte eclAddress, ushort fileNumber, ushort[] data);
        ushort[] ECL_CompressedRead_Registers(byte slaveAddress, ushort[] pnus, ref ushort[] errors);
        byte[] ECL_ReadFile_47_Registers(byte slaveAddress, uint address, ushort count, byte eclAddress, ushort fileNumber);
        void ECL_WriteFile_47_RegistersOnceNoResponse(byte slaveAddress, uint address, ushort count, byte eclAddress, ushort fileNumber);
    }

    /// <summary>
    /// The requests and their answers; the subclasses only move frames.
    /// </summary>
    public abstract class ModbusMaster : IModbusMaster
    {
        public const byte ReadHoldingRegistersCode = 0x03, WriteSingleRegisterCode = 0x06,
            ReadFileRecordCode = 0x14, WriteFileRecordCode = 0x15,
            CompressedReadCode = 0x41, EclFileReadCode = 0x42, EclFileWriteCode = 0x43;

        readonly object _lock = new object();

        /// <summary>Sends one PDU to the slave and returns the answering PDU, or null when none is awaited.</summary>
        protected abstract byte[] Transfer(byte slave, byte[] pdu, bool awaitResponse);

        public abstract void Dispose();

        byte[] Request(byte slave, bool awaitResponse, params byte[] pdu)
        {
            lock (_lock)
            {
                byte[] answer = Transfer(slave, pdu, awaitResponse);
                if (answer == null)
                    return null;
                if (answer[0] == (pdu[0] | 0x80))
                    throw new SlaveException(pdu[0], answer[1]);
                if (answer[0] != pdu[0])
                    throw new IOException("Response function code " + answer[0] + " does not match request " + pdu[0]);
                return answer;
            }
        }

        static byte Hi(int v) { return (byte)(v >> 8); }
        static byte Lo(int v) { return (byte)v; }

        static ushort[] Words(byte[] data, int offset, int count)
        {
            ushort[] words = new ushort[count];
            for (int i = 0; i < count; i++)
                words[i] = (ushort)((data[offset + 2 * i] << 8) | data[offset + 2 * i + 1]);
            return words;
        }

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] answer = Request(slaveAddress, true, ReadHoldingRegistersCode, Hi(startAddress), Lo(startAddress), Hi(numberOfPoints), Lo(numberOfPoints));
            return Words(answer, 2, answer[1] / 2);
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value)
        {
            Request(slaveAddress, true, WriteSingleRegisterCode, Hi(registerAddress), Lo(registerAddress), Hi(value), Lo(value));
        }

        public ushort[] ReadFileRegisters(byte slaveAddress, ushort record, ushort count, byte eclAddress, ushort fileNumber)
        {
            byte[] answer = Request(slaveAddress, true, ReadFileRecordCode, 7, 6, Hi(fileNumber), Lo(fileNumber), Hi(record), Lo(record), Hi(count), Lo(count));
            // answer: code, response length, sub-response length, reference type, data
            return Words(answer, 4, (answer[2] - 1) / 2);
        }

        public void WriteFileRegisters(byte slaveAddress, ushort record, byte eclAddress, ushort fileNumber, ushort[] data)
        {
            List<byte> pdu = new List<byte> { WriteFileRecordCode, (byte)(7 + 2 * data.Length), 6, Hi(fileNumber), Lo(fileNumber), Hi(record), Lo(record), Hi(data.Length), Lo(data.Length) };
            foreach (ushort word in data)
            {
                pdu.Add(Hi(word));
                pdu.Add(Lo(word));
            }
            Request(slaveAddress, true, pdu.ToArray());
        }

        public ushort[] ECL_CompressedRead_Registers(byte slaveAddress, ushort[] pnus, ref ushort[] errors)
        {
            List<byte> pdu = new List<byte> { CompressedReadCode, (byte)pnus.Length };
            foreach (ushort pnu in pnus)
            {
                pdu.Add(Hi(pnu));
                pdu.Add(Lo(pnu));
            }
            byte[] answer = Request(slaveAddress, true, pdu.ToArray());
            ushort[] pairs = Words(answer, 2, answer[1] / 2);
            ushort[] values = new ushort[pairs.Length / 2];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = pairs[2 * i];
                if (errors != null && i < errors.Length)
                    errors[i] = pairs[2 * i + 1];
            }
            return values;
        }

        static byte[] EclFilePdu(byte code, uint address, ushort count, byte eclAddress, ushort fileNumber)
        {
            return new byte[] { code, eclAddress, Hi(fileNumber), Lo(fileNumber), (byte)(address >> 24), (byte)(address >> 16), Hi((int)address), Lo((int)address), Hi(count), Lo(count) };
        }

        public byte[] ECL_ReadFile_47_Registers(byte slaveAddress, uint address, ushort count, byte eclAddress, ushort fileNumber)
        {
            byte[] answer = Request(slaveAddress, true, EclFilePdu(EclFileReadCode, address, count, eclAddress, fileNumber));
            byte[] data = new byte[answer[1]];
            Array.Copy(answer, 2, data, 0, data.Length);
            return data;
        }

        public void ECL_WriteFile_47_RegistersOnceNoResponse(byte slaveAddress, uint address, ushort count, byte eclAddress, ushort fileNumber)
        {
            Request(slaveAddress, false, EclFilePdu(EclFileWriteCode, address, count, eclAddress, fileNumber));
        }

        /// <summary>
        /// The PDU length of an answer once its first bytes are known: an exception has one byte,
        /// a single-register write echoes four, every other answer starts with its byte count.
        /// </summary>
        public static int AnswerLength(byte code, byte next)
        {
            if ((code & 0x80) != 0) return 2;
            if (code == WriteSingleRegisterCode) return 5;
            return 2 + next;
        }
    }

    public class ModbusIpMaster : ModbusMaster
    {
        TcpClient _client;
        ushort _transaction;

        public static ModbusIpMaster CreateIp(TcpClient tcpClient)
        {
            return new ModbusIpMaster { _client = tcpClient };
        }

        protected override byte[] Transfer(byte slave, byte[] pdu, bool awaitResponse)
        {
            NetworkStream stream = _client.GetStream();
            _transaction++;
            byte[] frame = new byte[7 + pdu.Length];
            frame[0] = (byte)(_transaction >> 8);
            frame[1] = (byte)_transaction;
            frame[4] = (byte)((pdu.Length + 1) >> 8);
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = slave;
            pdu.CopyTo(frame, 7);
            stream.Write(frame, 0, frame.Length);
            if (!awaitResponse)
                return null;
            while (true)
            {
                byte[] header = Transport.ReadExactly(stream, 7);
                byte[] answer = Transport.ReadExactly(stream, ((header[4] << 8) | header[5]) - 1);
                if (((header[0] << 8) | header[1]) == _transaction)
                    return answer;
            }
        }

        public override void Dispose()
        {
            _client.Close();
        }
    }

    public class ModbusSerialMaster : ModbusMaster
    {
        SerialPort _port;

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster { _port = serialPort };
        }

        protected override byte[] Transfer(byte slave, byte[] pdu, bool awaitResponse)
        {
            Stream stream = _port.BaseStream;
            byte[] frame = Transport.RtuFrame(slave, pdu);
            _port.DiscardInBuffer();
            stream.Write(frame, 0, frame.Length);
            if (!awaitResponse)
                return null;
            return Transport.RtuPdu(Transport.ReadRtuFrame(stream, AnswerLength));
        }

        public override void Dispose()
        {
            _port.Close();
        }
    }

    /// <summary>
    /// Frame helpers shared by the masters and by the controller stand-in.
    /// </summary>
    public static class Transport
    {
        public static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int n;
                try
                {
                    n = stream.Read(buffer, done, count - done);
                }
                catch (IOException e) when (e.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut)
                {
                    throw new TimeoutException("No answer in time", e);
                }
                if (n == 0)
                    throw new IOException("The connection was closed");
                done += n;
            }
            return buffer;
        }

        /// <summary>
        /// Reads one RTU frame: slave, function code and the next byte tell the PDU length
        /// (pduLength of code and next byte; 0 for an unknown code, which gives null).
        /// </summary>
        public static byte[] ReadRtuFrame(Stream stream, Func<byte, byte, int> pduLength)
        {
            byte[] start = ReadExactly(stream, 3);
            int length = pduLength(start[1], start[2]);
            if (length == 0)
                return null;
            byte[] frame = new byte[1 + length + 2];
            start.CopyTo(frame, 0);
            ReadExactly(stream, length).CopyTo(frame, start.Length);
            return frame;
        }

        public static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        public static byte[] RtuFrame(byte slave, byte[] pdu)
        {
            byte[] frame = new byte[pdu.Length + 3];
            frame[0] = slave;
            pdu.CopyTo(frame, 1);
            ushort crc = Crc16(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            return frame;
        }

        /// <summary>Checks the CRC of a whole RTU frame and returns its PDU.</summary>
        public static byte[] RtuPdu(byte[] frame)
        {
            ushort crc = Crc16(frame, frame.Length - 2);
            if (frame[frame.Length - 2] != (byte)crc || frame[frame.Length - 1] != (byte)(crc >> 8))
                throw new IOException("Checksums failed to match");
            byte[] pdu = new byte[frame.Length - 3];
            Array.Copy(frame, 1, pdu, 0, pdu.Length);
            return pdu;
        }
    }
}
