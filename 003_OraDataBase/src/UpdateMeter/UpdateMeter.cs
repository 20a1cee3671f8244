/*
 * Copies meter records from the clsbtz ledger into the register table JL_QJ_JLQJ for unit EJ0010,
 * then writes result files. Main loads nine tables up front: the in-use and not-in-use source
 * rows, the current register rows and six lookup dictionaries. It passes them all to ToUpdate.
 * ToUpdate first deletes register rows whose factory number is no longer in use. It then converts
 * each in-use row's names and labels into register codes, and either inserts the row with the next
 * document number or updates it when IsEqual reports a difference. Rows whose lookups or
 * conversions failed are still written but are also collected in an error table. The outputs go to
 * ErrorRecord.xml, SuccessRecord.xml, Log.xml and updateFlag.xml under Data\UpdateMeter in the
 * working directory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.IO;
using System.Data.OracleClient;
using OraDataBase;

namespace UpdateMeter
{
    class UpdateMeter
    {
        /// <summary>
        /// Main spins on this flag after calling ToUpdate, and ToUpdate sets it to false as its
        /// last step. ToUpdate runs synchronously on the same thread, so the wait loop ends as soon
        /// as ToUpdate returns.
        /// </summary>
        private bool T = true;
        /// <summary>
        /// Shared scratch table. Each loader stores its result here before returning it, and
        /// ToUpdate reuses it for the max document number query and finally for the log record. Its
        /// content is whatever the last assignment stored; the tables already passed to ToUpdate
        /// are separate references and are not affected.
        /// </summary>
        private DataTable dt = new DataTable();
        private DataTable dtXML = new DataTable();
        private DataSet ds = new DataSet();
        /// <summary>
        /// 设置和获得XML文件的路径
        /// </summary>
        private string path = Environment.CurrentDirectory + @"\Data\UpdateMeter\";
        static void Main(string[] args)
        {
            Console.WriteLine("更新厂台帐到局系统台帐");
            UpdateMeter model = new UpdateMeter();
            // ToUpdate writes updateFlag.xml only after all other result files. Deleting it first
            // means the file is absent while this run works and reappears only once the run
            // reaches its end.
            if (File.Exists(model.path + "updateFlag.xml") == true)
            {
                File.Delete(model.path + "updateFlag.xml");
            }
            // Arguments are evaluated left to right, so the nine queries run in this order before
            // ToUpdate starts. Each loader also overwrites dt, but each argument keeps its own
            // table reference.
            model.ToUpdate(model.TRQCXC(), model.TRQCXC_NoZY(), model.ZYYT(), model.GLDW(), model.EquipInfo(), model.ZQDDJ(), model.CLCS(), model.CLJZ(), model.JDDW());
            // Sleeps 1 ms per pass until T is false; since ToUpdate has already cleared it by the
            // time it returns, the loop normally makes no passes.
            while (model.T)
            {
                System.Threading.Thread.Sleep(1);
            }
            // Blocks until input arrives on the console, so the process does not exit right after
            // the summary line.
            Console.Read();
        }

        /// <summary>
        /// 厂台帐仪表不在用的 用于更新局系统台帐
        /// </summary>
        /// <returns></returns>
        private DataTable TRQCXC_NoZY()
        {
            // In Oracle, != never matches NULL, so rows whose 状态 is NULL fall into neither this
            // set nor the in-use set from TRQCXC.
            string sql = "select * from clsbtz where 状态 !='在用'";
            return dt = OracleHelper.DataAdapter(sql, "DT").Tables[0];
        }

        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlText(object value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL or filter
            // literal; for example a'b becomes a''b. Null and DBNull both convert to an empty
            // string, which becomes '' in the statements below.
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// 将厂台帐中的相应数据更新到局系统中
        /// </summary>
        /// <param name="CXC_List">厂台帐在用表</param>
        /// <param name="CXC_ListNoZY">厂台帐不在用的</param>
        /// <param name="ZYYT_List">局系统台帐</param>
        /// <param name="GLDW_View">管理单位</param>
        /// <param name="EquipInfo_View">设备信息</param>
        /// <param name="ZQDDJ"></param>
        /// <param name="CLCS"></param>
        /// <param name="CLJZ"></param>
        /// <param name="JDDW"></param>
        private void ToUpdate(DataTable CXC_List, DataTable CXC_ListNoZY, DataTable ZYYT_List, DataTable GLDW_View, DataTable EquipInfo_View, DataTable ZQDDJ, DataTable CLCS, DataTable CLJZ, DataTable JDDW)
        {
            // These seven columns hold the codes and date strings produced below. They are added
            // before the Clone calls so that dtError and dtSuccess share the same column layout,
            // which the ItemArray copies later rely on.
            CXC_List.Columns.Add("检定单位标识", typeof(string));
            CXC_List.Columns.Add("使用状态", typeof(string));
            CXC_List.Columns.Add("启用日期1", typeof(string));
            CXC_List.Columns.Add("检定日期1", typeof(string));
            CXC_List.Columns.Add("有效日期1", typeof(string));
            CXC_List.Columns.Add("确认日期1", typeof(string));
            CXC_List.Columns.Add("填报日期1", typeof(string));
            DataTable dtError = CXC_List.Clone();
            DataTable dtSuccess = CXC_List.Clone();
            Console.WriteLine("开始更新！");
            // insertErrorNum counts rows with at least one failed conversion and is printed in the
            // summary line. Log.xml instead records the row counts of dtError and dtSuccess.
            int insertErrorNum = 0;
            int insertNum = 0;
            int updateNum = 0;
            // Starts at 1 so each message shows the ordinal of the deletion just executed.
            int deleteNum = 1;
            //删除记录
            for (int i = 0; i < CXC_ListNoZY.Rows.Count; i++)
            {
                // Only the snapshot loaded by ZYYT is checked, so a not-in-use factory number with
                // no EJ0010 register row issues no DELETE. The snapshot is not changed by the
                // deletes.
                DataRow[] dr_ListYT = ZYYT_List.Select("f_ejdw='EJ0010' and f_ccbh='" + SqlText(CXC_ListNoZY.Rows[i]["出厂编号"]) + "'");
                if (dr_ListYT.Length > 0)
                {
                    // Deletes every register row for this factory number under EJ0010, not just
                    // one. The number is escaped here as in the Select filter above.
                    string sql = "delete from JL_QJ_JLQJ where f_ccbh='" + SqlText(CXC_ListNoZY.Rows[i]["出厂编号"]) + "' and f_ejdw='EJ0010'";
                    OracleHelper.ExecNonQueryJu(sql, new OracleParameter[0]);
                    Console.WriteLine("删除！" + deleteNum + "条记录！");
                    deleteNum++;
                }
            }
            //更新记录
            for (int j = 0; j < CXC_List.Rows.Count; j++)
            {
                bool Error_flag = false;
                // Looked up before any column is rewritten, while 出厂编号 still holds the source
                // value. An empty result later selects the insert branch; a non-empty one goes to
                // the IsEqual check. The snapshot is never refreshed, so a row inserted earlier in
                // this run is not found here, and a repeated factory number takes the insert
                // branch again.
                DataRow[] dr_ListYT = ZYYT_List.Select("f_ejdw='EJ0010' and f_ccbh='" + SqlText(CXC_List.Rows[j]["出厂编号"]) + "'");
                DataRow[] dr_GLDW;
                // Set on every row for the XML outputs; the SQL below writes the literal EJ0010
                // rather than this column.
                CXC_List.Rows[j]["二级单位"] = "EJ0010";
                // Each try block replaces a name with a code taken from the first matching
                // dictionary row. An empty match makes [0] throw IndexOutOfRangeException, which
                // only sets Error_flag and leaves the name in place. For example, a 管理单位 name
                // missing from GLDW_View stays a name, so the station lookup that follows also
                // finds nothing and is flagged too, because it filters f_sjdwbh on that name.
                try
                {
                    // These DataTable.Select filters do not pass values through SqlText. A value
                    // containing a single quote makes the filter expression invalid, and the
                    // resulting exception is caught the same way as a missing match.
                    DataRow[] dr_GLDW_temp = GLDW_View.Select("f_ejdwbh = 'EJ0010' and f_sjdwmc='" + CXC_List.Rows[j]["管理单位"] + "'");
                    CXC_List.Rows[j]["管理单位"] = dr_GLDW_temp[0]["f_sjdwbh"];
                }
                catch (Exception)
                {
                    Error_flag = true;
                }
                try
                {
                    // Depends on the previous step: 管理单位 must already hold the unit code, and the
                    // station is searched only within that unit.
                    dr_GLDW = GLDW_View.Select("f_ejdwbh = 'EJ0010' and f_sjdwbh='" + CXC_List.Rows[j]["管理单位"] + "' and F_JCZDMC='" + CXC_List.Rows[j]["集输站场"] + "'");
                    CXC_List.Rows[j]["集输站场"] = dr_GLDW[0]["F_JCZDBH"];
                }
                catch (Exception)
                {
                    Error_flag = true;
                }
                try
                {
                    // The storage location is resolved within the unit and station codes written
                    // by the two previous steps.
                    dr_GLDW = GLDW_View.Select("f_ejdwbh = 'EJ0010' and f_sjdwbh='" + CXC_List.Rows[j]["管理单位"] + "' and F_JCZDBH='" + CXC_List.Rows[j]["集输站场"] + "' and F_CFDDMC='" + CXC_List.Rows[j]["使用存放地点"] + "'");
                    CXC_List.Rows[j]["使用存放地点"] = dr_GLDW[0]["F_CFDDBH"];
                }
                catch (Exception)
                {
                    Error_flag = true;
                }
                try
                {
                    // The type code is resolved first because the name, manufacturer, model and
                    // range lookups below all filter on it.
                    dr_GLDW = EquipInfo_View.Select("F_LBMC='" + CXC_List.Rows[j]["设备类别"] + "'");
                    CXC_List.Rows[j]["设备类别"] = dr_GLDW[0]["F_LBBH"];
                }
                catch (Exception)
                {
                    Error_flag = true;
                }
                try
                {
                    // Each following EquipInfo_View step narrows the search by the codes written
                    // before it: type, then name, manufacturer, model and range. One failure
                    // therefore makes every later step in this chain miss as well.
                    dr_GLDW = EquipInfo_View.Select("F_LBBH='" + CXC_List.Rows[j]["设备类别"] + "' and F_QJMC='" + CXC_List.Rows[j]["测量设备名称"] + "'");
                    CXC_List.Rows[j]["测量设备名称"] = dr_GLDW[0]["F_QJMCBH"];
                }
                catch (Exception)
                {
                    Error_flag = true;
                }
                try
                {
                    dr_GLDW = EquipInfo_View.Select("F_LBBH='" + CXC_List.Rows[j]["设备类别"] + "' and F_QJMCBH='" + CXC_List.Rows[j]["测量设备名称"] + "' and F_CJMC='" + CXC_List.Rows[j]["制造厂家"] + "'");
                    CXC_List.Rows[j]["制造厂家"] = dr_GLDW[0]["F_CJBH"];
                }
                catch (Exception)
                {
                    Error_flag = true;
                }
                try
                {
                    dr_GLDW = EquipInfo_View.Select("F_LBBH='" + CXC_List.Rows[j]["设备类别"] + "' and F_QJMCBH='" + CXC_List.Rows[j]["测量设备名称"] + "' and F_CJBH='" + CXC_List.Rows[j]["制造厂家"] + "' and F_GGXHMC='" + CXC_List.Rows[j]["规格型号"] + "'");
                    CXC_List.Rows[j]["规格型号"] = dr_GLDW[0]["F_GGBH"];
                }
                catch (Exception)
                {
                    Error_flag = true;
                }
                try
                {
                    // The range code comes from F_QJXXBH. It is found only when the type, name,
                    // manufacturer and model codes were all resolved.
                    dr_GLDW = EquipInfo_View.Select("F_LBBH='" + CXC_List.Rows[j]["设备类别"] + "' and F_QJMCBH='" + CXC_List.Rows[j]["测量设备名称"] + "' and F_CJBH='" + CXC_List.Rows[j]["制造厂家"] + "' and F_GGBH='" + CXC_List.Rows[j]["规格型号"] + "' and F_FW='" + CXC_List.Rows[j]["测量范围"] + "'");
                    CXC_List.Rows[j]["测量范围"] = dr_GLDW[0]["F_QJXXBH"];
                }
                catch (Exception)
                {
                    Error_flag = true;
                }
                try
                {
                    // F_QJMC is compared with the current 测量设备名称. That column holds the F_QJMCBH
                    // code written above if that lookup succeeded, or the original name if it
                    // failed. The source value of 准确度等级 takes no part in the lookup and is simply
                    // overwritten with the first match.
                    dr_GLDW = ZQDDJ.Select("F_QJMC='" + CXC_List.Rows[j]["测量设备名称"] + "'");
                    CXC_List.Rows[j]["准确度等级"] = dr_GLDW[0]["F_ZQDDJBH"];
                }
                catch (Exception)
                {
                    Error_flag = true;
                }
                try
                {
                    // Parameter and medium are each matched on the current 测量设备名称 value together
                    // with the source text, in the same way as the accuracy lookup.
                    dr_GLDW = CLCS.Select("F_QJMC='" + CXC_List.Rows[j]["测量设备名称"] + "' and f_clcs='" + CXC_List.Rows[j]["测量参数"] + "'");
                    CXC_List.Rows[j]["测量参数"] = dr_GLDW[0]["F_CLCSBH"];
                }
                catch (Exception)
                {
                    Error_flag = true;
                }
                try
                {
                    dr_GLDW = CLJZ.Select("F_QJMC='" + CXC_List.Rows[j]["测量设备名称"] + "' and f_cljzmc='" + CXC_List.Rows[j]["测量介质"] + "'");
                    CXC_List.Rows[j]["测量介质"] = dr_GLDW[0]["F_CLJZBH"];
                }
                catch (Exception)
                {
                    Error_flag = true;
                }
                try
                {
                    // One match fills two columns: the unit code used in the register SQL, and
                    // F_SYZT into 检定单位标识, which is carried only into the XML files.
                    dr_GLDW = JDDW.Select("F_JDDWMC='" + CXC_List.Rows[j]["检定单位"] + "'");
                    CXC_List.Rows[j]["检定单位"] = dr_GLDW[0]["F_JDDWBH"];
                    CXC_List.Rows[j]["检定单位标识"] = dr_GLDW[0]["F_SYZT"];
                }
                catch (Exception)
                {
                    Error_flag = true;
                }
                try
                {
                    // Empty source dates are skipped, leaving the matching *1 column DBNull, which
                    // SqlText turns into an empty literal. Every date written here is an
                    // eight-digit yyyyMMdd string, the same form IsEqual compares with the stored
                    // register value. An exception in any conversion skips the rest of this block,
                    // so the later dates stay empty for this row.
                    if (CXC_List.Rows[j]["启用日期"].ToString() != "")
                    {
                        CXC_List.Rows[j]["启用日期1"] = Convert.ToDateTime(CXC_List.Rows[j]["启用日期"]).ToString("yyyyMMdd");
                    }
                    if (CXC_List.Rows[j]["确认日期"].ToString() != "")
                    {
                        CXC_List.Rows[j]["确认日期1"] = Convert.ToDateTime(CXC_List.Rows[j]["确认日期"]).ToString("yyyyMMdd");
                    }
                    if (CXC_List.Rows[j]["填报日期"].ToString() != "")
                    {
                        // This checks only that 填报日期 is present; the value written is today's
                        // date, not the source date.
                        CXC_List.Rows[j]["填报日期1"] = DateTime.Now.ToString("yyyyMMdd");
                    }
                    if (CXC_List.Rows[j]["检定日期"].ToString() != "")
                    {
                        CXC_List.Rows[j]["检定日期1"] = Convert.ToDateTime(CXC_List.Rows[j]["检定日期"]).ToString("yyyyMMdd");
                    }
                    if (CXC_List.Rows[j]["有效日期"].ToString() != "")
                    {//若有效日期小于系统当前日期则顺延150天
                        // An expired validity date moves both 检定日期1 and 有效日期1 forward by 150 days;
                        // for example, a date 10 days in the past becomes one 140 days ahead.
                        // DateTime.Now includes the time of day, so a validity date of today at
                        // midnight already counts as past. If 检定日期 is empty at this point,
                        // converting DBNull throws before 有效日期1 is set, and the row is flagged.
                        if (Convert.ToDateTime(CXC_List.Rows[j]["有效日期"]) < DateTime.Now)
                        {
                            CXC_List.Rows[j]["检定日期1"] = Convert.ToDateTime(CXC_List.Rows[j]["检定日期"]).AddDays(150).ToString("yyyyMMdd");
                            CXC_List.Rows[j]["有效日期1"] = Convert.ToDateTime(CXC_List.Rows[j]["有效日期"]).AddDays(150).ToString("yyyyMMdd");
                        }
                        else
                        {
                            CXC_List.Rows[j]["有效日期1"] = Convert.ToDateTime(CXC_List.Rows[j]["有效日期"]).ToString("yyyyMMdd");
                        }
                    }
                }
                catch (Exception)
                {
                    Error_flag = true;
                }
                #region 根据局系统的默认值转换
                //是、否（是：1；否：0）
                try
                {
                    // Only the exact strings 否 and 是 are mapped. Any other value, including empty,
                    // passes through unchanged into the SQL.
                    if (CXC_List.Rows[j]["调休情况"].ToString() == "否")
                    {
                        CXC_List.Rows[j]["调休情况"] = "0";
                    }
                    else if (CXC_List.Rows[j]["调休情况"].ToString() == "是")
                    {
                        CXC_List.Rows[j]["调休情况"] = "1";
                    }
                }
                catch (Exception)
                {
                    Error_flag = true;
                }//强检（强检：1；非强检：2）
                try
                {
                    if (CXC_List.Rows[j]["检定类别"].ToString() == "强检")
                    {
                        CXC_List.Rows[j]["检定类别"] = "1";
                    }
                    else if (CXC_List.Rows[j]["检定类别"].ToString() == "非强检")
                    {
                        CXC_List.Rows[j]["检定类别"] = "2";
                    }
                }
                catch (Exception)
                {
                    Error_flag = true;
                }
                // 管理类别（A类：1；B类：2；C类：3）
                try
                {
                    // Grades other than A, B and C stay as their letters.
                    if (CXC_List.Rows[j]["管理类别"].ToString() == "A")
                    {
                        CXC_List.Rows[j]["管理类别"] = "1";
                    }
                    else if (CXC_List.Rows[j]["管理类别"].ToString() == "B")
                    {
                        CXC_List.Rows[j]["管理类别"] = "2";
                    }
                    else if (CXC_List.Rows[j]["管理类别"].ToString() == "C")
                    {
                        CXC_List.Rows[j]["管理类别"] = "3";
                    }
                }
                catch (Exception)
                {
                    Error_flag = true;
                }// 检定结果（合格：0；不合格：1；校准：2；测试：3；自校：4）
                try
                {
                    if (CXC_List.Rows[j]["检定结果"].ToString() == "合格")
                    {
                        CXC_List.Rows[j]["检定结果"] = "0";
                    }
                    else if (CXC_List.Rows[j]["检定结果"].ToString() == "不合格")
                    {
                        CXC_List.Rows[j]["检定结果"] = "1";
                    }
                    else if (CXC_List.Rows[j]["检定结果"].ToString() == "校准")
                    {
                        CXC_List.Rows[j]["检定结果"] = "2";
                    }
                    else if (CXC_List.Rows[j]["检定结果"].ToString() == "测试")
                    {
                        CXC_List.Rows[j]["检定结果"] = "3";
                    }
                    else if (CXC_List.Rows[j]["检定结果"].ToString() == "自校")
                    {
                        CXC_List.Rows[j]["检定结果"] = "4";
                    }
                }
                catch (Exception)
                {
                    Error_flag = true;
                }//具体耗能（用能单元：1；用能设备：2；次级用能单位：3）
                try
                {
                    if (CXC_List.Rows[j]["具体耗能"].ToString() == "用能单元")
                    {
                        CXC_List.Rows[j]["具体耗能"] = "1";
                    }
                    else if (CXC_List.Rows[j]["具体耗能"].ToString() == "用能设备")
                    {
                        CXC_List.Rows[j]["具体耗能"] = "2";
                    }
                    else if (CXC_List.Rows[j]["具体耗能"].ToString() == "次级用能单位")
                    {
                        CXC_List.Rows[j]["具体耗能"] = "3";
                    }
                }
                catch (Exception)
                {
                    Error_flag = true;
                }// 使用范围（是：1；否NULL）
                try
                {
                    // Each of these flags holding "是" is converted to "1".
                    if (CXC_List.Rows[j]["标准器"].ToString() == "是")
                    {
                        // Values other than 是, such as 否 or empty, are left unchanged.
                        CXC_List.Rows[j]["标准器"] = "1";
                    }
                    if (CXC_List.Rows[j]["安全防护"].ToString() == "是")
                    {
                        CXC_List.Rows[j]["安全防护"] = "1";
                    }
                    if (CXC_List.Rows[j]["环境监测"].ToString() == "是")
                    {
                        CXC_List.Rows[j]["环境监测"] = "1";
                    }
                    if (CXC_List.Rows[j]["贸易结算"].ToString() == "是")
                    {
                        CXC_List.Rows[j]["贸易结算"] = "1";
                    }
                    if (CXC_List.Rows[j]["质量检测"].ToString() == "是")
                    {
                        CXC_List.Rows[j]["质量检测"] = "1";
                    }
                    if (CXC_List.Rows[j]["耗能计量"].ToString() == "是")
                    {
                        CXC_List.Rows[j]["耗能计量"] = "1";
                    }
                    if (CXC_List.Rows[j]["产能计量"].ToString() == "是")
                    {
                        CXC_List.Rows[j]["产能计量"] = "1";
                    }
                    if (CXC_List.Rows[j]["医疗卫生"].ToString() == "是")
                    {
                        CXC_List.Rows[j]["医疗卫生"] = "1";
                    }
                    if (CXC_List.Rows[j]["工艺控制"].ToString() == "是")
                    {
                        CXC_List.Rows[j]["工艺控制"] = "1";
                    }
                }
                catch (Exception)
                {
                    Error_flag = true;
                }
                //   状态（在用：1；停用：2；待检：3；备用：4；报废：5）
                try
                {
                    // Statuses outside the five listed pass through as text.
                    if (CXC_List.Rows[j]["状态"].ToString() == "在用")
                    {
                        CXC_List.Rows[j]["状态"] = "1";
                    }
                    else if (CXC_List.Rows[j]["状态"].ToString() == "停用")
                    {
                        CXC_List.Rows[j]["状态"] = "2";
                    }
                    else if (CXC_List.Rows[j]["状态"].ToString() == "待检")
                    {
                        CXC_List.Rows[j]["状态"] = "3";
                    }
                    else if (CXC_List.Rows[j]["状态"].ToString() == "备用")
                    {
                        CXC_List.Rows[j]["状态"] = "4";
                    }
                    else if (CXC_List.Rows[j]["状态"].ToString() == "报废")
                    {
                        CXC_List.Rows[j]["状态"] = "5";
                    }
                    // Every row that reaches this line gets 使用状态 set to 0. The value is used only
                    // in the XML files, because the SQL writes F_SYZT as a literal 0.
                    CXC_List.Rows[j]["使用状态"] = "0";
                }
                catch (Exception)
                {
                    Error_flag = true;
                }
                //   检定结果（合格：0；不合格：1；校准：2；测试：3；自校：4）
                try
                {
                    // The same mapping already ran above. Values turned into digits there match
                    // none of these names, so this pass leaves each row as the first pass left it.
                    if (CXC_List.Rows[j]["检定结果"].ToString() == "合格")
                    {
                        CXC_List.Rows[j]["检定结果"] = "0";
                    }
                    else if (CXC_List.Rows[j]["检定结果"].ToString() == "不合格")
                    {
                        CXC_List.Rows[j]["检定结果"] = "1";
                    }
                    else if (CXC_List.Rows[j]["检定结果"].ToString() == "校准")
                    {
                        CXC_List.Rows[j]["检定结果"] = "2";
                    }
                    else if (CXC_List.Rows[j]["检定结果"].ToString() == "测试")
                    {
                        CXC_List.Rows[j]["检定结果"] = "3";
                    }
                    else if (CXC_List.Rows[j]["检定结果"].ToString() == "自校")
                    {
                        CXC_List.Rows[j]["检定结果"] = "4";
                    }
                }
                catch (Exception)
                {
                    Error_flag = true;
                }
                #endregion
                // A flagged row is copied to dtError but still goes on to the insert or update
                // below, carrying whatever mix of codes and names it holds. It can therefore also
                // appear in dtSuccess.
                if (Error_flag == true)
                {
                    DataRow dr = dtError.NewRow();
                    dr.ItemArray = CXC_List.Rows[j].ItemArray;
                    dtError.Rows.Add(dr);
                    insertErrorNum++;
                }
                // Built from the converted row, but added to dtSuccess only when an insert runs or
                // an update finds a difference.
                DataRow dr_Success = dtSuccess.NewRow();
                dr_Success.ItemArray = CXC_List.Rows[j].ItemArray;
                string sql_code = "";
                if (dr_ListYT.Length == 0)
                {//生成code码
                    // The next document number is the numeric maximum of F_DJBH plus one. It is
                    // queried again for each insert, so a maximum of 1200 gives 1201, and the next
                    // insert gets 1202. If the table has no rows, MAX returns NULL, and
                    // Convert.ToInt32 on DBNull throws an exception that nothing in ToUpdate
                    // catches.
                    sql_code = "select max(to_number(f_djbh)) as f_djbh from JL_QJ_JLQJ";
                    dt = OracleHelper.DataAdapter100(sql_code, "DT").Tables[0];
                    int nextCode = Convert.ToInt32(dt.Rows[0]["f_djbh"]) + 1;
                    string F_GUID = Guid.NewGuid().ToString();
                    // The column list and the VALUES list are positional, so each value fragment
                    // below must keep the order of the names here. F_DJLX, F_KJQJ, F_CODE, F_SYZT
                    // and F_SJ get fixed literals, several columns get empty strings, and every
                    // value taken from the row goes through SqlText.
                    sql_code = "INSERT INTO JL_QJ_JLQJ( F_GUID,F_DJBH,F_DJLX,F_KJQJ,F_CODE,F_DJZT,F_DATE,F_ZDR,F_NOTE,F_CHDATE,F_CRDATE";
                    sql_code += ",F_EJDW,F_SJDW,F_LB,F_ZQDDJYQ,F_JLQJMC,F_GGXH,F_CLFW,F_ZQDDJ,F_CCBH,F_CLJZ,F_JDZQ,F_YXRQ,F_JDDW,F_TXQK";
                    sql_code += ",F_ZSBH,F_ZT,F_BFRQ,F_BFYY,F_BZQ,F_AQFH,F_HJJC,F_MYJS,F_GCKZ,F_ZLJC,F_HNJL,F_CNJL,F_JDLB,F_GLLB,F_JDFY,F_TBRQ";
                    sql_code += ",F_SYZT,F_SCCJ,F_YLWS,F_JDRQ,F_JCZD,F_AZD,F_CSMC,F_BHFW,F_JLD,F_QYRQ,F_JDJG,F_HNJLXQ,F_ZBH,F_QRRQ,F_SYXZ,F_SJ) VALUES ";
                    sql_code += "('" + F_GUID + "','" + nextCode + "','201406','1','1','','','','','','','EJ0010','" + SqlText(CXC_List.Rows[j]["管理单位"]) + "','" + SqlText(CXC_List.Rows[j]["设备类别"]) + "'";
                    sql_code += ",'" + SqlText(CXC_List.Rows[j]["应配准确等要求"]) + "','" + SqlText(CXC_List.Rows[j]["测量设备名称"]) + "','" + SqlText(CXC_List.Rows[j]["规格型号"]) + "','" + SqlText(CXC_List.Rows[j]["测量范围"]) + "'";
                    sql_code += ",'" + SqlText(CXC_List.Rows[j]["准确度等级"]) + "','" + SqlText(CXC_List.Rows[j]["出厂编号"]) + "','" + SqlText(CXC_List.Rows[j]["测量介质"]) + "','" + SqlText(CXC_List.Rows[j]["检定周期"]) + "','" + SqlText(CXC_List.Rows[j]["有效日期1"]) + "'";
                    sql_code += ",'" + SqlText(CXC_List.Rows[j]["检定单位"]) + "','" + SqlText(CXC_List.Rows[j]["调休情况"]) + "','" + SqlText(CXC_List.Rows[j]["证书编号"]) + "','" + SqlText(CXC_List.Rows[j]["状态"]) + "','',''";
                    sql_code += ",'" + SqlText(CXC_List.Rows[j]["标准器"]) + "','" + SqlText(CXC_List.Rows[j]["安全防护"]) + "','" + SqlText(CXC_List.Rows[j]["环境监测"]) + "','" + SqlText(CXC_List.Rows[j]["贸易结算"]) + "','" + SqlText(CXC_List.Rows[j]["工艺控制"]) + "'";
                    sql_code += ",'" + SqlText(CXC_List.Rows[j]["质量检测"]) + "','" + SqlText(CXC_List.Rows[j]["耗能计量"]) + "','" + SqlText(CXC_List.Rows[j]["产能计量"]) + "','" + SqlText(CXC_List.Rows[j]["检定类别"]) + "','" + SqlText(CXC_List.Rows[j]["管理类别"]) + "'";
                    sql_code += ",'" + SqlText(CXC_List.Rows[j]["检定费用"]) + "','" + SqlText(CXC_List.Rows[j]["填报日期1"]) + "','0','" + SqlText(CXC_List.Rows[j]["制造厂家"]) + "','','" + SqlText(CXC_List.Rows[j]["检定日期1"]) + "'";
                    sql_code += ",'" + SqlText(CXC_List.Rows[j]["集输站场"]) + "','" + SqlText(CXC_List.Rows[j]["使用存放地点"]) + "','" + SqlText(CXC_List.Rows[j]["测量参数"]) + "','" + SqlText(CXC_List.Rows[j]["变化范围"]) + "','','" + SqlText(CXC_List.Rows[j]["启用日期1"]) + "'";
                    sql_code += ",'" + SqlText(CXC_List.Rows[j]["检定结果"]) + "','" + SqlText(CXC_List.Rows[j]["具体耗能"]) + "','','" + SqlText(CXC_List.Rows[j]["确认日期1"]) + "','','0')";
                    insertNum++;
                    OracleHelper.ExecuteNonQuery100(sql_code);
                    dtSuccess.Rows.Add(dr_Success);
                    Console.WriteLine("插入" + insertNum + "条记录");
                }
                else
                {
                    // dr and CXC_List.Rows[j] are the same row object, so IsEqual sees the
                    // converted values.
                    DataRow dr = CXC_List.Rows[j];
                    // IsEqual returns true when a field differs. A row identical to the register
                    // snapshot is skipped: it is not counted and not added to dtSuccess.
                    if (IsEqual(dr, ZYYT_List, CXC_List.Rows[j]["出厂编号"].ToString()) == true)
                    {
                        sql_code = "UPDATE JL_QJ_JLQJ SET F_SJDW='" + SqlText(CXC_List.Rows[j]["管理单位"]) + "',F_LB='" + SqlText(CXC_List.Rows[j]["设备类别"]) + "',F_ZQDDJYQ='" + SqlText(CXC_List.Rows[j]["应配准确等要求"]) + "'";
                        sql_code += ",F_JLQJMC='" + SqlText(CXC_List.Rows[j]["测量设备名称"]) + "',F_GGXH='" + SqlText(CXC_List.Rows[j]["规格型号"]) + "',F_CLFW='" + SqlText(CXC_List.Rows[j]["测量范围"]) + "',F_ZQDDJ='" + SqlText(CXC_List.Rows[j]["准确度等级"]) + "'";
                        sql_code += ",F_CLJZ='" + SqlText(CXC_List.Rows[j]["测量介质"]) + "',F_JDZQ='" + SqlText(CXC_List.Rows[j]["检定周期"]) + "',F_YXRQ='" + SqlText(CXC_List.Rows[j]["有效日期1"]) + "',F_JDDW='" + SqlText(CXC_List.Rows[j]["检定单位"]) + "'";
                        sql_code += ",F_TXQK='" + SqlText(CXC_List.Rows[j]["调休情况"]) + "',F_ZSBH='" + SqlText(CXC_List.Rows[j]["证书编号"]) + "',F_ZT='" + SqlText(CXC_List.Rows[j]["状态"]) + "',F_BZQ='" + SqlText(CXC_List.Rows[j]["标准器"]) + "'";
                        sql_code += ",F_AQFH='" + SqlText(CXC_List.Rows[j]["安全防护"]) + "',F_HJJC='" + SqlText(CXC_List.Rows[j]["环境监测"]) + "',F_MYJS='" + SqlText(CXC_List.Rows[j]["贸易结算"]) + "',F_GCKZ='" + SqlText(CXC_List.Rows[j]["工艺控制"]) + "'";
                        sql_code += ",F_ZLJC='" + SqlText(CXC_List.Rows[j]["质量检测"]) + "',F_HNJL='" + SqlText(CXC_List.Rows[j]["耗能计量"]) + "',F_CNJL='" + SqlText(CXC_List.Rows[j]["产能计量"]) + "',F_JDLB='" + SqlText(CXC_List.Rows[j]["检定类别"]) + "'";
                        sql_code += ",F_GLLB='" + SqlText(CXC_List.Rows[j]["管理类别"]) + "',F_JDFY='" + SqlText(CXC_List.Rows[j]["检定费用"]) + "',F_SCCJ='" + SqlText(CXC_List.Rows[j]["制造厂家"]) + "',F_JDRQ='" + SqlText(CXC_List.Rows[j]["检定日期1"]) + "'";
                        sql_code += ",F_JCZD='" + SqlText(CXC_List.Rows[j]["集输站场"]) + "',F_AZD='" + SqlText(CXC_List.Rows[j]["使用存放地点"]) + "',F_CSMC='" + SqlText(CXC_List.Rows[j]["测量参数"]) + "',F_BHFW='" + SqlText(CXC_List.Rows[j]["变化范围"]) + "'";
                        sql_code += ",F_QYRQ='" + SqlText(CXC_List.Rows[j]["启用日期1"]) + "',F_JDJG='" + SqlText(CXC_List.Rows[j]["检定结果"]) + "',F_HNJLXQ='" + SqlText(CXC_List.Rows[j]["具体耗能"]) + "',F_QRRQ='" + SqlText(CXC_List.Rows[j]["确认日期1"]) + "'";
                        // The WHERE clause matches only on factory number and unit, so every
                        // register row sharing that number receives the same values.
                        sql_code += " WHERE F_CCBH='" + SqlText(CXC_List.Rows[j]["出厂编号"]) + "' and F_EJDW='EJ0010'";
                        OracleHelper.ExecuteNonQuery100(sql_code);
                        updateNum++;
                        Console.WriteLine("更新" + updateNum + "条记录");
                        dtSuccess.Rows.Add(dr_Success);
                    }
                }
                // Adds 10 ms per source row; for example, 3000 rows add at least 30 seconds.
                System.Threading.Thread.Sleep(10);

            }
            // The same 20 source columns are removed from both result tables, including the raw
            // date columns whose yyyyMMdd copies remain. Remove throws ArgumentException for a
            // missing name, so the clsbtz result must contain every one of these columns.
            dtError.Columns.Remove("序号");
            dtError.Columns.Remove("管理编号");
            dtError.Columns.Remove("保管员");
            dtError.Columns.Remove("资产归属");
            dtError.Columns.Remove("测量过程类别");
            dtError.Columns.Remove("出厂日期");
            dtError.Columns.Remove("计量单位");
            dtError.Columns.Remove("分度值");
            dtError.Columns.Remove("仪表长度");
            dtError.Columns.Remove("检定状态");
            dtError.Columns.Remove("更换时间");
            dtError.Columns.Remove("更换原因");
            dtError.Columns.Remove("ZT1");
            dtError.Columns.Remove("维护时间");
            dtError.Columns.Remove("送检扫描日期");
            dtError.Columns.Remove("上传日期");
            dtError.Columns.Remove("启用日期");
            dtError.Columns.Remove("检定日期");
            dtError.Columns.Remove("有效日期");
            dtError.Columns.Remove("确认日期");
            dtSuccess.Columns.Remove("序号");
            dtSuccess.Columns.Remove("管理编号");
            dtSuccess.Columns.Remove("保管员");
            dtSuccess.Columns.Remove("资产归属");
            dtSuccess.Columns.Remove("测量过程类别");
            dtSuccess.Columns.Remove("出厂日期");
            dtSuccess.Columns.Remove("计量单位");
            dtSuccess.Columns.Remove("分度值");
            dtSuccess.Columns.Remove("仪表长度");
            dtSuccess.Columns.Remove("检定状态");
            dtSuccess.Columns.Remove("更换时间");
            dtSuccess.Columns.Remove("更换原因");
            dtSuccess.Columns.Remove("ZT1");
            dtSuccess.Columns.Remove("维护时间");
            dtSuccess.Columns.Remove("送检扫描日期");
            dtSuccess.Columns.Remove("上传日期");
            dtSuccess.Columns.Remove("启用日期");
            dtSuccess.Columns.Remove("检定日期");
            dtSuccess.Columns.Remove("有效日期");
            dtSuccess.Columns.Remove("确认日期");
            string path_dataTableXML = path + "ErrorRecord.xml";
            // WriteSchema embeds the column definitions, so each file can be read back with
            // ReadXml. A file of the same name is replaced.
            dtError.WriteXml(path_dataTableXML, XmlWriteMode.WriteSchema);
            path_dataTableXML = path + "SuccessRecord.xml";
            dtSuccess.WriteXml(path_dataTableXML, XmlWriteMode.WriteSchema);
            // dt is rebuilt as a one-row log table. All three columns are strings, so DateTime.Now
            // and the two counts are stored as text.
            dt = new DataTable("Record");
            dt.Columns.Add(new DataColumn("日期", typeof(string)));
            dt.Columns.Add(new DataColumn("成功个数", typeof(string)));
            dt.Columns.Add(new DataColumn("错误个数", typeof(string)));
            DataRow dr_log = dt.NewRow();
            dr_log[0] = DateTime.Now;
            // Counts come from the result tables, so a flagged row that was also written counts
            // once in each.
            dr_log[1] = dtSuccess.Rows.Count;
            dr_log[2] = dtError.Rows.Count;
            dt.Rows.Add(dr_log);
            path_dataTableXML = path + "Log.xml";
            dt.WriteXml(path_dataTableXML, XmlWriteMode.WriteSchema);
            // The same log row is written again as updateFlag.xml, the file Main deletes at
            // startup. It is written only after every other output is in place.
            dt.WriteXml(path + "updateFlag.xml", XmlWriteMode.WriteSchema);
            Console.WriteLine("更新" + updateNum + "条记录||||插入" + insertNum + "条记录错误" + insertErrorNum + "条记录");
            // Clearing T ends Main's wait loop. If any earlier step throws, this line is not
            // reached.
            T = false;
        }

        /// <summary>
        /// Returns true at the first of 35 field pairs where the converted row differs from the
        /// register snapshot, and false only when all 35 pairs match. Values are compared by their
        /// ToString forms, so DBNull and an empty string count as equal, while 1 and 1.0 do not.
        /// Only the first snapshot row for the factory number is used. The caller calls this only
        /// after the same filter found a row, so index [0] exists.
        /// </summary>
        protected bool IsEqual(DataRow dr_AfterCode, DataTable ZYYT, string ccbh)
        {
            DataRow[] dr_BeforeCode = ZYYT.Select("F_CCBH='" + SqlText(ccbh) + "' and F_EJDW='EJ0010'");
            if (!dr_AfterCode["管理单位"].ToString().Equals(dr_BeforeCode[0]["F_SJDW"].ToString())) { return true; }
            if (!dr_AfterCode["设备类别"].ToString().Equals(dr_BeforeCode[0]["F_LB"].ToString())) { return true; }
            if (!dr_AfterCode["应配准确等要求"].ToString().Equals(dr_BeforeCode[0]["F_ZQDDJYQ"].ToString())) { return true; }
            if (!dr_AfterCode["测量设备名称"].ToString().Equals(dr_BeforeCode[0]["F_JLQJMC"].ToString())) { return true; }
            if (!dr_AfterCode["规格型号"].ToString().Equals(dr_BeforeCode[0]["F_GGXH"].ToString())) { return true; }
            if (!dr_AfterCode["测量范围"].ToString().Equals(dr_BeforeCode[0]["F_CLFW"].ToString())) { return true; }
            if (!dr_AfterCode["准确度等级"].ToString().Equals(dr_BeforeCode[0]["F_ZQDDJ"].ToString())) { return true; }
            if (!dr_AfterCode["测量介质"].ToString().Equals(dr_BeforeCode[0]["F_CLJZ"].ToString())) { return true; }
            if (!dr_AfterCode["检定周期"].ToString().Equals(dr_BeforeCode[0]["F_JDZQ"].ToString())) { return true; }
            // Dates are compared as the yyyyMMdd strings built in ToUpdate, so a stored register
            // date in any other format always counts as a difference and triggers an update.
            if (!dr_AfterCode["有效日期1"].ToString().Equals(dr_BeforeCode[0]["F_YXRQ"].ToString())) { return true; }
            if (!dr_AfterCode["检定单位"].ToString().Equals(dr_BeforeCode[0]["F_JDDW"].ToString())) { return true; }
            if (!dr_AfterCode["调休情况"].ToString().Equals(dr_BeforeCode[0]["F_TXQK"].ToString())) { return true; }
            if (!dr_AfterCode["证书编号"].ToString().Equals(dr_BeforeCode[0]["F_ZSBH"].ToString())) { return true; }
            if (!dr_AfterCode["状态"].ToString().Equals(dr_BeforeCode[0]["F_ZT"].ToString())) { return true; }
            if (!dr_AfterCode["标准器"].ToString().Equals(dr_BeforeCode[0]["F_BZQ"].ToString())) { return true; }
            if (!dr_AfterCode["安全防护"].ToString().Equals(dr_BeforeCode[0]["F_AQFH"].ToString())) { return true; }
            if (!dr_AfterCode["环境监测"].ToString().Equals(dr_BeforeCode[0]["F_HJJC"].ToString())) { return true; }
            if (!dr_AfterCode["贸易结算"].ToString().Equals(dr_BeforeCode[0]["F_MYJS"].ToString())) { return true; }
            if (!dr_AfterCode["工艺控制"].ToString().Equals(dr_BeforeCode[0]["F_GCKZ"].ToString())) { return true; }
            if (!dr_AfterCode["质量检测"].ToString().Equals(dr_BeforeCode[0]["F_ZLJC"].ToString())) { return true; }
            if (!dr_AfterCode["耗能计量"].ToString().Equals(dr_BeforeCode[0]["F_HNJL"].ToString())) { return true; }
            if (!dr_AfterCode["产能计量"].ToString().Equals(dr_BeforeCode[0]["F_CNJL"].ToString())) { return true; }
            if (!dr_AfterCode["检定类别"].ToString().Equals(dr_BeforeCode[0]["F_JDLB"].ToString())) { return true; }
            if (!dr_AfterCode["管理类别"].ToString().Equals(dr_BeforeCode[0]["F_GLLB"].ToString())) { return true; }
            if (!dr_AfterCode["检定费用"].ToString().Equals(dr_BeforeCode[0]["F_JDFY"].ToString())) { return true; }
            if (!dr_AfterCode["制造厂家"].ToString().Equals(dr_BeforeCode[0]["F_SCCJ"].ToString())) { return true; }
            if (!dr_AfterCode["检定日期1"].ToString().Equals(dr_BeforeCode[0]["F_JDRQ"].ToString())) { return true; }
            if (!dr_AfterCode["集输站场"].ToString().Equals(dr_BeforeCode[0]["F_JCZD"].ToString())) { return true; }
            if (!dr_AfterCode["使用存放地点"].ToString().Equals(dr_BeforeCode[0]["F_AZD"].ToString())) { return true; }
            if (!dr_AfterCode["测量参数"].ToString().Equals(dr_BeforeCode[0]["F_CSMC"].ToString())) { return true; }
            if (!dr_AfterCode["变化范围"].ToString().Equals(dr_BeforeCode[0]["F_BHFW"].ToString())) { return true; }
            if (!dr_AfterCode["启用日期1"].ToString().Equals(dr_BeforeCode[0]["F_QYRQ"].ToString())) { return true; }
            if (!dr_AfterCode["检定结果"].ToString().Equals(dr_BeforeCode[0]["F_JDJG"].ToString())) { return true; }
            if (!dr_AfterCode["具体耗能"].ToString().Equals(dr_BeforeCode[0]["F_HNJLXQ"].ToString())) { return true; }
            if (!dr_AfterCode["确认日期1"].ToString().Equals(dr_BeforeCode[0]["F_QRRQ"].ToString())) { return true; }
            return false;
        }
        /// <summary>
        /// 从厂台账系统获得数据
        /// </summary>
        /// <returns></returns>
        private DataTable TRQCXC()
        {
            // Only in-use rows with both a storage location and a manufacturer are copied, and
            // eight listed equipment names are excluded.
            string sql = "select * from clsbtz where 状态 ='在用' and  使用存放地点 is not null and 制造厂家 is  not null and 测量设备名称 not in('InTouch组态软件','WebAccess组态软件','工业热电阻检定软件','孔板综合测量仪软件','硫氮测定仪嵌入式软件','三K值计算程序','天然气流量计算管理系统','PCM金属探测仪')";
            return dt = OracleHelper.DataAdapter(sql, "DT").Tables[0];
        }
        /// <summary>
        ///ZYYT 对应说明:JL_QJ_JLQJ表
        /// </summary>
        /// <returns></returns>
        private DataTable ZYYT()
        {
            // This snapshot drives both the delete decision and the choice between insert and
            // update. It is not reloaded during the run.
            string sql = "select * from JL_QJ_JLQJ where f_ejdw = 'EJ0010'";//---->转换部表数据  <Table> 
            return dt = OracleHelper.DataAdapter100(sql, "DT").Tables[0];
        }
        private DataTable GLDW()
        {
            // Supplies the unit, station and location codes for the three chained location
            // lookups, limited to EJ0010.
            string sql = "select * from VIEW_JL_DW1234 where f_ejdwbh = 'EJ0010'";//---->转换部表数据  <Table> 
            return dt = OracleHelper.DataAdapter100(sql, "DT").Tables[0];
        }
        private DataTable EquipInfo()
        {
            // Unfiltered dictionary behind the five chained equipment lookups: type, name,
            // manufacturer, model and range.
            string sql = "select * from VIEW_JL_DIC_CJGG";//---->转换部表数据  <Table> 
            return dt = OracleHelper.DataAdapter100(sql, "DT").Tables[0];
        }
        private DataTable ZQDDJ()
        {
            // Loaded whole, like the parameter, medium and verification-unit dictionaries below;
            // ToUpdate filters each one in memory per row.
            string sql = "select * from jl_dic_zqddj";//---->转换部表数据  <Table> 
            return dt = OracleHelper.DataAdapter100(sql, "DT").Tables[0];
        }
        private DataTable CLCS()
        {
            string sql = "select * from jl_dic_clcs";//---->转换部表数据  <Table> 
            return dt = OracleHelper.DataAdapter100(sql, "DT").Tables[0];
        }
        private DataTable CLJZ()
        {
            string sql = "select * from jl_dic_cljz";//---->转换部表数据  <Table> 
            return dt = OracleHelper.DataAdapter100(sql, "DT").Tables[0];
        }
        private DataTable JDDW()
        {
            // Supplies both the verification unit code and the F_SYZT value copied into 检定单位标识.
            string sql = "select * from jl_dic_jddw";//--->转换部表数据  <Table> 
            return dt = OracleHelper.DataAdapter100(sql, "DT").Tables[0];
        }
    }
}
