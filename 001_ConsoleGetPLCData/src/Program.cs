/*
 * Loads station and metering-point lists from a database into shared static tables at startup. A
 * station with several comma-separated addresses is split into one entry per address, and one
 * collector thread is started for each entry that has points, grouped by NETTYPE. A separate
 * thread then loops about every 1.1 seconds. It writes the tables to XML and JSON files under
 * Data\RealTime and polls database flags for parameter rereads, clock-sync requests and the
 * restart of a single station's thread. InitialTalbe must run first, because the start methods
 * look up tables by station ID and a restart reloads the Config snapshots it writes. Log lines go
 * to the console and to a daily text file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Data;
using System.Text.RegularExpressions;
using System.Threading;
using ConsoleGetPLCData.CS;



namespace ConsoleGetPLCData
{
        /// <summary>
        /// Keeps the shared tables and paths as public statics, while the thread registry and the
        /// SQL scratch text are instance fields of the single object that Main creates.
        /// </summary>
        class ProgramGetData
        {
            /// <summary>
            /// Holds one table per collector station ID, named by the split ID such as X_0, with
            /// one row per metering point; the save loop serializes all of it on every pass.
            /// </summary>
            public static DataSet dsJLDataRealTime = new DataSet();
            /// <summary>
            /// Parameter tables carry the same names as those in dsJLDataRealTime, with one row per
            /// point including its range bounds; they are written to the par folder only when
            /// blWriteParXMLFlag is set.
            /// </summary>
            public static DataSet dsPparameter = new DataSet();
            /// <summary>
            /// InitialTalbe names this table SsSC and gives it one row per database config row,
            /// with the in and out point lists.
            /// </summary>
            public static DataTable dtScRealTime = new DataTable();
            /// <summary>
            /// Holds one single-row status table per station ID; DataTableToJson reads its PLCTime
            /// and the save loop sets its TongBuFlag.
            /// </summary>
            public static DataSet dsZhanDateTime = new DataSet();
            /// <summary>
            /// Station rows as read from the database, before any address splitting.
            /// </summary>
            public static DataTable dtZhan = new DataTable();
            public static DataTable dtZhanNet = new DataTable();
            public static DataTable dtZhanGPRS = new DataTable();
            /// <summary>
            /// A copy of dtZhan in which a row with several comma-separated IPs becomes one row per
            /// IP; dtZhanNet and dtZhanGPRS are filtered from it.
            /// </summary>
            public static DataTable dtTempZhan = new DataTable();
            /// <summary>
            /// Built from the working directory when the type is initialized, not from the
            /// executable's folder, so launching from another directory moves all data files.
            /// </summary>
            public static string strAPPDataPath = Environment.CurrentDirectory + "\\Data\\";
            public static string strParPath = strAPPDataPath + "par\\";
            public static string strConfigPath = strAPPDataPath + "Config\\";
            public static string strDataPath = strAPPDataPath + "RealTime\\";
            public static string strDataPath_JlData = strDataPath + "JlData\\";
            public static string strDataPath_ScData = strDataPath + "ScData\\";
            public static string strDataPath_DataTime = strDataPath + "DateTime\\";
            public static string strDataPath_Log = strDataPath + "log\\";
            /// <summary>
            /// Computed once at type initialization as Year-Month-Day with no zero padding, so a
            /// run that crosses midnight keeps writing to the file named for the day it started.
            /// </summary>
            public static string strLogPath = strDataPath + "log\\" + DateTime.Now.Year.ToString() + "-" + DateTime.Now.Month.ToString() + "-" + DateTime.Now.Day.ToString() + "_log.txt";
            /// <summary>
            /// Only a prefix; strAppend(message, ZCMC) adds the station name and .txt.
            /// </summary>
            public static string strLogPath_Data = strDataPath + "log\\" + DateTime.Now.Year.ToString() + "-" + DateTime.Now.Month.ToString() + "-" + DateTime.Now.Day.ToString() + "_Datalog_";
            /// <summary>
            /// Raised by InitialTalbe and by a readparflag request, and cleared by the save loop
            /// after it writes the par files; it is a plain static bool shared across threads.
            /// </summary>
            public static bool blWriteParXMLFlag = false;
            private string strErr = "";
            private string strSQL = "";
            /// <summary>
            /// Maps a station ID to its running collector thread so the restart request in the save
            /// loop can abort and replace it; Add throws on a repeated ID.
            /// </summary>
            private Dictionary<string, Thread> ThreadDictionary = new Dictionary<string, Thread>();
            /// <summary>
            /// Every start method replaces this array, so after startup it holds only the last
            /// group started; ThreadDictionary is what keeps every thread reachable.
            /// </summary>
            private Thread[] GetPLCDataThread;

            /// <summary>
            /// Startup runs in order: folders and the day's log, all tables, then the GPRS and
            /// NETTYPE 0 collectors, the calculation thread and finally the save loop, with pauses
            /// between stages. InitialTalbe has to finish first, because the start methods look up
            /// dsJLDataRealTime by station ID.
            /// </summary>
            static void Main(string[] args)
            {

                strAppend(DateTime.Now.ToString() + "------启动实时采集程序！");
  
                // CreateDirectory does nothing for a folder that already exists, so these calls
                // are harmless on every run; the JSON subfolder is made here because the save loop
                // writes into it without creating it.
                Directory.CreateDirectory(strAPPDataPath);
                Directory.CreateDirectory(strParPath);
                Directory.CreateDirectory(strDataPath);
                Directory.CreateDirectory(strConfigPath);
                Directory.CreateDirectory(strDataPath_JlData + "JSON\\");
                Directory.CreateDirectory(strDataPath_ScData);
                Directory.CreateDirectory(strDataPath_DataTime);
                Directory.CreateDirectory(strDataPath_Log);


                FileInfo Log = new FileInfo(strLogPath);

                // Creates an empty log file for today if needed and closes the handle at once, so
                // strAppend can open the file for appending.
                if (!Log.Exists)
                {
                    File.CreateText(strLogPath).Close();
                }

                ProgramGetData ppData = new ProgramGetData();
                ppData.InitialTalbe();
                Thread.Sleep(5000);
               
                //启动计量点
                ppData.GetGPRSStart();
                ppData.GetNetStart();
                Thread.Sleep(3000);
                strAppend(DateTime.Now.ToString() + "------启动输差实时计算线程！");
                // The calculation runs on its own thread, and this call returns right after
                // starting it.
                ppData.ScCal();
                Thread.Sleep(3000);
                ppData.SaveXML();
                // Blocks the main thread; the worker threads are foreground threads by default, so
                // pressing a key ends Main but not the process.
                Console.ReadKey();

            }
            /// <summary>
            /// Starts the endless save-and-poll loop on a new foreground thread.
            /// </summary>
            private void SaveXML()
            {

                Thread SaveXML_Thread = new Thread(SaveXML_ReadPar);
                SaveXML_Thread.Start();

            }
            /// <summary>
            /// Starts ZhanXianScCal of a new ScCal object on its own thread, and logs completion as
            /// soon as Start returns, not when the calculation finishes.
            /// </summary>
            private void ScCal()
            {
                ScCal cal = new ScCal();
                Thread ScCalThread = new Thread(cal.ZhanXianScCal);
                ScCalThread.Start();
                strAppend(DateTime.Now.ToString() + "------启动输差实时计算线程---完成！");
            }
            /// <summary>
            /// 利用httpwebRequest模拟get\post请求
            /// </summary>
            /// <param name="url"></param>
            /// <param name="param"></param>
            /// <returns></returns>
            public static string HttpWebRequestPost(string url, string param)
            {
                // Sends param as a form-encoded POST body and returns the response body read as
                // UTF-8. GetResponse throws a WebException for an error status, and nothing here
                // catches it, so the exception reaches the caller.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                Encoding code = Encoding.UTF8;
                // The body is sent as ASCII bytes, and ContentLength must equal that byte count
                // exactly for the request-stream write to succeed.
                byte[] bys = Encoding.ASCII.GetBytes(param);
                string result = string.Empty;

                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.ContentLength = bys.Length;
                using (Stream stream = req.GetRequestStream())
                {
                    stream.Write(bys, 0, bys.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                {
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), code))
                    {

                        result = reader.ReadToEnd();

                    }
                    return result;
                }

            }


            /// <summary>
            /// Appends param to url as a query string and returns the body read as UTF-8; like the
            /// POST helper, it lets a WebException out.
            /// </summary>
            public string HttpWebRequestGet(string url, string param)
            {
                // Adds '?' unless param already contains one: param "a=1" gives url + "?a=1",
                // "?a=1" is kept as it is, and an empty param gives url + "?". A null param throws
                // here.
                param = param.IndexOf('?') > -1 ? param : "?" + param;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url + param);

                Encoding code = Encoding.UTF8;
                string result = string.Empty;

                req.Method = "GET";

                using (HttpWebResponse response = (HttpWebResponse)req.GetResponse())
                {
                    // The body is decoded as UTF-8, whatever charset the response header names.
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), code))
                    {

                        result = reader.ReadToEnd();

                    }
                    return result;
                }

            }
            /// <summary>
            /// 文件保存
            /// </summary>

            private void SaveXML_ReadPar()
            {

                // Runs forever, one pass roughly every 1.1 seconds: first the file writes, then
                // the database polls. The two halves have separate try blocks, so a file error
                // does not stop the polling, and a database error does not stop the next pass's
                // writes.
                while (true)
                {
                    string PATH = strDataPath + "SsData.xml";

                    try
                    {
                        // Writes the whole live dataset with its schema to SsData.xml, overwriting
                        // the previous pass's file.
                        dsJLDataRealTime.WriteXml(PATH, XmlWriteMode.WriteSchema);
                        dsZhanDateTime.WriteXml(strDataPath + "dtTime.xml", XmlWriteMode.WriteSchema);
                        string Json = "{";
                        int count = 0;
                        foreach (DataTable dtTemp in dsJLDataRealTime.Tables)
                        {
                            string strTableName = dtTemp.TableName;
                            // Writes a per-station XML copy into JlData, one file per table name,
                            // such as X_0.xml.
                            dtTemp.WriteXml(strDataPath_JlData + dtTemp.TableName + ".xml", XmlWriteMode.WriteSchema);
                            // A failure while building one station's JSON ("错误") leaves only that
                            // station out of Total.json.
                            try
                            {
                                string Str1 = DataTableToJson(dtTemp, dsZhanDateTime.Tables[strTableName], strTableName);
                                if (Str1 != "错误")
                                    Json = Json + "\"" + dtTemp.TableName + "\":" + Str1 + ",";
                                // The per-station file is written even when Str1 is the error
                                // text, so that file then holds "错误" rather than JSON.
                                // strDataPath_JlData already ends in a backslash, so the path has
                                // a doubled separator, which Windows path handling accepts.
                                System.IO.File.WriteAllText(strDataPath_JlData + "\\JSON\\" + dtTemp.TableName + ".json", Str1);
                            }
                            catch (Exception ex)
                            { }
                        }
                        // Drops the comma after the last station: with stations A and B the result
                        // is {"A":{...},"B":{...}}, and with none it is {}.
                        Json = Json.TrimEnd(new char[] { ',' }) + "}";
                        System.IO.File.WriteAllText(strDataPath_JlData + "\\JSON\\" + "Total.json", Json);

                        // Writes one XML file per station status table into the DateTime folder.
                        foreach (DataTable dtTemp in dsZhanDateTime.Tables)
                        {
                            dtTemp.WriteXml(strDataPath_DataTime + dtTemp.TableName + ".xml", XmlWriteMode.WriteSchema);
                        }

                        // Parameter files change only when point ranges are read or reread, so
                        // they are written only after the flag has been raised.
                        if (blWriteParXMLFlag)
                        {
                            foreach (DataTable dtTemp in dsPparameter.Tables)
                            {
                                dtTemp.WriteXml(strParPath + dtTemp.TableName + ".xml", XmlWriteMode.WriteSchema);
                            }
                            // The flag is cleared after the writes; a flag raised by the polling
                            // half of this same pass is picked up on the next pass.
                            blWriteParXMLFlag = false;
                        }
                    }
                    catch (SystemException exp)
                    {
                        if (exp.Message != null)
                        { }
                    }

                    try
                    {
                        // Selects the rows that ask for a parameter reread; only rows with
                        // readparflag '1' are returned.
                        DataTable dtPar = GetData_PLC.OracleLink.ExecuteDataTable(GetData_PLC.SQL_Strings.strReadParFlag + " and readparflag='1'", "JLXT", strErr);
                        if (dtPar.Rows.Count > 0)
                        {
                            foreach (DataRow dr in dtPar.Rows)
                            {
                                string ZCID = dr["STATION_NAME"].ToString();
                                string JLD_ID = dr["JLD_ID"].ToString();
                                // The STATION_NAME column of this query is used as a table name in
                                // dsJLDataRealTime; a station on several addresses has none, and its
                                // point is in the part ID_<DEVICE_ID>, as InitialTalbe splits it. If
                                // no table or row matches, the exception ends the rest of this
                                // pass's database work.
                                DataRow[] drTemp = (dsJLDataRealTime.Tables[ZCID] ?? dsJLDataRealTime.Tables[ZCID + "_" + dr["DEVICE_ID"]]).Select("jld_id='" + JLD_ID + "'");
                                // The local row is marked and the par-file flag raised before the
                                // database flag is cleared.
                                drTemp[0]["readparflag"] = "1";
                                blWriteParXMLFlag = true;
                                // The database flag is cleared only after the local row has been
                                // marked, so if the lookup above throws, the row keeps readparflag
                                // '1' and is tried again on the next pass. Quotes in XH are
                                // doubled for the SQL literal.
                                string strTemp = "update RV2_BASEINFO set readparflag='' where xh='" + dr["XH"].ToString().Replace("'", "''") + "'";
                                GetData_PLC.OracleLink.ExecuteNonQuery(strTemp, "JLXT", strErr);
                            }
                        }

                        // This inner try swallows a missing control row, an unknown Thread_ZCID or
                        // any restart failure, so the TBTime poll below still runs.
                        try
                        {
                            string sqltemp = "select * from control";
                            string flag = "";
                            DataTable datatemp = GetData_PLC.OracleLink.ExecuteDataTable(sqltemp, "DTJK", "");
                            // Reads only the first row of the control table; ThreadRestartFlag "1"
                            // together with a station ID in Thread_ZCID requests that station's
                            // restart.
                            flag = datatemp.Rows[0]["ThreadRestartFlag"].ToString();
                            string ZCID = datatemp.Rows[0]["Thread_ZCID"].ToString();
                            if (flag == "1")
                            {
                                // Order matters: the old collector is aborted before its tables
                                // are cleared and refilled, then the database flag is reset, and
                                // only then is a new thread started and stored. If the ID is not
                                // in ThreadDictionary, the indexer throws and nothing is changed.
                                ThreadDictionary[ZCID].Abort();
                                // The return value is not used; the call works through its effect
                                // on the shared tables, reloading them from the Config snapshots.
                                // If it throws, the flag below is not reset and the request is
                                // seen again on the next pass.
                                dtJldList(ZCID);
                                sqltemp = "update  control  set ThreadRestartFlag='0',Thread_ZCID=''  where id=1 ";
                                GetData_PLC.OracleLink.ExecuteNonQuery(sqltemp, "DTJK", strErr);
                                GetPLCDataStart(ZCID);
                            }
                        }
                        catch { }

                        // Selects the stations that asked for a clock sync by setting the TBTime
                        // column to '1'.
                        DataTable dtTBFlag = GetData_PLC.OracleLink.ExecuteDataTable(GetData_PLC.SQL_Strings.strSQLZhan + " and TBTime='1'", "JLXT", strErr);
                        if (dtTBFlag.Rows.Count > 0)
                        {
                            foreach (DataRow dr in dtTBFlag.Rows)
                            {
                                string ZCID = dr["ORG_ID"].ToString();
                                // Rows[0] always exists here, because InitialTalbe adds exactly
                                // one row to each station's time table; a station on several
                                // addresses has one per part, ID_0, ID_1…
                                string[] strIp = dr["IP"].ToString().Split(',');
                                for (int j = 0; j < strIp.Length; j++)
                                    dsZhanDateTime.Tables[strIp.Length > 1 ? ZCID + "_" + j : ZCID].Rows[0]["TongBuFlag"] = "同步";
                                // The request is cleared after the local flags are set, so a
                                // failure above leaves it for the next pass.
                                string StrTbSQL = "update 集输站场 set TBTime='' where ID='" + ZCID.Replace("'", "''") + "'";
                                GetData_PLC.OracleLink.ExecuteNonQuery(StrTbSQL, "JLXT", strErr);
                            }
                        }
                    }
                    catch
                    { }
                    // The pause sits outside both try blocks, so it runs even after an error.
                    Thread.Sleep(1111);
                }
            }

            //首先启动站场的批量采集程序
            private void GetPLCDataStart()
            {
                // Starts one GetDataThread for each row of dtZhan, which holds the unsplit station
                // IDs, unlike the GPRS and NETTYPE 0 starters, which read the split lists.
                try
                {
                    int ZCRows = dtZhan.Rows.Count;
                    // Reallocates the shared array; entries for stations skipped below stay null.
                    GetPLCDataThread = new Thread[ZCRows];
                    GetDataThread[] gdt= new GetDataThread[ZCRows];
                    for (int i = 0; i < ZCRows; i++)
                    {
                        string ZCID = dtZhan.Rows[i]["ORG_ID"].ToString();
                        // Only stations with at least one point get a thread. This lookup sits
                        // outside the inner try, so a station with no table raises a
                        // NullReferenceException that the outer catch takes, ending the loop for
                        // all later rows.
                        if (dsJLDataRealTime.Tables[ZCID].Rows.Count > 0)
                        {
                            try
                            {
                                // The station's connection settings are copied into a stStation
                                // value that the collector is built from; PORT and READTIMESPAN
                                // must parse as integers, or the inner catch skips the station.
                                stStation st = default(stStation);
                                st.ZCID = dtZhan.Rows[i]["ORG_ID"].ToString();
                                st.ZCName = dtZhan.Rows[i]["ORG_NAME"].ToString(); 
                                st.ip=dtZhan.Rows[i]["IP"].ToString();  
                                st.port=Convert.ToInt32(dtZhan.Rows[i]["PORT"].ToString());
                                st.NetTYPE= dtZhan.Rows[i]["NETTYPE"].ToString();
                                st.MeterTYPE= dtZhan.Rows[i]["DEVICETYPE"].ToString();
                                st.readDiffTime = Convert.ToInt32(dtZhan.Rows[i]["READTIMESPAN"].ToString());
                                
                                gdt[i] = new GetDataThread(st);
                                this.GetPLCDataThread[i] = new Thread(gdt[i].GetPLCData);
                                
                                this.GetPLCDataThread[i].Start();
                                // The thread is started before Add, so a repeated ZCID makes Add
                                // throw into the inner catch; that thread keeps running but is not
                                // recorded.
                                ThreadDictionary.Add(st.ZCID, GetPLCDataThread[i]);
                                
                            }
                            catch (Exception Exp)
                            {
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            //首先启动站场的批量采集程序--GPRS
            private void GetGPRSStart()
            {
                // Follows the same steps as the other starters, over the NETTYPE '1' rows of
                // dtZhanGPRS with GetDataThread collectors; each row carries a split ID, so a
                // station on two addresses gets two threads.
                try
                {
                    int ZCRows = dtZhanGPRS.Rows.Count;
                    GetPLCDataThread = new Thread[ZCRows];
                    GetDataThread[] gdt = new GetDataThread[ZCRows];
                    for (int i = 0; i < ZCRows; i++)
                    {
                        string ZCID = dtZhanGPRS.Rows[i]["ORG_ID"].ToString();
                        // Tables are named by split ID, matching the names InitialTalbe gave them;
                        // a missing table ends the loop through the outer catch.
                        if (dsJLDataRealTime.Tables[ZCID].Rows.Count > 0)
                        {
                            try
                            {
                                stStation st = default(stStation);
                                st.ZCID = dtZhanGPRS.Rows[i]["ORG_ID"].ToString();
                                st.ZCName = dtZhanGPRS.Rows[i]["ORG_NAME"].ToString();
                                st.ip = dtZhanGPRS.Rows[i]["IP"].ToString();
                                st.port = Convert.ToInt32(dtZhanGPRS.Rows[i]["PORT"].ToString());
                                st.NetTYPE = dtZhanGPRS.Rows[i]["NETTYPE"].ToString();
                                st.MeterTYPE = dtZhanGPRS.Rows[i]["DEVICETYPE"].ToString();
                                st.readDiffTime = Convert.ToInt32(dtZhanGPRS.Rows[i]["READTIMESPAN"].ToString());

                                gdt[i] = new GetDataThread(st);
                                this.GetPLCDataThread[i] = new Thread(gdt[i].GetPLCData);

                                this.GetPLCDataThread[i].Start();
                                ThreadDictionary.Add(st.ZCID, GetPLCDataThread[i]);

                            }
                            catch (Exception Exp)
                            {
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            //首先启动以太网站场的批量采集程序
            private void GetNetStart()
            {
                // Starts the NETTYPE '0' rows of dtZhanNet with GetDataNet collectors instead of
                // GetDataThread. Main calls this after GetGPRSStart, so GetPLCDataThread ends up
                // holding only these threads.
                try
                {
                    int ZCRows = dtZhanNet.Rows.Count;
                    GetPLCDataThread = new Thread[ZCRows];
                    GetDataNet[] gdt = new GetDataNet[ZCRows];
                    for (int i = 0; i < ZCRows; i++)
                    {
                        string ZCID = dtZhanNet.Rows[i]["ORG_ID"].ToString();
                        if (dsJLDataRealTime.Tables[ZCID].Rows.Count > 0)
                        {
                            try
                            {
                                stStation st = default(stStation);
                                st.ZCID = dtZhanNet.Rows[i]["ORG_ID"].ToString();
                                st.ZCName = dtZhanNet.Rows[i]["ORG_NAME"].ToString();
                                st.ip = dtZhanNet.Rows[i]["IP"].ToString();
                                st.port = Convert.ToInt32(dtZhanNet.Rows[i]["PORT"].ToString());
                                st.NetTYPE = dtZhanNet.Rows[i]["NETTYPE"].ToString();
                                st.MeterTYPE = dtZhanNet.Rows[i]["DEVICETYPE"].ToString();
                                st.readDiffTime = Convert.ToInt32(dtZhanNet.Rows[i]["READTIMESPAN"].ToString());

                                gdt[i] = new GetDataNet(st);
                                this.GetPLCDataThread[i] = new Thread(gdt[i].GetPLCData);

                                this.GetPLCDataThread[i].Start();
                                // Threads from both groups go into the same dictionary, keyed by
                                // station ID, which the restart path uses.
                                ThreadDictionary.Add(st.ZCID, GetPLCDataThread[i]);

                            }
                            catch (Exception Exp)
                            {
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            //根据ID
            private void GetPLCDataStart(string ZCID)
            {
                // dtTempZhan holds the split IDs such as "X_1" that the collectors run under.
                DataRow[] drTemp = dtTempZhan.Select("ORG_ID='" + ZCID +"'");
              

                // The restarted station's row comes from dtTempZhan by its split ID. This table
                // lookup sits outside the try, so an unknown ID throws to the save loop's catch.
                if (dsJLDataRealTime.Tables[ZCID].Rows.Count > 0)
                {
                    try
                    {
                        stStation st = default(stStation);

                        // drTemp[0] throws when no dtTempZhan row has this ID; the catch then
                        // skips the restart silently, after the old thread has already been
                        // aborted.
                        st.ZCID = drTemp[0]["ORG_ID"].ToString();
                        st.ZCName = drTemp[0]["ORG_NAME"].ToString();
                        st.ip = drTemp[0]["IP"].ToString();
                        st.port = Convert.ToInt32(drTemp[0]["PORT"].ToString());
                        st.NetTYPE = drTemp[0]["NETTYPE"].ToString();
                        st.MeterTYPE = drTemp[0]["DEVICETYPE"].ToString();
                        st.readDiffTime = Convert.ToInt32(drTemp[0]["READTIMESPAN"].ToString());
                        GetDataThread gdt = new GetDataThread(st);
                        Thread PLCDataThread = new Thread(gdt.GetPLCData);
                        PLCDataThread.Start();
                        // The indexer assignment replaces the aborted thread's entry instead of
                        // adding one, so a restart can repeat without a duplicate-key error.
                        ThreadDictionary[ZCID] = PLCDataThread;
                        strAppend("重启" + st.ZCName + "采集成功");
                    }
                    catch (Exception Exp)
                    {

                    }
                }
            }

            /// <summary>
            /// 在dtZhan表格中查询有多少行 然后根据行数建立多少个PLCGET对象
            /// </summary>
            protected void InitialTalbe()
            {
                // Builds every shared table in order: the station list, the address split, the
                // NETTYPE lists, the per-station point, parameter and status tables, the SsSC
                // table and finally the Config snapshots. One outer try covers all of it, so an
                // error at any step silently skips every later step, and Main carries on with
                // whatever was built.
                strAppend(DateTime.Now.ToString() + "------开始初始化相关表格！");


                try
                {
                //  初始化站场及相关数据表格
                    //---------------------------------------------------------采集状态表格------------------------------------------------------/
                    DataTable dtDataTimeState = new DataTable();
                    // This template is cloned once per station into dsZhanDateTime; PLCTime feeds
                    // the JSON Time field and TongBuFlag is set on sync requests.
                    dtDataTimeState.Columns.Add("ZCID", typeof(string));
                    dtDataTimeState.Columns.Add("ZCNAME", typeof(string));
                    dtDataTimeState.Columns.Add("PLCTime", typeof(string));
                    dtDataTimeState.Columns.Add("TongBuTime", typeof(string));
                    dtDataTimeState.Columns.Add("TongBuFlag", typeof(string));


                    //---------------------------------------------------------色谱表格-----------------------------------------------------/
                    DataTable dtSpData = new DataTable();
                    // Each station's parameter table is a clone of this template; only ID, JLD_ID,
                    // Station_ID, JLD_NAME, CLXX and CLSX are filled here. The "CO " column name
                    // keeps its trailing space.
                    dtSpData.Columns.Add("CH4", typeof(string));
                    dtSpData.Columns.Add("N2", typeof(string));
                    dtSpData.Columns.Add("CO2", typeof(string));
                    dtSpData.Columns.Add("C2H6", typeof(string));
                    dtSpData.Columns.Add("C3H8", typeof(string));
                    dtSpData.Columns.Add("H2O", typeof(string));
                    dtSpData.Columns.Add("H2S", typeof(string));
                    dtSpData.Columns.Add("H2", typeof(string));
                    dtSpData.Columns.Add("CO ", typeof(string));
                    dtSpData.Columns.Add("O2", typeof(string));
                    dtSpData.Columns.Add("i-C4H10", typeof(string));
                    dtSpData.Columns.Add("n-C4H10", typeof(string));
                    dtSpData.Columns.Add("i-C5H12", typeof(string));
                    dtSpData.Columns.Add("n-C5H12", typeof(string));
                    dtSpData.Columns.Add("n-C6H14", typeof(string));
                    dtSpData.Columns.Add("n-C7H16", typeof(string));
                    dtSpData.Columns.Add("n-C8H18", typeof(string));
                    dtSpData.Columns.Add("n-C9H20", typeof(string));
                    dtSpData.Columns.Add("n-C10H22", typeof(string));
                    dtSpData.Columns.Add("He", typeof(string));
                    dtSpData.Columns.Add("Ar", typeof(string));
                    dtSpData.Columns.Add("bak", typeof(string));
                    dtSpData.Columns.Add("GJ", typeof(string));
                    dtSpData.Columns.Add("KJ", typeof(string));
                    dtSpData.Columns.Add("Gr", typeof(string));
                    dtSpData.Columns.Add("DLND", typeof(string));
                    dtSpData.Columns.Add("DSZS", typeof(string));
                    dtSpData.Columns.Add("BAK1", typeof(string));
                    dtSpData.Columns.Add("BAK2", typeof(string));
                    dtSpData.Columns.Add("BAK3", typeof(string));
                    dtSpData.Columns.Add("Station_ID", typeof(string));
                    dtSpData.Columns.Add("ID", typeof(string));
                    dtSpData.Columns.Add("JLD_ID", typeof(string));
                    dtSpData.Columns.Add("ReadTime", typeof(string));
                    dtSpData.Columns.Add("JLD_NAME", typeof(string));
                    dtSpData.Columns.Add("CLXX", typeof(string));
                    dtSpData.Columns.Add("CLSX", typeof(string));
              
                    // Empties the station list and removes all live tables; dsPparameter and
                    // dsZhanDateTime are not cleared here.
                    dtZhan.Clear();
                    dsJLDataRealTime.Tables.Clear();


                    strAppend(DateTime.Now.ToString() + "------查询数据库获取所有站场资料！");
                    try
                    {
                        dtZhan = new DataTable();
                        // Reads the station list from the database; if the query throws, the list
                        // is read from dtZhan.xml in the RealTime folder instead, and a failure
                        // there ends initialization through the outer catch.
                        dtZhan = GetData_PLC.OracleLink.ExecuteDataTable(GetData_PLC.SQL_Strings.strSQLZhan, "JLXT", strErr);
                    }
                    catch (Exception exp)
                    {

                        string path = strDataPath + "dtZhan.xml";
                        dtZhan.ReadXml(path);
                    }


                    dtZhan.TableName = "集输站场";

                    //分割连接的多个PLC站场
                    dtTempZhan = dtZhan.Copy();
                    // The loop runs over dtZhan, not dtTempZhan, so rows appended below are not
                    // split again, and row i of dtTempZhan still matches row i of dtZhan because
                    // new rows go to the end. Example: IP "A,B,C" with PORT "502" turns row i into
                    // ID_0 with A and appends ID_1 with B and ID_2 with C, all on port 502.
                    for (int i = 0; i < dtZhan.Rows.Count; i++)
                    {

                        String[] strIp = dtZhan.Rows[i]["IP"].ToString().Split(',');
                        // Several addresses may share one port, given once.
                        String[] strPort = dtZhan.Rows[i]["PORT"].ToString().Split(',');
                        if (strIp.Length > 1)
                        {
                            dtTempZhan.Rows[i]["org_id"] = dtZhan.Rows[i]["org_id"].ToString() + "_0";
                            dtTempZhan.Rows[i]["org_name"] = dtZhan.Rows[i]["org_name"].ToString() + "_0";
                            dtTempZhan.Rows[i]["IP"] = strIp[0];
                            dtTempZhan.Rows[i]["PORT"] = strPort[0];
                            for (int j = 1; j < strIp.Length; j++)
                            {
                                DataRow dr = dtTempZhan.NewRow();
                                // Copies every column from the original row before the ID, name,
                                // IP and port are overwritten.
                                dr.ItemArray = dtZhan.Rows[i].ItemArray;
                                dr["org_id"] = dtZhan.Rows[i]["org_id"].ToString() + "_" + j.ToString();
                                dr["org_name"] = dtZhan.Rows[i]["org_name"].ToString() + "_" + j.ToString();
                                dr["IP"] = strIp[j];
                                dr["PORT"] = strPort.Length > j ? strPort[j] : strPort[0];
                                dtTempZhan.Rows.Add(dr);
                            }

                        }
                    }
                    //根据IP地址的不同判断是采集PC的还是GPRS的
                    DataView dv = dtTempZhan.DefaultView;
                    // The view filter keeps only NETTYPE '0' rows, then only '1' rows; rows with
                    // any other NETTYPE stay in dtTempZhan but get no collector from these lists.
                    dv.RowFilter = @"NETTYPE='0'";
                     dtZhanNet = dv.ToTable();
                     dv.RowFilter = @"NETTYPE='1'";
                     dtZhanGPRS = dv.ToTable();
                     strAppend(DateTime.Now.ToString() + "------站场资料获取成功！");





                    //-----------用站场站场表格和数据表格对象dtJLD和dt去存储数据-----------------/
                    DataTable dtJldData = new System.Data.DataTable();
                    // Column template for every station's live table; only the identity columns
                    // are filled at startup, and the value columns start empty.
                    dtJldData.Columns.Add("ID", typeof(string));
                    dtJldData.Columns.Add("RTIME", typeof(string));
                    dtJldData.Columns.Add("JLD_NAME", typeof(string));
                    dtJldData.Columns.Add("WD", typeof(string));
                    dtJldData.Columns.Add("YL", typeof(string));
                    dtJldData.Columns.Add("CY", typeof(string));
                    dtJldData.Columns.Add("SSL", typeof(string));
                    dtJldData.Columns.Add("JRL", typeof(string));
                    dtJldData.Columns.Add("ZRL", typeof(string));
                    dtJldData.Columns.Add("LJL", typeof(string));
                    dtJldData.Columns.Add("BYL", typeof(string));
                    dtJldData.Columns.Add("SYL", typeof(string));
                    dtJldData.Columns.Add("JRSJ", typeof(string));
                    dtJldData.Columns.Add("ZRSJ", typeof(string));
                    dtJldData.Columns.Add("YBZT", typeof(string));
                    dtJldData.Columns.Add("SSGKLL", typeof(string));
                    dtJldData.Columns.Add("JLD_ID", typeof(string));
                    dtJldData.Columns.Add("STATION_ID", typeof(string));
                    dtJldData.Columns.Add("STATION_NAME", typeof(string));
                    dtJldData.Columns.Add("DEPT_ID", typeof(string));
                    dtJldData.Columns.Add("MeterTYPE", typeof(string));
                    dtJldData.Columns.Add("readparflag", typeof(string));
                    dtJldData.Columns.Add("TongBuFlag", typeof(string));
                    dtJldData.Columns.Add("CXFlag", typeof(string));
                    dtJldData.Columns.Add("LinkStatu", typeof(string));

                    //---------初始化计量点参数表格----------------------------------/
                    strAppend(DateTime.Now.ToString() + "------初始化站场计量点表格和计量点参数");
                 

                    // Runs over the split list, so a station on three addresses gets three live
                    // tables, three parameter tables and three status tables.
                    for (int i = 0; i < dtTempZhan.Rows.Count; i++)
                    {
                        //获取所有站项的计量点数据库信息

                        DataTable dtJLD1 = new DataTable();
                        DataTable dtTempData = new DataTable();


                        // Returns the live table and passes back the parameter table through out,
                        // both named by the split ID.
                        dtTempData = dtJldList(dtTempZhan.Rows[i]["ORG_ID"].ToString(), dtTempZhan.Rows[i]["PARENT_ORG_ID"].ToString(), dtJldData, dtSpData, out dtJLD1);
                      
                   
                        // Adding a table whose name is already in the set throws, and through the
                        // outer catch that stops the rest of initialization.
                        dsPparameter.Tables.Add(dtJLD1);
                        dsJLDataRealTime.Tables.Add(dtTempData);

                        //为每个站场初始化一个时间类
                        DataTable dttemp = dtDataTimeState.Clone();
                        // Named by the same split ID as the live table, which is how
                        // DataTableToJson and the TBTime poll find it; exactly one row is added.
                        dttemp.TableName = dtTempZhan.Rows[i]["ORG_ID"].ToString();

                        DataRow dr = dttemp.NewRow();
                        dr["ZCID"] = dtTempZhan.Rows[i]["ORG_ID"];
                        dr["ZCNAME"] = dtTempZhan.Rows[i]["ORG_NAME"];
                        dttemp.Rows.Add(dr);
                        dsZhanDateTime.Tables.Add(dttemp);
                    }
  
              
                    strAppend(DateTime.Now.ToString() + "------站场参数、计量点、时间结构和数据表格初始化完成！");
                    strAppend(DateTime.Now.ToString() + "------初始化输差表格  开始！");
                    // Forces the par files to be written on the first save pass.
                    blWriteParXMLFlag = true;
                    dtScRealTime.Columns.Add("SCID", typeof(string));
                    dtScRealTime.Columns.Add("RTIME", typeof(string));
                    dtScRealTime.Columns.Add("SCNAME", typeof(string));
                    dtScRealTime.Columns.Add("SCTYPE", typeof(string));
                    dtScRealTime.Columns.Add("IN_P", typeof(string));
                    dtScRealTime.Columns.Add("OUT_P", typeof(string));
                    dtScRealTime.Columns.Add("SsInTotal", typeof(string));
                    dtScRealTime.Columns.Add("SsOutTotal", typeof(string));
                    dtScRealTime.Columns.Add("SsSc", typeof(string));
                    dtScRealTime.Columns.Add("SsPer", typeof(string));
                    dtScRealTime.Columns.Add("JrInTotal", typeof(string));
                    dtScRealTime.Columns.Add("JrOutTotal", typeof(string));
                    dtScRealTime.Columns.Add("JrSc", typeof(string));
                    dtScRealTime.Columns.Add("JrPer", typeof(string));
                    dtScRealTime.Columns.Add("ZrInTotal", typeof(string));
                    dtScRealTime.Columns.Add("ZrOutTotal", typeof(string));
                    dtScRealTime.Columns.Add("ZrSc", typeof(string));
                    dtScRealTime.Columns.Add("ZrPer", typeof(string));
                    dtScRealTime.Columns.Add("IN_JLD_ID", typeof(string));
                    dtScRealTime.Columns.Add("OUT_JLD_ID", typeof(string));
                    dtScRealTime.Columns.Add("DEPT_ID", typeof(string));
                    dtScRealTime.Columns.Add("STATION_ID", typeof(string));
                    dtScRealTime.Columns.Add("RE_DEPT_ID", typeof(string));
                    dtScRealTime.TableName = "SsSC";



                    // The SsSC table gets one row per config row, ordered by ID; only the identity
                    // and point-list columns are set here.
                    strSQL = GetData_PLC.SQL_Strings.strSQLScConfig + " order by ID";
                    DataTable dtScCon = new DataTable();
                    dtScCon = GetData_PLC.OracleLink.ExecuteDataTable(strSQL, "JLXT", strErr);
                    if (dtScCon.Rows.Count > 0)
                    {

                        foreach (DataRow dr in dtScCon.Rows)
                        {
                            DataRow drTemp = dtScRealTime.NewRow();

                            drTemp["SCID"] = dr["ID"];
                            drTemp["SCNAME"] = dr["TRANS_NAME"];
                            drTemp["IN_JLD_ID"] = dr["IN_POINTS"];
                            drTemp["OUT_JLD_ID"] = dr["OUT_POINTS"];
                            drTemp["DEPT_ID"] = dr["DEPT_ID"];
                            drTemp["STATION_ID"] = dr["STATION_ID"];
                            drTemp["SCTYPE"] = dr["TRANS_TYPE"];
                            drTemp["RE_DEPT_ID"] = dr["RE_DEPT_ID"];

                            dtScRealTime.Rows.Add(drTemp);
                        }
                    }
                    // Old snapshots are deleted first, and File.Delete does not throw for a
                    // missing file. dtJldList(ZCID) reloads a station from these files on restart,
                    // so they reflect the tables as they were right after initialization.
                    File.Delete(strConfigPath + "dsJlDataRealTime.xml");
                    File.Delete(strConfigPath + "dsPparameter.xml");
                    File.Delete(strConfigPath + "dsZhanDateTime.xml");

                    dsJLDataRealTime.WriteXml(strConfigPath + "dsJlDataRealTime.xml", XmlWriteMode.WriteSchema);
                    dsPparameter.WriteXml(strConfigPath + "dsPparameter.xml", XmlWriteMode.WriteSchema);
                    dsZhanDateTime.WriteXml(strConfigPath + "dsZhanDateTime.xml", XmlWriteMode.WriteSchema);

                }
                catch (Exception exp)
                {

                }
                // This line is logged whether or not the try above failed, so it does not mean
                // every table was built.
                strAppend(DateTime.Now.ToString() + "------初始化完成！");


            }
            /// <summary>
            /// Builds one station's empty live table and its parameter table for the split ID ZCID,
            /// using the part before '_' as the database station ID. For a split ID, only points
            /// whose device_id equals the part after '_' are read, so X_1 gets the points with
            /// device_id 1.
            /// </summary>
            private DataTable dtJldList(string ZCID, string Dept_ID, DataTable dtDataRealTime, DataTable parTable, out DataTable dtParList)
            {
                DataTable dt = new DataTable();
                DataTable dtParData = new DataTable();
                string strZCMC = "";
                // Example: "X" gives ["X"] and "X_1" gives ["X", "1"]; every '_' counts as a
                // separator.
                string[] SplitTemp0 = ZCID.Split('_');
                //查询数据库-表格-集输计量点
                strSQL = GetData_PLC.SQL_Strings.strSQLJld + SplitTemp0[0].Replace("'", "''") + "' and plc='1'  order by jld_id";
                // Looks up the station name; Rows[0] is read outside the try, so a station missing
                // from SYS_ORGANISE throws out of this method and ends InitialTalbe.
                dt = GetData_PLC.OracleLink.ExecuteDataTable("select * from SYS_ORGANISE where ORG_ID='" + SplitTemp0[0].Replace("'", "''") + "'", "JLXT", "");
                string[] strIp = dt.Rows[0]["IP"].ToString().Split(',');
               
                strZCMC = dt.Rows[0]["ORG_NAME"].ToString();
                try
                {
                    // A failed point query leaves dtParData as an empty table, which the else
                    // branch turns into empty named tables.
                    if (SplitTemp0.Length > 1)
                    {
                        dtParData = GetData_PLC.OracleLink.ExecuteDataTable(GetData_PLC.SQL_Strings.strSQLJld + SplitTemp0[0].Replace("'", "''") + "' and plc='1'  and device_id='" + SplitTemp0[1].Replace("'", "''") + "'  order by jld_id", "JLXT", strErr);
                    }
                    else
                    {
                        dtParData = GetData_PLC.OracleLink.ExecuteDataTable(strSQL, "JLXT", strErr);
                    }
                }
                catch (Exception exp)
                {
                }
                if (dtParData.Rows.Count > 0)
                {
                    // Clone copies only the columns, so each station starts from the shared
                    // templates without any rows.
                    DataTable DtTemp = dtDataRealTime.Clone();
                    DataTable DtTemp1 = parTable.Clone();
                    foreach (DataRow dr in dtParData.Rows)
                    {
                        DataRow drTemp = DtTemp.NewRow();
                        drTemp["ID"] = dr["ID"];
                        drTemp["JLD_NAME"] = dr["Jld_name"];
                        drTemp["JLD_ID"] = dr["JLD_ID"];
                        drTemp["MeterTYPE"] = dr["FLOWMETER_TYPE"];
                        // STATION_ID receives the point's STATION_NAME column, while STATION_NAME
                        // receives the organisation name read above.
                        drTemp["STATION_ID"] = dr["STATION_NAME"];
                        drTemp["STATION_NAME"] = strZCMC;

                        // Every point starts with readparflag "1".
                        drTemp["readparflag"] = "1";
                        drTemp["DEPT_ID"] = Dept_ID;
                        DtTemp.Rows.Add(drTemp);

                        DataRow drTemp1 = DtTemp1.NewRow();
                        drTemp1["ID"] = dr["ID"];
                        drTemp1["JLD_ID"] = dr["JLD_ID"];
                        drTemp1["Station_ID"] = dr["STATION_NAME"];
                        drTemp1["JLD_NAME"] = dr["Jld_name"];
                        
                        try
                        {
                            // Looks up the in-use flow meter installed at the point's AZDD
                            // location to fill the range bounds; quotes in AZDD are doubled for
                            // the SQL literal.
                            string sqltemp = "select clsbmc,ccbh,clfw from 测量设备台帐 where sycfdd='" + dr["AZDD"].ToString().Replace("'", "''") + "' and ZT='在用' and clsbmc like'%流量计%'";
                            DataTable dttemp=GetData_PLC.OracleLink.ExecuteDataTable(sqltemp, "JLXT", strErr);
                            if (dttemp.Rows.Count > 0)
                            {
                                // The range text is split on the full-width tilde: the low bound
                                // drops the first character and the high bound runs up to ')'.
                                // Example: "(0～5000)" gives CLXX "0" and CLSX "5000". Text that
                                // does not fit throws, and the catch leaves both bounds empty, but
                                // the row is still added.
                                string[] splitxinxi=dttemp.Rows[0]["CLFW"].ToString().Split('～');
                                drTemp1["CLXX"] = splitxinxi[0].Substring(1,splitxinxi[0].Length-1);
                                drTemp1["CLSX"] = splitxinxi[1].Substring(0,splitxinxi[1].IndexOf(')'));
                            }
                        }
                        catch { }
                        DtTemp1.Rows.Add(drTemp1);
                    }
                    // Both tables take the split ID as their name, which is how every other method
                    // finds them.
                    DtTemp.TableName = ZCID;
                    DtTemp1.TableName = ZCID;
                    // Copy gives a table that belongs to no DataSet, so the caller can add it to
                    // dsPparameter.
                    dtParList = DtTemp1.Copy();
                    return DtTemp;
                }
                else
                {
                    // With no points, empty tables are still returned and named, so lookups
                    // elsewhere find a table, and the start methods skip it because it has no
                    // rows.
                    DataTable DtTemp = dtDataRealTime.Clone();
                    DataTable DtTemp1 = parTable.Clone();
                    DtTemp.TableName = ZCID;
                    DtTemp1.TableName = ZCID;
                    dtParList = DtTemp1.Copy();
                    return DtTemp;
                }
            }

            /// <summary>
            /// Refills one station's live and parameter tables from the Config snapshots written by
            /// InitialTalbe, clearing and refilling the existing table objects rather than
            /// replacing them. Value columns come back empty; only the identity columns, flags and
            /// range bounds are restored.
            /// </summary>
            private DataTable dtJldList(string ZCID)
            {
                dsJLDataRealTime.Tables[ZCID].Clear();
                dsPparameter.Tables[ZCID].Clear();
                string path = strConfigPath;
             
                // The whole snapshot files are read on each restart; their tables carry the same
                // names as the live ones.
                DataSet dsTemp_dsJLDataRealTime = new DataSet();
                dsTemp_dsJLDataRealTime.ReadXml(path + "dsJlDataRealTime.xml");
                DataSet dsTemp_dsPparameter = new DataSet();
                dsTemp_dsPparameter.ReadXml(path + "dsPparameter.xml");

                foreach (DataRow dr in dsTemp_dsJLDataRealTime.Tables[ZCID].Rows)
                {
                    DataRow drTemp = dsJLDataRealTime.Tables[ZCID].NewRow();
                    drTemp["ID"] = dr["ID"];
                    // dr["Jld_name"] reaches the JLD_NAME column because a DataRow lookup by
                    // column name falls back to a case-insensitive match.
                    drTemp["JLD_NAME"] = dr["Jld_name"];
                    drTemp["JLD_ID"] = dr["JLD_ID"];
                    drTemp["MeterTYPE"] = dr["MeterTYPE"];
                    drTemp["STATION_ID"] = dr["STATION_ID"];
                    drTemp["STATION_NAME"] = dr["STATION_NAME"];
                    drTemp["readparflag"] = dr["readparflag"];
                    drTemp["DEPT_ID"] = dr["DEPT_ID"];
                    dsJLDataRealTime.Tables[ZCID].Rows.Add(drTemp);

                    DataRow drTemp1 = dsPparameter.Tables[ZCID].NewRow();
                    // The point's parameter row, saved with the same ID.
                    DataRow drPar = dsTemp_dsPparameter.Tables[ZCID].Select("ID='" + dr["ID"].ToString().Replace("'", "''") + "'")[0];
                    drTemp1["ID"] = dr["ID"];
                    drTemp1["JLD_ID"] = dr["JLD_ID"];
                    // Select(...)[0] above throws when the snapshot has no parameter row with this
                    // ID, leaving the live tables partly refilled.
                    drTemp1["Station_ID"] = drPar["Station_ID"];
                    drTemp1["JLD_NAME"] = dr["Jld_name"];
                    drTemp1["CLXX"] = drPar["CLXX"];
                    drTemp1["CLSX"] = drPar["CLSX"];
                    dsPparameter.Tables[ZCID].Rows.Add(drTemp1);
                }
                // Always returns null; the caller relies only on the effect on the tables.
                return null;
            }
            public static void strAppend(string strMessage)
            {
                // Writes to the console and appends to the day's log; File.AppendText creates the
                // file if it is missing. Any error, such as another thread holding the file, is
                // swallowed after the console line has already been printed.
                string logPath = strLogPath;
                try
                {
                    Console.WriteLine(strMessage);
                    using (StreamWriter sw = File.AppendText(logPath))
                    {
                        sw.WriteLine(strMessage);
                        sw.Flush();
                        sw.Close();
                    }
                }
                catch(Exception exp)
                { }
            }
            public static void strAppend(string strMessage, string ZCMC)
            {
                // Builds the per-station log path from the prefix, ZCMC and .txt, so each station
                // name gets its own daily file in the log folder.
                String logPath = strLogPath_Data + ZCMC + ".txt";
                try
                {
                    Console.WriteLine(strMessage);
                    using (StreamWriter sw = File.AppendText(logPath))
                    {
                        sw.WriteLine(strMessage);
                        sw.Flush();
                        sw.Close();

                    }
                }
                catch (Exception exp)
                { }
            }

            protected bool isNumberic(string message)
            {

                // Accepts an optional minus sign and a nonzero first digit followed by digits:
                // "12" and "-7" match, while "0", "012", "+5" and "1.5" do not. A null message
                // throws from IsMatch.
                System.Text.RegularExpressions.Regex rex = new System.Text.RegularExpressions.Regex(@"^(-)?[1-9][0-9]*$");

                if (rex.IsMatch(message))
                {
                    return true;

                }
                else
                {
                    return false;
                }

            }

            /// <summary>
            /// Renders one station table as a JSON object by string concatenation. The header
            /// fields are total, Dept_ID, Dept_Name, Station_ID, Station_Name and Time; rows then
            /// holds one object per row with every value as a quoted string, and title gives a
            /// field and display name per column. Any exception, such as a missing status table or
            /// one with no rows, returns "错误" instead.
            /// </summary>
            public string DataTableToJson(DataTable dt, DataTable dtTime, string strStationID)
            {

                try
                {
                    string[] strTempIP = strStationID.Split('_');
                    string strDeptID = "";
                    string strZcName = "";
                    string strDeptName = "";
                    if (strTempIP.Length > 1)
                    {
                        // For a split ID, the name is the database station name followed by the
                        // part after '_', so X_1 becomes that name plus "1"; strDeptID is passed
                        // by ref and then used for the department name lookup.
                        strZcName = GetData_PLC.OracleLink.getStationName(strTempIP[0], ref strDeptID) + strTempIP[1];
                        strDeptName = GetData_PLC.OracleLink.getStationName(strDeptID);

                    }
                    else
                    {
                        strZcName = GetData_PLC.OracleLink.getStationName(strTempIP[0], ref strDeptID);
                        strDeptName = GetData_PLC.OracleLink.getStationName(strDeptID);

                    }
                    StringBuilder JsonString = new StringBuilder();
                    // Time comes from the first row of the station's status table; a null dtTime,
                    // or one with no rows, throws into the catch.
                    JsonString.Append("{\"total\"" + ":" + dt.Rows.Count + ",\"Dept_ID\"" + ":\"" + strDeptID + "\",\"Dept_Name\"" + ":\"" + strDeptName + "\",\"Station_ID\"" + ":\"" + strStationID + "\",\"Station_Name\"" + ":\"" + strZcName + "\",\"Time\"" + ":\"" + dtTime.Rows[0]["PLCTime"] + "\",\"rows" + "\":[");
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        JsonString.Append("{");
                        for (int j = 0; j < dt.Columns.Count; j++)
                        {
                            JsonString.Append("\"" + dt.Columns[j].ColumnName + "\":\"");
                            // RQ values keep only the text before the first space, which drops the
                            // time part of a date-time string.
                            if (dt.Columns[j].ColumnName == "RQ")
                            { JsonString.Append(dt.Rows[i][j].ToString().Split(' ')[0]); }
                            else
                            {
                                JsonString.Append(dt.Rows[i][j].ToString());
                            }
                            JsonString.Append("\",");
                        }
                        // Removes the comma after the last cell and keeps that cell's closing
                        // quote.
                        JsonString.Remove(JsonString.Length - 1, 1);
                        JsonString.Append("},");
                    }
                    // The comma after the last row is removed only when rows exist; with no rows
                    // the result is "rows":[].
                    if (dt.Rows.Count > 0)
                    {
                        JsonString.Remove(JsonString.Length - 1, 1);
                    }
                    JsonString.Append("],");
                    JsonString.Append("\"title" + "\":[");
                    // Columns with no entry in getStrColumnName get an empty title.
                    for (int i = 0; i < dt.Columns.Count; i++)
                    {
                        JsonString.Append("{");
                        JsonString.Append("\"field" + "\":\"" + dt.Columns[i].ColumnName + "\",");
                        JsonString.Append("\"title" + "\":\"" + getStrColumnName(dt.Columns[i].ColumnName) + "\"");
                        JsonString.Append("},");
                    }
                    // The net effect of these three steps is to drop the comma after the last
                    // title entry: "...}," becomes "...}", then "...}},", then "...}" again.
                    JsonString.Remove(JsonString.Length - 1, 1);
                    JsonString.Append("},");
                    JsonString.Remove(JsonString.Length - 2, 2);
                    JsonString.Append("]");
                    JsonString.Append("}");
                    return JsonString.ToString();
                }
                catch (Exception e)
                {
                    // The save loop tests for this exact text.
                    return "错误";
                }
            }

            /// <summary>
            /// Maps a live-table column to its display title with unit; any other name, including
            /// ID, RTIME and the flag columns, returns an empty string.
            /// </summary>
            private string getStrColumnName(string strName)
            {
                string strColumnName = "";
                switch (strName)
                {
                    case "YL": strColumnName = "压力(MPa)"; break;
                    case "CY": strColumnName = "压力(kPa)"; break;
                    case "WD": strColumnName = "温度(℃)"; break;
                    case "SSL": strColumnName = "瞬时流量(Nm³/d)"; break;
                    case "JRL": strColumnName = "今日流量(Nm³)"; break;
                    case "ZRL": strColumnName = "昨日流量(Nm³)"; break;
                    case "JLD_NAME": strColumnName = "计量点名称"; break;
                    case "JRSJ": strColumnName = "今日时间(分钟)"; break;
                    case "ZRSJ": strColumnName = "昨日时间(分钟)"; break;
                    case "YBZT": strColumnName = "仪表状态"; break;
                    case "SSGKLL": strColumnName = "瞬时工况流量"; break;
                    case "JLD_ID": strColumnName = "站内ID"; break;
                }

                return strColumnName;
            }

        }
    }
