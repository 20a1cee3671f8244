/*
 * Runs OracleHelper's query, statement, reader, save-back and procedure helpers against the clsbtz
 * and jl_qj_jlqj tables. Each fact marks its rows with its own prefix (T11-, T12-, T13-), so facts
 * running in the same database don't see each other's data. AddMeters removes a prefix's rows
 * before inserting two meters, one 在用 and one 停用, so a rerun starts from the same state. The
 * stored routines are written in PL/pgSQL, and the procedure helpers are checked by how they
 * return output values and cursors.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using OraDataBase;
using Xunit;

namespace ConsoleGetPLCData.Tests
{
    /// <summary>OraDataBase's OracleHelper against METERDB and orcl on the database stand-in.</summary>
    public class OracleHelperTests
    {
        /// <summary>
        /// Builds the single p_zt input that every routine below takes.
        /// </summary>
        private static IDataParameter[] Status(string zt)
        {
            return new IDataParameter[] { new OracleParameter("p_zt", zt) };
        }

        private static void AddMeters(string prefix)
        {
            // Deleting first keeps reruns repeatable; the prefix is a constant, so it is put
            // straight into the SQL text.
            OracleHelper.ExecuteNonQuery("delete from clsbtz where 序号 like '" + prefix + "%'");
            OracleHelper.ExecNonQuery("insert into clsbtz (序号, 出厂编号, 状态) values (:xh, :ccbh, :zt)",
                new OracleParameter("xh", prefix + "1"), new OracleParameter("ccbh", prefix + "C1"), new OracleParameter("zt", "在用"));
            OracleHelper.ExecNonQuery("insert into clsbtz (序号, 出厂编号, 状态) values (:xh, :ccbh, :zt)",
                new OracleParameter("xh", prefix + "2"), new OracleParameter("ccbh", prefix + "C2"), new OracleParameter("zt", "停用"));
        }

        [Fact]
        public void QueriesStatementsScalarsReaderAndSaveBack()
        {
            AddMeters("T11-");
            // With a select command and the name "M", the result table is found under that name.
            DataSet ds = OracleHelper.DataAdapter("select * from clsbtz where 序号 like :p order by 序号", OracleHelper.SDACmd.select, "M", new OracleParameter("p", "T11-%"));
            Assert.Equal(new object[] { "T11-C1", "T11-C2" }, new[] { ds.Tables["M"].Rows[0]["出厂编号"], ds.Tables["M"].Rows[1]["出厂编号"] });
            Assert.Equal(2, OracleHelper.DataAdapter("select * from clsbtz where 序号 like 'T11-%'", "DT").Tables["DT"].Rows.Count);
            // With true, ExecNonQuery returns the scalar result, here the count 2. An insert with
            // no result returns 0, as the T13 fact shows.
            Assert.Equal(2, OracleHelper.ExecNonQuery("select count(*) from clsbtz where 序号 like 'T11-%'", true));
            // isExit returns the first value of the result, and 0 when there is no row.
            Assert.Equal(1, OracleHelper.isExit("select count(*) from clsbtz where 序号 like 'T11-%' and 状态 = '在用'"));
            Assert.Equal(0, OracleHelper.isExit("select 1 from clsbtz where 序号 = 'T11-none'"));
            // The reader is disposed by the using block. Exactly one row matches T11-2.
            using (OracleDataReader reader = OracleHelper.ExecReader("select 出厂编号 from clsbtz where 序号 = :xh", new OracleParameter("xh", "T11-2")))
            {
                Assert.True(reader.Read());
                Assert.Equal("T11-C2", reader[0]);
                Assert.False(reader.Read());
            }

            DataTable table = OracleHelper.ExecuteDataTable("select * from clsbtz where 序号 like 'T11-%' order by 序号");
            table.Rows[0]["状态"] = "待检";
            table.Rows[1].Delete();
            DataRow added = table.NewRow();
            added["序号"] = "T11-3";
            table.Rows.Add(added);
            // Save-back applies all three pending changes through the given select. T11-1 is
            // updated, T11-2 deleted and T11-3 inserted with no status, which leaves two rows.
            OracleHelper.SaveDataTable("select * from clsbtz", table);
            DataTable saved = OracleHelper.ExecuteDataTable("select 序号, 状态 from clsbtz where 序号 like 'T11-%' order by 序号");
            Assert.Equal(new object[] { "T11-1", "待检", "T11-3" }, new[] { saved.Rows[0][0], saved.Rows[0][1], saved.Rows[1][0] });
            Assert.Equal(2, saved.Rows.Count);
        }

        [Fact]
        public void WritesAndReadsTheBureauDatabase()
        {
            // The Ju and 100 helpers go to the second database. The leading delete keeps the T11-
            // rows there at just the one inserted below.
            OracleHelper.ExecNonQueryJu("delete from jl_qj_jlqj where f_guid like :g", new OracleParameter("g", "T11-%"));
            OracleHelper.ExecNonQueryJu("insert into jl_qj_jlqj (f_guid, f_djbh) values (:g, :n)", new OracleParameter("g", "T11-a"), new OracleParameter("n", "9"));
            // ExecuteNonQuery100 returns the number of rows changed: the single T11-a row.
            Assert.Equal(1, OracleHelper.ExecuteNonQuery100("update jl_qj_jlqj set f_ccbh = 'X' where f_guid like 'T11-%'"));
            DataTable table = OracleHelper.DataAdapter100("select max(to_number(f_djbh)) as f_djbh from jl_qj_jlqj where f_guid like 'T11-%'", "DT").Tables[0];
            // max over to_number yields a numeric type, so it is converted before comparing with
            // 9.
            Assert.Equal(9, Convert.ToInt32(table.Rows[0]["f_djbh"]));
        }

        [Fact]
        public void FailuresSurfaceAsEachHelperSays()
        {
            // The helpers differ on failure: ExecuteDataTable returns null, while ExecuteNonQuery
            // and SaveDataTable throw.
            Assert.Null(OracleHelper.ExecuteDataTable("select * from no_such_table"));
            Assert.ThrowsAny<Exception>(() => OracleHelper.ExecuteNonQuery("update no_such_table set x = 1"));
            DataTable table = new DataTable();
            table.Columns.Add("x");
            table.Rows.Add("1");
            Assert.ThrowsAny<Exception>(() => OracleHelper.SaveDataTable("select * from no_such_table", table));
        }

        [Fact]
        public void StatementsRunThroughTheAdapterAndTheScalarHelper()
        {
            AddMeters("T13-");
            // Run with a delete command, the adapter returns a DataSet with no tables; only T13-2
            // is removed.
            Assert.Empty(OracleHelper.DataAdapter("delete from clsbtz where 序号 = :xh", OracleHelper.SDACmd.delete, "DT", new OracleParameter("xh", "T13-2")).Tables);
            Assert.Equal(0, OracleHelper.ExecNonQuery("insert into clsbtz (序号) values ('T13-3')", true));
            DataTable left = OracleHelper.ExecuteDataTable("select 序号 from clsbtz where 序号 like 'T13-%' order by 序号");
            Assert.Equal(new object[] { "T13-1", "T13-3" }, new[] { left.Rows[0][0], left.Rows[1][0] });
            Assert.Equal(2, left.Rows.Count);
        }

        [Fact]
        public void StoredProceduresGiveTheirStatusAndCursors()
        {
            AddMeters("T12-");
            OracleHelper.ExecuteNonQuery(@"create or replace function t12_status(p_zt varchar, out os_info varchar) as $$
                begin os_info := 'T12 ' || (select count(*) from clsbtz where 序号 like 'T12-%' and 状态 = p_zt); end $$ language plpgsql");
            OracleHelper.ExecuteNonQuery(@"create or replace function t12_info(p_zt varchar, out info varchar) as $$
                begin info := 'info ' || p_zt; end $$ language plpgsql");
            OracleHelper.ExecuteNonQuery(@"create or replace function t12_cursors(p_zt varchar, out tz_cursor refcursor, out hz_cursor refcursor, out qj_cursor refcursor, out al_cursor refcursor) as $$
                begin
                  open tz_cursor for select 出厂编号 from clsbtz where 序号 like 'T12-%' and 状态 = p_zt;
                  open hz_cursor for select count(*) from clsbtz where 序号 like 'T12-%';
                  open qj_cursor for select 'qj'::text;
                  open al_cursor for select 序号 from clsbtz where 序号 like 'T12-%' order by 序号;
                end $$ language plpgsql");
            OracleHelper.ExecuteNonQuery(@"create or replace function t12_fb(p_zt varchar, out tz_cursor refcursor, out hz_cursor refcursor) as $$
                begin
                  open tz_cursor for select 出厂编号 from clsbtz where 序号 like 'T12-%' and 状态 = p_zt;
                  open hz_cursor for select 'hz'::text;
                end $$ language plpgsql");
            OracleHelper.ExecuteNonQuery(@"create or replace function t12_ry(p_zt varchar, out ry_cursor_all refcursor, out ry_cursor_dept refcursor) as $$
                begin
                  open ry_cursor_all for select 序号 from clsbtz where 序号 like 'T12-%' order by 序号;
                  open ry_cursor_dept for select p_zt;
                end $$ language plpgsql");
            OracleHelper.ExecuteNonQuery(@"create or replace function t12_chart(p_zt varchar, out tz_cursor refcursor) as $$
                begin open tz_cursor for select 出厂编号 from clsbtz where 序号 like 'T12-%' and 状态 = p_zt; end $$ language plpgsql");

            // One of the two T12 meters is 在用, so the output os_info reads "T12 1".
            Assert.Equal("T12 1", OracleHelper.RunProcedure("t12_status", Status("在用")));
            Assert.Equal("info 停用", OracleHelper.ExecuteProcedure("t12_info", new OracleParameter("p_zt", "停用")));

            // Cursors come back as Table, Table1, Table2 and Table3, in the order they are
            // declared. count(*) arrives as a long, hence 2L, and 停用 selects T12-C2.
            DataSet all = OracleHelper.RunProcedureDataSet("t12_cursors", Status("停用"));
            Assert.Equal(new object[] { "T12-C2", 2L, "qj", "T12-1", "T12-2" },
                new[] { all.Tables["Table"].Rows[0][0], all.Tables["Table1"].Rows[0][0], all.Tables["Table2"].Rows[0][0], all.Tables["Table3"].Rows[0][0], all.Tables["Table3"].Rows[1][0] });
            DataSet two = OracleHelper.RunProcedureDataSetfb("t12_fb", Status("在用"));
            Assert.Equal(new object[] { "T12-C1", "hz" }, new[] { two.Tables["Table"].Rows[0][0], two.Tables["Table1"].Rows[0][0] });
            // The cursor of all rows holds both T12 meters. The second cursor returns the passed
            // status.
            DataSet ry = OracleHelper.RunProcedureDataSetRY("t12_ry", Status("在用"));
            Assert.Equal(new object[] { 2, "在用" }, new object[] { ry.Tables["Table"].Rows.Count, ry.Tables["Table1"].Rows[0][0] });
            // The chart helper returns only the one cursor the routine declares.
            DataSet chart = OracleHelper.RunProcedureDataSetColumnChart("t12_chart", Status("在用"));
            Assert.Equal(1, chart.Tables.Count);
            Assert.Equal("T12-C1", chart.Tables[0].Rows[0][0]);
        }
    }
}
