// Stand-in for the field devices (a device can't be had here), plain and small:
//   Device plc PORT REGISTERS...        a PLC: Modbus TCP server on 127.0.0.1:PORT, functions 03 and 06
//   Device dtu HOST:PORT REGISTERS...   a GPRS DTU: connects to the collector and answers RTU function 03
// A register is set as START=VALUE: a value with a decimal point is a float over two registers, high
// word first (400=20.5), else one word (18=600); SLAVE:START=VALUE sets it for that slave only. Registers
// not set read 0. Each request answered and each write taken is printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Modbus.Utility;

namespace Device
{
    class Program
    {
        /// <summary>Registers by slave address; slave 0 holds those set for every slave.</summary>
        private static readonly Dictionary<int, Dictionary<int, ushort>> Registers = new Dictionary<int, Dictionary<int, ushort>>();

        static void Main(string[] args)
        {
            if (args.Length < 2 || (args[0] != "plc" && args[0] != "dtu"))
            {
                Console.Error.WriteLine("usage: Device plc PORT [SLAVE:]START=VALUE...  |  Device dtu HOST:PORT [SLAVE:]START=VALUE...");
                Environment.Exit(2);
            }
            for (int i = 2; i < args.Length; i++)
                SetRegister(args[i]);
            if (args[0] == "plc")
                ServePlc(int.Parse(args[1]));
            else
                RunDtu(args[1]);
        }

        private static void SetRegister(string setting)
        {
            string[] sides = setting.Split('=');
            string[] where = sides[0].Split(':');
            int slave = where.Length > 1 ? int.Parse(where[0]) : 0;
            int start = int.Parse(where[where.Length - 1]);
            if (!Registers.ContainsKey(slave))
                Registers[slave] = new Dictionary<int, ushort>();
            if (sides[1].Contains("."))
            {
                uint bits = BitConverter.ToUInt32(BitConverter.GetBytes(float.Parse(sides[1], CultureInfo.InvariantCulture)), 0);
                Registers[slave][start] = (ushort)(bits >> 16);
                Registers[slave][start + 1] = (ushort)bits;
            }
            else
                Registers[slave][start] = ushort.Parse(sides[1]);
        }

        private static ushort Read(int slave, int address)
        {
            ushort value;
            lock (Registers)
            {
                if (Registers.ContainsKey(slave) && Registers[slave].TryGetValue(address, out value))
                    return value;
                return Registers.ContainsKey(0) && Registers[0].TryGetValue(address, out value) ? value : (ushort)0;
            }
        }

        /// <summary>Function 03's reply data: byte count, then the registers high byte first.</summary>
        private static byte[] ReadReply(int slave, int start, int count)
        {
            byte[] data = new byte[1 + 2 * count];
            data[0] = (byte)(2 * count);
            for (int k = 0; k < count; k++)
            {
                ushort value = Read(slave, start + k);
                data[1 + 2 * k] = (byte)(value >> 8);
                data[2 + 2 * k] = (byte)value;
            }
            return data;
        }

        private static void ServePlc(int port)
        {
            // It listens only on the loopback address. Unlike a PLC on the network, only a
            // collector on the same machine can reach it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("PLC listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => ServeConnection(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>Modbus TCP: a 7-byte MBAP header, then the PDU; the reply keeps the transaction id.</summary>
        private static void ServeConnection(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte[] header = ReadExactly(stream, 7);
                        byte[] pdu = ReadExactly(stream, (header[4] << 8 | header[5]) - 1);
                        int address = pdu[1] << 8 | pdu[2];
                        int word = pdu[3] << 8 | pdu[4];
                        byte[] reply;
                        // Function 03 is answered for any count here. The Modbus standard limits
                        // the count to 1 to 125 and has a device answer exception 03 outside that
                        // range.
                        if (pdu[0] == 3)
                        {
                            byte[] data = ReadReply(header[6], address, word);
                            reply = new byte[1 + data.Length];
                            reply[0] = 3;
                            data.CopyTo(reply, 1);
                            Console.WriteLine("PLC read {0} registers from {1}", word, address);
                        }
                        else if (pdu[0] == 6)
                        {
                            lock (Registers)
                            {
                                if (!Registers.ContainsKey(0))
                                    Registers[0] = new Dictionary<int, ushort>();
                                // Writes ignore the unit id and go into slave 0's table, where a
                                // real device changes only its own register. A register set for
                                // one slave with SLAVE:START keeps its value when that slave is
                                // read.
                                Registers[0][address] = (ushort)word;
                            }
                            reply = pdu;
                            Console.WriteLine("PLC write {0} = {1}", address, word);
                        }
                        else
                            reply = new byte[] { (byte)(pdu[0] | 0x80), 1 };
                        byte[] frame = new byte[7 + reply.Length];
                        Array.Copy(header, frame, 4);
                        frame[4] = (byte)((reply.Length + 1) >> 8);
                        frame[5] = (byte)(reply.Length + 1);
                        frame[6] = header[6];
                        reply.CopyTo(frame, 7);
                        stream.Write(frame, 0, frame.Length);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>Connects to the collector and answers each 8-byte RTU request; reconnects when dropped.</summary>
        private static void RunDtu(string hostPort)
        {
            string[] parts = hostPort.Split(':');
            while (true)
            {
                try
                {
                    using (TcpClient client = new TcpClient(parts[0], int.Parse(parts[1])))
                    using (NetworkStream stream = client.GetStream())
                    {
                        Console.WriteLine("DTU connected to " + hostPort);
                        while (true)
                        {
                            byte[] request = ReadExactly(stream, 8);
                            byte[] crc = ModbusUtility.CalculateCrc(new[] { request[0], request[1], request[2], request[3], request[4], request[5] });
                            // A function other than 03 gets no reply here, where a Modbus slave
                            // answers exception 01. A frame with a bad CRC also gets no reply, as
                            // on a real serial line.
                            if (request[1] != 3 || crc[0] != request[6] || crc[1] != request[7])
                            {
                                Console.WriteLine("DTU ignored a frame: " + BitConverter.ToString(request));
                                continue;
                            }
                            int start = request[2] << 8 | request[3];
                            int count = request[4] << 8 | request[5];
                            byte[] data = ReadReply(request[0], start, count);
                            byte[] reply = new byte[2 + data.Length + 2];
                            reply[0] = request[0];
                            reply[1] = 3;
                            data.CopyTo(reply, 2);
                            byte[] body = new byte[reply.Length - 2];
                            Array.Copy(reply, body, body.Length);
                            ModbusUtility.CalculateCrc(body).CopyTo(reply, reply.Length - 2);
                            stream.Write(reply, 0, reply.Length);
                            Console.WriteLine("DTU slave {0} read {1} registers from {2}", request[0], count, start);
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is SocketException)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new IOException("connection closed");
                read += n;
            }
            return buffer;
        }
    }
}
