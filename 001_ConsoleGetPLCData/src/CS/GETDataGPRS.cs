using System;
using System.Collections;
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Modbus.Device;
using System.Diagnostics;
using Modbus.Utility;
using GetData_PLC;
using System.IO;

namespace ConsoleGetPLCData.CS
{
    #region GETDataGPRS通讯类
    /**
    * TCP通讯类
    * 1.具有普通Socket的TCP功能
    * 2.集成多线程机制实现TCP的异步处理方法调用以及收发
    *   用户同样可以不使用多线程方式关闭该模式
    * 3.具有数据报分析器处理机的黏着和分段问题
    **/
    public class GETDataGPRS
    {

        #region "定义"
        /// <summary>
        /// Capacity used by the three-argument constructor. The constant int 100 converts
        /// implicitly to the ushort parameter.
        /// </summary>
        public const int DefaultMaxClient = 100;
        /// <summary>
        /// Size in bytes of _recvDataBuffer, allocated once in Start and shared by every session
        /// receive: 4 × 1024 × 1024 = 4194304.
        /// </summary>
        public const int DefaultBufferSize = 4194304;//4MB
        /// <summary>
        /// Limit on the unresolved leftover text a session keeps between receives. It is compared
        /// with the string's character count, not a byte count, and a longer remainder is discarded
        /// in ReceiveData.
        /// </summary>
        public const int MaxDatagramSize = 4194304;//4M
        /// <summary>
        /// Raised when the calendar day no longer matches FlowDay, or when a callback adds a first
        /// baseline row. The polling loop for types 1 and 5 then calls SaveTable, reloads the
        /// baselines and lowers the flag again.
        /// </summary>
        bool SaveFlag = false;

        /// <summary>
        /// Scratch rows for MeterTYPE 0, indexed by jld_id. AcceptConn sizes the array to 1, 3, 6,
        /// 10, 15 or 21 entries, and ReadCallback_PLC fills it block by block before copying values
        /// into the live table.
        /// </summary>
        DataRow[] drDataTemp;
        #endregion

        #region 成员和属性及构造函数
        //报文解析器
        private DatagramResolver _resolver;

        //选择编码格式化器及其默认参数
        private Coder _coder;

        //服务端的IP地址
        private IPAddress _serverIP;

        //通讯端口
        private int _port;

        //最大连接到服务器的客户端数量
        private ushort _maxClient;

        //是否正在运行
        private bool _isRun;

        //接收数据的缓冲区
        private byte[] _recvDataBuffer;

        //连接到服务器的客户端Socket
        private Socket _svrSock;

        //连接到服务器的客户端的会话集合, 使用Hashtable存储
        private Hashtable _sessionTable;

        //当前客户端的数量
        private ushort _clientCount;

        //服务器运行日志
        private string _filePath;

        //当前监听的站点
        private stStation Station = default(stStation);

        //今日及昨日的累积量
        private DataTable dtToday_Flow = new DataTable();
        /// <summary>
        /// dtToday_Flow holds rows stamped with yesterday's date, which serve as the cumulative
        /// baseline for today; this table holds the rows one day earlier. FlowDay is today's date
        /// at midnight at the time of loading.
        /// </summary>
        private DataTable dtYesToday_FLOW = new DataTable();
        //今日及昨日的累积量所属的日期
        private DateTime FlowDay;

        #region PROPERTY
        /**
        * 服务端存储当前连接到其的Socket的属性
        * 
        * 此属性只读
        **/
        public Socket ServerSocket
        {
            // Null until Start creates the listening socket. Stop closes it but keeps the
            // reference.
            get { return _svrSock; }
        }

        /**
        * 数据报文分析处理器只读属性
        * 
        * 此属性具有可读可写权限
        **/
        public DatagramResolver Resovlver
        {
            get { return _resolver; }
            // When this is null, ReceiveData raises RecvData once per receive with the whole
            // decoded text instead of splitting it into datagrams.
            set { _resolver = value; }
        }

        /**
        * Session是用来保存当前服务端已经运行中的客户端的基本通信属性
        * 
        * 此属性只读
        **/
        public Hashtable SessionTable
        {
            // Created in Start with an initial capacity of 53 and set to null by Stop, so it is
            // usable only while the server runs.
            get { return _sessionTable; }
        }

        /**
        * TCP服务端可以支持的最大连接数量属性
        * 
        * 此属性只读
        **/
        public int Capacity
        {
            // Set only by the constructors that take a client count; the station constructor
            // leaves it 0.
            get { return _maxClient; }
        }

        /**
        * 连接到服务器的客户端的数量属性
        *
        * 只读属性
        **/
        public int SessionCount
        {
            get { return _clientCount; }
        }

        /**
        * TCP服务器是否正在运行
        * 
        * 此属性只读
        **/
        public bool IsRun
        {
            get { return _isRun; }
        }

        /**
        * TCP服务端日志存储路径
        *
        * 此属性只读
        **/
        public string FilePath
        {
            // The path constructors guarantee a trailing backslash; the station constructor leaves
            // this null.
            get { return _filePath; }
        }
        #endregion

        #region EVENT
        /**
        * 客户端连接事件
        **/
        public event NetEvent ClientConn;

        /**
        * 客户端关闭事件
        **/
        public event NetEvent ClientClose;

        /**
       * 服务器已满事件
       *
       * 目前未有应用到的地方
       **/
        public event NetEvent ServerFull;

        /**
        * 接受数据事件
        **/
        public event NetEvent RecvData;
        #endregion

        /**
        * 构造函数
        * @params
        *      IPAddress serverIP          监听的IP地址
        *      int port                    监听的端口
        *      ushort maxClient            最大监听数默认值100
        *      Coder coder                 编码对象
        **/
        public GETDataGPRS(IPAddress serverIP, int port, ushort maxClient, Coder coder, string filePath)
        {
            _serverIP = serverIP;
            _port = port;
            _maxClient = maxClient;
            _coder = coder;

            // The trailing backslash lets ReceiveData build the log path by plain concatenation of
            // _filePath and a file name.
            if (!filePath.EndsWith("\\"))
                filePath += "\\";

            _filePath = filePath;
        }

        /**
        * 构造函数，对付每个站的监听端口用
        * @params
        *      IPAddress serverIP          为每个站创建一个监听
        *      
        **/
        public GETDataGPRS(stStation strZhan)
        {
            // Copies the station record, from which both the listen address and the port come.
            // IPAddress.Parse throws FormatException if Station.ip is not a valid address text.
            // The coder, log path and capacity keep their defaults.
            Station = strZhan;
            _serverIP = IPAddress.Parse(Station.ip);
            _port = Station.port;
        }

        /**
        * 构造函数
        * @params
        *      IPAddress serverIP          监听的IP地址
        *      int port                    监听的端口
        *      ushort maxClient            最大监听数默认值100
        *      Coder coder                 编码对象
        **/
        public GETDataGPRS(IPAddress serverIP, int port, ushort maxClient, string filePath)
        {
            _serverIP = serverIP;
            _port = port;
            _maxClient = maxClient;
            // Without an explicit coder, the default encoding method of Coder is used for every
            // text conversion.
            _coder = new Coder(Coder.EncodingMothord.Default);

            if (!filePath.EndsWith("\\"))
                filePath += "\\";

            _filePath = filePath;
        }

        /**
        * 构造函数
        * @params
        *      IPAddress serverIP          监听的IP地址
        *      int port                    监听的端口
        *      ushort maxClient            最大监听数默认值100
        *      Coder coder                 编码对象
        **/
        public GETDataGPRS(IPAddress serverIP, int port, string filePath)
            : this(serverIP, port, DefaultMaxClient, filePath)
        {
        }
        #endregion
        #region 服务器端操作方法

        /**
        * 启动函数
        **/
        public virtual void Start()
        {
            // Every failure, including the already-running check, is caught below and only logged
            // through strAppend, so a caller learns of a failed start only by reading IsRun.
            try
            {
                // A second Start on a running instance would bind the same port again; this guard
                // turns that into a logged message instead.
                if (_isRun)

                    throw new ApplicationException("TcpSvr已经在运行.");

                //存储所有连接到其的通信session对象
                _sessionTable = new Hashtable(53);    //(53)hash表的默认备用表容量

                //接收数据的缓冲区init
                _recvDataBuffer = new byte[DefaultBufferSize]; //4MB

                //实例化TCP连接客户端Socket


                _svrSock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

                //构造监听点,并绑定端口,启动监听
                IPEndPoint localEP = new IPEndPoint(_serverIP, _port);
                // Bind throws when the address is not local or the port is already in use. The
                // catch then closes the socket because _isRun is still false.
                _svrSock.Bind(localEP);
                // Backlog of 5 pending connections, although AcceptConn takes only one client at a
                // time.
                _svrSock.Listen(5);

                // The success line is logged before BeginAccept. _isRun is set only after
                // BeginAccept returns, so a failure there still leads to the socket being closed
                // in the catch.
                ProgramGetData.strAppend(System.DateTime.Now.ToString() + "------" + Station.ZCName + "监听成功！");
                //开始异步的等待并接受客户端的连接
                _svrSock.BeginAccept(new AsyncCallback(AcceptConn), _svrSock);

                //置启动标志
                _isRun = true;
            }
            catch (System.Exception ex)
            {
                //未能监听时关闭Socket并记录原因
                if (!_isRun && _svrSock != null)
                    _svrSock.Close();
                // The station name is prefixed so the log shows which station's listener failed.
                ProgramGetData.strAppend(System.DateTime.Now.ToString() + "------" + Station.ZCName + ex.Message);
            }
        }

        /**
        * 停止事件
        **/
        public virtual void Stop()
        {
            //如果服务器未启动，抛出异常
            if (!_isRun)
            {
                // Unlike Start, Stop reports a wrong state by throwing to the caller rather than
                // logging.
                throw new ApplicationException("TcpSvr已经停止");
            }

            //清除启动标志
            _isRun = false;

            //如果TCP连接服务器的客户端的Socket连接是连接的，关闭连接
            if (_svrSock.Connected)
            {
                // A listening socket reports Connected as false, so this Shutdown is skipped for
                // the socket created in Start.
                _svrSock.Shutdown(SocketShutdown.Both);
            }

            //关闭所有该服务器接入的客户端
            CloseAllClient();

            //关闭Socket
            _svrSock.Close();

            //关闭通信Session对象
            _sessionTable = null;
        }

        /**
        * 关闭所有客户端提供
        **/
        public virtual void CloseAllClient()
        {
            //一个个的遍历().Values用来返回 Hashtable 中的值,并关闭
            foreach (Session session in _sessionTable.Values)
            {
                // Closes the session sockets directly, without raising ClientClose or changing
                // _clientCount, unlike CloseSession. The table is cleared afterwards because it
                // cannot be changed while its Values are being enumerated.
                session.Close();
            }

            //清空Session表
            _sessionTable.Clear();
        }

        /**
        * 关闭通信Session函数
        **/
        public virtual void CloseSession(Session closeClient)
        {
            //断言当前客户端对象不为空
            Debug.Assert(!(closeClient == null));

            //如果存在，关闭
            if (closeClient != null)
            {
                // Drops any partial datagram so a clone made later does not carry stale text.
                closeClient.Datagram = null;

                // The key is the SessionId stored on the session, the same kind of key FindSession
                // builds from a socket handle.
                _sessionTable.Remove(closeClient.ID);//移除这个session
                _clientCount--;                     //连接于服务器的客户的数减1

                //产生此客户端断开的事件
                if (ClientClose != null)
                {
                    // The event is raised before the socket is closed, so handlers still see the
                    // session's socket and its TypeOfExit.
                    ClientClose(this, new NetEventArgs(closeClient));
                }

                //关闭这个socket
                closeClient.Close();
            }
        }
        #endregion

        #region 以UTF-8编码方式发送文本到指定的客户端函数
        /**
        * 发送文本函数
        * @params
        *      Session recvDataClient      以一个Session表示的TCP客户端,发送者
        *      string datagram             文本的报文
        **/
        public virtual void SendText(Session recvDataClient, string datagram)
        {
            // The encoding depends on the Coder passed in or defaulted in the constructor.
            // BeginSend returns at once and SendDataEnd completes the send, so the caller does not
            // wait for delivery.
            byte[] dgBytes = _coder.GetTextBytes(datagram);
            recvDataClient.ClientSocket.BeginSend(dgBytes, 0, dgBytes.Length,
                SocketFlags.None, new AsyncCallback(SendDataEnd),
                recvDataClient.ClientSocket);
        }

        /**
        * 发送文件函数
        *
        * @params
        *      Session recvDataClient      以一个Session类型来表示的TCP客户端，文件的接受者
        *      FileStream fs               文件的数据流
        **/
        public virtual void SendFile(Session recvDataClient, String FilePath)
        {
            // The whole file is turned into one byte array by the coder and sent in a single
            // asynchronous send. A missing path throws a plain Exception to the caller.
            if (File.Exists(FilePath))
            {
                byte[] dgBytes = _coder.GetFileBytes(FilePath);
                recvDataClient.ClientSocket.BeginSend(dgBytes, 0, dgBytes.Length,
                    SocketFlags.None, new AsyncCallback(SendDataEnd),
                    recvDataClient.ClientSocket);

            }
            else
                throw new Exception("文件不存在");
        }
        #endregion

        #region Socket异步Accept、异步读以及完成调用函数

        /**
        * 关闭一个客户端Socket
        *
        * 仅仅用于由Socket引发的异常而进行内部的方法关闭
        **/
        protected virtual void CloseClient(Socket client, Session.ExitType exitType)
        {
            // Debug.Assert is checked only in debug builds. In release builds a null client fails
            // inside FindSession instead.
            Debug.Assert(!(client == null));    //判断当前socket对象是为为空

            //寻找存在同样属性的Session对象
            Session session = FindSession(client);

            //关闭断开的Session对象
            if (session != null)
            {
                // The exit type is set before CloseSession so that ClientClose handlers can read
                // why the session ended.
                session.TypeOfExit = exitType;   //给此session赋离开方式标志
                CloseSession(session);
            }
            else
            {
                // Reached when the socket has no entry in _sessionTable, for example after
                // CloseAllClient has cleared it.
                throw new ApplicationException("需要关闭的Socket对象不存在");
            }
        }


        /**
        * 异步的等待并接受连接到TCP的服务端的客户端的连接请求
        **/
        protected virtual void AcceptConn(IAsyncResult ar)
        {
            // Ends the pending accept started by Start or by the reconnect branch below. No new
            // accept is issued until this client disconnects, so one device connection is served
            // per listener.
            Socket svr = (Socket)ar.AsyncState;
            Socket client = svr.EndAccept(ar);                        //连接客户端
            // One StateObject wraps this connection. Every receive armed in the loop and every
            // callback that re-arms itself works on the same object and its buffer.
            StateObject state = new StateObject();
            state.workSocket = client;

            // PLC读流量总量,缓存今日和昨天的流量数据

            if (Station.MeterTYPE == "1" || Station.MeterTYPE == "5")
            {
                // Loads the baselines before the first poll so the type 1 and type 5 callbacks can
                // compute JRL and ZRL from the first reply.
                readTodayYesTerdayQL();
            }


            // Reused below: for type 0 it holds the highest jld_id; in the other branches it holds
            // the current meter's jld_id.
            int times = 0;
            int i;


            if (Station.MeterTYPE == "0")
            {
                // Uses the jld_id of the table's last row as the highest meter index, so the
                // station table must have at least one row and be ordered by jld_id.
                i = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count;
                times = System.Convert.ToInt16(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[i - 1]["jld_id"]);

                // The checks are separate ifs, not else-ifs, so the last match wins. For example,
                // with times = 7 the sizes 3, 6 and 10 are assigned in turn and 10 stays. The
                // sizes 1, 3, 6, 10, 15, 21 are sums of request blocks of 1, 2, 3, 4, 5 and 6
                // meters.
                if (times == 0)
                {
                    drDataTemp = new DataRow[1];
                }
                if (times >= 1)
                {
                    drDataTemp = new DataRow[3];
                }
                if (times >= 3)
                {
                    drDataTemp = new DataRow[6];
                }
                if (times >= 6)
                {
                    drDataTemp = new DataRow[10];
                }
                if (times >= 10)
                {
                    drDataTemp = new DataRow[15];
                }
                if (times >= 15)
                {
                    drDataTemp = new DataRow[21];
                }

                // NewRow creates rows with the live table's schema but does not add them to it.
                // Each row gets its index as jld_id, so position and meter id agree when
                // ReadCallback_PLC copies values across.
                for (int h = 0; h < drDataTemp.Length; h++)
                {
                    DataRow dr = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].NewRow();
                    drDataTemp[h] = dr;
                    drDataTemp[h]["jld_id"] = h;
                    drDataTemp[h]["STATION_NAME"] = Station.ZCName;
                }
            }

            // Runs for the lifetime of the connection and leaves only through the return in the
            // catch, once the client is no longer connected.
            while (true)
            {
                try
                {

                    System.Byte[] SendData = new System.Byte[8];
                    // 每次都重新定义数组，不然读完最后一个数据 读客户端数到无效值时 会有错误
                    Console.WriteLine(System.DateTime.Now.ToString() + "------" + Station.ZCName + "正在采集......！");
                    switch (Station.MeterTYPE)
                    {
                        case "0":                  //这里是标准仪表的通讯方式
                            #region 标准仪表类型
                            // As the byte list noted at the type 4 branch shows, the request bytes
                            // are unit, function 3, start register high/low and register count
                            // high/low, then the checksum. Four registers give an 8-byte reply,
                            // which ReadCallback_PLC decodes as the PLC clock.
                            SendData = TranData.Modbus_ReadData(1, 3, 16, 4);
                            client.Send(SendData);
                            // The receive is armed right after sending, and the one-second sleep
                            // gives the device time to reply before the next request.
                            state.BeginReceive(new AsyncCallback(ReadCallback_PLC));
                            System.Threading.Thread.Sleep(1000);
                            // Requests go out in growing blocks of 20 registers per meter starting
                            // at register 400: j=0 reads 20, j=1 reads 40 from 420, j=3 reads 60
                            // from 460, j=6 reads 80 from 520, j=10 reads 100 from 600 and j=15
                            // reads 120 from 700. After each block, j is moved to the block's last
                            // index, so the loop's increment lands on the next block's first
                            // meter. With 6 scratch rows, the blocks start at j = 0, 1 and 3, and
                            // the loop ends at 6.
                            for (int j = 0; j < drDataTemp.Length; j++)
                            {
                                if (j == 0)
                                {
                                    SendData = TranData.Modbus_ReadData(1, 3, 400 + (j * 20), 20);
                                }
                                if (j == 1)
                                {
                                    SendData = TranData.Modbus_ReadData(1, 3, 400 + (j * 20), 40);
                                    // Together with the loop increment, this jumps j from 1 to 3,
                                    // skipping the second meter of this two-meter block.
                                    j = 2;
                                }
                                if (j == 3)
                                {
                                    SendData = TranData.Modbus_ReadData(1, 3, 400 + (j * 20), 60);
                                    j = 5;
                                }
                                if (j == 6)
                                {
                                    SendData = TranData.Modbus_ReadData(1, 3, 400 + (j * 20), 80);
                                    j = 9;
                                }
                                if (j == 10)
                                {
                                    SendData = TranData.Modbus_ReadData(1, 3, 400 + (j * 20), 100);
                                    j = 14;
                                }
                                if (j == 15)
                                {
                                    SendData = TranData.Modbus_ReadData(1, 3, 400 + (j * 20), 120);
                                    j = 20;
                                }
                                // Each block's reply byte count is 2 × its register count (40, 80,
                                // 120, 160, 200 or 240), which is how ReadCallback_PLC tells the
                                // blocks apart.
                                client.Send(SendData);

                                //这里是 PLC出来的方式
                                state.BeginReceive(new AsyncCallback(ReadCallback_PLC));
                                System.Threading.Thread.Sleep(1000);
                            }

                            break;
                        #endregion
                        // Polls every meter row of the station. The unit address is jld_id + 1,
                        // and 16 registers from register 0 give the 32-byte reply that
                        // ReadCallback_PG expects.
                        case "1":
                            //这里是PG547电磁流量计一体机
                            #region PG547电磁流量计
                            for (int j = 0; j < ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count; j++)
                            {
                                times = int.Parse(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[j]["jld_id"].ToString());
                                SendData = TranData.Modbus_ReadData(times + 1, 3, 0, 16);

                                ////-------发送数据------------------------------------------
                                client.Send(SendData);
                                // Here the sleep comes before the receive is armed; a reply that
                                // has already arrived stays in the socket buffer and is returned
                                // by that receive.
                                System.Threading.Thread.Sleep(1000);

                                //这里是 PLC出来的方式
                                state.BeginReceive(new AsyncCallback(ReadCallback_PG));


                                //判断是否已过了累积量所属的日期
                                if (DateTime.Today != FlowDay)
                                {
                                    // A day change is detected per meter, so it is handled even in
                                    // the middle of a pass over the meters.
                                    SaveFlag = true;
                                }
                                if (SaveFlag)
                                {
                                    // The baselines are saved first and then reloaded for the new
                                    // day. Reversing the order would replace rows that callbacks
                                    // added before they were written.
                                    SaveTable(0);
                                    readTodayYesTerdayQL();
                                    SaveFlag = false;
                                }
                            }
                            break;
                        #endregion
                        case "2":
                            //这里是103的数据
                            #region  103数据
                            for (int j = 0; j < ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count; j++)
                            {
                                times = int.Parse(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[j]["jld_id"].ToString());
                                // 22 registers from register 7102 give the 44-byte reply that
                                // ReadCallback_103 accepts. The unit address again maps back to
                                // jld_id in the callback.
                                SendData = TranData.Modbus_ReadData(times + 1, 3, 7102, 22);
                                //---------发送数据----------
                                client.Send(SendData);
                                System.Threading.Thread.Sleep(1000);
                                //这里是 PLC出来的方式
                                state.BeginReceive(new AsyncCallback(ReadCallback_103));
                            }
                            break;
                        #endregion
                        // Type 3 sends nothing, but the loop still applies the pacing sleeps
                        // below.
                        case "3":
                            break;
                        case "4":
                            //这里是读取参数
                            #region  参数
                            for (int j = 0; j < ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows.Count; j++)
                            {
                                times = int.Parse(ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[j]["jld_id"].ToString());
                                // 15 registers from register 511 give the 30-byte reply that
                                // ReadCallback_CSB accepts.
                                SendData = TranData.Modbus_ReadData(times + 1, 3, 511, 15);

                                //--------发送数据
                                client.Send(SendData);
                                //{1, 3, 1, 255, 0, 15, 117, 242}
                                string strrcvdata = "";
                                // Builds a space-separated decimal text of the eight request
                                // bytes, for example " 1 3 1 255 0 15 117 242" for unit 1.
                                for (int x = 0; x < 8; x++)
                                {
                                    strrcvdata = strrcvdata + " " + SendData[x].ToString();

                                }

                                // This branch waits two seconds per meter instead of one before
                                // arming the receive.
                                System.Threading.Thread.Sleep(2000);
                                state.BeginReceive(new AsyncCallback(ReadCallback_CSB));
                            }
                            break;
                        #endregion
                        case "5":
                            #region 标准仪表类型
                            for (int j = 0; j < ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count; j++)
                            {
                                times = int.Parse(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[j]["jld_id"].ToString());
                                // 30 registers from register 4 give the 60-byte reply handled by
                                // ReadCallback_WZFX. Like type 1, this branch checks for a day
                                // change after each meter.
                                SendData = TranData.Modbus_ReadData(times + 1, 3, 4, 30);
                                //------------发送数据------------------
                                client.Send(SendData);
                                System.Threading.Thread.Sleep(1000);
                                //--------------读数据---------------------
                                state.BeginReceive(new AsyncCallback(ReadCallback_WZFX));
                                if (DateTime.Today != FlowDay)
                                {
                                    SaveFlag = true;
                                }
                                if (SaveFlag)
                                {
                                    SaveTable(0);
                                    readTodayYesTerdayQL();
                                    SaveFlag = false;
                                }

                            }

                            break;
                        #endregion
                        case "6":
                            //这里是(新程序方案)103的数据
                            #region   (新程序方案)103数据
                            for (int j = 0; j < ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows.Count; j++)
                            {

                                times = int.Parse(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[j]["jld_id"].ToString());
                                // Same callback and reply size as type 2, with 22 registers, but
                                // read from register 10100.
                                SendData = TranData.Modbus_ReadData(times + 1, 3, 10100, 22);
                                //---------发送数据----------
                                client.Send(SendData);
                                System.Threading.Thread.Sleep(1000);
                                //这里是 PLC出来的方式
                                state.BeginReceive(new AsyncCallback(ReadCallback_103));

                            }
                            break;
                        #endregion
                        // Any unknown MeterTYPE sends nothing and simply idles through the pacing
                        // below.
                        default:
                            break;
                    }
                }

                catch (System.Exception)        //socket完成后关闭
                {
                    //下位机断开连接时关闭socket，等待其重新连接
                    if (!client.Connected)
                    {
                        // Any exception while the socket is still connected is swallowed and the
                        // loop keeps polling. Only a dropped link closes the client, re-arms the
                        // accept on the listener and releases this thread.
                        client.Close();
                        svr.BeginAccept(new AsyncCallback(AcceptConn), svr);
                        return;
                    }
                }

                // During the minute 23:59, passes repeat every two seconds plus request time,
                // keeping readings fresh right before the day's totals roll over.
                if (DateTime.Now.Hour == 23 && DateTime.Now.Minute == 59)
                {
                    Thread.Sleep(2000);
                }
                else
                {
                    // intTimes starts at 0. Passes with intTimes 0 to 5 wait 3 seconds. From the
                    // seventh pass, the counter is clamped to 5 and incremented back to 6 each
                    // pass, so every later pass waits Station.readDiffTime. The field is not reset
                    // on reconnect, so the quick start happens once per instance.
                    if (intTimes > 5)
                    {
                        intTimes = 5;
                        Thread.Sleep(Station.readDiffTime);
                    }
                    else
                    {
                        Thread.Sleep(3000);
                    }
                }
                intTimes++;
            }

        }


        /// <summary>
        /// 转换PLC读取回来的日期数据
        /// </summary>
        /// <param name="plc_DateTime"></param>
        /// <returns></returns>
        private string getPLCDateTime(byte[] plc_DateTime)
        {
            // Bytes 3 to 10 are the four registers following the unit, function and byte-count
            // header. Each register's two bytes are written as two-digit hex, so BCD-coded values
            // read as decimal digits; for example, 0x09 0x30 becomes "0930".
            string[] stemp = new string[4];
            stemp[0] = plc_DateTime[3].ToString("X2") + plc_DateTime[4].ToString("X2");
            stemp[1] = plc_DateTime[5].ToString("X2") + plc_DateTime[6].ToString("X2");
            stemp[2] = plc_DateTime[7].ToString("X2") + plc_DateTime[8].ToString("X2");
            stemp[3] = plc_DateTime[9].ToString("X2") + plc_DateTime[10].ToString("X2");

            string year = stemp[0];
            string monthDay = stemp[1];
            string hourMinute = stemp[2];
            string seconds = stemp[3];

            // Builds "yyyy-MM-dd HH:mm:ss" text from the register pairs. For seconds, only the low
            // byte of the fourth register is used. The text is not checked for being a valid time.
            string dateTime = year + "-" + monthDay.Substring(0, 2) + "-" + monthDay.Substring(2, 2) + " " + hourMinute.Substring(0, 2) + ":" + hourMinute.Substring(2, 2) + ":" + seconds.Substring(2, 2);

            return dateTime;
        }
        /// <summary>
        /// Receive callback for MeterTYPE 0. One callback serves every reply on the connection, so
        /// the reply is recognised by its Modbus byte count alone.
        /// </summary>
        public void ReadCallback_PLC(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                int bytesRead = state.EndReceive(ar);
                // Byte 2 of a function-3 reply is the data byte count, that is twice the register
                // count requested.
                int ReadLength = state.buffer[2];

                #region 读取PLC时间
                try
                {
                    if (ReadLength == 8)
                    {
                        // Updates the first row of the station's clock table; any error, such as a
                        // missing table or row, is ignored.
                        ProgramGetData.dsZhanDateTime.Tables[Station.ZCID].Rows[0]["PLCTime"] = getPLCDateTime(state.buffer);
                    }
                }
                catch { }
                #endregion

                #region  转换方法
                DataRow[] dr1;
                DataRow[] drNew;
                try
                {
                    // 40 bytes is the single-meter block requested at j = 0. Each following case
                    // matches a block of k meters with 40 × k bytes and maps the decoded rows back
                    // onto drDataTemp positions.
                    if (ReadLength == 40)
                    {
                        dr1 = new DataRow[] { drDataTemp[0] };
                        drNew = TranData.GetDataTran_GPRS(dr1, state.buffer, Station.MeterTYPE);
                        // Copying ItemArray keeps the scratch row object itself, so its jld_id
                        // position stays fixed while its values are replaced.
                        drDataTemp[0].ItemArray = drNew[0].ItemArray;

                    }
                }
                catch { }
                try
                {

                    if (ReadLength == 80)
                    {
                        dr1 = new DataRow[] { drDataTemp[1], drDataTemp[2] };
                        drNew = TranData.GetDataTran_GPRS(dr1, state.buffer, Station.MeterTYPE);
                        for (int i = 1; i < 3; i++)
                        {
                            drDataTemp[i].ItemArray = drNew[i - 1].ItemArray;
                        }
                    }
                }
                catch { }
                try
                {

                    if (ReadLength == 120)
                    {
                        dr1 = new DataRow[] { drDataTemp[3], drDataTemp[4], drDataTemp[5] };
                        drNew = TranData.GetDataTran_GPRS(dr1, state.buffer, Station.MeterTYPE);
                        for (int i = 3; i < 6; i++)
                        {
                            drDataTemp[i].ItemArray = drNew[i - 3].ItemArray;
                        }
                    }
                }
                catch { }
                try
                {

                    if (ReadLength == 160)
                    {
                        dr1 = new DataRow[] { drDataTemp[6], drDataTemp[7], drDataTemp[8], drDataTemp[9] };
                        drNew = TranData.GetDataTran_GPRS(dr1, state.buffer, Station.MeterTYPE);
                        for (int i = 6; i < 10; i++)
                        {
                            drDataTemp[i].ItemArray = drNew[i - 6].ItemArray;
                        }
                    }
                }
                catch { }
                try
                {

                    if (ReadLength == 200)
                    {
                        dr1 = new DataRow[] { drDataTemp[10], drDataTemp[11], drDataTemp[12], drDataTemp[13], drDataTemp[14] };
                        drNew = TranData.GetDataTran_GPRS(dr1, state.buffer, Station.MeterTYPE);
                        for (int i = 10; i < 15; i++)
                        {
                            drDataTemp[i].ItemArray = drNew[i - 10].ItemArray;
                        }
                    }
                }
                catch { }
                try
                {

                    if (ReadLength == 240)
                    {
                        dr1 = new DataRow[] { drDataTemp[15], drDataTemp[16], drDataTemp[17], drDataTemp[18], drDataTemp[19], drDataTemp[20] };
                        drNew = TranData.GetDataTran_GPRS(dr1, state.buffer, Station.MeterTYPE);
                        for (int i = 15; i < 21; i++)
                        {
                            drDataTemp[i].ItemArray = drNew[i - 15].ItemArray;
                        }
                    }
                }
                catch { }
                #endregion


                int jldid;
                float mdf_SSL, mdf_WD, mdf_YL, mdf_MD;
                DataRow[] jld_parameter;
                string str_cl, str_ds;

                // Runs after every reply, including the 8-byte clock reply, and copies values from
                // the scratch row whose index equals the row's jld_ID. An id at or beyond
                // drDataTemp.Length throws here; the outer catch absorbs it, so this callback arms
                // no further receive.
                foreach (DataRow dr in ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows)                              //以Jldid为条件筛选，赋值
                {
                    jldid = System.Convert.ToInt16(dr["jld_ID"]);  //计量点id

                    ProgramGetData.strAppend("前\t" + System.DateTime.Now.ToString() + "\t" + strPrint(dr), Station.ZCName);
                    dr["WD"] = drDataTemp[jldid]["WD"];     //温度
                    dr["YL"] = drDataTemp[jldid]["YL"];     //压力
                    dr["CY"] = drDataTemp[jldid]["CY"];     //差压
                    dr["SSL"] = drDataTemp[jldid]["SSL"];   //瞬时量
                    dr["JRL"] = drDataTemp[jldid]["JRL"];   //今日累积量
                    dr["ZRL"] = drDataTemp[jldid]["ZRL"];   //昨日累积量
                    dr["LJL"] = drDataTemp[jldid]["LJL"];   //累积量
                    dr["BYL"] = drDataTemp[jldid]["BYL"];   //本月累积量
                    dr["SYL"] = drDataTemp[jldid]["SYL"];   //上月累积量

                    dr["JRSJ"] = drDataTemp[jldid]["JRSJ"];   //今日时间
                    dr["ZRSJ"] = drDataTemp[jldid]["ZRSJ"];   //昨日时间

                    dr["YBZT"] = drDataTemp[jldid]["YBZT"];   //仪表状态
                    try
                    {
                        // Rows whose MeterTYPE column reads pulse get a computed working-condition
                        // flow (SSGKLL) checked against the parameter limits. All other rows
                        // derive CXFLAG from the differential pressure CY alone.
                        if (dr["MeterTYPE"].ToString() == "脉冲")
                        {
                            #region  脉冲 写算法
                            if (dr["SSL"].ToString() != "")
                            {
                                // Empty readings fall back to 0 instead of failing the parse.
                                mdf_SSL = System.Convert.ToSingle(dr["SSL"].ToString());       //瞬时量
                            }
                            else
                            {
                                mdf_SSL = 0f;
                            }
                            if (dr["WD"].ToString() != "")
                            {
                                mdf_WD = float.Parse(dr["WD"].ToString());                       //温度
                                // Converts to kelvin; for example, 20 becomes 293.15.
                                mdf_WD = mdf_WD + 273.15f;                                       //温度转为开氏温度 
                            }
                            else
                            {
                                mdf_WD = 0f;
                            }
                            // A pressure of "0" or empty sets SSGKLL to 0, which also avoids
                            // dividing by zero in the formula below.
                            if (dr["YL"].ToString() != "" && dr["YL"].ToString() != "0")
                            {
                                mdf_YL = System.Convert.ToSingle(dr["YL"].ToString());         //压力
                                //关于密度算法的api搞不进去  数值算的不是特别准确，只能二级近似 2013.12.9
                                if (mdf_YL > 0.1 && mdf_YL < 0.5)
                                {
                                    // For example, YL = 0.3 gives 0.999 − 0.008 × 0.2 / 0.2 =
                                    // 0.991. At exactly 0.1 or 0.5 no branch assigns a value.
                                    mdf_MD = 0.999f - 0.008f * (mdf_YL - 0.1f) / (0.5f - mdf_YL);
                                }
                                else if (mdf_YL < 0.1)
                                {
                                    mdf_MD = 0.998f;
                                }
                                else if (mdf_YL > 0.5)
                                {
                                    mdf_MD = 0.988f;
                                }
                                // For example, SSL 240, WD 20 (T = 293.15) and YL 0.101325 give
                                // 240 × 293.15 × 0.101325 × 0.998 / 293.15 / 0.101325 / 24 = 9.98,
                                // which format "0.#" writes as "10".
                                dr["SSGKLL"] = ((mdf_SSL * mdf_WD * 0.101325 * 0.998 / 293.15) / mdf_YL / 24).ToString("0.#");
                            }
                            else
                            {
                                dr["SSGKLL"] = 0;
                            }
                            #endregion
                            // If the meter has no parameter row, indexing [0] throws; the empty
                            // catch then leaves CXFLAG as it was.
                            jld_parameter = ProgramGetData.dsPparameter.Tables[Station.ZCID].Select("jld_id='" + jldid + "'");
                            //获取参数
                            str_cl = jld_parameter[0]["CLXX"].ToString();
                            str_ds = jld_parameter[0]["CLSX"].ToString();
                            dr["CXFLAG"] = TranData.GetCxFlag(dr["SSGKLL"].ToString(), str_cl, str_ds);
                        }
                        else
                        {
                            dr["CXFLAG"] = TranData.GetCxFlag(dr["CY"].ToString());
                        }
                    }
                    catch { }
                    ProgramGetData.strAppend("后\t" + System.DateTime.Now.ToString() + "\t" + strPrint(dr), Station.ZCName);
                }



                // Re-arms the receive so the next reply on the shared StateObject also comes back
                // here.
                state.BeginReceive(new AsyncCallback(ReadCallback_PLC));
            }
            catch (System.Exception)
            {

            }
        }
        /// <summary>
        /// 获取昨日及今日的累积量
        /// </summary>
        private void readTodayYesTerdayQL()
        {
            // Parsing the date-only text drops the time of day; FlowDay therefore becomes today at
            // midnight, which is what the polling loop compares with DateTime.Today.
            DateTime yesTerday = DateTime.Now.AddDays(-1);
            yesTerday = DateTime.Parse(yesTerday.ToString("yyyy-MM-dd"));
            FlowDay = yesTerday.AddDays(1);
            // dtToday_Flow receives the baselines stamped yesterday and ordered by JLD_ID. The
            // station id is embedded in the SQL text with its quotes doubled.
            string MySQL = GetData_PLC.SQL_Strings.strSQL_Read_Today_YesterDay_Flow + " where STATION_ID='" + EscapeSql(Station.ZCID) + "'" +
                            " and  RTIME=to_date('" + yesTerday.ToString("yyyy-MM-dd")+ "', 'yyyy-mm-dd') order by JLD_ID";
            dtToday_Flow = GetData_PLC.OracleLink.ExecuteDataTable(MySQL, "DTJK","");

            // Same query one day earlier, giving the previous baseline from which yesterday's
            // total is derived.
            MySQL = GetData_PLC.SQL_Strings.strSQL_Read_Today_YesterDay_Flow + " where STATION_ID='" + EscapeSql(Station.ZCID) + "'" +
                            " and  RTIME=to_date('" + yesTerday.AddDays(-1).ToString("yyyy-MM-dd") + "', 'yyyy-mm-dd') order by JLD_ID";
            dtYesToday_FLOW = GetData_PLC.OracleLink.ExecuteDataTable(MySQL, "DTJK","");
        }
        /// <summary>
        ///   保存数据 
        /// </summary>
        /// <param name="intSaveFlag">保存不同位置的数据</param>
        private void SaveTable(int intSaveFlag)
        {
            // Leaves SaveFlag raised; the polling loop clears it only after reloading.
            SaveFlag = true;
            System.Threading.Thread.Sleep(2000);
            // Writes dtToday_Flow, including rows added in memory by the callbacks, through the
            // station-filtered select text of the same query.
            string MySQL = GetData_PLC.SQL_Strings.strSQL_Read_Today_YesterDay_Flow + " where STATION_ID='" + EscapeSql(Station.ZCID) + "'";
            GetData_PLC.OracleLink.SaveDataTable(MySQL, dtToday_Flow, "DTJK", "");
        }
        /// <summary>
        /// SQL字符串字面量转义
        /// </summary>
        private static string EscapeSql(string value)
        {
            // Doubles single quotes so the value stays inside its SQL string literal; for example,
            // A'B becomes A''B. A null value is returned as null.
            return value == null ? null : value.Replace("'", "''");
        }
        /// <summary>
        /// 威思速度方案
        /// </summary>
        /// <param name="ar"></param>
        public void ReadCallback_WZFX(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;

                int bytesRead = state.EndReceive(ar);
                int ReadLength = state.buffer[2];
                // Requests used jld_id + 1 as the unit address, so unit 1 maps to row position 0.
                // The real-time and parameter tables must therefore be ordered so that position
                // equals jld_id.
                int jldid = state.buffer[0] - 1;


                #region 解析数据
                // 60 bytes is the 30-register reply of the type 5 request. Other lengths skip the
                // decode and do not re-arm, but still run the daily-total section below.
                if (ReadLength == 60)
                {
                    ProgramGetData.strAppend("前\t" + System.DateTime.Now.ToString() + "\t" + strPrint(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]), Station.ZCName);

                    // The decoder's row replaces all values of the live row. JLD_NAME is then
                    // restored from the parameter row at the same position.
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid].ItemArray = TranData.GetDataTran_GPRS(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid], state.buffer, Station.MeterTYPE).ItemArray;
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["JLD_NAME"] = ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldid]["JLD_NAME"];


                    try
                    {
                        // 通过流速值，与参数表中的流速值进行比较，判断流量状态。
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["CXFlag"] = TranData.GetCxFlag(
                                                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["SSGKLL"].ToString(),
                                                        ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldid]["CLXX"].ToString(),
                                                        ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldid]["CLSX"].ToString());

                    }
                    catch { }

                    // The SYL value moves into the parameter row's Gr column and is cleared in the
                    // real-time row.
                    ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldid]["Gr"] = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["SYL"];
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["SYL"] = "";

                    ProgramGetData.strAppend("后\t" + System.DateTime.Now.ToString() + "\t" + strPrint(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]), Station.ZCName);

                    // Re-arms this callback only after a matched reply.
                    state.BeginReceive(new AsyncCallback(ReadCallback_WZFX));
                }
                #endregion

                #region   计算今日用量及今日用量
                try
                {
                    string strLJL = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["LJL"].ToString();
                    // Looks up this meter's baseline for today among the rows loaded by
                    // readTodayYesTerdayQL or added here. When found, JRL = LJL − baseline; for
                    // example, 1500.5 − 1200 gives 300.5.
                    DataRow[] drLJL = dtToday_Flow.Select("JLD_ID in( '" + jldid + "')");

                    // 判断今天数据有几条 如果是0，就保存一条今天的量
                    if (drLJL.Length == 0)
                    {
                        DataRow dr = dtToday_Flow.NewRow();

                        // Stamps the new baseline with yesterday's date, matching the RTIME filter
                        // of readTodayYesTerdayQL, so the reload after saving finds it as today's
                        // baseline.
                        dr["rtime"] = DateTime.Parse(DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"));//今天记录如果时间比上次保存的数据时间大一天实时保存
                        dr["station_id"] = Station.ZCID;
                        dr["jld_id"] = jldid;
                        dr["flowtotal"] = strLJL;
                        dtToday_Flow.Rows.Add(dr);
                        // Asks the polling loop to save and reload on its next check.
                        SaveFlag = true;//保存一次当日流量
                    }
                    else
                    {
                        //关联实时表的流量计与当日累积量
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["JRL"] = float.Parse(strLJL) - float.Parse(drLJL[0]["flowtotal"].ToString());//用这种方式计算今日量才准  
                    }

                    // When found, ZRL = today's baseline − the previous one; for example, 1200 −
                    // 950 = 250. On the pass that added a new baseline, drLJL is still the earlier
                    // empty result, so that index throws and the empty catch leaves ZRL for a
                    // later reply.
                    DataRow[] drYesLJL = dtYesToday_FLOW.Select("JLD_ID in ('" + jldid + "')");

                    // 昨日表中没有当前流量计的昨日记录 也就是第一次运行这个程序
                    if (drYesLJL.Length < 1)
                    {

                        // Without an earlier baseline, yesterday's total is shown as blank rather
                        // than as a number.
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["ZRL"] = "";
                    }
                    else
                    {
                        //  昨日量 = 今天计量的累积量 - 昨日计量的累积量
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["ZRL"] = float.Parse(drLJL[0]["flowtotal"].ToString()) - float.Parse(drYesLJL[0]["flowtotal"].ToString());//用这种方式计算昨天量才准 
                    }
                }
                catch { }
                #endregion

            }
            catch { }
        }

        /// <summary>
        /// Type 1 receive callback, using the same steps as ReadCallback_WZFX but accepting 32-byte
        /// replies from the 16-register request.
        /// </summary>
        public void ReadCallback_PG(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;

                int bytesRead = state.EndReceive(ar);
                int ReadLength = state.buffer[2];
                // The unit address minus one gives the row position, as the type 1 loop sent
                // jld_id + 1.
                int jldid = state.buffer[0] - 1;

                #region 解析数据
                // Other lengths skip decoding and re-arming, but still reach the daily-total
                // section.
                if (ReadLength == 32)
                {
                    ProgramGetData.strAppend("前\t" + System.DateTime.Now.ToString() + "\t" + strPrint(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]), Station.ZCName);

                    // Replaces the whole live row with the decoded values, then restores the name
                    // from the parameter table.
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid].ItemArray = TranData.GetDataTran_GPRS(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid], state.buffer, Station.MeterTYPE).ItemArray;
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["JLD_NAME"] = ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldid]["JLD_NAME"];


                    try
                    {
                        // 通过流速值，与参数表中的流速值进行比较，判断流量状态。
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["CXFlag"] = TranData.GetCxFlag(
                                                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["SSGKLL"].ToString(),
                                                        ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldid]["CLXX"].ToString(),
                                                        ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldid]["CLSX"].ToString());

                    }
                    catch (System.Exception) { }

                    // Moves SYL into the parameter row's Gr and blanks it in the real-time row.
                    ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldid]["Gr"] = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["SYL"];
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["SYL"] = "";

                    ProgramGetData.strAppend("后\t" + System.DateTime.Now.ToString() + "\t" + strPrint(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]), Station.ZCName);

                    state.BeginReceive(new AsyncCallback(ReadCallback_PG));
                }
                #endregion

                #region   计算今日用量及今日用量
                try
                {
                    string strLJL = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["LJL"].ToString();
                    // The same baseline lookup and JRL = LJL − baseline rule as in
                    // ReadCallback_WZFX.
                    DataRow[] drLJL = dtToday_Flow.Select("JLD_ID in( '" + jldid + "')");

                    // 判断今天数据有几条 如果是0，就保存一条今天的量
                    if (drLJL.Length == 0)
                    {
                        DataRow dr = dtToday_Flow.NewRow();

                        // Dated yesterday so that it matches the RTIME filter used when the
                        // baselines are reloaded.
                        dr["rtime"] = DateTime.Parse(DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"));
                        dr["station_id"] = Station.ZCID;
                        dr["jld_id"] = jldid;
                        dr["flowtotal"] = strLJL;
                        dtToday_Flow.Rows.Add(dr);
                        SaveFlag = true;//保存一次当日流量
                    }
                    else
                    {
                        //关联实时表的流量计与当日累积量
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["JRL"] = float.Parse(strLJL) - float.Parse(drLJL[0]["flowtotal"].ToString());//用这种方式计算今日量才准  
                    }

                    // The same ZRL rule as in ReadCallback_WZFX; an empty lookup blanks the field.
                    DataRow[] drYesLJL = dtYesToday_FLOW.Select("JLD_ID in ('" + jldid + "')");
                    // 昨日表中没有当前流量计的昨日记录 也就是第一次运行这个程序
                    if (drYesLJL.Length < 1)
                    {

                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["ZRL"] = "";
                    }
                    else
                    {
                        //  昨日量 = 今天计量的累积量 - 昨日计量的累积量
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["ZRL"] = float.Parse(drLJL[0]["flowtotal"].ToString()) - float.Parse(drYesLJL[0]["flowtotal"].ToString());//用这种方式计算昨天量才准 
                    }
                }
                catch { }
                #endregion

            }
            catch { }
        }


        /// <summary>
        /// Type 4 receive callback, using the same steps as ReadCallback_WZFX for 30-byte replies
        /// from the 15-register parameter request.
        /// </summary>
        public void ReadCallback_CSB(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;

                int bytesRead = state.EndReceive(ar);
                int ReadLength = state.buffer[2];
                // The unit address minus one is used as the position in both the real-time and the
                // parameter table.
                int jldid = state.buffer[0] - 1;

                #region 解析数据
                // 30 bytes equals 15 registers; other lengths do not re-arm the receive.
                if (ReadLength == 30)
                {
                    ProgramGetData.strAppend("前\t" + System.DateTime.Now.ToString() + "\t" + strPrint(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]), Station.ZCName);


                    // The decoded parameter reply overwrites the real-time row at this position.
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid].ItemArray = TranData.GetDataTran_GPRS(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid], state.buffer, Station.MeterTYPE).ItemArray;
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["JLD_NAME"] = ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldid]["JLD_NAME"];


                    try
                    {
                        // 通过流速值，与参数表中的流速值进行比较，判断流量状态。
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["CXFlag"] = TranData.GetCxFlag(
                                                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["SSGKLL"].ToString(),
                                                        ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldid]["CLXX"].ToString(),
                                                        ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldid]["CLSX"].ToString());

                    }
                    catch { }

                    ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldid]["Gr"] = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["SYL"];
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["SYL"] = "";

                    ProgramGetData.strAppend("后\t" + System.DateTime.Now.ToString() + "\t" + strPrint(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]), Station.ZCName);

                    // Re-arms this callback for the next 30-byte reply.
                    state.BeginReceive(new AsyncCallback(ReadCallback_CSB));
                }
                #endregion

                #region   计算今日用量及今日用量
                try
                {
                    string strLJL = ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["LJL"].ToString();
                    // The type 4 loop never loads baselines or calls SaveTable, so any row added
                    // below stays in memory only.
                    DataRow[] drLJL = dtToday_Flow.Select("JLD_ID in( '" + jldid + "')");

                    // 判断今天数据有几条 如果是0，就保存一条今天的量
                    if (drLJL.Length == 0)
                    {
                        DataRow dr = dtToday_Flow.NewRow();

                        dr["rtime"] = DateTime.Parse(DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"));
                        dr["station_id"] = Station.ZCID;
                        dr["jld_id"] = jldid;
                        dr["flowtotal"] = strLJL;
                        dtToday_Flow.Rows.Add(dr);
                        SaveFlag = true;//保存一次当日流量
                    }
                    else
                    {
                        //关联实时表的流量计与当日累积量
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["JRL"] = float.Parse(strLJL) - float.Parse(drLJL[0]["flowtotal"].ToString());//用这种方式计算今日量才准  
                    }

                    // The same ZRL derivation as in the other callbacks; for type 4,
                    // dtYesToday_FLOW is empty unless it was loaded elsewhere, so ZRL is blanked.
                    DataRow[] drYesLJL = dtYesToday_FLOW.Select("JLD_ID in ('" + jldid + "')");

                    // 昨日表中没有当前流量计的昨日记录 也就是第一次运行这个程序
                    if (drYesLJL.Length < 1)
                    {

                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["ZRL"] = "";
                    }
                    else
                    {
                        //  昨日量 = 今天计量的累积量 - 昨日计量的累积量
                        ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["ZRL"] = float.Parse(drLJL[0]["flowtotal"].ToString()) - float.Parse(drYesLJL[0]["flowtotal"].ToString());//用这种方式计算昨天量才准 
                    }
                }
                catch { }
                #endregion

            }
            catch { }
        }

        private string strPrint(DataRow dr)
        {
            // Tab-separated log text with name, instantaneous flow, temperature, pressure and
            // cumulative total; the callbacks log it before and after each update.
            return dr["JLD_NAME"] + "\t瞬时量：" + dr["SSL"] + "\t温度：" + dr["WD"] + "\t压力：" + dr["YL"] + "\t累积量：" + dr["LJL"];
        }
        /// <summary>
        /// 读取103数据
        /// </summary>
        /// <param name="ar"></param>
        public void ReadCallback_103(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;

                int bytesRead = state.EndReceive(ar);
                // Byte count of the reply; 22 registers requested by types 2 and 6 give 44.
                int ReadLength = state.buffer[2];
                int jldid = state.buffer[0] - 1;

                // Types 2 and 6 only replace the row values and restore the name; they compute no
                // status flag and no daily totals.
                if (ReadLength == 44)
                {
                    ProgramGetData.strAppend("前\t" + System.DateTime.Now.ToString() + "\t" + strPrint(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]), Station.ZCName);
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid].ItemArray = TranData.GetDataTran_GPRS(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid], state.buffer, Station.MeterTYPE).ItemArray;
                    ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]["JLD_NAME"] = ProgramGetData.dsPparameter.Tables[Station.ZCID].Rows[jldid]["JLD_NAME"];
                    // Re-armed before the after-log, so a logging failure would not prevent the
                    // next receive.
                    state.BeginReceive(new AsyncCallback(ReadCallback_103));
                    ProgramGetData.strAppend("后\t" + System.DateTime.Now.ToString() + "\t" + strPrint(ProgramGetData.dsJLDataRealTime.Tables[Station.ZCID].Rows[jldid]), Station.ZCName);
                }
            }
            catch { }
        }
        #endregion

        #region 辅助功能函数

        /**
        * 按照Socket查找Session对象辅助函数
        * @params
        *      Socket client       以一个Socket对象表示的TCP客户端
        * @return
        *      以一个Session返回的TCP客户端对象
        **/
        private Session FindSession(System.Net.Sockets.Socket client)
        {
            // Builds the key from the socket's handle cast to int, matching Session.ID. Hashtable
            // returns null for a missing key, and CloseClient turns that into an exception.
            SessionId id = new SessionId((int)client.Handle);   //得到具此属性的session的TCP客户端
            return (Session)_sessionTable[id];
        }

        #endregion

        #region 异步接收的数据处理方法
        /**
        * 异步接收数据
        * 
        * 0.TCP的客户端在此登陆，并调用用户方法注册欢迎词
        * 1.异步接收到达的信息
        * 2.进行相关的信息处理
        * 3.报文分析
        **/
        protected virtual void ReceiveData(IAsyncResult iar)
        {
            //以socket为发送的载体
            Socket client = (Socket)iar.AsyncState;
            try
            {
                // A zero-byte result means the peer closed the connection in an orderly way.
                int recv = client.EndReceive(iar);
                //接收数据请求终止
                if (recv == 0)
                {
                    // Closes and removes the session; no further receive is armed for this socket.
                    CloseClient(client, Session.ExitType.NormalExit);    //关闭这个客户端
                    return;
                }

                string datagram;

                // 添加透明传输支持
                if (_recvDataBuffer[0] == 85)
                {
                    // A first byte of 85 marks pass-through data: that byte is skipped and the
                    // remaining recv − 1 bytes are decoded.
                    datagram = _coder.GetEncodingString(_recvDataBuffer, 1, recv - 1);
                }
                else
                {
                    string FileName = "TCP监控.txt";
                    // Other data is decoded in full, appended to the monitor log file under
                    // _filePath, and wrapped in "Receive Data:" and "##" before it is resolved.
                    datagram = _coder.GetEncodingString(_recvDataBuffer, 0, recv);
                    _coder.WriteFile(_filePath + FileName, datagram);
                    datagram = "Receive Data:" + datagram + "##";
                }

                //产生到达消息事件
                if (RecvData != null)
                {
                    //寻找一个符合当前条件的客户端对象
                    Session recvDataClient = FindSession(client);
                    // Without a resolver the session would also be needed below, so a missing
                    // session fails in either case.
                    Debug.Assert(!(recvDataClient == null));

                    //报文分析
                    if (_resolver != null) //报文分析存在
                    {
                        //如果客户端已存在报文，加以分析
                        if (recvDataClient.Datagram != null
                            && recvDataClient.Datagram.Length != 0)
                        {
                            // Joins the remainder kept from the last receive with the new text, so
                            // a datagram split across two receives is resolved as one.
                            datagram = recvDataClient.Datagram + datagram; //报文合并
                        }

                        //报文分析 解决沾粘包问题，先保留客户端接收到的数据,分析其中完整的datagram
                        string[] datagrams = _resolver.Resolve(ref datagram);

                        //依次将分析好的报文发送出去
                        foreach (string dg in datagrams)
                        {
                            // Each complete datagram is raised on its own clone, leaving the
                            // original session to keep only the unresolved remainder.
                            Session e = (Session)((ICloneable)recvDataClient).Clone();
                            e.Datagram = dg;
                            // Every event gets _recvDataBuffer, the buffer the next receive writes
                            // into again.
                            e.DataBuffer = _recvDataBuffer;
                            RecvData(this, new NetEventArgs(e));
                        }

                        //将剩下的报文放入Session保存以用来下次接受进行报文的合并
                        recvDataClient.Datagram = datagram;

                        //如果报文大于预定的报文缓冲最大长度，而又没有新的信息到达时，清空并抛弃
                        if (recvDataClient.Datagram.Length > MaxDatagramSize)
                            recvDataClient.Datagram = null;     // drop huge illegal data
                    }
                    else //报文分析器不存在
                    {
                        //信息抛出事件
                        Session e = (Session)((ICloneable)recvDataClient).Clone();
                        // Without a resolver, the whole decoded text of this receive becomes one
                        // event.
                        e.Datagram = datagram;
                        e.DataBuffer = _recvDataBuffer;
                        RecvData(this, new NetEventArgs(e));
                    }
                }

                // 使用异步方法接收客户端
                client.BeginReceive(_recvDataBuffer, 0, _recvDataBuffer.Length,
                SocketFlags.None, new AsyncCallback(ReceiveData), client);
            }
            catch (SocketException e)
            {
                // Error 10054 means the peer reset the connection, so the session is closed as an
                // exception exit. Other socket errors end receiving for this client without
                // closing its session.
                if (10054 == e.ErrorCode)   //非法用户断开连接， 10054(0x2746) – An existing connection was forcibly closed by the remote host
                {
                    CloseClient(client, Session.ExitType.ExceptionExit);
                }
            }
            catch (ObjectDisposedException e)
            {
                // Raised when the socket is closed while a receive is pending; the exception is
                // swallowed and no new receive is armed.
                if (e != null)
                {
                    e = null;
                }

            }

        }




        /**
        * 发送完成调用函数
        **/
        protected virtual void SendDataEnd(IAsyncResult iar)
        {
            Socket remote = (Socket)iar.AsyncState;
            // Completes the asynchronous send started by SendText or SendFile; the byte count is
            // not checked against the length sent.
            int sent = remote.EndSend(iar);
        }

        #endregion
        /// <summary>
        /// Counts polling passes for AcceptConn's pacing. Because it is an instance field, it
        /// persists across reconnects.
        /// </summary>
        int intTimes = 0;
    }

    #endregion
}
