/*
 * Polls the flow meters of one station over a DTU link. It binds and listens on the station's
 * configured address. Once the DTU connects, a loop sends a Modbus read request (function 0x03)
 * for each row of the station and hands each reply to a receive callback chosen by the station's
 * meter type. The callbacks check the reply's byte count, use its first byte minus one as a row
 * index, and write converted values into the station's table in ProgramGetData.dsJLDataRealTime,
 * taking the name and limit flag from dsPparameter. The WZFX, PG and CSB callbacks also derive the
 * JRL and ZRL columns from LJL against two baseline tables, which types 1 and 5 load from Oracle
 * and save and reload after the date changes. When the DTU disconnects, the socket is closed and a
 * new accept is posted, so polling resumes on the next connection.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Data;
using System.IO;

using Modbus.Device;
using ConsoleGetPLCData.CS;

namespace ConsoleGetPLCData
{
    /// <summary>
    /// Each instance serves one station. The poll loop and the receive callbacks read and write the
    /// same instance fields: blReadSucess, SaveFlag, FlowDay and the two baseline tables.
    /// </summary>
    class GETDataGPRS
    {

        public static ManualResetEvent allDone = new ManualResetEvent(false);
        /// <summary>
        /// Replaced by the constructor's argument. Its ip, port, ZCID, ZCName, MeterTYPE and
        /// readDiffTime drive binding, table lookup and the poll timing.
        /// </summary>
        private stStation Station = new stStation();
        ModbusIpMaster master;//modbus主站
        TcpClient client;//连接对象
        int intTimes = 0;//由于监听网络数据发送线程休眠时间不一致而导致的无法连接DTU的问题，设置此变量，当连接5次DTU启自动等待
        bool WriteDateTimeFlag;
        /// <summary>
        /// Set true by a callback when it stores a reply of the expected length. Set false when the
        /// reply's first byte gives no valid row or the callback throws. The daily save in the poll
        /// loop runs only while it is true.
        /// </summary>
        bool blReadSucess = false;
        /// <summary>
        /// Raised when the date passes FlowDay or when a callback adds a new baseline row;
        /// SaveTable raises it too. The poll loop clears it after saving and reloading.
        /// </summary>
        bool SaveFlag;
        /// <summary>
        /// Set by readTodayYesTerdayQL to today's date at midnight; the poll loop compares it with
        /// DateTime.Today to notice a date change.
        /// </summary>
        DateTime FlowDay;//今日及昨日流量所属的日期

        /// <summary>
        /// Baseline rows dated yesterday, one per row position, whose flowtotal JRL is measured
        /// from. Loaded by readTodayYesTerdayQL and extended by the callbacks when a row has no
        /// baseline yet.
        /// </summary>
        DataTable dtToday_Flow = new DataTable();
        /// <summary>
        /// Baseline rows dated the day before yesterday; ZRL is dtToday_Flow's flowtotal minus this
        /// table's flowtotal.
        /// </summary>
        DataTable dtYesToday_FLOW = new DataTable();
        /// <summary>
        /// Target row for the converted values in ReadCallback_PLC.
        /// </summary>
        DataRow[] drDataTemp;
        /// <summary>
        /// Only stores the station; nothing is bound until GetDataStart is called.
        /// </summary>
        public GETDataGPRS(stStation strZhan)
        {
            this.Station = strZhan;
        }

        public void GetDataStart()
        {
            // Binding and starting the listener come first, so the log line below is written after
            // the listen result or the bind error.
            GetDataByGPRS_YB();
            ProgramGetData.strAppend(DateTime.Now.ToString() + "------准备采集" + Station.ZCName + "数据");
        }
        /// <summary>
        /// Binds a TCP listener to Station.ip and Station.port with a backlog of 10 and hands it to
        /// a Listen thread. IPAddress.Parse throws on a malformed ip, and that also lands in the
        /// catch.
        /// </summary>
        private void GetDataByGPRS_YB()//监听IP和端口的方法 
        {
            Socket socket = null;
            try
            {
                // One listening socket per station, bound to its configured address; a bind
                // failure is only logged, the socket closed, and that station is never polled.
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);//初始化Socket管理对象
                IPAddress iaddr = IPAddress.Parse(Station.ip);//解析真实IP 对于127.0.0.1是回路地址 指的是主机自己
                IPEndPoint endpoint = new IPEndPoint(iaddr, Station.port);//声明端口对象
                socket.Bind(endpoint);//将Socket与端口和地址绑定在一起
                socket.Listen(10);//开启监听模式
                ProgramGetData.strAppend(DateTime.Now.ToString() + "------" + Station.ZCName + "监听成功！");
                Thread th_listen = new Thread(Listen);
                // As a background thread it does not keep the process alive at exit.
                th_listen.IsBackground = true;
                th_listen.Start(socket);
            }
            catch (Exception exception)
            {
                if (socket != null)
                    socket.Close();
                ProgramGetData.strAppend(DateTime.Now.ToString() + "------" + Station.ZCName + exception.Message);
            }
        }

        /// <summary>
        /// 锁定线程，监听DTU发过来的IP请求
        /// </summary>
        /// <param name="o"></param>
        private void Listen(object o)
        {

            // If the argument is not a Socket, server is null and BeginAccept throws; the empty
            // catch drops the error and no connection is accepted.
            Socket server = o as Socket;
            try
            {
                // The first connection is accepted here; when it drops, AcceptCallback accepts the
                // DTU's next one.
                server.BeginAccept(new AsyncCallback(AcceptCallback), server);//用回调的形式开启与DTU通信通道，直接调用方法
                // Logged as soon as the accept is posted, before any DTU has actually connected,
                // because BeginAccept returns at once.
                ProgramGetData.strAppend(DateTime.Now.ToString() + "------" + Station.ZCName + "连接成功！");
            }
            catch { }
            // The thread ends after this pause; accepting continues through AcceptCallback.
            Thread.Sleep(1000);
        }


        /// <summary>
        /// 与DTU通信，根据参数表的DTU号下的协议类型，发送采集代码
        /// </summary>
        /// <param name="ar"></param>
        public void AcceptCallback(IAsyncResult ar)//开始与DTU通信的方法 
        {
            // AsyncState is the listening socket passed to BeginAccept; it is reused below to
            // accept again after a disconnect.
            Socket listener = (Socket)ar.AsyncState;
            // EndAccept yields the connected DTU socket, and every request in the loop below goes
            // out on it.
            Socket handler = listener.EndAccept(ar);//获取DTU的速记
            // The state pairs the connected socket with the receive buffer that the callbacks
            // parse.
            StateObject state = new StateObject();//准备开始与DTU通信
            state.workSocket = handler;
            // Only types 1 and 5 load the Oracle baselines here, matching the loops that run the
            // daily save. Other types start with the tables created with the instance.
            if (Station.MeterTYPE == "1" || Station.MeterTYPE == "5")
            {
                readTodayYesTerdayQL();
            }
            if (Station.MeterTYPE == "0")
            {
                int ii = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count;
            }
            // The loop holds this callback's thread for as long as the connection lasts; its only
            // exit is the disconnect branch in the catch.
            while (true)
            {
                try
                {
                    byte[] data = new byte[8];//存储该命令的代码数组
                    Console.WriteLine(DateTime.Now.ToString() + "------" + Station.ZCName + "正在采集......！");
                    switch (Station.MeterTYPE)
                    {
                        case "0"://麦克协议
                            // Sends one request for each row of the station's real-time table.
                            for (int i = 0; i < ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count; i++)
                            {
                                int jldID = int.Parse(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[i]["jld_id"].ToString());
                                data = CS.TranData.Modbus_ReadData(1, 0x03, 0x10, 0x04);
                                // Unit address 1, start register 400 + 20 * jld_id, 20 registers;
                                // for jld_id 2 that is register 440. Twenty registers come back as
                                // 40 data bytes, the length ReadCallback_PLC checks.
                                data = CS.TranData.Modbus_ReadData(1, 0x03, 400 + 20 * jldID, 0x14);
                                handler.Send(data);//发送
                                // A receive is posted only when none is waiting, so each reply lands
                                // in the shared buffer through one callback.
                                state.BeginReceive(new AsyncCallback(ReadCallback_PLC));//准备接收麦克数据
                                System.Threading.Thread.Sleep(1000);//1秒内完成对PLC的采集
                            }
                            break;
                        case "1"://PLC协议
                            for (int i = 0; i < ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count; i++)
                            {
                                int jldID = int.Parse(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[i]["jld_id"].ToString());
                                // The unit address is jld_id + 1, so the reply's first byte minus
                                // one in ReadCallback_PG gives back jld_id, which is then used as
                                // a row position. 16 registers give the 32-byte reply it accepts.
                                data = CS.TranData.Modbus_ReadData(jldID + 1, 0x03, 0x00, 0x10);
                                handler.Send(data);//发送
                                // getString reads exactly 8 bytes, the size of a Modbus RTU read
                                // request: address, function, two-byte start, two-byte count and
                                // two-byte CRC.
                                string strprint = DateTime.Now.ToString() + "------" + Station.ZCName + "-发送采集命令：" + getString(data, 8);
                                Console.WriteLine(strprint);
                                // For this type the 1 s wait comes before the receive is posted,
                                // the reverse of type 0's order.
                                Thread.Sleep(1000);
                                state.BeginReceive(new AsyncCallback(ReadCallback_PG));//准备接收PLC数据
                                #region 保存当天，昨日流量
                                // The save is triggered by the first pass after the date has moved
                                // past the day the baselines were loaded for.
                                if (System.DateTime.Today != FlowDay)
                                {
                                    SaveFlag = true;
                                }
                                // If no reply has been stored yet, SaveFlag stays raised and the
                                // save is retried on a later pass. Once it runs, the reload sets
                                // FlowDay to today, so the date test stays false until the next
                                // midnight.
                                if (SaveFlag&&blReadSucess)
                                {
                                    // This runs inside the row loop, so with several rows it
                                    // happens right after the request for whichever row is current
                                    // when both flags hold.
                                    SaveTable(0);
                                    // Reloading after the save moves the window. On day D+1 the
                                    // today table is read for date D and the yesterday table for
                                    // D-1. Rows saved on day D, dated D-1, now serve as the ZRL
                                    // baseline, and the callbacks add fresh rows dated D from the
                                    // next LJL reading.
                                    readTodayYesTerdayQL();
                                    SaveFlag = false;
                                }
                                #endregion
                            }
                            break;
                        case "2"://103协议
                            for (int i = 0; i < ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count; i++)
                            {
                                int jldID = int.Parse(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[i]["jld_id"].ToString());
                                // 22 registers from register 7102 come back as 44 data bytes, the
                                // length ReadCallback_103 accepts.
                                data = CS.TranData.Modbus_ReadData(jldID + 1, 0x03, 7102, 0x16);
                                handler.Send(data);//发送
                                string strprint = DateTime.Now.ToString() + "------" + Station.ZCName + "-发送采集命令：" + getString(data, 8);
                                Console.WriteLine(strprint);
                                Thread.Sleep(1000);
                                state.BeginReceive(new AsyncCallback(ReadCallback_103));//准备接收PLC数据
                            }
                            break;
                        case "4":
                            // Type 4 walks the parameter table instead of the real-time table, and
                            // waits 2 s per row.
                            for (int i = 0; i < ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows.Count; i++)
                            {
                                int jldID = int.Parse(ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[i]["jld_id"].ToString());
                                // Start register 0x01FF (511) and 15 registers give the 30-byte
                                // reply that ReadCallback_CSB expects.
                                data = CS.TranData.Modbus_ReadData(jldID + 1, 0x03, 0x01ff, 0x0F);
                                handler.Send(data);//发送
                                string strprint = DateTime.Now.ToString() + "------" + Station.ZCName + "-发送采集命令：" + getString(data, 8);
                                Console.WriteLine(strprint);
                                Thread.Sleep(2000);
                                state.BeginReceive(new AsyncCallback(ReadCallback_CSB));//准备接收PLC数据
                            }
                            break;
                        case "5":
                            for (int i = 0; i < ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count; i++)
                            {
                                int jldID = int.Parse(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[i]["jld_id"].ToString());
                                // 30 registers give the 60-byte reply that ReadCallback_WZFX
                                // checks.
                                data = CS.TranData.Modbus_ReadData(jldID + 1, 0x03, 0x04, 0x1e);//瞬时量、温度、压力所在的寄存器地址，30个寄存器
                                handler.Send(data);//发送
                                string strprint = DateTime.Now.ToString() + "------" + Station.ZCName + "-发送采集命令：" + getString(data, 8);
                                Console.WriteLine(strprint);
                                Thread.Sleep(1000);
                                state.BeginReceive(new AsyncCallback(ReadCallback_WZFX));//准备接收PLC数据
                                
                                #region 保存当天，昨日流量
                                // Same date check and gated save as type 1.
                                if (System.DateTime.Today != FlowDay)
                                {
                                    SaveFlag = true;
                                }
                                if (SaveFlag && blReadSucess)
                                {
                                    SaveTable(0);
                                    readTodayYesTerdayQL();
                                    SaveFlag = false;
                                }
                                #endregion
                            }
                            break;
                        case "6":
                            for (int i = 0; i < ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count; i++)
                            {
                                int jldID = int.Parse(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[i]["jld_id"].ToString());
                                // Decoded by ReadCallback_103, like type 2; 22 registers also give
                                // its 44 bytes.
                                data = CS.TranData.Modbus_ReadData(jldID + 1, 0x03, 10100, 22);//表号、流量模块状态从10100寄存器为始22个寄存器
                                handler.Send(data);//发送
                                string strprint = DateTime.Now.ToString() + "------" + Station.ZCName + "-发送采集命令：" + getString(data, 8);
                                Console.WriteLine(strprint);
                                Thread.Sleep(1000);
                                state.BeginReceive(new AsyncCallback(ReadCallback_103));//准备接收PLC数据
                            }
                            break;
                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in a pass lands here, including a failed int.Parse of jld_id
                    // or a failed Send. While the socket still reports connected, the loop goes on
                    // to the sleep below and tries again.
                    Console.WriteLine(DateTime.Now.ToString() + "------" + ex.Message);
                    // The DTU dropped the connection: close it and wait for it to connect again.
                    if (!handler.Connected)
                    {
                        handler.Close();
                        listener.BeginAccept(new AsyncCallback(AcceptCallback), listener);
                        // Returning frees this thread. The next connection gets its own
                        // AcceptCallback loop and a fresh StateObject, while intTimes and the
                        // baselines carry over in the instance.
                        return;
                    }
                }
                // In the last minute of the day the loop runs every 2 s.
                if (System.DateTime.Now.Hour == 23 && System.DateTime.Now.Minute == 59)
                {
                    System.Threading.Thread.Sleep(2000);
                }
                else
                {
                    // intTimes starts at 0, so the first six passes (values 0 through 5) sleep 3
                    // s. From the seventh pass the value is pinned at 5 and then raised to 6, so
                    // every later pass sleeps Station.readDiffTime instead.
                    if (intTimes > 5)
                    {
                        intTimes = 5;
                        System.Threading.Thread.Sleep(Station.readDiffTime);
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(3000);
                    }
                }
                // Each station's loop advances its own counter.
                intTimes++;
            }
        }
        
        /// <summary>
        /// 传入字节数组，输出该字串
        /// </summary>
        /// <param name="temp"></param>
        /// <param name="intCount"></param>
        /// <returns></returns>
        public static string getString(byte[] temp, int intCount)
        {
            // Joins the decimal values, each followed by a space: bytes 1, 3, 0, 16 with intCount
            // 4 give "1 3 0 16 ". An intCount past the array's end throws
            // IndexOutOfRangeException.
            string str = "";
            for (int i = 0; i < intCount; i++)
            {
                str = str + temp[i].ToString() + " ";
            }
            return str;
        }

        /// <summary>
        /// 接收Modbus PLC协议数据
        /// </summary>
        /// <param name="ar"></param>
        public void ReadCallback_PLC(IAsyncResult ar)//接收麦克数据的方法
        {
            try
            {
                // AsyncState is the StateObject whose BeginReceive registered this callback.
                StateObject state = (StateObject)ar.AsyncState;
                int readByteCount = state.EndReceive(ar);//在EndReceive方法结束之后，将readByteCount所指向的PLC数据放到byte数组当中
                // Byte 2 of a Modbus read reply is its data byte count. Here 8 means four
                // registers of clock data, and 40 means the 20 registers of the type 0 request.
                int revDataLength = state.buffer[2];//获取数据长度

                #region 保存采集到的回复数据
                try
                {
                    if (revDataLength == 8)
                    {
                        // Written into the first row of the station's table in dsZhanDateTime. A
                        // failure is swallowed and the old value is kept.
                        ProgramGetData.dsZhanDateTime.Tables[Station.ZCID].Rows[0]["PLCTime"] = getPLCDateTime(state.buffer);
                    }
                }
                catch { }
                #endregion

                #region 保存计量点各项数据
                try
                {
                    if (revDataLength == 40)
                    {
                        DataRow[] druse, drOut;
                        druse = new DataRow[1];
                        druse[0] = drDataTemp[0];
                        // GetDataTran_GPRS converts the buffer for this meter type; only the first
                        // returned row's values are copied back.
                        drOut = CS.TranData.GetDataTran_GPRS(druse, state.buffer, Station.MeterTYPE);
                        drDataTemp[0].ItemArray = drOut[0].ItemArray;
                    }
                }
                catch { }
                #endregion

                //继续等待回复数据
                state.BeginReceive(new AsyncCallback(ReadCallback_PLC));
            }
            catch (Exception) { }
        }
        /// <summary>
        /// 接收威尔父协议数据
        /// </summary>
        /// <param name="ar"></param>
        public void ReadCallback_WZFX(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                int readByteCount = state.EndReceive(ar);//在EndReceive方法结束之后，将readByteCount所指向的威尔父数据放到byte数组当中

                int revDataLength = state.buffer[2];//获取数据长度
                // The reply's first byte is the unit address, sent as jld_id + 1, so subtracting 1
                // gives a row position: address 3 maps to row 2.
                int jldID = state.buffer[0] - 1;//获取计量点ice
                // IsMeterIndex guards both tables indexed below; an unknown address leaves every
                // row untouched.
                if (!IsMeterIndex(jldID))
                {
                    blReadSucess = false;
                    return;
                }

                #region 保存计量点各项数据
                // Only a 60-byte reply is stored. Any other length skips straight to the flow
                // step, which then uses the LJL already in the row.
                if (revDataLength == 60)
                {
                    String strprint = DateTime.Now.ToString() + "------" + Station.ZCName + "-接收数据：" + getString(state.buffer, revDataLength);
                    Console.WriteLine(strprint);
                    // The converted row's ItemArray replaces every column at once; the lines after
                    // it then overwrite JLD_NAME, CXFlag and SYL.
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID].ItemArray = CS.TranData.GetDataTran_GPRS(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID], state.buffer, Station.MeterTYPE).ItemArray;
                    blReadSucess = true;


                    // The name is taken from the parameter row at the same position, which the
                    // conversion does not supply.
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["JLD_NAME"] = ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldID]["JLD_NAME"];//计量点名称

                    try
                    {
                        // GetCxFlag is given the SSGKLL reading and the CLXX and CLSX values as
                        // strings. If it throws, CXFlag keeps the value it had.
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["CXFlag"] = CS.TranData.GetCxFlag(
                            ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["SSGKLL"].ToString(),
                            ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldID]["CLXX"].ToString(),
                            ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldID]["CLSX"].ToString());//超限切忙标记标识
                    }
                    catch { };

                    // SYL must be copied into the parameter row's Gr column before the next line
                    // blanks it in the real-time row.
                    ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldID]["Gr"] = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["SYL"];//格如公式系数
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["SYL"] = "";//润乾有效格如
                    // The next receive is posted here only after a stored reply. After a rejected
                    // length, the poll loop's own BeginReceive call posts it.
                    state.BeginReceive(new AsyncCallback(ReadCallback_WZFX));
                }
                #endregion


                #region 计算计量点今日流量
                try
                {
                    // LJL is read from the row even when this reply was not stored.
                    string strLJZ = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["LJL"].ToString();
                    // The lookup matches the row position as text, for example JLD_ID in( '2').
                    DataRow[] dr = dtToday_Flow.Select("JLD_ID in( '" + jldID + "')");
                    // With no baseline for this row, the current LJL becomes one, dated yesterday
                    // like the rows readTodayYesTerdayQL loads, and SaveFlag asks the poll loop to
                    // save. JRL is not updated on this reply.
                    if (dr.Length == 0)
                    {
                        DataRow drTemp = dtToday_Flow.NewRow();
                        drTemp["rtime"] = DateTime.Parse(DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"));
                        drTemp["station_id"] = Station.ZCID;
                        drTemp["jld_id"] = jldID;
                        drTemp["flowtotal"] = strLJZ;
                        dtToday_Flow.Rows.Add(drTemp);
                        SaveFlag = true;
                    }
                    else
                    {
                        // JRL is the current LJL minus the baseline: an LJL of 1250.5 with a
                        // flowtotal of 1200 gives 50.5. float.Parse throws on empty text; the
                        // catch below absorbs it and JRL stays as it was.
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["JRL"] = (float.Parse(strLJZ) - float.Parse(dr[0]["flowtotal"].ToString()));
                    }
                    DataRow[] drYes = dtYesToday_FLOW.Select("JLD_ID in ('" + jldID + "')");
                    if (drYes.Length < 1)
                    {
                        // Without a day-before row, ZRL is blanked.
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["ZRL"] = "";
                    }
                    else
                    {
                        // ZRL is the yesterday-dated flowtotal minus the day-before one: 1200 and
                        // 1100 give 100. Because it reads dr[0], a reply that has just added the
                        // baseline throws here, and the catch leaves ZRL unchanged until the next
                        // reply.
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["ZRL"] = (float.Parse(dr[0]["flowtotal"].ToString()) - float.Parse(drYes[0]["flowtotal"].ToString()));
                    }
                }
                catch { }
                #endregion
            }
            catch
            {
                // Reached by throws outside the inner catches, such as from EndReceive.
                blReadSucess = false;
            }
        }
        /// <summary>
        /// 接收PG协议数据
        /// </summary>
        /// <param name="ar"></param>
        public void ReadCallback_PG(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                int readByteCount = state.EndReceive(ar);//在EndReceive方法结束之后，将readByteCount所指向的PLC数据放到byte数组当中

                int revDataLength = state.buffer[2];//获取数据长度
                int jldID = state.buffer[0] - 1;//获取计量点ice
                if (!IsMeterIndex(jldID))
                {
                    blReadSucess = false;
                    return;
                }
                #region 保存计量点各项数据
                // 32 bytes answer the 16 registers requested for type 1.
                if (revDataLength == 32)
                {
                    String strprint = DateTime.Now.ToString() + "------" + Station.ZCName + "-接收数据：" + getString(state.buffer, revDataLength);
                    Console.WriteLine(strprint);
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID].ItemArray = CS.TranData.GetDataTran_GPRS(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID], state.buffer, Station.MeterTYPE).ItemArray;
                    blReadSucess = true;


                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["JLD_NAME"] = ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldID]["JLD_NAME"];//计量点名称

                    try
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["CXFlag"] = CS.TranData.GetCxFlag(
                            ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["SSGKLL"].ToString(),
                            ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldID]["CLXX"].ToString(),
                            ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldID]["CLSX"].ToString());//超限切忙标记标识
                    }
                    catch { }

                    ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldID]["Gr"] = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["SYL"];//格如公式系数
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["SYL"] = "";//润乾有效格如
                    // Same re-post rule as ReadCallback_WZFX: nothing is posted here after a reply
                    // of another length.
                    state.BeginReceive(new AsyncCallback(ReadCallback_PG));

                }
                #endregion



                #region 计算计量点今日流量
                // Same JRL and ZRL derivation as in ReadCallback_WZFX, against the same two
                // baseline tables.
                try
                {
                    string strLJZ = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["LJL"].ToString();
                    DataRow[] dr = dtToday_Flow.Select("JLD_ID in( '" + jldID + "')");
                    if (dr.Length == 0)
                    {
                        DataRow drTemp = dtToday_Flow.NewRow();
                        drTemp["rtime"] = DateTime.Parse(DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"));
                        drTemp["station_id"] = Station.ZCID;
                        drTemp["jld_id"] = jldID;
                        drTemp["flowtotal"] = strLJZ;
                        dtToday_Flow.Rows.Add(drTemp);
                        SaveFlag = true;
                    }
                    else
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["JRL"] = (float.Parse(strLJZ) - float.Parse(dr[0]["flowtotal"].ToString()));
                    }
                    DataRow[] drYes = dtYesToday_FLOW.Select("JLD_ID in ('" + jldID + "')");
                    if (drYes.Length < 1)
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["ZRL"] = "";
                    }
                    else
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["ZRL"] = (float.Parse(dr[0]["flowtotal"].ToString()) - float.Parse(drYes[0]["flowtotal"].ToString()));
                    }
                }
                catch { }
                #endregion
            }
            catch
            {
                blReadSucess = false;
            }
        }
        /// <summary>
        /// 接收超声波流量计数据
        /// </summary>
        /// <param name="ar"></param>
        public void ReadCallback_CSB(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                int readByteCount = state.EndReceive(ar);//在EndReceive方法结束之后，将readByteCount所指向的PLC数据放到byte数组当中

                int revDataLength = state.buffer[2];//获取数据长度
                int jldID = state.buffer[0] - 1;//获取计量点ice
                if (!IsMeterIndex(jldID))
                {
                    blReadSucess = false;
                    return;
                }

                #region 保存计量点各项数据
                // 30 bytes answer the 15 registers requested for type 4.
                if (revDataLength == 30)
                {
                    String strprint = DateTime.Now.ToString() + "------" + Station.ZCName + "-接收数据：" + getString(state.buffer, revDataLength);
                    Console.WriteLine(strprint);
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID].ItemArray = CS.TranData.GetDataTran_GPRS(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID], state.buffer, Station.MeterTYPE).ItemArray;
                    blReadSucess = true;

                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["JLD_NAME"] = ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldID]["JLD_NAME"];//计量点名称

                    try
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["CXFlag"] = CS.TranData.GetCxFlag(
                            ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["SSGKLL"].ToString(),
                            ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldID]["CLXX"].ToString(),
                            ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldID]["CLSX"].ToString());//超限切忙标记标识
                    }
                    catch { }

                    ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldID]["Gr"] = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["SYL"];//格如公式系数
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["SYL"] = "";//润乾有效格如
                    // The next reply comes back here too.
                    state.BeginReceive(new AsyncCallback(ReadCallback_CSB));
                }
                #endregion
                #region 计算计量点今日流量
                // Same JRL and ZRL derivation as in ReadCallback_WZFX.
                try
                {
                    string strLJZ = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["LJL"].ToString();
                    DataRow[] dr = dtToday_Flow.Select("JLD_ID in( '" + jldID + "')");
                    if (dr.Length == 0)
                    {
                        DataRow drTemp = dtToday_Flow.NewRow();
                        drTemp["rtime"] = DateTime.Parse(DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"));
                        drTemp["station_id"] = Station.ZCID;
                        drTemp["jld_id"] = jldID;
                        drTemp["flowtotal"] = strLJZ;
                        dtToday_Flow.Rows.Add(drTemp);
                        SaveFlag = true;
                    }
                    else
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["JRL"] = (float.Parse(strLJZ) - float.Parse(dr[0]["flowtotal"].ToString()));
                    }
                    DataRow[] drYes = dtYesToday_FLOW.Select("JLD_ID in ('" + jldID + "')");
                    if (drYes.Length < 1)
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["ZRL"] = "";
                    }
                    else
                    {
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["ZRL"] = (float.Parse(dr[0]["flowtotal"].ToString()) - float.Parse(drYes[0]["flowtotal"].ToString()));
                    }
                }
                catch { }
                #endregion
            }
            catch
            {
                blReadSucess = false;
            }
        }

        /// <summary>
        /// 接收103协议流量计数据
        /// </summary>
        /// <param name="ar"></param>
        public void ReadCallback_103(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                int readByteCount = state.EndReceive(ar);//在EndReceive方法结束之后，将readByteCount所指向的PLC数据放到byte数组当中

                int revDataLength = state.buffer[2];//获取数据长度
                int jldID = state.buffer[0] - 1;//获取计量点ice
                // Unlike the other callbacks, an unknown address returns here without touching
                // blReadSucess.
                if (!IsMeterIndex(jldID))
                {
                    return;
                }
                #region 保存计量点各项数据
                // 44 bytes answer the 22 registers of the type 2 and type 6 requests. This
                // callback sets no CXFlag, Gr, JRL or ZRL.
                if (revDataLength == 44)
                {
                    string strprint = DateTime.Now.ToString() + "------" + Station.ZCName + "-接收数据：" + getString(state.buffer, revDataLength);
                    Console.WriteLine(strprint);
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID].ItemArray = CS.TranData.GetDataTran_GPRS(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID], state.buffer, Station.MeterTYPE).ItemArray;
                    blReadSucess = true;
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldID]["JLD_NAME"] = ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldID]["JLD_NAME"];//计量点名称

                    state.BeginReceive(new AsyncCallback(ReadCallback_103));
                }
                #endregion
            }
            catch
            {

            }
        }
        /// <summary>
        /// 打印分析用数据
        /// </summary>
        /// <param name="dr">要打印哪行计量点数据</param>
        private string strPrint(DataRow dr)
        {
            // Builds one tab-separated line of JLD_NAME, SSL, WD, YL and LJL with their labels; a
            // row without one of these columns throws ArgumentException.
            return dr["JLD_NAME"] + "\t瞬时量：" + dr["SSL"] +
            "\t温度：" + dr["WD"] +
            "\t压力：" + dr["YL"] +
            "\t累积量：" + dr["LJL"];
        }

        private bool IsMeterIndex(int jldID)
        {
            // Both tables are indexed by the same position, so the index must fit the shorter one:
            // with 4 real-time rows and 3 parameter rows, index 3 is rejected. A missing station
            // table throws instead of returning false.
            return jldID >= 0
                && jldID < ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count
                && jldID < ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows.Count;
        }

        private static string EscapeSql(string value)
        {
            // Doubles each single quote so the value stays inside its SQL string literal: a'b
            // becomes a''b, and null becomes an empty string.
            return value == null ? "" : value.Replace("'", "''");
        }

        private void readTodayYesTerdayQL()
        {
            DateTime dtDateTemper = DateTime.Now.AddDays(-1);
            // The round trip through the date string truncates to midnight. Run at 14:00 on the
            // 10th, this loads the 9th, and FlowDay becomes the 10th.
            dtDateTemper = DateTime.Parse(dtDateTemper.ToString("yyyy-MM-dd"));
            FlowDay = dtDateTemper.AddDays(1);
            // The dates are written as yyyy-MM-dd to match the pattern 'yyyy-mm-dd'.
            string strSQL = GetData_PLC.SQL_Strings.strSQL_Read_Today_YesterDay_Flow + " where STATION_ID='" + EscapeSql(Station.ZCID) + "' and  RTIME=to_date('" + dtDateTemper.ToString("yyyy-MM-dd") + "', 'yyyy-mm-dd') order by JLD_ID";

            // Assigning replaces the table, so rows that callbacks added since the last SaveTable
            // are dropped; the poll loop therefore saves before it reloads.
            dtToday_Flow = GetData_PLC.OracleLink.ExecuteDataTable(strSQL, "DTJK", "");//当天行表
            strSQL = GetData_PLC.SQL_Strings.strSQL_Read_Today_YesterDay_Flow + " where STATION_ID='" + EscapeSql(Station.ZCID) + "' and  RTIME=to_date('" + dtDateTemper.AddDays(-1).ToString("yyyy-MM-dd") + "', 'yyyy-mm-dd') order by JLD_ID";

            dtYesToday_FLOW = GetData_PLC.OracleLink.ExecuteDataTable(strSQL, "DTJK", "");//当天行表
        }

        private void SaveTable(int intSaveFlag)
        {
            // Sets SaveFlag itself; the poll loop clears it after the reload that follows.
            SaveFlag = true;
            System.Threading.Thread.Sleep(2000);
            string strSQL = GetData_PLC.SQL_Strings.strSQL_Read_Today_YesterDay_Flow + " where STATION_ID='" + EscapeSql(Station.ZCID) + "'";
            // Passes the in-memory dtToday_Flow along with a select limited to this station; how
            // the rows are written is left to OracleLink.SaveDataTable.
            GetData_PLC.OracleLink.SaveDataTable(strSQL, dtToday_Flow, "DTJK", "");
        }

        /// <summary>
        /// Builds "YYYY-MM-DD HH:MM:SS" from the BCD registers at bytes 3..10, each register high
        /// byte first, so bytes 3,4 give the year text. Example: bytes 20 26 12 13 15 30 00 45
        /// yield "2026-12-13 15:30:45"; the seconds register's high byte 00 is left out.
        /// </summary>
        string getPLCDateTime(byte[] plc_DateTime)
        {
            //00 00 00 00 01 D7 09 1D 01 13 0D 18 A0 2B 
            string[] strTime = new string[4];
            // X2 turns each byte into exactly two hex digits, so the BCD byte 0x15 reads as "15".
            // Each string therefore has four characters, which the Substring offsets below rely
            // on.
            strTime[0] = plc_DateTime[3].ToString("X2") + plc_DateTime[4].ToString("X2");
            strTime[1] = plc_DateTime[5].ToString("X2") + plc_DateTime[6].ToString("X2");
            strTime[2] = plc_DateTime[7].ToString("X2") + plc_DateTime[8].ToString("X2");
            strTime[3] = plc_DateTime[9].ToString("X2") + plc_DateTime[10].ToString("X2");
            return strTime[0] + "-" + strTime[1].Substring(0, 2) + "-" + strTime[1].Substring(2, 2)
                + " " + strTime[2].Substring(0, 2) + ":" + strTime[2].Substring(2, 2) + ":" + strTime[3].Substring(2, 2);
        }
    }
}
