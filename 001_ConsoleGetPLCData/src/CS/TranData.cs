using System;
using System.Data;
using Modbus.Utility;

namespace ConsoleGetPLCData.CS
{
    /// <summary>
    /// Builds the Modbus RTU requests and decodes the devices' registers into the station tables.
    ///
    /// Encoding: a float is an IEEE-754 single over two consecutive registers, high word first
    /// (20.5 = 0x41A4 0x0000); a word is one unsigned register. In an RTU reply the data starts at
    /// offset 3: register k = buffer[3 + 2k] &lt;&lt; 8 | buffer[4 + 2k]. Values go into their
    /// string columns as float.ToString() / ushort.ToString(), and every decode of live values also
    /// sets RTIME to now (yyyy-MM-dd HH:mm:ss) and LinkStatu to "1".
    ///
    /// Meter type "0" (PLC), 20 registers a point (a batch reply holds point k from register 20k):
    ///   0 WD, 2 YL, 4 CY, 6 SSL, 8 JRL, 10 ZRL, 12 LJL, 14 BYL, 16 SYL (floats), 18 JRSJ, 19 ZRSJ (words).
    /// Parameters, 60 registers: 30 floats into the parameter table's first 30 columns, CH4, N2,
    ///   CO2, C2H6, C3H8, H2O, H2S, H2, "CO ", O2, i-C4H10, n-C4H10, i-C5H12, n-C5H12, n-C6H14,
    ///   n-C7H16, n-C8H18, n-C9H20, n-C10H22, He, Ar, bak, GJ, KJ, Gr, DLND, DSZS, BAK1, BAK2, BAK3.
    /// GPRS single meters, floats from the first data register:
    ///   "1" PG547 (16 from 0) and "5" WZFX (30 from 4): SSL, SSGKLL, LJL, WD, YL, SYL, BYL, CY;
    ///   "4" ultrasonic (15 from 511): SSL, SSGKLL, LJL, WD, YL, SYL, BYL, then the word at 14 is YBZT;
    ///   "2" and "6" 103 (22 from 7102 / 10100): SSL, LJL, WD, YL, CY, JRL, ZRL, BYL, SYL, JRSJ, ZRSJ.
    /// </summary>
    class TranData
    {
        private static readonly string[] PlcFloats = { "WD", "YL", "CY", "SSL", "JRL", "ZRL", "LJL", "BYL", "SYL" };
        private static readonly string[] PgFloats = { "SSL", "SSGKLL", "LJL", "WD", "YL", "SYL", "BYL", "CY" };
        private static readonly string[] CsbFloats = { "SSL", "SSGKLL", "LJL", "WD", "YL", "SYL", "BYL" };
        private static readonly string[] Floats103 = { "SSL", "LJL", "WD", "YL", "CY", "JRL", "ZRL", "BYL", "SYL", "JRSJ", "ZRSJ" };

        /// <summary>
        /// An 8-byte RTU request: address, function, start and count (high byte first), then the
        /// CRC-16/Modbus low byte first. (1, 3, 16, 4) gives 01 03 00 10 00 04 45 CC.
        /// </summary>
        public static byte[] Modbus_ReadData(int address, int function, int start, int count)
        {
            byte[] frame = { (byte)address, (byte)function, (byte)(start >> 8), (byte)start, (byte)(count >> 8), (byte)count };
            byte[] crc = ModbusUtility.CalculateCrc(frame);
            return new byte[] { frame[0], frame[1], frame[2], frame[3], frame[4], frame[5], crc[0], crc[1] };
        }

        /// <summary>
        /// Marks the point as not linked; its last values stay.
        /// </summary>
        public static void netError(DataRow row)
        {
            row["LinkStatu"] = "0";
        }

        /// <summary>
        /// Decodes a point's 20 live registers (meter type "0") into its row.
        /// </summary>
        public static DataRow GetDataTran_Net(DataRow row, ushort[] regs, string type)
        {
            SetFloats(row, PlcFloats, regs);
            row["JRSJ"] = regs[18].ToString();
            row["ZRSJ"] = regs[19].ToString();
            return Linked(row);
        }

        /// <summary>
        /// Decodes a point's 60 parameter registers into the first 30 columns of its parameter row.
        /// </summary>
        public static DataRow GetPLCPar_Net(DataRow parRow, ushort[] regs, string type)
        {
            for (int i = 0; i < 30; i++)
            {
                parRow[i] = ToFloat(regs, 2 * i).ToString();
            }
            return parRow;
        }

        /// <summary>
        /// Pulse meters: returns the working-condition flow, the float at the start of the block at
        /// 5000 + 80 id; cy is the float at the start of the block at 2600 + 30 id.
        /// </summary>
        public static string GetFlowGK(ushort[] gk, ushort[] prim, out string cy)
        {
            cy = ToFloat(prim, 0).ToString();
            return ToFloat(gk, 0).ToString();
        }

        /// <summary>
        /// "" for an empty value, "超下限" below clxx, "超上限" above clsx, else "正常"; an empty
        /// limit is not checked. Text that is not a number throws.
        /// </summary>
        public static string GetCxFlag(string value, string clxx, string clsx)
        {
            if (value == "")
                return "";
            float v = float.Parse(value);
            if (clxx != "" && v < float.Parse(clxx))
                return "超下限";
            if (clsx != "" && v > float.Parse(clsx))
                return "超上限";
            return "正常";
        }

        /// <summary>
        /// The same check against the differential-pressure transmitter's range, 0 to 100 kPa.
        /// </summary>
        public static string GetCxFlag(string cy)
        {
            return GetCxFlag(cy, "0", "100");
        }

        /// <summary>
        /// Decodes a meter type "0" batch reply: rows[k] from the 20 registers at 20k.
        /// </summary>
        public static DataRow[] GetDataTran_GPRS(DataRow[] rows, byte[] buffer, string type)
        {
            for (int k = 0; k < rows.Length; k++)
            {
                GetDataTran_Net(rows[k], ToRegisters(buffer, 20 * k, 20), type);
            }
            return rows;
        }

        /// <summary>
        /// Decodes a single GPRS meter's reply by its meter type; other types leave the row as it is.
        /// </summary>
        public static DataRow GetDataTran_GPRS(DataRow row, byte[] buffer, string type)
        {
            switch (type)
            {
                case "1":
                case "5":
                    SetFloats(row, PgFloats, ToRegisters(buffer, 0, 16));
                    break;
                case "4":
                    ushort[] regs = ToRegisters(buffer, 0, 15);
                    SetFloats(row, CsbFloats, regs);
                    row["YBZT"] = regs[14].ToString();
                    break;
                case "2":
                case "6":
                    SetFloats(row, Floats103, ToRegisters(buffer, 0, 22));
                    break;
                default:
                    return row;
            }
            return Linked(row);
        }

        private static void SetFloats(DataRow row, string[] columns, ushort[] regs)
        {
            for (int i = 0; i < columns.Length; i++)
            {
                row[columns[i]] = ToFloat(regs, 2 * i).ToString();
            }
        }

        private static DataRow Linked(DataRow row)
        {
            row["RTIME"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            row["LinkStatu"] = "1";
            return row;
        }

        private static float ToFloat(ushort[] regs, int index)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes(regs[index] << 16 | regs[index + 1]), 0);
        }

        private static ushort[] ToRegisters(byte[] buffer, int first, int count)
        {
            ushort[] regs = new ushort[count];
            for (int k = 0; k < count; k++)
            {
                regs[k] = (ushort)(buffer[3 + 2 * (first + k)] << 8 | buffer[4 + 2 * (first + k)]);
            }
            return regs;
        }
    }
}
