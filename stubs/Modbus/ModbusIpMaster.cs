// Stand-in for NModbus4's Modbus TCP master (not served by any registry here): only the members the
// collector calls, doing real Modbus TCP over the TcpClient it is given.
using System;
using System.IO;
using System.Net.Sockets;
using Modbus.Data;

namespace Modbus.Device
{
    public class ModbusIpMaster
    {
        private const byte UnitId = 1;
        private readonly NetworkStream stream;
        private ushort transactionId;

        private ModbusIpMaster(TcpClient client)
        {
            stream = client.GetStream();
        }

        public static ModbusIpMaster CreateIp(TcpClient client)
        {
            return new ModbusIpMaster(client);
        }

        /// <summary>Function 03: reads count holding registers from start.</summary>
        public ushort[] ReadHoldingRegisters(ushort startAddress, ushort numberOfPoints)
        {
            byte[] reply = Request(3, startAddress, numberOfPoints);
            if (reply.Length < 2 || reply[1] != numberOfPoints * 2 || reply.Length < 2 + reply[1])
                throw new IOException("Modbus reply has " + (reply.Length - 2) + " data bytes, expected " + numberOfPoints * 2);
            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                registers[i] = (ushort)(reply[2 + 2 * i] << 8 | reply[3 + 2 * i]);
            return registers;
        }

        /// <summary>Function 06: writes one holding register; the device echoes the request.</summary>
        public void WriteSingleRegister(ushort registerAddress, ushort value)
        {
            Request(6, registerAddress, value);
        }

        /// <summary>
        /// Sends one PDU (function, two 16-bit words) behind an MBAP header and returns the reply's
        /// PDU. A reply with the function's high bit set is a Modbus exception and is thrown.
        /// </summary>
        private byte[] Request(byte function, ushort word1, ushort word2)
        {
            transactionId++;
            byte[] frame = { (byte)(transactionId >> 8), (byte)transactionId, 0, 0, 0, 6, UnitId,
                function, (byte)(word1 >> 8), (byte)word1, (byte)(word2 >> 8), (byte)word2 };
            stream.Write(frame, 0, frame.Length);

            byte[] header = ReadExactly(7);
            int length = header[4] << 8 | header[5];
            if ((header[0] << 8 | header[1]) != transactionId || length < 2)
                throw new IOException("Modbus reply does not answer transaction " + transactionId);
            byte[] pdu = ReadExactly(length - 1);
            if (pdu[0] == (function | 0x80))
                throw new SlaveException(function, pdu.Length > 1 ? pdu[1] : (byte)0);
            if (pdu[0] != function)
                throw new IOException("Modbus reply has function " + pdu[0] + ", expected " + function);
            return pdu;
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new IOException("Modbus connection closed by the device");
                read += n;
            }
            return buffer;
        }
    }
}

namespace Modbus.Data
{
    /// <summary>A Modbus exception reply from the device.</summary>
    public class SlaveException : Exception
    {
        public SlaveException(byte function, byte exceptionCode)
            : base("Modbus exception " + exceptionCode + " for function " + function)
        {
        }
    }
}

namespace Modbus.Utility
{
    public static class ModbusUtility
    {
        /// <summary>CRC-16/Modbus of the frame, low byte first, as RTU frames carry it.</summary>
        public static byte[] CalculateCrc(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
            }
            return new[] { (byte)crc, (byte)(crc >> 8) };
        }
    }
}
