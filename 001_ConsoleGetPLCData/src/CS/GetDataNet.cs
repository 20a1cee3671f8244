/*
 * Polls one station's PLC over Modbus TCP and writes the readings into the shared DataSets in
 * ProgramGetData, each indexed by the station's ZCID. GetPLCData logs the start and then enters an
 * endless loop. Each pass opens a new TcpClient, reads the PLC clock and may write the PC clock to
 * the PLC. It then reads parameter and data registers for each metering-point row, computes flow
 * values and sleeps. SetPLCDateTime uses getTimeData to pack the clock in the same BCD layout that
 * getPLCDateTime unpacks. StateObject carries one asynchronous socket receive and its buffer.
 */
using System;
using System.Text;
using Modbus.Device;
using System.Net.Sockets;
using System.Data;
using System.Threading;

namespace ConsoleGetPLCData.CS
{
    class GetDataNet
    {
        #region 字段声明

        private ModbusIpMaster master = null;
        private TcpClient client;
        private stStation Station = new stStation();
        /// <summary>
        /// Set after a successful clock write so the 16:00 write runs once; SetPLCDateTime clears
        /// it again only under its own reset condition.
        /// </summary>
        private bool WriteDateTimeFlag = false;
        
        public GetDataNet(stStation strZhan)
        {
            Station = strZhan; 
        }
        #endregion

        #region PLC读取数据主程序
        /// <summary>
        /// Never returns, because GetDataByNet has no exit from its loop, so it occupies the
        /// calling thread for as long as the station is polled.
        /// </summary>
        public  void GetPLCData()
        {

            ProgramGetData.strAppend(DateTime.Now.ToString() + "------" + "开始采集" + Station.ZCName + "数据");
            GetDataByNet();

        }
        #region 网络读取
        private void GetDataByNet()
        {
            while (true)
            {
                int ZCDataRowCount;
                // The using disposes the client at the end of every pass.
                using (client = new TcpClient())
                {
                    try
                    {
                        // If Connect or CreateIp throws SystemException, every row of the
                        // station's table is passed to TranData.netError and a fault is logged;
                        // the pass still runs the reading block below.
                        client.Connect(Station.ip, Station.port);
                        // A new master is built for each connection, so the register calls in this
                        // pass go over this pass's socket.
                        master = ModbusIpMaster.CreateIp(client);
                        ZCDataRowCount = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count;
                    }
                    catch (SystemException ee)
                    {
                        if (ee.Message != null)
                        {
                            ZCDataRowCount = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count;
                            foreach (DataRow rowJL in ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows)
                            {
                                TranData.netError(rowJL);
                            }
                            ProgramGetData.strAppend(DateTime.Now.ToString() + "------" + Station.ZCName + Station.ZCID + "网络连接故障！");
                        }
                    }
                   

                    try
                    {

                        int intRow = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count;
                        // The clock read is the first register call of the pass. If it, or any
                        // later call outside the per-row inner catch, throws, the outer catch logs
                        // one register error and the remaining rows wait for the next pass.
                        ProgramGetData.dsZhanDateTime.Tables[Station.ZCID].Rows[0]["PLCTime"] = getPLCDateTime();
                        SetPLCDateTime();


                        foreach (DataRow JLRow in ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows)
                        {
                            #region 读取能量参数

                            int intTemp = 0;
                            try
                            {
                                // A jld_id that does not parse leaves intTemp at 0, so the
                                // parameter rows and registers of point 0 are used instead.
                                intTemp = int.Parse(JLRow["jld_id"].ToString());//计量点ID
                            }
                            catch (Exception e1)
                            {
                            }

                            // Select matches jld_id as text. When no parameter row matches,
                            // drPars[0] throws IndexOutOfRangeException; in the parameter step the
                            // outer catch takes it, and in the calculation step the inner empty
                            // catch does.
                            DataRow[] drPars = ProgramGetData.dsPparameter.Tables[Station.ZCID].Select("jld_id='" + intTemp.ToString() + "'");
                            if (JLRow["readparflag"].ToString() == "1")//流量计算系数
                            {


                                // Each point owns a 240-register block starting at 24360, of which
                                // the first 60 are read; intTemp 3 reads 25080 to 25139.
                                // Convert.ToUInt16 throws OverflowException once the address
                                // passes 65535, which happens from intTemp 172.
                                ushort[] PLCPar = master.ReadHoldingRegisters(Convert.ToUInt16(24360 + intTemp * 240), 60);
                                // Assigning ItemArray copies the decoded values into the existing
                                // parameter row, so it stays in its table.
                                drPars[0].ItemArray = TranData.GetPLCPar_Net(drPars[0], PLCPar, Station.MeterTYPE).ItemArray;

                                // Clearing the flag means parameters are read again only on passes
                                // after readparflag has been set back to "1".
                                JLRow["readparflag"] = "0";
                                drPars[0]["ReadTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                ProgramGetData.blWriteParXMLFlag = true;

                            }
                            #endregion

                            #region  读取采集数据数据


                            // Live data uses 20 registers per point starting at 400, so intTemp 3
                            // reads registers 460 to 479.
                            ushort[] PLCData = master.ReadHoldingRegisters(Convert.ToUInt16(20 * intTemp + 400), 20);
                            JLRow.ItemArray = TranData.GetDataTran_Net(JLRow, PLCData, Station.MeterTYPE).ItemArray;

                            #endregion

                            #region 计算数据
                            string Temp = "";
                            try
                            {
                            
                                // Pulse meters read 4 registers at 5000 + 80·id and 4 at 2600 +
                                // 30·id (5240 and 2690 for id 3). GetFlowGK returns the flow and,
                                // through out, the value later stored in CY. The flag is judged
                                // against the CLXX and CLSX values.
                                if (JLRow["MeterTYPE"].ToString() == "脉冲")
                                {
                                    ushort[] GKPLCDataPar = master.ReadHoldingRegisters(Convert.ToUInt16(5000 + 80 * intTemp), 4);
                                    ushort[] GKPLCDataPrim = master.ReadHoldingRegisters(Convert.ToUInt16(2600 + 30 * intTemp), 4);
                                    string GKFlow = TranData.GetFlowGK(GKPLCDataPar, GKPLCDataPrim,out Temp);
                                    JLRow["SSGKLL"] = GKFlow.ToString();
                                    string Temp_CXFlag = drPars[0]["CLXX"].ToString();
                                    string Temp_CLSX = drPars[0]["CLSX"].ToString();
                                    JLRow["CXFlag"] = TranData.GetCxFlag(GKFlow, Temp_CXFlag, Temp_CLSX);
                                }
                                JLRow["JLD_NAME"] = drPars[0]["JLD_NAME"];
                                if (JLRow["MeterTYPE"].ToString() == "脉冲") JLRow["CY"] = Temp;
                                // Other meters keep the CY decoded from the data registers and
                                // derive SSGKLL from SSL, Gr and gj. An empty SSL or Gr counts as
                                // 0, while an empty gj leaves SSGKLL unchanged by this step.
                                if (JLRow["MeterTYPE"].ToString() != "脉冲")
                                {
                                    string Temp_Gr = drPars[0]["Gr"].ToString();
                                    string Temp_gj = drPars[0]["gj"].ToString();
                                    string SSL = JLRow["SSL"].ToString();
                                    if (SSL == "") SSL = "0";
                                    if (Temp_Gr == "") Temp_Gr = "0";
                                    if (Temp_gj != "")
                                    {
                                        // Example: SSL 2, Gr 0.6, gj 1 gives 1615.7238 × 2 × 0.6 /
                                        // 1 = 1938.87, shown as "1938.9"; a result of 0 shows "0"
                                        // and 0.25 shows "0.3". Float division by a gj of 0
                                        // gives Infinity rather than an exception, and non-numeric
                                        // text throws FormatException into the catch below.
                                        JLRow["SSGKLL"] = (1615.7238 * Convert.ToSingle(SSL) * (Convert.ToSingle(Temp_Gr)) / (Convert.ToSingle(Temp_gj))).ToString("0.#");
                                    }
                                    JLRow["CXFlag"] = TranData.GetCxFlag(JLRow["CY"].ToString());
                                }
                            }
                            catch (Exception ex)
                            {
                            }
                            #endregion
                        }
                    }
                    catch (Exception err)
                    {
                        if (err.Message != null)
                        {
                            ProgramGetData.strAppend(DateTime.Now.ToString() + "------" + Station.ZCName + Station.ZCID + "计量点 读取寄存器错误！");
                        }
                    }

                    // readDiffTime is taken as milliseconds, as Thread.Sleep expects. A failed
                    // pass waits it like any other.
                    Thread.Sleep(Station.readDiffTime);
                }
            }
        }
        
        #endregion

        #region 设置% PLC时间

        private void SetPLCDateTime()
        {
            System.DateTime dt = System.DateTime.Now;
            // && binds tighter than ||, so the write happens either during minute 16:00 while
            // WriteDateTimeFlag is false, or whenever TongBuFlag reads "同步", whatever the time or
            // flag. After success TongBuFlag becomes "成功", so a requested sync is written once.
            if (dt.Hour.ToString() == "16" && dt.Minute == 0 && (WriteDateTimeFlag == false) || ProgramGetData.dsZhanDateTime.Tables[Station.ZCID].Rows[0]["TongBuFlag"].ToString() == "同步")
            {
                try
                {
                    ushort[] td = getTimeData();
                    // Registers 380 to 383 take the year, month-day, hour-minute and seconds
                    // words, then 1 is written to 384 and 386. A failure partway leaves the
                    // earlier registers written and TongBuFlag unchanged.
                    master.WriteSingleRegister(380, td[0]);
                    master.WriteSingleRegister(381, td[1]);
                    master.WriteSingleRegister(382, td[2]);
                    master.WriteSingleRegister(383, td[3]);
                    master.WriteSingleRegister(384, 1);
                    master.WriteSingleRegister(386, 1);
                    ProgramGetData.dsZhanDateTime.Tables[Station.ZCID].Rows[0]["TongBuTime"] = dt;
                    ProgramGetData.dsZhanDateTime.Tables[Station.ZCID].Rows[0]["TongBuFlag"] = "成功";
                    WriteDateTimeFlag = true;
                }
                catch (SystemException ex)
                {
                    if (ex.Message != null)
                    {
                        ProgramGetData.strAppend(DateTime.Now.ToString() + "------" + Station.ZCName + Station.ZCID + "时间同步失败！");
                    }
                }
            }
            // Both parts must hold for the flag to clear. At 16:30 or 17:00 it stays set, and at
            // 17:01 it clears, so the 16:00 write is not repeated within that minute.
            if (dt.Hour.ToString() != "16" && dt.Minute != 0)
            {
                WriteDateTimeFlag = false;
            }
        }

        /// <summary>
        /// Registers 16 to 19 hold BCD digits, so printing each word as four hex digits yields the
        /// decimal digits, e.g. 0x1230 gives "12" and "30". The seconds word holds 00 in its high
        /// byte, so 7 seconds appears as "07".
        /// </summary>
        private string getPLCDateTime()
        {
            ushort[] ds = master.ReadHoldingRegisters(16, 4);
            string Ds_Year = ds[0].ToString("x4");
            string Ds_MaoSD = ds[1].ToString("x4");
            string Ds_TSM = ds[2].ToString("x4");
            string Ds_MiaoS = ds[3].ToString("x4");


            // The seconds word contributes only its low byte, matching getTimeData, which writes
            // seconds as 00ss.
            string PLCDateTime = Ds_Year + "-" + Ds_MaoSD.Substring(0, 2) + "-" + Ds_MaoSD.Substring(2, 2) + " " + Ds_TSM.Substring(0, 2) + ":" + Ds_TSM.Substring(2, 2) + ":" + Ds_MiaoS.Substring(2, 2);
            return PLCDateTime;

        }

        /// <summary>
        /// Packs the current time into four BCD words, putting each decimal digit into one hex
        /// nibble: d1·4096 + d2·256 + d3·16 + d4. Month 3 and day 7 give "0307", which is 0x0307
        /// (775); 9:05 gives 0x0905; 42 seconds gives "0042", which is 0x0042. The year's four
        /// digits fill all four nibbles.
        /// </summary>
        private ushort[] getTimeData()
        {
            ushort[] td = new ushort[4];
            System.DateTime dt = new System.DateTime();
            dt = System.DateTime.Now;

            string Temp = "";
            Temp = dt.Year.ToString();
            int n1 = Convert.ToInt16(Temp.Substring(0, 1));
            int n2 = Convert.ToInt16(Temp.Substring(1, 1));
            int n3 = Convert.ToInt16(Temp.Substring(2, 1));
            int n4 = Convert.ToInt16(Temp.Substring(3, 1));
            td[0] = (ushort)(n1 * 16 * 16 * 16 + n2 * 16 * 16 + n3 * 16 + n4);
            //日
            string Temp2 = "";
            if (dt.Month < 10)
            {
                Temp2 = Temp2 + "0" + dt.Month.ToString();
            }
            else
            {
                Temp2 = Temp2 + dt.Month.ToString();
            }
            if (dt.Day < 10)
            {
                Temp2 = Temp2 + "0" + dt.Day.ToString();
            }
            else
            {
                Temp2 = Temp2 + dt.Day.ToString();
            }

            Temp = Temp2;
            n1 = Convert.ToInt16(Temp.Substring(0, 1));
            n2 = Convert.ToInt16(Temp.Substring(1, 1));
            n3 = Convert.ToInt16(Temp.Substring(2, 1));
            n4 = Convert.ToInt16(Temp.Substring(3, 1));
            td[1] = (ushort)(n1 * 16 * 16 * 16 + n2 * 16 * 16 + n3 * 16 + n4);
            //时  
            string Temp3 = "";
            if (dt.Hour < 10) { Temp3 = Temp3 + "0" + dt.Hour.ToString(); } else { Temp3 = Temp3 + dt.Hour.ToString(); }
            if (dt.Minute < 10) { Temp3 = Temp3 + "0" + dt.Minute.ToString(); } else { Temp3 = Temp3 + dt.Minute.ToString(); }

            Temp = Temp3;
            n1 = Convert.ToInt16(Temp.Substring(0, 1));
            n2 = Convert.ToInt16(Temp.Substring(1, 1));
            n3 = Convert.ToInt16(Temp.Substring(2, 1));
            n4 = Convert.ToInt16(Temp.Substring(3, 1));
            td[2] = (ushort)(n1 * 16 * 16 * 16 + n2 * 16 * 16 + n3 * 16 + n4);
            //秒                    
            string Temp4 = "";
            // Seconds are padded to four digits with leading zeros, so the high byte of the word
            // stays 00.
            if (dt.Second < 10) { Temp4 = Temp4 + "000" + dt.Second.ToString(); } else { Temp4 = Temp4 + "00" + dt.Second.ToString(); }

            Temp = Temp4;
            n1 = Convert.ToInt16(Temp.Substring(0, 1));
            n2 = Convert.ToInt16(Temp.Substring(1, 1));
            n3 = Convert.ToInt16(Temp.Substring(2, 1));
            n4 = Convert.ToInt16(Temp.Substring(3, 1));
            td[3] = (ushort)(n1 * 16 * 16 * 16 + n2 * 16 * 16 + n3 * 16 + n4);

            return td;
        }
        #endregion
        #endregion

        /// <summary>
        /// Static, so one event is shared by every GetDataNet instance; it starts unsignaled.
        /// </summary>
        public static ManualResetEvent allDone =new ManualResetEvent(false);
    }


    /// <summary>
    /// Holds the socket, the 1024-byte receive buffer, the text accumulated from it and whether a
    /// receive is waiting on it.
    /// </summary>
    public class StateObject
    {
        // 客户端套接字．
        public Socket workSocket = null;

        // 接收缓冲区大小．
        public const int BufferSize = 1024;
        // 接收缓冲区．
        public byte[] buffer = new byte[BufferSize];
        // 接收数据的字符串．
        public StringBuilder sb = new StringBuilder();
        // 1 while a receive is waiting on the buffer.
        private int receiving = 0;

        /// <summary>
        /// Posts a receive into the buffer unless one is already waiting, so the polling loop and
        /// the reply callbacks never have two receives sharing it.
        /// </summary>
        public void BeginReceive(AsyncCallback callback)
        {
            // CompareExchange sets receiving to 1 only if it was 0 and returns the old value, so
            // of two concurrent callers only the one that saw 0 posts a receive.
            if (Interlocked.CompareExchange(ref receiving, 1, 0) == 0)
                workSocket.BeginReceive(buffer, 0, BufferSize, SocketFlags.None, callback, this);
        }

        /// <summary>
        /// Ends the waiting receive and returns the bytes read; the next BeginReceive may post again.
        /// </summary>
        public int EndReceive(IAsyncResult ar)
        {
            int bytesRead = workSocket.EndReceive(ar);
            receiving = 0;
            return bytesRead;
        }
    }
}
