/*
 * Every OracleHelper call takes SQL alone or SQL with OracleParameter values, and never a
 * connection. The meter rows are rewritten first, so that the reads, the counts and both
 * procedures see EX-1 in use and EX-2 out of use. The two functions are created before they are
 * called.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using OraDataBase;

namespace OraDataBase.Example
{
    /// <summary>
    /// Writes two meters into clsbtz (METERDB) through OracleHelper, reads them back every way the
    /// helper offers, and calls a stored procedure for its status and its cursors.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Removing the EX- rows first keeps a rerun from adding the same meters again.
            OracleHelper.ExecuteNonQuery("delete from clsbtz where 序号 like 'EX-%'");
            // The :xh, :ccbh, :zt and :dw placeholders are matched to the parameters by name,
            // which are given here without the colon.
            OracleHelper.ExecNonQuery("insert into clsbtz (序号, 出厂编号, 状态, 管理单位) values (:xh, :ccbh, :zt, :dw)",
                new OracleParameter("xh", "EX-1"), new OracleParameter("ccbh", "A1001"), new OracleParameter("zt", "在用"), new OracleParameter("dw", "一厂"));

            DataTable table = OracleHelper.ExecuteDataTable("select * from clsbtz where 序号 like 'EX-%'");
            // The select above comes back empty, but its DataTable still has clsbtz's columns,
            // which NewRow needs. 管理单位 is left unset on EX-2.
            DataRow added = table.NewRow();
            added["序号"] = "EX-2";
            added["出厂编号"] = "A1002";
            added["状态"] = "停用";
            table.Rows.Add(added);
            OracleHelper.SaveDataTable("select * from clsbtz", table);

            DataSet ds = OracleHelper.DataAdapter("select 序号, 出厂编号, 状态 from clsbtz where 序号 like :p order by 序号",
                OracleHelper.SDACmd.select, "meters", new OracleParameter("p", "EX-%"));
            foreach (DataRow row in ds.Tables["meters"].Rows)
                Console.WriteLine("DataSet: {0} {1} {2}", row["序号"], row["出厂编号"], row["状态"]);
            Console.WriteLine("Scalar: {0} meters, {1} in use",
                OracleHelper.ExecNonQuery("select count(*) from clsbtz where 序号 like 'EX-%'", true),
                OracleHelper.isExit("select count(*) from clsbtz where 序号 like 'EX-%' and 状态 = '在用'"));
            using (OracleDataReader reader = OracleHelper.ExecReader("select 出厂编号 from clsbtz where 序号 = :xh", new OracleParameter("xh", "EX-2")))
            {
                while (reader.Read())
                    Console.WriteLine("Reader: {0}", reader[0]);
            }

            // These statements are PostgreSQL PL/pgSQL, and create or replace lets them run again
            // on each rerun.
            OracleHelper.ExecuteNonQuery(@"create or replace function meter_status(p_zt varchar, out os_info varchar) as $$
                begin os_info := (select count(*) from clsbtz where 状态 = p_zt) || ' meters ' || p_zt; end $$ language plpgsql");
            OracleHelper.ExecuteNonQuery(@"create or replace function meter_cursors(p_zt varchar, out tz_cursor refcursor, out hz_cursor refcursor) as $$
                begin
                  open tz_cursor for select 序号, 出厂编号 from clsbtz where 状态 = p_zt order by 序号;
                  open hz_cursor for select 状态, count(*) as n from clsbtz group by 状态 order by 状态;
                end $$ language plpgsql");
            // If EX-1 is the only meter in use, meter_status sets os_info to "1 meters 在用". Any
            // other clsbtz rows with that status raise the count.
            Console.WriteLine("Procedure status: {0}", OracleHelper.RunProcedure("meter_status", new IDataParameter[] { new OracleParameter("p_zt", "在用") }));
            DataSet cursors = OracleHelper.RunProcedureDataSetfb("meter_cursors", new IDataParameter[] { new OracleParameter("p_zt", "停用") });
            foreach (DataTable cursor in cursors.Tables)
                foreach (DataRow row in cursor.Rows)
                    Console.WriteLine("Cursor {0}: {1} {2}", cursor.TableName, row[0], row[1]);
        }
    }
}
