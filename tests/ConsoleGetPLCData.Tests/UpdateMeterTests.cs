/*
 * Runs UpdateMeter.exe as its own process, with a fresh working directory, and checks how it
 * brought jl_qj_jlqj in line with rows of clsbtz. Setup seeds register rows for TX-1002, TX-1003
 * and TX-10'06 and adds two clsbtz rows whose factory numbers contain a quote. After the run, the
 * test checks the printed summary, which rows were inserted, updated or removed, and the fields
 * copied into them. It also checks the XML error, success and log files the program writes under
 * Data/UpdateMeter.
 */
using System;
using System.Data;
using System.Data.OracleClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using OraDataBase;
using Xunit;

namespace ConsoleGetPLCData.Tests
{
    /// <summary>UpdateMeter run as a user runs it, against the sample registers (stubs/db/sample_*.sql).</summary>
    public class UpdateMeterTests
    {
        /// <summary>
        /// Values are bound as parameters, so a quote in a factory number needs no escaping. Every
        /// row gets f_ejdw EJ0010 and f_zt 1.
        /// </summary>
        private static void AddRegisterRow(string guid, string djbh, string ccbh, string zsbh)
        {
            OracleHelper.ExecNonQueryJu("insert into jl_qj_jlqj (f_guid, f_djbh, f_ejdw, f_ccbh, f_zsbh, f_zt) values (:g, :n, 'EJ0010', :c, :z, '1')",
                new OracleParameter("g", guid), new OracleParameter("n", djbh), new OracleParameter("c", ccbh), new OracleParameter("z", zsbh));
        }

        [Fact]
        public void SyncsThePlantRegisterIntoTheBureauRegisterAndEnds()
        {
            // Removes TX- register rows from earlier runs, so the counts below start from a known
            // state.
            OracleHelper.ExecNonQueryJu("delete from jl_qj_jlqj where f_ccbh like :c", new OracleParameter("c", "TX-%"));
            AddRegisterRow("G-1002", "1201", "TX-1002", "ZS-1002-OLD");
            AddRegisterRow("G-1003", "1202", "TX-1003", "ZS-1003");
            // Two more plant rows like TX-1001, with a quote in the factory number: one in use with two
            // usage flags set, one out of use and in the bureau register.
            OracleHelper.ExecuteNonQuery("delete from clsbtz where 序号 like 'T9-%'; create temp table t9 as select * from clsbtz where 序号 = '1'; "
                + "update t9 set 序号 = 'T9-5', 出厂编号 = 'TX-10''05', 耗能计量 = '是'; insert into clsbtz select * from t9; "
                + "update t9 set 序号 = 'T9-6', 出厂编号 = 'TX-10''06', 状态 = '停用'; insert into clsbtz select * from t9");
            // TX-10'06 is seeded here so the test can check that the run removes it.
            AddRegisterRow("G-1006", "1203", "TX-10'06", "ZS-1006");
            // A unique directory per run keeps one run's XML files from mixing with another's.
            // Data/UpdateMeter is created first, because the result files are read from it.
            string dir = Path.Combine(Path.GetTempPath(), "updatemeter-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "Data", "UpdateMeter"));
            StringBuilder output = new StringBuilder();
            using (Process process = Process.Start(CollectorRun.Mono("UpdateMeter.exe", "", dir)))
            {
                // Output events arrive on another thread, so appends to the shared builder are
                // locked.
                process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                // Standard error is drained as well, so a full error pipe cannot stall the
                // process.
                process.BeginErrorReadLine();
                // Closing input means any console read in the program gets end of input instead of
                // waiting.
                process.StandardInput.Close();
                // The process is killed after 60 seconds so a hung run does not outlive the test.
                bool ended = process.WaitForExit(60000);
                if (!ended)
                    process.Kill();
                Assert.True(ended, "UpdateMeter did not end");
                // The parameterless wait lets the asynchronous output handlers finish before
                // output is read.
                process.WaitForExit();
            }
            // The T9 rows are removed before any assert, so a failing check does not leave them
            // behind.
            OracleHelper.ExecuteNonQuery("delete from clsbtz where 序号 like 'T9-%'");
            // The summary shows one update, three inserts and one error.
            Assert.Contains("更新1条记录||||插入3条记录错误1条记录", output.ToString());

            // The pattern matches both quoted numbers. Only TX-10'05 remains, with both usage
            // flags set to 1, so TX-10'06 was removed.
            DataRow quoted = ((DataRow)Assert.Single(OracleHelper.DataAdapter100("select * from jl_qj_jlqj where f_ccbh like 'TX-10''0%'", "DT").Tables[0].Rows));
            Assert.Equal(new object[] { "TX-10'05", "1", "1" }, new[] { quoted["f_ccbh"], quoted["f_myjs"], quoted["f_hnjl"] });
            DataTable register = OracleHelper.DataAdapter100("select * from jl_qj_jlqj where f_ccbh like 'TX-%' and f_ccbh not like 'TX-10''0%' order by f_ccbh", "DT").Tables[0];
            // TX-1001 and TX-1004 were inserted and TX-1002 was kept, while TX-1003 is gone.
            Assert.Equal(new[] { "TX-1001", "TX-1002", "TX-1004" }, register.Rows.Cast<DataRow>().Select(r => r["f_ccbh"].ToString()));
            DataRow added = register.Rows[0];
            Assert.Equal(new object[] { "SJ01", "LB01", "QJ01", "CJ01", "GG01", "XX01", "DJ01", "CS01", "JZ01", "JD01", "ZD01", "DD01" },
                new[] { added["f_sjdw"], added["f_lb"], added["f_jlqjmc"], added["f_sccj"], added["f_ggxh"], added["f_clfw"], added["f_zqddj"], added["f_csmc"], added["f_cljz"], added["f_jddw"], added["f_jczd"], added["f_azd"] });
            Assert.Equal(new object[] { "20260630", "20270629", "0", "1", "1", "201406" },
                new[] { added["f_jdrq"], added["f_yxrq"], added["f_txqk"], added["f_jdlb"], added["f_zt"], added["f_djlx"] });
            // Sorting keeps the check from depending on which row got which number. The three
            // inserted rows hold 1202 through 1204, and 1202 and 1203 had belonged to removed
            // rows.
            Assert.Equal(new[] { "1202", "1203", "1204" }, new[] { added["f_djbh"].ToString(), register.Rows[2]["f_djbh"].ToString(), quoted["f_djbh"].ToString() }.OrderBy(s => s));
            // TX-1002 keeps its f_guid and gets a new f_zsbh.
            Assert.Equal(new object[] { "G-1002", "ZS-1002-NEW" }, new[] { register.Rows[1]["f_guid"], register.Rows[1]["f_zsbh"] });
            // TX-1004 is both inserted and written to the error file, and it is the row whose
            // f_sccj reads 未知厂家.
            Assert.Equal("未知厂家", register.Rows[2]["f_sccj"]);

            // The error file holds only TX-1004 and leaves out the 序号 column.
            DataTable errors = ReadTable(dir, "ErrorRecord.xml");
            Assert.Equal("TX-1004", ((DataRow)Assert.Single(errors.Rows))["出厂编号"]);
            Assert.False(errors.Columns.Contains("序号"));
            Assert.Equal(4, ReadTable(dir, "SuccessRecord.xml").Rows.Count);
            DataRow log = ReadTable(dir, "Log.xml").Rows[0];
            // The log's counts of 4 and 1 agree with the success and error files.
            Assert.Equal(new object[] { "4", "1" }, new[] { log["成功个数"], log["错误个数"] });
            Assert.True(File.Exists(Path.Combine(dir, "Data", "UpdateMeter", "updateFlag.xml")));
            // The directory is deleted only when every assert has passed.
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Reads one result file, using its embedded schema, and returns the first table.
        /// </summary>
        private static DataTable ReadTable(string dir, string name)
        {
            DataSet ds = new DataSet();
            ds.ReadXml(Path.Combine(dir, "Data", "UpdateMeter", name), XmlReadMode.ReadSchema);
            return ds.Tables[0];
        }
    }
}
