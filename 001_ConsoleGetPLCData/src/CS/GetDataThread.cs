/*
 * Polls one station's metering points and writes their readings into the shared per-station tables
 * in ProgramGetData. GetPLCData picks a path from NetTYPE. With "0", an endless loop connects as a
 * Modbus TCP master, reads and may set the device clock, then reads each point's registers. With
 * "1", a listening socket is bound, and for each unit that connects, AcceptCallback loops sending
 * Modbus read requests chosen by MeterTYPE. The replies arrive in the ReadCallback_ methods, which
 * tell them apart by the byte count in buffer[2]. The polling thread and the callbacks share the
 * drDataTemp staging rows, the two flow-baseline tables, SaveFlag and FlowDay, so AcceptCallback
 * prepares them before it sends its first request.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Data;
using Modbus.Device;
using Modbus.Data;
using GetData_PLC;

namespace ConsoleGetPLCData.CS
{
    /// <summary>
    /// One instance serves one station; all fields below hold that station's state between polling
    /// rounds and callbacks.
    /// </summary>
    class GetDataThread
    {
        /// <summary>
        /// Station settings; the constructor replaces this default with the caller's value.
        /// </summary>
        private stStation Station = new stStation();
        /// <summary>
        /// Set on each successful connect in GetDataByNet. After a failed connect it still refers
        /// to the previous round's master, and that round's reads go through it.
        /// </summary>
        private ModbusIpMaster master;
        /// <summary>
        /// Rounds of this station's listener loop: after 5 of them it switches from the fixed 3 s
        /// pause to readDiffTime.
        /// </summary>
        private int intTimes = 0;
        /// <summary>
        /// Disposed by the using block at the end of every round, so each round opens a new TCP
        /// connection.
        /// </summary>
        private TcpClient client;

        /// <summary>
        /// Filled by readTodayYesTerdayQL and extended by the callbacks. Rows are matched by
        /// JLD_ID, and their flowtotal is the baseline subtracted from LJL to give JRL.
        /// </summary>
        private DataTable dtToday_Flow = new DataTable();//当天的流量表
        /// <summary>
        /// Baseline one day older than dtToday_Flow; ZRL is the difference between the two tables'
        /// flowtotal for a point.
        /// </summary>
        private DataTable dtYesToday_FLOW = new DataTable();//昨天的流量表
        /// <summary>
        /// The day the two baseline tables were loaded for; once the date moves past it they are
        /// saved and loaded again.
        /// </summary>
        private DateTime FlowDay;
        /// <summary>
        /// Set after a clock write succeeds. SetPLCDateTime clears it again only when the hour is
        /// not 16 and the minute is not 0.
        /// </summary>
        private bool WriteDateTimeFlag;//更新时间标志
        /// <summary>
        /// Raised by the callbacks when they add a new baseline row, by the polling loop when the
        /// day changes, and by SaveTable itself. The polling loop for MeterTYPE "1" and "5" clears
        /// it after saving.
        /// </summary>
        private bool SaveFlag;
        /// <summary>
        /// Staging rows for MeterTYPE "0", indexed by jld_id. AcceptCallback sizes the array at 1,
        /// 3, 6, 10, 15 or 21 rows, and each block reply in ReadCallback_PLC fills a contiguous
        /// range of it.
        /// </summary>
        private DataRow[] drDataTemp;
        /// <summary>
        /// Only stores the settings; no connection or socket is opened until GetPLCData is called.
        /// </summary>
        public GetDataThread(stStation strZhan)
        {
            Station = strZhan;
        }

        /// <summary>
        /// Blocks forever for NetTYPE "0". For "1" it returns once the listener is bound, and the
        /// rest runs on other threads. Any other NetTYPE value only produces the start log line.
        /// </summary>
        public void GetPLCData()
        {

            ProgramGetData.strAppend(System.DateTime.Now.ToString() + "------" + "开始采集" + Station.ZCName + "数据");
            if (Station.NetTYPE == "0")
            { GetDataByNet(); }
            if (Station.NetTYPE == "1")
            {
                GetDataByGPRS_YB();
            }

        }

        /// <summary>
        /// Each pass of the loop is one round: connect, sync the clock, read every point, sleep,
        /// dispose. The method never returns.
        /// </summary>
        private void GetDataByNet()
        {
            while (true)
            {
                using (client = new TcpClient())
                {
                    try
                    {

                        // A failed connect marks every point through TranData.netError and logs.
                        // Execution still falls through to the read block below, which then uses
                        // whatever master is held.
                        client.Connect(Station.ip, Station.port);
                        master = ModbusIpMaster.CreateIp(client);
                    }
                    catch (SystemException ex)
                    {
                        if (ex.Message != null)
                        {
                            foreach (DataRow dr0 in ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows)
                            {
                                TranData.netError(dr0);
                            }
                            ProgramGetData.strAppend(System.DateTime.Now.ToString() + "------" + Station.ZCName + Station.ZCID + "网络连接故障！");
                        }
                    }

                    try
                    {
                        #region 读取PLC时钟和BJ时间同步

                        // The clock is read first, so a failure here skips every point in this
                        // round.
                        ProgramGetData.dsZhanDateTime.Tables[Station.ZCID].Rows[0]["PLCTime"] = getPLCDateTime();
                        SetPLCDateTime();

                        #endregion
                        foreach (DataRow obj1 in ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows)
                        {
                            // Stays 0 if jld_id does not parse, so such a row reads point 0's
                            // registers.
                            int nIndex = 0;
                            try
                            {
                                nIndex = Int32.Parse(obj1["jld_id"].ToString());
                            }
                            catch (Exception oError)
                            {
                            }
                            // The parameter row for this point. An empty match makes drTemp[0]
                            // throw: inside the parameter block that ends the whole round, while
                            // inside the data block below the inner catch drops it.
                            DataRow[] drTemp = ProgramGetData.dsPparameter.Tables[Station.ZCID].Select("jld_id='" + nIndex.ToString() + "'");

                            #region 参数读取
                            //PLC参数读取，60个寄存器
                            if (obj1["readparflag"].ToString() == "1")
                            {
                                // Each point has 240 registers of parameters starting at 24360;
                                // point 2 starts at 24360 + 480 = 24840. Convert.ToUInt16 throws
                                // for nIndex above 171, because 24360 + 240 × 172 = 65640 exceeds
                                // 65535.
                                ushort[] par1_value1 = master.ReadHoldingRegisters(Convert.ToUInt16(24360 + 240 * nIndex), 60);
                                // Copying ItemArray into the existing row updates the row that the
                                // shared table already holds, rather than replacing the row
                                // object.
                                drTemp[0].ItemArray = TranData.GetPLCPar_Net(drTemp[0], par1_value1, Station.MeterTYPE).ItemArray;
                                // Clearing the flag makes this a one-shot read; the parameters are
                                // read again only when readparflag is set back to "1".
                                obj1["readparflag"] = "0";
                                drTemp[0]["ReadTime"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                // Raises the shared flag so the parameter table gets written out
                                // elsewhere.
                                ProgramGetData.blWriteParXMLFlag = true;
                            }
                            #endregion

                            #region 数据读取

                            // Each point has 20 data registers starting at 400, so point 3 reads
                            // 460 to 479. GetDataTran_Net turns them into row values according to
                            // the station's MeterTYPE.
                            ushort[] Ieve_value1 = master.ReadHoldingRegisters(Convert.ToUInt16(400 + 20 * nIndex), 20);
                            //数据转换函数
                            obj1.ItemArray = TranData.GetDataTran_Net(obj1, Ieve_value1, Station.MeterTYPE).ItemArray;
                            // Filled by GetFlowGK's out parameter and stored in CY for the pulse
                            // branch below.
                            string SSGKLL = "";
                            try
                            {
                                // The row's own MeterTYPE text picks the branch; this literal is
                                // compared three times below.
                                if (obj1["MeterTYPE"].ToString() == "脉冲")
                                {
                                    // Two further 4-register reads per point, at 5000 + 80n and
                                    // 2600 + 30n. For point 1 they are 5080 and 2630.
                                    ushort[] ssgkll = master.ReadHoldingRegisters(Convert.ToUInt16(5000 + 80 * nIndex), 4);
                                    ushort[] cy = master.ReadHoldingRegisters(Convert.ToUInt16(2600 + 30 * nIndex), 4);
                                    // GetFlowGK returns the flow text stored in SSGKLL and passes
                                    // out a second value that ends up in CY.
                                    string strJSll = TranData.GetFlowGK(ssgkll, cy, out SSGKLL);
                                    obj1["SSGKLL"] = strJSll;
                                    //增加超量或超速计算
                                    string strCLXX = drTemp[0]["CLXX"].ToString();
                                    string strCLSX = drTemp[0]["CLSX"].ToString();
                                    // Flags the point by comparing the flow against the parameter
                                    // row's CLXX and CLSX limits.
                                    obj1["CXFlag"] = TranData.GetCxFlag(strJSll, strCLXX, strCLSX);
                                }
                                // Refreshed from the parameter row each round, so a renamed point
                                // shows its new name on the next read.
                                obj1["JLD_NAME"] = drTemp[0]["JLD_NAME"];
                                if (obj1["MeterTYPE"].ToString() == "脉冲")
                                    obj1["CY"] = SSGKLL;
                                if (obj1["MeterTYPE"].ToString() != "脉冲")
                                {
                                    string strGr = drTemp[0]["Gr"].ToString();
                                    string strgj = drTemp[0]["gj"].ToString();
                                    string ac = obj1["SSL"].ToString();
                                    // Empty texts become "0" so that Convert.ToSingle does not
                                    // throw. An empty gj skips the formula instead, and SSGKLL
                                    // keeps its previous value.
                                    if (ac == "")
                                        ac = "0";
                                    if (strGr == "")
                                        strGr = "0";
                                    if (strgj != "")
                                    {
                                        // Formula: 1615.7238 × SSL × Gr / gj, formatted with
                                        // "0.#". For example, SSL 2, Gr 3, gj 4 gives 2423.5857,
                                        // shown as "2423.6". A result of 0 shows "0".
                                        obj1["SSGKLL"] = (1615.7238 * Convert.ToSingle(ac) * Convert.ToSingle(strGr) / Convert.ToSingle(strgj)).ToString("0.#");
                                    }
                                    // For non-pulse meters the flag comes from CY alone, with no
                                    // limits applied.
                                    obj1["CXFlag"] = TranData.GetCxFlag(obj1["CY"].ToString());
                                    
                                }
                            }
                            catch (Exception ex)
                            {
                            }


                            #endregion
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed round waits the station's interval like any other.
                        if (ex.Message != null)
                        {
                            ProgramGetData.strAppend(System.DateTime.Now.ToString() + "------" + Station.ZCName + Station.ZCID + "计量点 读取寄存器错误！");
                        }
                    }

                    // The sleep happens inside the using, so the connection stays open during the
                    // wait and is closed only after it.
                    Thread.Sleep(Station.readDiffTime);

                }//end using
            }//end while
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a write happens either at 16:00 when no write has
        /// been made yet, or whenever TongBuFlag holds the requested-sync literal. A manual request
        /// therefore writes on every round until a success replaces that literal.
        /// </summary>
        private void SetPLCDateTime()
        {
            DateTime JieBaoTime = DateTime.Now;
            if (JieBaoTime.Hour.ToString() == "16" && JieBaoTime.Minute == 0 && (!WriteDateTimeFlag) || ProgramGetData.dsZhanDateTime.Tables[Station.ZCID].Rows[0]["TongBuFlag"].ToString() == "同步")
            {
                try
                {
                    //发送服务器时间写到PLC中
                    ushort[] timeNow = getTimeData();
                    // Registers 380 to 383 take the four BCD words from getTimeData in order. The
                    // code then writes 1 to 384 and to 386.
                    master.WriteSingleRegister(10 * 38, timeNow[0]);
                    master.WriteSingleRegister(10 * 38 + 1, timeNow[1]);
                    master.WriteSingleRegister(10 * 38 + 2, timeNow[2]);
                    master.WriteSingleRegister(10 * 38 + 3, timeNow[3]);
                    master.WriteSingleRegister(10 * 38 + 4, 1);
                    master.WriteSingleRegister(10 * 38 + 6, 1);
                    // Replacing TongBuFlag with the success literal stops the manual-request half
                    // of the condition from matching on later rounds.
                    ProgramGetData.dsZhanDateTime.Tables[Station.ZCID].Rows[0]["TongBuTime"] = JieBaoTime;
                    ProgramGetData.dsZhanDateTime.Tables[Station.ZCID].Rows[0]["TongBuFlag"] = "成功";
                    WriteDateTimeFlag = true;
                }
                catch (SystemException ex)
                {
                    if (ex.Message != null)
                    {
                        ProgramGetData.strAppend(System.DateTime.Now.ToString() + "------" + Station.ZCName + Station.ZCID + "时间同步失败！");
                    }
                }
            }
            // Both parts must hold to clear the flag, so at 16:05 or at 10:00 the flag stays set.
            // At 10:01 it is cleared.
            if (JieBaoTime.Hour.ToString() != "16" && JieBaoTime.Minute != 0)
            {
                WriteDateTimeFlag = false;
            }
        }

        /// <summary>
        /// Reads the four clock registers from address 16. Each is formatted as 4 hex digits, so
        /// BCD words read back as decimal digits. For example, 0x2024, 0x0307, 0x1530, 0x0045 give
        /// "2024-03-07 15:30:45". The seconds word's high byte is 00 and is left out.
        /// </summary>
        private string getPLCDateTime()
        {
            ushort[] DateTimeByPLC = master.ReadHoldingRegisters(16, 4);
            string DateTimeStr;
            // "x4" pads each word to four lowercase hex digits, so a word that is not BCD shows
            // letters a to f in the text.
            string s1 = DateTimeByPLC[0].ToString("x4");
            string s2 = DateTimeByPLC[1].ToString("x4");
            string s3 = DateTimeByPLC[2].ToString("x4");
            string s4 = DateTimeByPLC[3].ToString("x4");

            DateTimeStr = s1 + "-" + s2.Substring(0, 2) + "-" + s2.Substring(2, 2) + " " + s3.Substring(0, 2) + ":" + s3.Substring(2, 2) + ":" + s4.Substring(2, 2);
            return DateTimeStr;
        }

        /// <summary>
        /// Encodes the current time as four BCD words, each decimal digit becoming one 4-bit
        /// nibble. The digit string "1234" becomes 0x1234, which is 4660.
        /// </summary>
        private ushort[] getTimeData()
        {
            #region 获取软件的时间秒

            ushort[] timePLC = new ushort[4];

            // Read once, so all four words come from the same instant even if a second boundary
            // passes while they are built.
            DateTime JieBaoTime = DateTime.Now;

            string s = "";
            s = JieBaoTime.Year.ToString();
            int a1 = Convert.ToInt16(s.Substring(0, 1));
            int a2 = Convert.ToInt16(s.Substring(1, 1));
            int a3 = Convert.ToInt16(s.Substring(2, 1));
            int a4 = Convert.ToInt16(s.Substring(3, 1));
            // The year's four digits are weighted 4096, 256, 16 and 1, one nibble each.
            timePLC[0] = Convert.ToUInt16(a1 * 16 * 16 * 16 + a2 * 16 * 16 + a3 * 16 + a4);

            // Month and day are zero-padded to two digits each. Month 3, day 7 gives "0307", which
            // becomes 0x0307 = 775.
            s = "";
            if (JieBaoTime.Month < 10)
            {
                s = s + "0" + JieBaoTime.Month.ToString();
            }
            else
                s = s + JieBaoTime.Month.ToString();

            if (JieBaoTime.Day < 10)
            {
                s = s + "0" + JieBaoTime.Day;
            }
            else
                s = s + JieBaoTime.Day.ToString();

            a1 = Convert.ToInt16(s.Substring(0, 1));
            a2 = Convert.ToInt16(s.Substring(1, 1));
            a3 = Convert.ToInt16(s.Substring(2, 1));
            a4 = Convert.ToInt16(s.Substring(3, 1));
            timePLC[1] = Convert.ToUInt16(a1 * 16 * 16 * 16 + a2 * 16 * 16 + a3 * 16 + a4);

            // Hour and minute packed the same way; 15:30 gives 0x1530 = 5424.
            s = "";
            if (JieBaoTime.Hour < 10)
            {
                s = s + "0" + JieBaoTime.Hour;
            }
            else
                s = s + JieBaoTime.Hour.ToString();

            if (JieBaoTime.Minute < 10)
            {
                s = s + "0" + JieBaoTime.Minute.ToString();
            }
            else
                s = s + JieBaoTime.Minute.ToString();

            a1 = Convert.ToInt16(s.Substring(0, 1));
            a2 = Convert.ToInt16(s.Substring(1, 1));
            a3 = Convert.ToInt16(s.Substring(2, 1));
            a4 = Convert.ToInt16(s.Substring(3, 1));
            timePLC[2] = Convert.ToUInt16(a1 * 16 * 16 * 16 + a2 * 16 * 16 + a3 * 16 + a4);

            // Seconds are padded to four digits with a zero high byte, so 45 gives "0045", which
            // becomes 0x0045 = 69. getPLCDateTime reads back only the low two digits.
            s = "";
            if (JieBaoTime.Second < 10)
            {
                s = s + "000" + JieBaoTime.Second.ToString();
            }
            else
                s = s + "00" + JieBaoTime.Second.ToString();

            a1 = Convert.ToInt16(s.Substring(0, 1));
            a2 = Convert.ToInt16(s.Substring(1, 1));
            a3 = Convert.ToInt16(s.Substring(2, 1));
            a4 = Convert.ToInt16(s.Substring(3, 1));
            timePLC[3] = Convert.ToUInt16(a1 * 16 * 16 * 16 + a2 * 16 * 16 + a3 * 16 + a4);
            #endregion

            return timePLC;
        }

        #region 读取数据

        /// <summary>
        /// Handles replies for MeterTYPE "0". buffer[2] is the reply's byte count, twice the number
        /// of registers asked for: 0x08 is the 4-register clock, and 0x28, 0x50, 0x78, 0xA0, 0xC8
        /// and 0xF0 are the 20 to 120 register blocks sent by AcceptCallback. Each block fills its
        /// range of drDataTemp, after which every live row takes its values from the staging row at
        /// its jld_id.
        /// </summary>
        public void ReadCallback_PLC(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                int bytesRead = state.EndReceive(ar);
                // Nothing read: the unit closed the connection, which the polling loop then closes.
                if (bytesRead == 0)
                    return;
                // Only the byte count is checked, so two request types with equal-sized replies
                // could not be told apart here.
                int lrc = state.buffer[2];

                #region ReadTime
                try
                {
                    if (lrc == 0x08)
                    {
                        // Uses the byte-buffer overload, which reads the words at offsets 3 to 10.
                        ProgramGetData.dsZhanDateTime.Tables[Station.ZCID].Rows[0]["PLCTime"] = getPLCDateTime(state.buffer);
                    }
                }
                catch { }                
                #endregion

                #region 0x03,16
                try
                {
                    if (lrc == 0x28)
                    {
                        // The 20-register block holds point 0 only, so it is converted into
                        // staging row 0.
                        DataRow[] drTest0X03 = new DataRow[1];
                        drTest0X03[0] = drDataTemp[0];
                        // GetDataTran_GPRS receives the rows and the raw reply and returns
                        // converted rows. Their ItemArray is copied back so the staging rows keep
                        // their identity.
                        DataRow[] drLast0X03 = TranData.GetDataTran_GPRS(drTest0X03, state.buffer, Station.MeterTYPE);
                        drDataTemp[0].ItemArray = drLast0X03[0].ItemArray;
                    }
                }
                catch { }
                #endregion

                #region 0x03,190
                try
                {
                    if (lrc == 0x50)
                    {
                        DataRow[] drTest0X03 = new DataRow[2];
                        drTest0X03[0] = drDataTemp[1];
                        drTest0X03[1] = drDataTemp[2];
                        DataRow[] drLast0X03 = TranData.GetDataTran_GPRS(drTest0X03, state.buffer, Station.MeterTYPE);
                        // Block of 40 registers: returned rows 0 and 1 map to staging rows 1 and
                        // 2.
                        for (int i = 1; i < 3; i++)
                        { drDataTemp[i].ItemArray = drLast0X03[i - 1].ItemArray; }
                    }
                }
                catch { }
                #endregion

                #region 0x03,1F4
                try
                {
                    if (lrc == 0x78)
                    {
                        DataRow[] drTest0X03 = new DataRow[3];
                        drTest0X03[0] = drDataTemp[3];
                        drTest0X03[1] = drDataTemp[4];
                        drTest0X03[2] = drDataTemp[5];
                        DataRow[] drLast0X03 = TranData.GetDataTran_GPRS(drTest0X03, state.buffer, Station.MeterTYPE);
                        // Block of 60 registers: returned rows 0 to 2 map to staging rows 3 to 5.
                        for (int i = 3; i < 6; i++)
                        { drDataTemp[i].ItemArray = drLast0X03[i - 3].ItemArray; }
                    }
                }
                catch { }
                #endregion

                #region 0x03,258
                try
                {
                    if (lrc == 0xA0)
                    {
                        DataRow[] drTest0X03 = new DataRow[4];
                        drTest0X03[0] = drDataTemp[6];
                        drTest0X03[1] = drDataTemp[7];
                        drTest0X03[2] = drDataTemp[8];
                        drTest0X03[3] = drDataTemp[9];
                        DataRow[] drLast0X03 = TranData.GetDataTran_GPRS(drTest0X03, state.buffer, Station.MeterTYPE);
                        // Block of 80 registers: returned rows 0 to 3 map to staging rows 6 to 9.
                        for (int i = 6; i < 10; i++)
                        { drDataTemp[i].ItemArray = drLast0X03[i - 6].ItemArray; }
                    }
                }
                catch { }
                #endregion

                #region 0x03,2BC
                try
                {
                    if (lrc == 0xC8)
                    {
                        DataRow[] drTest0X03 = new DataRow[5];
                        drTest0X03[0] = drDataTemp[10];
                        drTest0X03[1] = drDataTemp[11];
                        drTest0X03[2] = drDataTemp[12];
                        drTest0X03[3] = drDataTemp[13];
                        drTest0X03[4] = drDataTemp[14];
                        DataRow[] drLast0X03 = TranData.GetDataTran_GPRS(drTest0X03, state.buffer, Station.MeterTYPE);
                        // Block of 100 registers: returned rows 0 to 4 map to staging rows 10 to
                        // 14.
                        for (int i = 10; i < 15; i++)
                        { drDataTemp[i].ItemArray = drLast0X03[i - 10].ItemArray; }
                    }
                }
                catch { }
                #endregion

                #region 0x03,300
                try
                {
                    if (lrc == 0xf0)
                    {
                        DataRow[] drTest0X03 = new DataRow[6];
                        drTest0X03[0] = drDataTemp[15];
                        drTest0X03[1] = drDataTemp[16];
                        drTest0X03[2] = drDataTemp[17];
                        drTest0X03[3] = drDataTemp[18];
                        drTest0X03[4] = drDataTemp[19];
                        drTest0X03[5] = drDataTemp[20];
                        DataRow[] drLast0X03 = TranData.GetDataTran_GPRS(drTest0X03, state.buffer, Station.MeterTYPE);
                        // Block of 120 registers: returned rows 0 to 5 map to staging rows 15 to
                        // 20.
                        for (int i = 15; i < 21; i++)
                        { drDataTemp[i].ItemArray = drLast0X03[i - 15].ItemArray; }
                    }
                }
                catch { }
                #endregion

                #region ProgramGetData.dsJLDataRealTime赋值新事件
                // Runs after every reply, including the clock reply, so each live row is refreshed
                // from staging each time. A jld_id at or beyond drDataTemp.Length throws, and the
                // outer catch then skips the re-arm below.
                foreach (DataRow dr in ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows)
                {
                    //找到jld_id赋值新值
                    int Index0X03 = Convert.ToInt16(dr["jld_ID"]);
                    ProgramGetData.strAppend("前\t" + System.DateTime.Now.ToString() + "\t" + strPrint(dr), Station.ZCName);
                    dr["WD"] = drDataTemp[Index0X03]["WD"];
                    dr["YL"] = drDataTemp[Index0X03]["YL"];
                    dr["CY"] = drDataTemp[Index0X03]["CY"];
                    dr["SSL"] = drDataTemp[Index0X03]["SSL"];
                    dr["JRL"] = drDataTemp[Index0X03]["JRL"];
                    dr["ZRL"] = drDataTemp[Index0X03]["ZRL"];
                    dr["LJL"] = drDataTemp[Index0X03]["LJL"];
                    dr["BYL"] = drDataTemp[Index0X03]["BYL"];
                    dr["SYL"] = drDataTemp[Index0X03]["SYL"];
                    dr["JRSJ"] = drDataTemp[Index0X03]["JRSJ"];
                    dr["ZRSJ"] = drDataTemp[Index0X03]["ZRSJ"];
                    dr["YBZT"] = drDataTemp[Index0X03]["YBZT"];
                    dr["RTIME"] = drDataTemp[Index0X03]["RTIME"];
                    dr["LinkStatu"] = drDataTemp[Index0X03]["LinkStatu"];
                    try
                    {
                        if (dr["MeterTYPE"].ToString() == "脉冲")
                        {
                            // SSGKLL = SSL × (WD + 273.15) × 0.101325 × 0.998 / 293.15 / YL / 24,
                            // formatted "0.#". With SSL 240, WD 20 and YL 0.5 the temperature
                            // terms cancel, giving about 2.02, shown as "2".
                            float ssll;
                            if (dr["SSL"].ToString() != "")
                                ssll = Convert.ToSingle(dr["SSL"].ToString());
                            else
                                ssll = 0.0F;
                            float temp;
                            if (dr["WD"].ToString() != "")
                            {
                                temp = float.Parse(dr["WD"].ToString());
                                temp += 273.15F;            //转换成开尔文
                            }
                            else
                                temp = 0.0F;
                            // An empty YL or one of "0" sets SSGKLL to 0, so the formula never
                            // divides by zero.
                            if (dr["YL"].ToString() != "" && dr["YL"].ToString()!="0")
                            {
                                float Yl = Convert.ToSingle(dr["YL"].ToString());
                                dr["SSGKLL"] = (ssll * temp * 0.101325 * 0.998 / 293.15 / Yl / 24.0).ToString("0.#");
                            }
                            else
                                dr["SSGKLL"] = 0;
                            //增加超量或超速计算
                            DataRow[] drTemp = ProgramGetData.dsPparameter.Tables[Station.ZCID].Select("jld_id='" + Index0X03 + "'");

                            string strCLXX = drTemp[0]["CLXX"].ToString();
                            string strCLSX = drTemp[0]["CLSX"].ToString();
                            dr["CXFLAG"] = TranData.GetCxFlag(dr["SSGKLL"].ToString(), strCLXX, strCLSX);
                        }
                        else
                            dr["CXFLAG"] = TranData.GetCxFlag(dr["CY"].ToString());
                    }
                    catch
                    {

                    }

                    ProgramGetData.strAppend("后\t" + System.DateTime.Now.ToString() + "\t" + strPrint(dr), Station.ZCName);
                }
                #endregion

                // Rearms the receive on the same buffer. Any exception earlier in the method skips
                // this, and the polling loop in AcceptCallback then posts one after its next
                // request.
                state.BeginReceive(new AsyncCallback(ReadCallback_PLC));

            }
            catch (Exception ex)
            {
            }

        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal; null is
        /// passed through as null.
        /// </summary>
        private static string SqlText(string strValue)
        {
            return strValue == null ? null : strValue.Replace("'", "''");
        }

        /// <summary>
        /// Reloads the two baseline tables. "Today" is the row dated yesterday and "yesterday" is
        /// the row dated two days back, both ordered by JLD_ID. The dates are written as
        /// yyyy-MM-dd to match the to_date mask.
        /// </summary>
        private void readTodayYesTerdayQL()
        {

            // Going through a yyyy-MM-dd string drops the time of day, giving yesterday at
            // midnight.
            DateTime date1 = DateTime.Now.AddDays(-1);
            date1 = DateTime.Parse(date1.ToString("yyyy-MM-dd"));
            // FlowDay becomes today at midnight. The polling loop compares it with DateTime.Today
            // to detect the day change.
            FlowDay = date1.AddDays(1);

            string strSQl = SQL_Strings.strSQL_Read_Today_YesterDay_Flow + " where STATION_ID='" + SqlText(Station.ZCID) + "' and  RTIME=to_date('" + date1.ToString("yyyy-MM-dd") + "', 'yyyy-mm-dd') order by JLD_ID";
            // Each call replaces the table objects, so rows the callbacks added before the reload
            // survive only if SaveTable stored them first.
            dtToday_Flow = OracleLink.ExecuteDataTable(strSQl, "DTJK", "");

            strSQl = SQL_Strings.strSQL_Read_Today_YesterDay_Flow + " where STATION_ID='" + SqlText(Station.ZCID) + "' and  RTIME=to_date('" + date1.AddDays(-1).ToString("yyyy-MM-dd") + "', 'yyyy-mm-dd') order by JLD_ID";
            dtYesToday_FLOW = OracleLink.ExecuteDataTable(strSQl, "DTJK", "");
        }

        /// <summary>
        /// Sets SaveFlag, waits 2 s, and then saves dtToday_Flow together with a select over all of
        /// the station's rows. intSaveFlag plays no part in the body, and the caller clears
        /// SaveFlag afterwards.
        /// </summary>
        private void SaveTable(int intSaveFlag)
        {
            SaveFlag = true;
            Thread.Sleep(2000);
            string strSQl = SQL_Strings.strSQL_Read_Today_YesterDay_Flow + " where STATION_ID='" + SqlText(Station.ZCID) + "'";
            OracleLink.SaveDataTable(strSQl, dtToday_Flow, "DTJK", "");
        }

        #region 外置方向
        /// <summary>
        /// Handles replies for MeterTYPE "5". The requests go to unit address jld_id + 1, so
        /// buffer[0] - 1 is used directly as the row position in both the live table and the
        /// parameter table. This works only while each table's row order matches jld_id starting at
        /// 0.
        /// </summary>
        public void ReadCallback_WZFX(IAsyncResult ar)
        {

            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                int bytesRead = state.EndReceive(ar);
                int lrc = state.buffer[2];
                int Index0X03 = state.buffer[0] - 1;//找到jld_id
                if (!IsReplyRowInRange(bytesRead, Index0X03))
                    return;
                // 0x3C is 60 bytes, the 30 registers asked for. Only a matching reply is converted
                // and re-arms the receive; otherwise the loop's next request re-arms it.
                if (lrc == 0x3C)
                {
                    ProgramGetData.strAppend("前\t" + DateTime.Now + "\t" + strPrint(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]), Station.ZCName);
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03].ItemArray = TranData.GetDataTran_GPRS(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03], state.buffer, Station.MeterTYPE).ItemArray;
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["JLD_NAME"] = ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[Index0X03]["JLD_NAME"];
                    try
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["CXFlag"] = TranData.GetCxFlag(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["SSGKLL"].ToString(), ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[Index0X03]["CLXX"].ToString(), ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[Index0X03]["CLSX"].ToString());
                    }
                    catch { }
                    // SYL is moved into the parameter row's Gr and then blanked in the live row.
                    ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[Index0X03]["Gr"] = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["SYL"];
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["SYL"] = "";
                    ProgramGetData.strAppend("后\t" + DateTime.Now + "\t" + strPrint(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]), Station.ZCName);
                    state.BeginReceive(new AsyncCallback(ReadCallback_WZFX));
                }

                #region 初始化当日流量数
                // Runs for any in-range reply, matched or not. JRL = LJL − today's flowtotal and
                // ZRL = today's flowtotal − yesterday's; with LJL 1500 and baselines 1200 and
                // 1000, JRL is 300 and ZRL is 200.
                try
                {
                    string sLJL = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["LJL"].ToString();
                    DataRow[] drSelStr = dtToday_Flow.Select("JLD_ID in( '" + Index0X03 + "')");

                    // No baseline yet: the current LJL becomes today's baseline, dated yesterday,
                    // and SaveFlag queues it for saving. drSelStr stays empty, so the ZRL step
                    // below throws and the catch skips it.
                    if (drSelStr.Length == 0)
                    {
                        DataRow dr = dtToday_Flow.NewRow();
                        dr["rtime"] = DateTime.Parse(DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"));
                        dr["station_id"] = Station.ZCID;
                        dr["jld_id"] = Index0X03;
                        dr["flowtotal"] = sLJL;
                        dtToday_Flow.Rows.Add(dr);
                        SaveFlag = true;

                    }
                    else
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["JRL"] = float.Parse(sLJL) - float.Parse(drSelStr[0]["flowtotal"].ToString());
                    }
                    DataRow[] drSelStrYes = dtYesToday_FLOW.Select("JLD_ID in ('" + Index0X03 + "')");

                    if (drSelStrYes.Length < 1)
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["ZRL"] = "";
                    }
                    else
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["ZRL"] = float.Parse(drSelStr[0]["flowtotal"].ToString()) - float.Parse(drSelStrYes[0]["flowtotal"].ToString());
                    }
                }
                catch
                { }
                #endregion
            }
            catch (Exception ex)
            {
            }
        }

        #endregion

        /// <summary>
        /// Same flow as ReadCallback_WZFX, for MeterTYPE "1". 0x20 is 32 bytes, the 16 registers
        /// requested at address 0.
        /// </summary>
        public void ReadCallback_PG(IAsyncResult ar)
        {

            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                int bytesRead = state.EndReceive(ar);
                int lrc = state.buffer[2];
                int Index0X03 = state.buffer[0] - 1;//找到jld_id
                if (!IsReplyRowInRange(bytesRead, Index0X03))
                    return;
                // A non-matching byte count still reaches the baseline block below but does not
                // re-arm the receive.
                if (lrc == 0x20)
                {
                    ProgramGetData.strAppend("前\t" + DateTime.Now + "\t" + strPrint(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]), Station.ZCName);
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03].ItemArray = TranData.GetDataTran_GPRS(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03], state.buffer, Station.MeterTYPE).ItemArray;
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["JLD_NAME"] = ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[Index0X03]["JLD_NAME"];
                    try
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["CXFlag"] = TranData.GetCxFlag(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["SSGKLL"].ToString(), ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[Index0X03]["CLXX"].ToString(), ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[Index0X03]["CLSX"].ToString());
                    }
                    catch (Exception ex)
                    { }
                    // As in the other callbacks, SYL is moved into Gr before it is blanked.
                    ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[Index0X03]["Gr"] = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["SYL"];
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["SYL"] = "";
                    ProgramGetData.strAppend("后\t" + DateTime.Now + "\t" + strPrint(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]), Station.ZCName);
                    state.BeginReceive(new AsyncCallback(ReadCallback_PG));
                }

                #region 初始化当日流量数
                // Baseline arithmetic identical to ReadCallback_WZFX, working against the same two
                // tables.
                try
                {
                    string sLJL = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["LJL"].ToString();
                    DataRow[] drSelStr = dtToday_Flow.Select("JLD_ID in( '" + Index0X03 + "')");

                    if (drSelStr.Length == 0)
                    {
                        DataRow dr = dtToday_Flow.NewRow();
                        dr["rtime"] = DateTime.Parse(DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"));
                        dr["station_id"] = Station.ZCID;
                        dr["jld_id"] = Index0X03;
                        dr["flowtotal"] = sLJL;
                        dtToday_Flow.Rows.Add(dr);
                        SaveFlag = true;

                    }
                    else
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["JRL"] = float.Parse(sLJL) - float.Parse(drSelStr[0]["flowtotal"].ToString());
                    }
                    DataRow[] drSelStrYes = dtYesToday_FLOW.Select("JLD_ID in ('" + Index0X03 + "')");

                    if (drSelStrYes.Length < 1)
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["ZRL"] = "";
                    }
                    else
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["ZRL"] = float.Parse(drSelStr[0]["flowtotal"].ToString()) - float.Parse(drSelStrYes[0]["flowtotal"].ToString());
                    }
                }
                catch { }
                #endregion

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Same flow as ReadCallback_WZFX, for MeterTYPE "4". 0x1E is 30 bytes, the 15 registers
        /// requested at address 511.
        /// </summary>
        public void ReadCallback_CSB(IAsyncResult ar)
        {

            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                int bytesRead = state.EndReceive(ar);
                int lrc = state.buffer[2];
                int Index0X03 = state.buffer[0] - 1;//找到jld_id
                if (!IsReplyRowInRange(bytesRead, Index0X03))
                    return;
                if (lrc == 0x1E)
                {
                    ProgramGetData.strAppend("前\t" + DateTime.Now + "\t" + strPrint(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]), Station.ZCName);
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03].ItemArray = TranData.GetDataTran_GPRS(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03], state.buffer, Station.MeterTYPE).ItemArray;
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["JLD_NAME"] = ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[Index0X03]["JLD_NAME"];
                    try
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["CXFlag"] = TranData.GetCxFlag(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["SSGKLL"].ToString(), ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[Index0X03]["CLXX"].ToString(), ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[Index0X03]["CLSX"].ToString());
                    }
                    catch { }
                    ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[Index0X03]["Gr"] = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["SYL"];
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["SYL"] = "";
                    ProgramGetData.strAppend("后\t" + DateTime.Now + "\t" + strPrint(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]), Station.ZCName);
                    state.BeginReceive(new AsyncCallback(ReadCallback_CSB));
                }

                #region 初始化当日流量数
                try
                {
                    // Baseline arithmetic identical to ReadCallback_WZFX.
                    string sLJL = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["LJL"].ToString();
                    DataRow[] drSelStr = dtToday_Flow.Select("JLD_ID in( '" + Index0X03 + "')");

                    if (drSelStr.Length == 0)
                    {
                        DataRow dr = dtToday_Flow.NewRow();
                        dr["rtime"] = DateTime.Parse(DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"));
                        dr["station_id"] = Station.ZCID;
                        dr["jld_id"] = Index0X03;
                        dr["flowtotal"] = sLJL;
                        dtToday_Flow.Rows.Add(dr);
                        SaveFlag = true;

                    }
                    else
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["JRL"] = float.Parse(sLJL) - float.Parse(drSelStr[0]["flowtotal"].ToString());
                    }
                    DataRow[] drSelStrYes = dtYesToday_FLOW.Select("JLD_ID in ('" + Index0X03 + "')");

                    if (drSelStrYes.Length < 1)
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["ZRL"] = "";
                    }
                    else
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["ZRL"] = float.Parse(drSelStr[0]["flowtotal"].ToString()) - float.Parse(drSelStrYes[0]["flowtotal"].ToString());
                    }
                }
                catch { }
                #endregion

            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// At least 3 bytes are needed before buffer[2] means anything. The index must exist in
        /// both tables because the callbacks read the parameter row at the same position as the
        /// live row.
        /// </summary>
        private bool IsReplyRowInRange(int bytesRead, int rowIndex)
        {
            return bytesRead >= 3 && rowIndex >= 0
                && rowIndex < ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count
                && rowIndex < ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows.Count;
        }

        /// <summary>
        /// Builds the tab-separated text used for the before and after log lines of each update.
        /// </summary>
        private string strPrint(DataRow dr)
        {
            return dr["JLD_NAME"] + "\t瞬时量：" + dr["SSL"] + "\t温度：" + dr["WD"] + "\t压力：" + dr["YL"] + "\t累积量：" + dr["LJL"];

        }

        /// <summary>
        /// Handles replies for MeterTYPE "2" and "6". 0x2C is 44 bytes, the 22 registers both
        /// request. Unlike the other GPRS callbacks it keeps SYL and does no baseline or limit
        /// work.
        /// </summary>
        public void ReadCallback_103(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                int bytesRead = state.EndReceive(ar);
                int lrc = state.buffer[2];
                int Index0X03 = state.buffer[0] - 1;//找到jld_id
                if (!IsReplyRowInRange(bytesRead, Index0X03))
                    return;
                if (lrc == 0x2C)
                {
                    ProgramGetData.strAppend("前\t" + DateTime.Now + "\t" + strPrint(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]), Station.ZCName);
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03].ItemArray = TranData.GetDataTran_GPRS(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03], state.buffer, Station.MeterTYPE).ItemArray;
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]["JLD_NAME"] = ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[Index0X03]["JLD_NAME"];
                    // The receive is re-armed before the after-log line, so the next reply can
                    // already be on its way while logging runs.
                    state.BeginReceive(new AsyncCallback(ReadCallback_103));
                    ProgramGetData.strAppend("后\t" + DateTime.Now + "\t" + strPrint(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[Index0X03]), Station.ZCName);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// The reply data starts at offset 3. Each word is rebuilt with its high byte, at the lower
        /// offset, printed first, then formatted like the register overload: "YYYY-MM-DD
        /// hh:mm:ss".
        /// </summary>
        private string getPLCDateTime(byte[] plc_DateTime)
        {
            string[] timeTemp = new string[4];
            // Needs at least 11 bytes: offsets 3 to 10 carry the four clock words after the
            // address, function and byte-count bytes.
            timeTemp[0] = plc_DateTime[3].ToString("X2") + plc_DateTime[4].ToString("X2");
            timeTemp[1] = plc_DateTime[5].ToString("X2") + plc_DateTime[6].ToString("X2");
            timeTemp[2] = plc_DateTime[7].ToString("X2") + plc_DateTime[8].ToString("X2");
            timeTemp[3] = plc_DateTime[9].ToString("X2") + plc_DateTime[10].ToString("X2");
            return timeTemp[0] + "-" + timeTemp[1].Substring(0, 2) + "-" + timeTemp[1].Substring(2, 2) + " " + timeTemp[2].Substring(0, 2) + ":" + timeTemp[2].Substring(2, 2) + ":" + timeTemp[3].Substring(2, 2);
        }
        #endregion

        #region GetData_YB YB-接收下位机的Socket信息

        /// <summary>
        /// 接收下位机的Socket信息
        /// </summary>
        private void GetDataByGPRS_YB()
        {

            // Binds to Station.ip and Station.port, then returns. Bind errors, such as a port
            // already in use, are only logged, the socket is closed, and the station is not polled.
            Socket socListen = null;
            try
            {
                socListen = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPAddress ipAddr = IPAddress.Parse(Station.ip);
                IPEndPoint ipEnd = new IPEndPoint(ipAddr, Station.port);
                socListen.Bind(ipEnd);
                // The backlog of 10 pending connections is passed to Listen.
                socListen.Listen(10);
                ProgramGetData.strAppend(System.DateTime.Now.ToString() + "------" + Station.ZCName + "监听成功！");
                // A background thread, so it does not keep the process alive on exit.
                Thread socketListenThread = new Thread(new ParameterizedThreadStart(Listen));
                socketListenThread.IsBackground = true;
                socketListenThread.Start(socListen);
            }
            catch (Exception ex)
            {
                if (socListen != null)
                    socListen.Close();
                ProgramGetData.strAppend(System.DateTime.Now.ToString() + "------" + Station.ZCName + ex.Message);
            }

        }

        /// <summary>
        /// 等待客户端的连接
        /// </summary>
        /// <param name="o"></param>
        private void Listen(object o)
        {
            // BeginAccept is issued here for the first connection. AcceptCallback occupies that
            // callback thread until the connection drops, then issues the next BeginAccept.
            Socket socketListen = o as Socket;
            try
            {
                socketListen.BeginAccept(AcceptCallback, socketListen);
            }
            catch (Exception ex)
            {
            }
            // The thread ends after this pause. Accepting continues through AcceptCallback, which
            // posts the next BeginAccept itself.
            Thread.Sleep(1000);
        }

        public static ManualResetEvent allDone = new ManualResetEvent(false);
        /// <summary>
        /// Runs on the callback thread for the whole life of one connection. One StateObject per
        /// connection carries every receive posted by the loop below.
        /// </summary>
        public void AcceptCallback(IAsyncResult ar)
        {
            #region 接受客户定连接，收集下位机数据

            Socket listener = (Socket)ar.AsyncState;
            Socket handler = listener.EndAccept(ar);
            StateObject state = new StateObject();
            state.workSocket = handler;
            // The baselines are reloaded on each new connection, but only for the two types that
            // use them.
            if (Station.MeterTYPE == "1" || Station.MeterTYPE == "5")
            {
                readTodayYesTerdayQL();//读取当天流量数据
            }
            if (Station.MeterTYPE == "0")
            {
                // The last row's jld_id is taken as the highest one, so the table must be ordered
                // by jld_id and hold at least one row.
                int nCount = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count;
                int maxNumber = Convert.ToInt16(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[nCount-1]["jld_id"]);
                // The thresholds give the smallest block count that covers maxNumber: 0 gives 1
                // row, 1 to 2 give 3, 3 to 5 give 6, 6 to 9 give 10, 10 to 14 give 15, and 15 or
                // more give 21. With a highest jld_id of 4 the array has 6 rows.
                if (maxNumber == 0)
                {
                    drDataTemp = new DataRow[1];
                }
                if (maxNumber >= 1)
                {
                    drDataTemp = new DataRow[3];
                }
                if (maxNumber >= 3)
                {
                    drDataTemp = new DataRow[6];
                }
                if (maxNumber >= 6)
                {
                    drDataTemp = new DataRow[10];
                }
                if (maxNumber >= 10)
                {
                    drDataTemp = new DataRow[15];
                }
                if (maxNumber >= 15)
                {
                    drDataTemp = new DataRow[21];
                }
                for (int i = 0; i < drDataTemp.Length; i++)
                {
                    // NewRow gives the table's columns without adding the row to the table, so the
                    // staging rows stay out of the live data.
                    DataRow dr = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].NewRow();
                    drDataTemp[i] = dr;
                    drDataTemp[i]["jld_id"] = i;
                    drDataTemp[i]["STATION_NAME"] = Station.ZCName;
                }
            }
            while (true)
            {
                try
                {
                    byte[] writebuffer = new byte[8];
                    Console.WriteLine(System.DateTime.Now.ToString() + "------" + Station.ZCName + "正在采集......！");

                    switch (Station.MeterTYPE)
                    {
                        // Unit 1, function 3: four registers from address 16, the same clock words
                        // the TCP path reads.
                        case "0":
                            // The clock is asked for first; ReadCallback_PLC takes its 8-byte reply.
                            writebuffer = TranData.Modbus_ReadData(1, 0x03, 16, 4);
                            handler.Send(writebuffer);
                            state.BeginReceive(new AsyncCallback(ReadCallback_PLC));
                            Thread.Sleep(1000);
                            // i jumps so that each request covers a whole block. The loop sends
                            // i=0 for 20 registers at 0x190, i=1 for 40 at 0x1A4, i=3 for 60 at
                            // 0x1CC, i=6 for 80 at 0x208, i=10 for 100 at 0x258 and i=15 for 120
                            // at 0x2BC. Each point has 20 registers from 400, as in the TCP path.
                            for (int i = 0; i < drDataTemp.Length; i++)
                            {
                                if (i == 0)
                                {
                                    writebuffer = TranData.Modbus_ReadData(1, 0x03, 0x190 + i * 20, 20);
                                }
                                if (i == 1)
                                {
                                    writebuffer = TranData.Modbus_ReadData(1, 0x03, 0x190 + i * 20, 40);
                                    i = 2;
                                }
                                if (i == 3)
                                {
                                    writebuffer = TranData.Modbus_ReadData(1, 0x03, 0x190 + i * 20, 60);
                                    i = 5;
                                }
                                if (i == 6)
                                {
                                    writebuffer = TranData.Modbus_ReadData(1, 0x03, 0x190 + i * 20, 80);
                                    i = 9;
                                }
                                if (i == 10)
                                {
                                    writebuffer = TranData.Modbus_ReadData(1, 0x03, 0x190 + i * 20, 100);
                                    i = 14;
                                }
                                if (i == 15)
                                {
                                    writebuffer = TranData.Modbus_ReadData(1, 0x03, 0x190 + i * 20, 120);
                                    i = 20;
                                }
                                // The loop ends at drDataTemp.Length, so only the blocks the array
                                // can hold are requested.
                                handler.Send(writebuffer);
                                state.BeginReceive(new AsyncCallback(ReadCallback_PLC));
                                // About one second per request is left for the reply before the
                                // next one is sent.
                                Thread.Sleep(1000);
                            }
                            break;
                        // One request per live row: unit jld_id + 1, 16 registers from address 0,
                        // answered in ReadCallback_PG.
                        case "1":
                            for (int i = 0; i < ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count; i++)
                            {
                                //防止用户设置错误
                                int iTemp = Int32.Parse(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[i]["jld_id"].ToString());
                                writebuffer = TranData.Modbus_ReadData(iTemp + 1, 0x03, 0x0, 16);
                                //向GPRS外挂通知需要读取GPRS侧的数据
                                handler.Send(writebuffer);
                                Thread.Sleep(1000);
                                // The receive is posted after the one-second pause, so the reply
                                // may already be waiting when it is read.
                                state.BeginReceive(new AsyncCallback(ReadCallback_PG));

                                #region 是否保存昨日数据到历史数据表
                                // Daily save trigger. It fires on the first check after the date
                                // has moved past the day the baselines were loaded for. SaveFlag
                                // can also be set by the callbacks when a new baseline row is added.
                                if (DateTime.Today != FlowDay)
                                {
                                    SaveFlag = true;
                                }
                                if (SaveFlag)
                                {
                                    SaveTable(0);
                                    readTodayYesTerdayQL();//读取当天流量数据
                                    SaveFlag = false;//关闭保存开关
                                }
                                #endregion
                            }
                            break;
                        // 22 registers from 7102 per point, answered in ReadCallback_103.
                        case "2":
                            for (int i = 0; i < ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count; i++)
                            {
                                //防止用户设置错误
                                int iTemp = Int32.Parse(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[i]["jld_id"].ToString());
                                writebuffer = TranData.Modbus_ReadData(iTemp + 1, 0x03, 7102, 22);
                                //向GPRS外挂通知需要读取GPRS侧的数据
                                handler.Send(writebuffer);
                                Thread.Sleep(1000);
                                state.BeginReceive(new AsyncCallback(ReadCallback_103));

                            }
                            break;
                        // Nothing is sent for this type; the loop only pauses and counts.
                        case "3":
                            break;
                        case "4":
                            // This case walks the parameter table rather than the live table: 15
                            // registers from 511 each, with a two-second wait, answered in
                            // ReadCallback_CSB.
                            for (int i = 0; i < ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows.Count; i++)
                            {
                                //防止用户设置错误
                                int iTemp = Int32.Parse(ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[i]["jld_id"].ToString());
                                writebuffer = TranData.Modbus_ReadData(iTemp + 1, 0x03, 511, 15);
                                //向GPRS外挂通知需要读取GPRS侧的数据
                                handler.Send(writebuffer);
                                Thread.Sleep(2000);
                                state.BeginReceive(new AsyncCallback(ReadCallback_CSB));
                            }
                            break;
                        // 30 registers from address 4 per point, answered in ReadCallback_WZFX,
                        // with the same save check as type "1".
                        case "5":
                            for (int i = 0; i < ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count; i++)
                            {
                                //防止用户设置错误
                                int iTemp = Int32.Parse(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[i]["jld_id"].ToString());
                                writebuffer = TranData.Modbus_ReadData(iTemp + 1, 0x03, 00004, 30);
                                //向GPRS外挂通知需要读取GPRS侧的数据
                                handler.Send(writebuffer);
                                Thread.Sleep(1000);
                                state.BeginReceive(new AsyncCallback(ReadCallback_WZFX));

                                #region 是否保存昨日数据到历史数据表
                                if (DateTime.Today != FlowDay)
                                {
                                    SaveFlag = true;
                                }
                                if (SaveFlag)
                                {
                                    SaveTable(0);
                                    readTodayYesTerdayQL();//读取当天流量数据
                                    SaveFlag = false;//关闭保存开关
                                }
                                #endregion

                            }
                            break;
                        // 22 registers from 10100 per point, handled by the same callback as type
                        // "2".
                        case "6":
                            for (int i = 0; i < ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count; i++)
                            {
                                //防止用户设置错误
                                int iTemp = Int32.Parse(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[i]["jld_id"].ToString());
                                writebuffer = TranData.Modbus_ReadData(iTemp + 1, 0x03, 10100, 22);
                                //向GPRS外挂通知需要读取GPRS侧的数据
                                handler.Send(writebuffer);
                                Thread.Sleep(1000);
                                state.BeginReceive(new AsyncCallback(ReadCallback_103));


                            }
                            break;
                        default:
                            break;
                    }

                }
                catch (Exception)
                {
                    // The unit dropped the connection: close it and wait for it to connect again.
                    if (!handler.Connected)
                    {
                        handler.Close();
                        // The next unit is accepted by a new AcceptCallback; this one returns and
                        // frees its thread.
                        listener.BeginAccept(AcceptCallback, listener);
                        return;
                    }
                }

                //调整读取时间
                if (DateTime.Now.Hour == 23 && DateTime.Now.Minute == 59)
                { Thread.Sleep(2000); }
                else
                {
                    // After more than 5 rounds of this station the counter is held at 5, and each
                    // pause uses the station's readDiffTime. Before that the pause is a fixed 3 s.
                    if (intTimes > 5)
                    {
                        intTimes = 5;
                        Thread.Sleep(Station.readDiffTime);
                    }
                    else
                        Thread.Sleep(3000);
                }
                // Counts rounds, including those that ended in an ignored exception.
                intTimes++;//计数
            }
            #endregion
         }
        #endregion
    }

}
