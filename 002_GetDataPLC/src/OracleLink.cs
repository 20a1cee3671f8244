/*
 * Reads and writes Oracle tables in one of two databases, chosen by the name "JLXT" or "DTJK",
 * each with its own connection string. Queries fill a DataSet and return a copy of its first
 * table, or null on error. Saves push a DataTable's pending row changes back through commands that
 * a command builder derives from a select statement. The station lookups query SYS_ORGANISE on
 * JLXT by ORG_ID through ExecuteDataTable. Two identical helpers append a line to a text file.
 */
using System;
using System.Linq;
using System.Data;
using System.Data.OracleClient;
using System.Windows.Forms;

namespace GetData_PLC
{
    public class OracleLink
    {
        private static string strCon_jlxt = "data source=orcl;user id=cxc;password=<password>";
        private static string strCon_Dtjk = "data source=TRQSCADA;user id=dtjk;password=<password>";
        /// <summary>
        /// A failed save throws, with the error text as its message, so the caller knows the rows
        /// were not stored.
        /// </summary>
        public static void SaveDataTable(string sql, System.Data.DataTable _TempTable, string strDataBaseName, string strErr)
        {
            OracleCommand command = null;
            string strCon = "";
            // Any name other than "JLXT" or "DTJK" leaves an empty connection string, and the
            // save fails.
            if (strDataBaseName == "JLXT")
				strCon = strCon_jlxt;
			if (strDataBaseName == "DTJK")
				strCon = strCon_Dtjk;
            try
            {
                using (OracleConnection connection = new OracleConnection(strCon))
                {
                    command = new OracleCommand(sql, connection);
                    OracleDataAdapter ora = new OracleDataAdapter(command);
                    // The builder derives insert, update and delete commands from the select in
                    // sql, so that select should cover one table with a primary key for updates
                    // and deletes to be generated.
                    OracleCommandBuilder OCB = new OracleCommandBuilder(ora);
                    // Update opens and closes the connection itself and applies each row by its
                    // RowState, so only added, changed or deleted rows are written.
                    ora.Update(_TempTable);
                    strErr = "";
                }
            }
            catch (Exception e)
            {
                strErr = " oracle保存表格错误！" + e.Message;
                // Wrapping the exception keeps the driver's exception as InnerException.
                throw new Exception(strErr, e);
            }
        }
        public static string getStationName(string strID) 
		{
            DataTable tmp_dt = new DataTable();
			// Quotes are doubled, so an ID such as A'B becomes 'A''B', and a null ID searches for
			// an empty ID.
			tmp_dt = OracleLink.ExecuteDataTable("select * from SYS_ORGANISE where ORG_ID='" + (strID ?? "").Replace("'", "''") + "'", "JLXT", "");
			// ExecuteDataTable returns null on a query error, which gives "" as no match does.
			if (tmp_dt != null && tmp_dt.Rows.Count > 0)
			{                             
				// When several rows share the ID, only the first row's name is used.
				return tmp_dt.Rows[0]["ORG_NAME"].ToString();
			}                                                                                              
			else 
			{
				return "";
			}          
		}
		/// <summary>
		/// strDeptID is left unchanged when no row matches or the query fails.
		/// </summary>
		public static string getStationName(string strID,ref string strDeptID )
		{
            DataTable tmp_dt = new DataTable();
			tmp_dt = OracleLink.ExecuteDataTable("select * from SYS_ORGANISE where ORG_ID='" + (strID ?? "").Replace("'", "''") + "'", "JLXT", "");
			if (tmp_dt != null && tmp_dt.Rows.Count > 0)
			{
                // The parent organisation's ID is taken as the department ID.
                strDeptID = tmp_dt.Rows[0]["PARENT_ORG_ID"].ToString();
				return tmp_dt.Rows[0]["ORG_NAME"].ToString();
			}
			else
			{
				return "";
			}
		}
        public static string getDeptID(string strID) 
		{
            DataTable tmp_dt = new DataTable();
            tmp_dt = OracleLink.ExecuteDataTable("select * from SYS_ORGANISE where ORG_ID='" + (strID ?? "").Replace("'", "''") + "'", "JLXT", "");
            if (tmp_dt != null && tmp_dt.Rows.Count > 0)
            {
                // Same lookup as getStationName, but returns PARENT_ORG_ID instead of the name.
                return tmp_dt.Rows[0]["PARENT_ORG_ID"].ToString();
            }
            else
            {
                return "";
            }         
		}    
        public static System.Data.DataTable ExecuteDataTable(string sql,string strDataBaseName,string strError)
		{            
			OracleCommand command = null;
            string strCon = "";
			if (strDataBaseName == "JLXT")
				strCon = strCon_jlxt;
			if (strDataBaseName == "DTJK")
				strCon = strCon_Dtjk;
			try
			{
				using (OracleConnection connection = new OracleConnection(strCon))
				{
					command = new OracleCommand(sql, connection);
					OracleDataAdapter ora = new OracleDataAdapter(command);
					DataSet ds = new DataSet();
					// Fill opens and closes the connection itself.
					ora.Fill(ds);
                    // A statement that yields no result set leaves no table here, so the index
                    // throws and the method returns null. Copy gives a table that stays usable
                    // after the DataSet is disposed.
                    DataTable tmp_dt = ds.Tables[0].Copy();
                    ds.Dispose();
					strError = "";
					return tmp_dt;
				}
			}
			catch (Exception e)
			{
				strError = " oracle查询表格出错！" + e.Message;
				return null;
			}
		}
		public static int ExecuteNonQuery(string sql, string strDataBaseName, string strError)
        {          
			string strCon = "";
			if (strDataBaseName == "JLXT")
				strCon = strCon_jlxt;
			if (strDataBaseName == "DTJK")
				strCon = strCon_Dtjk;
			// There is no catch, so open or execution errors reach the caller. The finally block
			// disposes the connection either way.
			OracleConnection myConn = new OracleConnection(strCon);
			try
			{
				myConn.Open();
				OracleCommand myCommand = new OracleCommand(sql, myConn);
				// For inserts, updates and deletes this is the number of rows affected.
				int i = myCommand.ExecuteNonQuery();
				myConn.Close();
				return i;
			}
			finally
			{
				myConn.Dispose();
			} 
        } 
        /// <summary>
        /// AppendText creates the file if it is missing. Each call opens and closes it, so every
        /// message is written at once.
        /// </summary>
        public static void strAppend(string strFilePath, string strMessage)
        {
            using (System.IO.StreamWriter w = System.IO.File.AppendText(strFilePath))
            {
                w.WriteLine(strMessage);
                w.Flush();
                w.Close();
            } 
        }
    }
    /// <summary>
    /// Same append helper as OracleLink.strAppend.
    /// </summary>
    class strFileCaoZuo
    {
        public static void strAppend(string strFilePath, string strMessage)
        {
            using (System.IO.StreamWriter w = System.IO.File.AppendText(strFilePath))
            {
                w.WriteLine(strMessage);
                w.Flush();
                w.Close();
            }
        }
    }
}
