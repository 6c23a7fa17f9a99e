// Stand-in for the heating controller: serves EclController over Modbus TCP on 127.0.0.1, or
// over Modbus RTU on a serial device path (for example one end of a pty pair).
//   dotnet run --project stubs/EclDevice -- --port 5020
//   dotnet run --project stubs/EclDevice -- --serial /dev/pts/3 [--baud 38400] [--address 1]
//   --set PNU=VALUE (repeatable) replaces a register's start value, identity included.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Modbus.Device;

namespace EclDevice
{
    public class EclServer : IDisposable
    {
        public EclController Controller { get; private set; }
        public int Port { get; private set; }

        TcpListener listener;
        SerialPort serial;
        readonly List<TcpClient> clients = new List<TcpClient>();
        volatile bool stopped;

        /// <summary>Serves Modbus TCP on 127.0.0.1; port 0 takes a free port.</summary>
        public static EclServer StartTcp(EclController controller, int port)
        {
            EclServer server = new EclServer { Controller = controller };
            server.listener = new TcpListener(IPAddress.Loopback, port);
            server.listener.Start();
            server.Port = ((IPEndPoint)server.listener.LocalEndpoint).Port;
            Background(server.AcceptClients);
            return server;
        }

        /// <summary>Serves Modbus RTU on a serial device; it answers its address and 254.</summary>
        public static EclServer StartRtu(EclController controller, string path, int baudrate, byte address)
        {
            EclServer server = new EclServer { Controller = controller };
            server.serial = new SerialPort(path, baudrate, Parity.Even);
            server.serial.Open();
            Background(() => server.ServeRtu(address));
            return server;
        }

        static void Background(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }

        void AcceptClients()
        {
            while (!stopped)
            {
                try
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (clients)
                        clients.Add(client);
                    Background(() => ServeTcp(client));
                }
                catch (Exception) when (stopped)
                {
                }
            }
        }

        void ServeTcp(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                while (!stopped)
                {
                    byte[] header = Transport.ReadExactly(stream, 7);
                    byte[] pdu = Transport.ReadExactly(stream, ((header[4] << 8) | header[5]) - 1);
                    byte[] answer = Controller.Handle(pdu);
                    if (answer == null)
                        continue;
                    byte[] frame = new byte[7 + answer.Length];
                    Array.Copy(header, frame, 4);
                    frame[4] = (byte)((answer.Length + 1) >> 8);
                    frame[5] = (byte)(answer.Length + 1);
                    frame[6] = header[6];
                    answer.CopyTo(frame, 7);
                    stream.Write(frame, 0, frame.Length);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            client.Close();
        }

        void ServeRtu(byte address)
        {
            Stream stream = serial.BaseStream;
            while (!stopped)
            {
                try
                {
                    byte[] frame = Transport.ReadRtuFrame(stream, EclController.RequestLength);
                    if (frame == null)
                    {
                        serial.DiscardInBuffer();
                        continue;
                    }
                    byte[] pdu = Transport.RtuPdu(frame);
                    if (frame[0] != address && frame[0] != 254)
                        continue;
                    byte[] answer = Controller.Handle(pdu);
                    if (answer != null)
                    {
                        byte[] reply = Transport.RtuFrame(frame[0], answer);
                        stream.Write(reply, 0, reply.Length);
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (IOException)
                {
                    // a bad checksum or a closed port: the request is dropped
                    if (stopped)
                        return;
                }
                catch (Exception) when (stopped)
                {
                    return;
                }
            }
        }

        /// <summary>Stops serving and closes every connection, as a controller that is switched off.</summary>
        public void Dispose()
        {
            stopped = true;
            if (listener != null)
                listener.Stop();
            lock (clients)
                foreach (TcpClient client in clients)
                    client.Close();
            if (serial != null)
                serial.Close();
        }

        public static void Main(string[] args)
        {
            int port = 502, baudrate = 38400;
            byte address = 1;
            string path = null;
            Dictionary<int, int> settings = new Dictionary<int, int>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--serial": path = args[i + 1]; break;
                    case "--baud": baudrate = int.Parse(args[i + 1]); break;
                    case "--address": address = byte.Parse(args[i + 1]); break;
                    case "--set":
                        string[] pair = args[i + 1].Split('=');
                        settings[int.Parse(pair[0])] = int.Parse(pair[1]);
                        break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            EclController controller = new EclController(settings);
            using (EclServer server = path == null ? StartTcp(controller, port) : StartRtu(controller, path, baudrate, address))
            {
                Console.WriteLine(path == null
                    ? "Controller stand-in: Modbus TCP on 127.0.0.1:" + server.Port
                    : "Controller stand-in: Modbus RTU on " + path + ", address " + address);
                Console.WriteLine("Ctrl+C stops it.");
                ManualResetEvent stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
        }
    }
}
