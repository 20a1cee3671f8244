/*
 * Tests TranData's Modbus request builder and the decoders that turn register blocks into string
 * column values on DataRows. The helpers build the inputs. LiveRow gives a blank row with the
 * live-data columns, and Regs packs floats as two registers, high word first, or ints as one
 * register. Reply wraps registers in a reply frame, and PlcPoint builds one point's 20-register
 * block. The tests cover single network blocks, parameter blocks, batch replies split per point,
 * layouts chosen by meter type, pulse flow, over-limit flags and clearing the link flag.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ConsoleGetPLCData.CS;
using Xunit;

namespace ConsoleGetPLCData.Tests
{
    /// <summary>The register decoder against the register layout in TranData's comments.</summary>
    public class TranDataTests
    {
        /// <summary>
        /// All columns are typed string, so decoded values are compared as text and unset ones read
        /// as DBNull.
        /// </summary>
        private static readonly string[] LiveColumns = { "ID", "RTIME", "JLD_NAME", "WD", "YL", "CY", "SSL", "JRL", "ZRL", "LJL", "BYL", "SYL", "JRSJ", "ZRSJ", "YBZT", "SSGKLL", "JLD_ID", "LinkStatu" };

        private static DataRow LiveRow()
        {
            DataTable table = new DataTable();
            foreach (string name in LiveColumns)
                table.Columns.Add(name, typeof(string));
            // The row is never added to its table, which is enough for the decoders to set and
            // read columns.
            return table.NewRow();
        }

        /// <summary>Registers of the given floats, high word first, or of a word where an int is given.</summary>
        private static ushort[] Regs(params object[] values)
        {
            List<ushort> regs = new List<ushort>();
            foreach (object v in values)
            {
                // Only a boxed int takes this branch. Floats must be passed as float, since
                // unboxing a double as float throws InvalidCastException.
                if (v is int)
                {
                    regs.Add((ushort)(int)v);
                    continue;
                }
                // Reinterprets the float's bits. 20.5f is 0x41A40000, which gives the registers
                // 0x41A4 and 0x0000, as checked below.
                uint bits = BitConverter.ToUInt32(BitConverter.GetBytes((float)v), 0);
                regs.Add((ushort)(bits >> 16));
                regs.Add((ushort)bits);
            }
            return regs.ToArray();
        }

        /// <summary>An RTU reply from slave 1, function 3, carrying the registers (no CRC needed).</summary>
        private static byte[] Reply(ushort[] regs)
        {
            // Bytes past the registers stay zero, and no CRC is written after them.
            byte[] buffer = new byte[1024];
            buffer[0] = 1;
            buffer[1] = 3;
            // The byte count is two per register. Two PlcPoint blocks give 40 registers, so the
            // count is 80.
            buffer[2] = (byte)(regs.Length * 2);
            for (int k = 0; k < regs.Length; k++)
            {
                // Each register goes in big-endian, starting after the three header bytes.
                buffer[3 + 2 * k] = (byte)(regs[k] >> 8);
                buffer[4 + 2 * k] = (byte)regs[k];
            }
            return buffer;
        }

        private static ushort[] PlcPoint(float first)
        {
            // Nine rising floats plus the words 600 and 1440 make 9×2+2 = 20 registers per point.
            return Regs(first, first + 1, first + 2, first + 3, first + 4, first + 5, first + 6, first + 7, first + 8, 600, 1440);
        }

        [Fact]
        public void RequestFrameCarriesCrcLowByteFirst()
        {
            // Slave 1, function 3, start 16 as 0x00 0x10 and count 4 as 0x00 0x04, followed by the
            // CRC with its low byte first.
            Assert.Equal(new byte[] { 0x01, 0x03, 0x00, 0x10, 0x00, 0x04, 0x45, 0xCC }, TranData.Modbus_ReadData(1, 3, 16, 4));
            // Only the six header bytes are compared here: 7102 is 0x1BBE and 22 is 0x0016.
            Assert.Equal(new byte[] { 0x02, 0x03, 0x1B, 0xBE, 0x00, 0x16 }, new ArraySegment<byte>(TranData.Modbus_ReadData(2, 3, 7102, 22), 0, 6));
        }

        [Fact]
        public void PlcBlockFillsTheLiveColumnsAndMarksTheLink()
        {
            DataRow row = LiveRow();
            Assert.Equal(Regs(20.5f), new ushort[] { 0x41A4, 0x0000 });

            DataRow result = TranData.GetDataTran_Net(row, PlcPoint(20.5f), "0");

            // The nine floats fill WD through SYL in order, the two words fill JRSJ and ZRSJ, and
            // each value is written as short text such as "20.5".
            Assert.Equal(new object[] { "20.5", "21.5", "22.5", "23.5", "24.5", "25.5", "26.5", "27.5", "28.5", "600", "1440" },
                new[] { result["WD"], result["YL"], result["CY"], result["SSL"], result["JRL"], result["ZRL"], result["LJL"], result["BYL"], result["SYL"], result["JRSJ"], result["ZRSJ"] });
            Assert.Equal("1", result["LinkStatu"]);
            // RTIME must hold the current time in the "yyyy-MM-dd HH:mm:ss" format.
            Assert.True(DateTime.Now - DateTime.ParseExact((string)result["RTIME"], "yyyy-MM-dd HH:mm:ss", null) < TimeSpan.FromMinutes(1));
        }

        [Fact]
        public void ParameterBlockFillsTheFirstThirtyColumnsOnly()
        {
            DataTable table = new DataTable();
            // There are 32 columns, and the first 30 receive floats. "CO " keeps its trailing
            // space, because the decoder's column names must match exactly.
            foreach (string name in new[] { "CH4", "N2", "CO2", "C2H6", "C3H8", "H2O", "H2S", "H2", "CO ", "O2", "i-C4H10", "n-C4H10", "i-C5H12", "n-C5H12", "n-C6H14", "n-C7H16", "n-C8H18", "n-C9H20", "n-C10H22", "He", "Ar", "bak", "GJ", "KJ", "Gr", "DLND", "DSZS", "BAK1", "BAK2", "BAK3", "JLD_ID", "CLXX" })
                table.Columns.Add(name, typeof(string));
            DataRow par = table.NewRow();
            par["JLD_ID"] = "3";
            par["CLXX"] = "0";
            // Thirty floats of the form i+0.25 make 60 registers, so column i gets i.25: CH4 gets
            // 0.25 and BAK3 gets 29.25.
            object[] floats = new object[30];
            for (int i = 0; i < 30; i++)
                floats[i] = i + 0.25f;

            TranData.GetPLCPar_Net(par, Regs(floats), "0");

            Assert.Equal("0.25", par["CH4"]);
            Assert.Equal("8.25", par["CO "]);
            Assert.Equal("24.25", par["Gr"]);
            Assert.Equal("29.25", par["BAK3"]);
            // JLD_ID and CLXX, the two columns after the 30, keep their values.
            Assert.Equal("3", par["JLD_ID"]);
            Assert.Equal("0", par["CLXX"]);
        }

        [Fact]
        public void BatchReplyGivesPointKTheRegistersFrom20K()
        {
            // Point k starts at register 20k, so the second point's WD comes from register 20 and
            // reads 101.
            List<ushort> regs = new List<ushort>(PlcPoint(1f));
            regs.AddRange(PlcPoint(101f));
            DataRow[] rows = { LiveRow(), LiveRow() };

            TranData.GetDataTran_GPRS(rows, Reply(regs.ToArray()), "0");

            Assert.Equal(new object[] { "1", "4", "600" }, new[] { rows[0]["WD"], rows[0]["SSL"], rows[0]["JRSJ"] });
            Assert.Equal(new object[] { "101", "104", "1440" }, new[] { rows[1]["WD"], rows[1]["SSL"], rows[1]["ZRSJ"] });
            Assert.Equal("1", rows[1]["LinkStatu"]);
        }

        [Fact]
        public void GprsMetersDecodeByType()
        {
            DataRow wzfx = LiveRow();
            wzfx["JRL"] = "kept";
            // The block is padded to 30 registers. JRL is preset to show that type "5" leaves it
            // alone.
            ushort[] regs = new ushort[30];
            // Type "5" reads eight floats into SSL, SSGKLL, LJL, WD, YL, SYL, BYL and CY, in that
            // order.
            Regs(150f, 12.5f, 98765.5f, 18f, 0.75f, 0.6f, 4000f, 35.5f).CopyTo(regs, 0);
            TranData.GetDataTran_GPRS(wzfx, Reply(regs), "5");
            Assert.Equal(new object[] { "150", "12.5", "98765.5", "18", "0.75", "0.6", "4000", "35.5", "kept", "1" },
                new[] { wzfx["SSL"], wzfx["SSGKLL"], wzfx["LJL"], wzfx["WD"], wzfx["YL"], wzfx["SYL"], wzfx["BYL"], wzfx["CY"], wzfx["JRL"], wzfx["LinkStatu"] });

            DataRow ultrasonic = LiveRow();
            // Type "4" takes seven floats, putting the first in SSL and the seventh in BYL, then
            // one word, 9, into YBZT.
            TranData.GetDataTran_GPRS(ultrasonic, Reply(Regs(1f, 2f, 3f, 4f, 5f, 6f, 7f, 9)), "4");
            Assert.Equal(new object[] { "1", "7", "9" }, new[] { ultrasonic["SSL"], ultrasonic["BYL"], ultrasonic["YBZT"] });

            DataRow meter103 = LiveRow();
            // Type "6" maps the 1st, 2nd, 5th, 6th and 11th floats to SSL, LJL, CY, JRL and ZRSJ.
            TranData.GetDataTran_GPRS(meter103, Reply(Regs(1f, 2f, 3f, 4f, 5f, 6f, 7f, 8f, 9f, 10f, 11f)), "6");
            Assert.Equal(new object[] { "1", "2", "5", "6", "11" }, new[] { meter103["SSL"], meter103["LJL"], meter103["CY"], meter103["JRL"], meter103["ZRSJ"] });

            DataRow unknown = LiveRow();
            // An unhandled type such as "3" leaves even LinkStatu unset.
            TranData.GetDataTran_GPRS(unknown, Reply(Regs(1f)), "3");
            Assert.Equal(DBNull.Value, unknown["LinkStatu"]);
        }

        [Fact]
        public void PulseFlowComesFromTheGkBlockAndCyFromThePrimaryBlock()
        {
            string cy;
            // The flow is the first float of the first block, and CY comes out as the first float
            // of the second block.
            Assert.Equal("240.5", TranData.GetFlowGK(Regs(240.5f, 0f), Regs(3.25f, 0f), out cy));
            Assert.Equal("3.25", cy);
        }

        [Fact]
        public void OverLimitFlagChecksEachLimitThatIsSet()
        {
            // An empty value gives "". Both limits are inclusive, so 10 and 100 give 正常, and an
            // empty limit is not checked. A non-numeric value throws FormatException.
            Assert.Equal("", TranData.GetCxFlag("", "10", "100"));
            Assert.Equal("超下限", TranData.GetCxFlag("9.9", "10", "100"));
            Assert.Equal("正常", TranData.GetCxFlag("10", "10", "100"));
            Assert.Equal("正常", TranData.GetCxFlag("100", "10", "100"));
            Assert.Equal("超上限", TranData.GetCxFlag("100.1", "10", "100"));
            Assert.Equal("正常", TranData.GetCxFlag("-5", "", ""));
            Assert.Throws<FormatException>(() => TranData.GetCxFlag("abc", "0", "100"));

            // The one-argument overload behaves like limits of 0 and 100: -0.1 is below, 100 is
            // within and 100.5 is above.
            Assert.Equal("超下限", TranData.GetCxFlag("-0.1"));
            Assert.Equal("正常", TranData.GetCxFlag("100"));
            Assert.Equal("超上限", TranData.GetCxFlag("100.5"));
            Assert.Equal("", TranData.GetCxFlag(""));
        }

        [Fact]
        public void NetErrorClearsTheLinkAndKeepsTheValues()
        {
            DataRow row = TranData.GetDataTran_Net(LiveRow(), PlcPoint(5f), "0");
            // netError sets LinkStatu to "0" but leaves the decoded WD value of 5.
            TranData.netError(row);
            Assert.Equal("0", row["LinkStatu"]);
            Assert.Equal("5", row["WD"]);
        }
    }
}
