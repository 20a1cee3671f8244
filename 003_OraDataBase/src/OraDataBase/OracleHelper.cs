/*
 * Wraps System.Data.OracleClient calls in static methods, so callers pass SQL text or a stored
 * procedure name and get back a DataSet, DataTable, reader, row count, scalar or output string.
 * Two fixed connection strings are held in static fields, and each method reads one of them. Each
 * method builds its own connection, runs one command and closes it, so no connection or
 * transaction carries over from one call to the next. Caller parameters are added to the command
 * in array order; the procedure helpers then append fixed output parameters after them.
 */
using System;
using System.Data;
using System.Data.OracleClient;

namespace OraDataBase
{
    public class OracleHelper
    {
        /// <summary>
        /// Connection string read by most methods: every method except DataAdapter100,
        /// ExecNonQueryJu and ExecuteNonQuery100 uses it.
        /// </summary>
        private static string condb = "Data Source=METERDB;user=jlxt;password=<password>;";
        /// <summary>
        /// Second connection string, read only by DataAdapter100, ExecNonQueryJu and
        /// ExecuteNonQuery100, so changing it moves only those three calls to another database.
        /// </summary>
        private static string condbn = "Data Source=orcl;user=cwbase10_9999;password=<password>;";

        /// <summary>
        /// SqlDataAdapter
        /// </summary>
        public enum SDACmd
        {
            /// <summary>
            /// Chooses which adapter command slot the parameterised DataAdapter overload fills.
            /// Only select leads to Fill; the other three values run the statement directly.
            /// </summary>
            select = 0,
            delete = 1,
            update = 2,
            insert = 3

        }

        /// <summary>
        /// 将sql语句DataAdapter表填充到DataSet中
        /// </summary>
        /// <param name="sqlCmd"></param>
        /// <returns></returns>
        public static DataSet DataAdapter(string sqlCmd,string tabName)
        {

            // Fill opens the closed connection itself and closes it after reading, so no Open call
            // is needed here. The rows land in a table named tabName inside a new DataSet.
            OracleConnection conn = new OracleConnection(condb);
            OracleCommand sqlCommand = new OracleCommand();
            sqlCommand.Connection = conn;
            sqlCommand.CommandText = sqlCmd;
            // The adapter is built straight from the SQL text and the connection. Only this
            // adapter's select command is run.
            OracleDataAdapter da = new OracleDataAdapter(sqlCmd, conn);
            DataSet ds = new DataSet();
            da.Fill(ds, tabName);
            conn.Close();
            return ds;
        }

        /// <summary>
        /// 将sql语句DataAdapter表填充到DataSet中,专用供户对象
        /// </summary>
        /// <param name="sqlCmd"></param>
        /// <returns></returns>
        public static DataSet DataAdapter100(string sqlCmd, string tabName)
        {

            // Same path as DataAdapter above, but it reads the second connection string.
            OracleConnection conn = new OracleConnection(condbn);
            OracleCommand sqlCommand = new OracleCommand();
            sqlCommand.Connection = conn;
            sqlCommand.CommandText = sqlCmd;
            OracleDataAdapter da = new OracleDataAdapter(sqlCmd, conn);
            DataSet ds = new DataSet();
            da.Fill(ds, tabName);
            conn.Close();
            return ds;
        }

        /// <summary>
        /// OracleDataAdapter
        /// </summary>
        /// <param name="sqlCmd"></param>
        /// <param name="command"></param>
        /// <param name="tabName"></param>
        /// <param name="paraList"></param>
        public static DataSet DataAdapter(string sqlCmd,SDACmd command,string tabName,params OracleParameter[] paraList)
        {
            OracleConnection conn = new OracleConnection(condb);
            OracleCommand sqlCommand = new OracleCommand();
            sqlCommand.Connection = conn;
            sqlCommand.CommandText = sqlCmd;

            // With no extra arguments, params passes an empty array and the loop adds nothing.
            // Null is seen only when a caller passes null on purpose.
            if (paraList != null)
            {
                // Text is also the default CommandType, so the command stays plain SQL with bound
                // parameters.
                sqlCommand.CommandType = CommandType.Text;
                foreach (OracleParameter para in paraList)
                {
                    sqlCommand.Parameters.Add(para);
                }
            }

            OracleDataAdapter da = new OracleDataAdapter();
            // Only one slot of the adapter is set. For select, Fill reads SelectCommand; for the
            // other values the slot is set, but the command is run directly below.
            switch (command)
            {
                case SDACmd.select:
                    da.SelectCommand = sqlCommand;
                    break;
                case SDACmd.insert:
                    da.InsertCommand = sqlCommand;
                    break;
                case SDACmd.update:
                    da.UpdateCommand = sqlCommand;
                    break;
                case SDACmd.delete:
                    da.DeleteCommand = sqlCommand;
                    break;
            }
            DataSet ds = new DataSet();
            // Fill runs the SelectCommand. An insert, update or delete is run as a statement, and
            // the DataSet comes back empty.
            if (command == SDACmd.select)
                da.Fill(ds, tabName);
            else
            {
                // ExecuteNonQuery needs an open connection, unlike Fill, so it is opened here. The
                // affected-row count is dropped.
                conn.Open();
                sqlCommand.ExecuteNonQuery();
            }
            conn.Close();
            return ds;


        }
        /// <summary>
        /// 执行一个Sql语句，返回一个OracleHelper读取器
        /// </summary>
        /// <param name="sqlcmd"></param>
        /// <param name="paraList"></param>
        public static OracleDataReader ExecReader(string sqlcmd, params OracleParameter[] paraList)
        {

            OracleConnection conn = new OracleConnection(condb);
            OracleCommand cmd = new OracleCommand();
            cmd.Connection = conn;
            cmd.CommandText = sqlcmd;
            if (paraList != null)
            {
                cmd.CommandType = CommandType.Text;

                foreach (OracleParameter para in paraList)
                {
                    cmd.Parameters.Add(para);
                }
            }
            // The connection is opened here and is not closed on success, because the returned
            // reader still needs it.
            conn.Open();
            // CommandBehavior.CloseConnection ties the connection's life to the reader: the caller
            // must close or dispose the returned reader, or the connection stays open. When the
            // query fails, the connection is closed here.
            try
            {
                OracleDataReader dr = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                return dr;
            }
            catch
            {
                conn.Close();
                throw;
            }
        }
        /// <summary>
        /// 执行nonquery
        /// </summary>
        /// <param name="sqlcmd"></param>
        /// <param name="paraList"></param>
        public static void ExecNonQuery(string sqlcmd, params OracleParameter[] paraList)
        {
            // The using block disposes the connection even when the statement throws, so an error
            // does not leave it open.
            using (OracleConnection conn = new OracleConnection(condb))
            {
                OracleCommand cmd = new OracleCommand();
                cmd.CommandTimeout = 600;
                cmd.Connection = conn;
                cmd.CommandText = sqlcmd;
                // The caller's parameters bind by name to placeholders in sqlcmd. A null array
                // skips binding, and the SQL must then hold no placeholders.
                if (paraList != null)
                {
                    cmd.CommandType = CommandType.Text;

                    foreach (OracleParameter para in paraList)
                    {
                        cmd.Parameters.Add(para);
                    }
                }
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// 执行nonquery
        /// </summary>
        /// <param name="sqlcmd"></param>
        /// <param name="paraList"></param>
        public static void ExecNonQueryJu(string sqlcmd, params OracleParameter[] paraList)
        {
            // Same path as ExecNonQuery, but it reads the second connection string.
            using (OracleConnection conn = new OracleConnection(condbn))
            {
                OracleCommand cmd = new OracleCommand();
                cmd.CommandTimeout = 600;
                cmd.Connection = conn;
                cmd.CommandText = sqlcmd;
                if (paraList != null)
                {
                    cmd.CommandType = CommandType.Text;

                    foreach (OracleParameter para in paraList)
                    {
                        cmd.Parameters.Add(para);
                    }
                }
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }


        /// <summary>
        /// 执行插入语看生成的ID
        /// </summary>
        /// <param name="sqlcmd"></param>
        /// <param name="ifis"></param>
        public static int ExecNonQuery(string sqlcmd, bool ifis)
        {
            using (OracleConnection conn = new OracleConnection(condb))
            {
                int myID;
                OracleCommand cmd = new OracleCommand();
                cmd.Connection = conn;
                cmd.CommandText = sqlcmd;
                conn.Open();
                // ExecuteScalar returns the first column of the first row, such as the ID that an
                // insert ... returning gives back. A plain insert yields no row and gives 0. A text
                // value that is not a whole number, such as "12.5", makes ToInt32 throw a
                // FormatException. The ifis flag is never read; it only sets this overload apart
                // from the void one.
                object scalar = cmd.ExecuteScalar();
                // For a scalar of 42, ToString gives "42" and the method returns 42. A DBNull
                // value gives an empty string, and ToInt32 then throws a FormatException.
                myID = scalar == null ? 0 : Convert.ToInt32(scalar.ToString());
                conn.Close();
                return myID;
            }
        }
        /// <summary>
        /// 执行sql辅助类
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static int ExecuteNonQuery(string sql)
        {
            using (OracleConnection conn = new OracleConnection(condb))
            {
                conn.Open();
                int i;
                OracleCommand cmd = new OracleCommand(sql, conn);
                // The return value is the number of rows the statement affected, for example 3 for
                // an update that matched three rows.
                i = cmd.ExecuteNonQuery();
                conn.Close();
                return i;
            }
        }

        /// <summary>
        /// 执行sql辅助类
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static int ExecuteNonQuery100(string sql)
        {
            // Same as ExecuteNonQuery, but it reads the second connection string.
            using (OracleConnection conn = new OracleConnection(condbn))
            {
                conn.Open();
                int i;
                OracleCommand cmd = new OracleCommand(sql, conn);
                i = cmd.ExecuteNonQuery();
                conn.Close();
                return i;
            }
        }

        /// <summary>
        /// 存储过程辅助类
        /// </summary>
        /// <param name="sprocName"></param>
        /// <param name="parameters"></param>
        /// <returns>返回处理标记</returns>
        public static string RunProcedure(string sprocName, IDataParameter[] parameters)
        {
            using (OracleConnection connection = new OracleConnection(condb))
            {
                connection.Open();
                OracleCommand cmd = new OracleCommand(sprocName, connection);
                // The procedure name goes in as CommandText, and the caller's parameters bind to
                // the procedure's arguments by name.
                cmd.CommandType = CommandType.StoredProcedure;
                if (parameters != null)
                {
                    foreach (IDataParameter parameter in parameters)//循环赋值给以这个为名的过程
                    {
                        cmd.Parameters.Add(parameter);
                    }
                }
                // An output argument named os_Info is always added after the caller's ones, so the
                // procedure must declare it. The buffer holds at most 30 characters.
                cmd.Parameters.Add("os_Info", OracleType.VarChar, 30);
                cmd.Parameters["os_Info"].Direction = ParameterDirection.Output;

                cmd.ExecuteNonQuery();
                // DBNull.ToString gives an empty string, so an empty result means the procedure
                // left os_Info null.
                string str = cmd.Parameters["os_Info"].Value.ToString();

                connection.Close();
                return str;


            }
        }

        /// <summary>
        /// 带参数的数据集存储过程
        /// </summary>
        /// <param name="sprocName"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static DataSet RunProcedureDataSet(string sprocName, IDataParameter[] parameters)
        {
            using (OracleConnection connection = new OracleConnection(condb))
            {
                connection.Open();
                OracleCommand cmd = new OracleCommand(sprocName, connection);
                cmd.CommandType = CommandType.StoredProcedure;
                if (parameters != null)
                {
                    foreach (IDataParameter parameter in parameters)
                    {
                        cmd.Parameters.Add(parameter);
                    }
                }
                // Four ref-cursor outputs are added; the procedure must declare arguments with
                // these names. Fill turns each returned cursor into one table, in parameter order,
                // named Table, Table1, Table2 and Table3.
                cmd.Parameters.Add("TZ_CURSOR", OracleType.Cursor);
                cmd.Parameters["TZ_CURSOR"].Direction = ParameterDirection.Output;
                cmd.Parameters.Add("HZ_CURSOR", OracleType.Cursor);
                cmd.Parameters["HZ_CURSOR"].Direction = ParameterDirection.Output;
                cmd.Parameters.Add("QJ_CURSOR", OracleType.Cursor);
                cmd.Parameters["QJ_CURSOR"].Direction = ParameterDirection.Output;
                cmd.Parameters.Add("AL_CURSOR", OracleType.Cursor);
                cmd.Parameters["AL_CURSOR"].Direction = ParameterDirection.Output;
                DataSet ds = new DataSet();
                // The connection is already open, so Fill leaves it open, and the using block
                // disposes it afterwards.
                OracleDataAdapter adapter = new OracleDataAdapter(cmd);
                adapter.Fill(ds);
                connection.Close();
                return ds;
            }
        }

        /// <summary>
        /// 带参数的数据集存储过程(复表)
        /// </summary>
        /// <param name="sprocName"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static DataSet RunProcedureDataSetfb(string sprocName, IDataParameter[] parameters)
        {
            using (OracleConnection connection = new OracleConnection(condb))
            {
                connection.Open();
                OracleCommand cmd = new OracleCommand(sprocName, connection);
                cmd.CommandType = CommandType.StoredProcedure;
                if (parameters != null)
                {
                    foreach (IDataParameter parameter in parameters)
                    {
                        cmd.Parameters.Add(parameter);
                    }
                }
                // Only two ref-cursor outputs here, so the DataSet gets tables Table and Table1
                // from TZ_CURSOR and HZ_CURSOR, in that order.
                cmd.Parameters.Add("TZ_CURSOR", OracleType.Cursor);
                cmd.Parameters["TZ_CURSOR"].Direction = ParameterDirection.Output;

                cmd.Parameters.Add("HZ_CURSOR", OracleType.Cursor);
                cmd.Parameters["HZ_CURSOR"].Direction = ParameterDirection.Output;
              
                DataSet ds = new DataSet();
                OracleDataAdapter adapter = new OracleDataAdapter(cmd);
                adapter.Fill(ds);
                connection.Close();
                return ds;
            }
        }

        /// <summary>
        /// 带参数的数据集存储过程(人员数据)
        /// </summary>
        /// <param name="sprocName"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static DataSet RunProcedureDataSetRY(string sprocName, IDataParameter[] parameters)
        {
            using (OracleConnection connection = new OracleConnection(condb))
            {
                connection.Open();
                OracleCommand cmd = new OracleCommand(sprocName, connection);
                cmd.CommandType = CommandType.StoredProcedure;
                if (parameters != null)
                {
                    foreach (IDataParameter parameter in parameters)
                    {
                        cmd.Parameters.Add(parameter);
                    }
                }

                // The procedure must declare these two cursor arguments. RY_CURSOR_ALL fills Table
                // and RY_CURSOR_Dept fills Table1.
                cmd.Parameters.Add("RY_CURSOR_ALL", OracleType.Cursor);
                cmd.Parameters["RY_CURSOR_ALL"].Direction = ParameterDirection.Output;


                cmd.Parameters.Add("RY_CURSOR_Dept", OracleType.Cursor);
                cmd.Parameters["RY_CURSOR_Dept"].Direction = ParameterDirection.Output;

                DataSet ds = new DataSet();
                OracleDataAdapter adapter = new OracleDataAdapter(cmd);
                adapter.Fill(ds);
                connection.Close();
                return ds;
            }
        }

        /// <summary>
        /// 带参数的数据集存储过程(线路数据)
        /// </summary>
        /// <param name="sprocName"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static DataSet RunProcedureDataSetColumnChart(string sprocName, IDataParameter[] parameters)
        {
            using (OracleConnection connection = new OracleConnection(condb))
            {
                connection.Open();
                OracleCommand cmd = new OracleCommand(sprocName, connection);
                cmd.CommandType = CommandType.StoredProcedure;
                if (parameters != null)
                {
                    foreach (IDataParameter parameter in parameters)
                    {
                        cmd.Parameters.Add(parameter);
                    }
                }
              
                // A single cursor output, so the returned DataSet holds one table named Table.
                cmd.Parameters.Add("TZ_CURSOR", OracleType.Cursor);
               cmd.Parameters["TZ_CURSOR"].Direction = ParameterDirection.Output;
             
               
                DataSet ds = new DataSet();
                OracleDataAdapter adapter = new OracleDataAdapter(cmd);
                adapter.Fill(ds);
                connection.Close();
                return ds;
            }
        }


        /// <summary>
        /// 执行存储过程
        /// </summary>
        public static string ExecuteProcedure(string sprocName, IDataParameter parameter)
        {
            // Takes one optional parameter rather than an array. Cleanup comes from the finally
            // block, which disposes the connection even when execution throws.
            OracleConnection connection = new OracleConnection(condb);
            try
            {
                connection.Open();
                OracleCommand cmd = new OracleCommand(sprocName, connection);
                cmd.CommandType = CommandType.StoredProcedure;

                if (parameter != null)
                {
                    cmd.Parameters.Add(parameter);
                }
                // The output argument here is named Info, not os_Info, and is capped at 30
                // characters. A null output comes back as an empty string.
                cmd.Parameters.Add("Info", OracleType.VarChar, 30);
                cmd.Parameters["Info"].Direction = ParameterDirection.Output;
                cmd.ExecuteNonQuery();
                string str = cmd.Parameters["Info"].Value.ToString();

                connection.Close();
                return str;
            }
            finally
            {
                if (connection != null) connection.Dispose();
            }
        }
        public static int isExit(string sql)
        {
            using (OracleConnection conn = new OracleConnection(condb))
            {
                conn.Open();
                int i;
                OracleCommand cmd = new OracleCommand(sql, conn);
                // Convert.ToInt32 maps a null scalar (no row) to 0 and rounds an Oracle number, so
                // 5 gives 5 and 2.5 gives 2. A DBNull first column throws InvalidCastException.
                // With a count query, 0 means no row matched.
                i = Convert.ToInt32( cmd.ExecuteScalar());
                conn.Close();
                return i;
            }
        }

        /// <summary>
        /// 执行sql辅助类 DataTable
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static DataTable ExecuteDataTable(string sql)
        {
            OracleCommand cmd = null;

            // Any exception, from connecting, running the SQL or reading Tables[0], is swallowed
            // and turned into a null return, so callers must test for null.
            try
            {
                using (OracleConnection conn = new OracleConnection(condb))
                {
                    cmd = new OracleCommand(sql, conn);
                    OracleDataAdapter adapter = new OracleDataAdapter(cmd);
                    DataSet objds = new DataSet();
                    // Fill opens and closes the connection itself and names the result table
                    // Table.
                    adapter.Fill(objds);

                    // Copy makes a table with the same schema and rows that is detached from
                    // objds, so disposing the DataSet next does not empty the returned table.
                    DataTable _TempTable = objds.Tables[0].Copy();

                    objds.Dispose();
                    return _TempTable;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// 保存sql辅助类DataTable
        /// </summary>
        /// <param name="sql"></param>
        /// <returns></returns>
        public static void SaveDataTable(string sql, DataTable _TempTable)
        {
            OracleCommand cmd = null;
            using (OracleConnection conn = new OracleConnection(condb))
            {
                // The sql must select from a single table that has a primary key or unique column.
                // OracleCommandBuilder derives the insert, update and delete statements from this
                // select.
                cmd = new OracleCommand(sql, conn);

                OracleDataAdapter adapter = new OracleDataAdapter(cmd);
                // Building the command builder over the adapter lets Update find the generated
                // commands; without it, Update throws for rows that need an insert, update or
                // delete command.
                OracleCommandBuilder builder = new OracleCommandBuilder(adapter);

                // Update writes only rows whose RowState is Added, Modified or Deleted, and it
                // accepts their changes on success. A failed save throws to the caller.
                adapter.Update(_TempTable);
               
            }
        }
      
        
    }
}
