/*
 * Fixed SQL texts for station, metering-point, transfer-config and flow tables, used as they stand
 * except strSQLJld.
 */
namespace GetData_PLC
{
   public class SQL_Strings
    {
        /// <summary>
        /// Selects only organisations marked enabled (启用) and PLC='1'.
        /// </summary>
        public static readonly string strSQLZhan = "select * from SYS_ORGANISE where STATE='启用' and PLC='1'";
        /// <summary>
        /// Ends with an open quote, so callers must append the station name and a closing quote.
        /// </summary>
        public static readonly string strSQLJld = "select * from RV2_BASEINFO where STATION_NAME= '";
        public static readonly string strSQLScConfig = "select * from RV2_TRANS_CONFIG";                                
        public static readonly string strSQLSC_Zhan_Distinct = "select DISTINCT  STATION_ID from 输差名称 where SCTYPE=''";        
        public static readonly string strSQLSC_Xian_DIStinct = "select DISTINCT  dept_id from 输差名称";
        public static readonly string strReadParFlag = "select * from RV2_BASEINFO where plc='1'";
        public static readonly string strSaveParFlag = "select ZCID,计量点标识,ISPLC,JLD_ID,JLDNAME,MeterType,readparflag,xh from 安装地点基础资料 where isplc='1'";
        public static readonly string strSQL_Read_Today_YesterDay_Flow = "select * from PGFLOW_TOTAL";
    }
}
