/*
 * Tests OracleLink's static helpers against the two connection names JLXT and DTJK. Rows built
 * with ExecuteDataTable and SaveDataTable are read back through plain queries and the station
 * lookups. Other tests check how each helper reports failure: ExecuteDataTable returns null, while
 * ExecuteNonQuery and SaveDataTable throw. The last test checks that strAppend writes lines to a
 * file. Each database test first deletes its own T10 rows, so a rerun starts from the same state.
 */
using System;
using System.Data;
using System.IO;
using GetData_PLC;
using Xunit;

namespace ConsoleGetPLCData.Tests
{
    /// <summary>GetData_PLC's OracleLink against JLXT and DTJK on the database stand-in.</summary>
    public class OracleLinkTests
    {
        /// <summary>
        /// Adds a row in the Added state, so the next SaveDataTable inserts it, and returns it so
        /// the caller can edit it after that save.
        /// </summary>
        private static DataRow AddStation(DataTable table, string id, string name, string parent)
        {
            DataRow row = table.NewRow();
            row["ORG_ID"] = id;
            row["ORG_NAME"] = name;
            row["PARENT_ORG_ID"] = parent;
            table.Rows.Add(row);
            return row;
        }

        [Fact]
        public void SavesQueriesAndLooksUpStations()
        {
            // Clears rows left by an earlier run, so the inserts below cannot collide with them.
            OracleLink.ExecuteNonQuery("delete from SYS_ORGANISE where ORG_ID like 'T10%'", "JLXT", "");
            // The filter matches nothing after the delete, so this gives an empty table that still
            // carries SYS_ORGANISE's columns for NewRow.
            DataTable stations = OracleLink.ExecuteDataTable("select * from SYS_ORGANISE where ORG_ID like 'T10%'", "JLXT", "");
            AddStation(stations, "T10D", "测试作业区", "");
            DataRow station = AddStation(stations, "T10S", "测试站", "T10D");
            AddStation(stations, "T10X", "待删站", "T10D");
            // The select given here differs from the one that filled the table, yet the three rows
            // are still expected in SYS_ORGANISE.
            OracleLink.SaveDataTable("select * from SYS_ORGANISE", stations, "JLXT", "");

            // The second save is expected to update T10S and delete T10X rather than insert all
            // three rows again.
            station["ORG_NAME"] = "测试站二";
            stations.Select("ORG_ID='T10X'")[0].Delete();
            OracleLink.SaveDataTable("select * from SYS_ORGANISE", stations, "JLXT", "");

            DataTable saved = OracleLink.ExecuteDataTable("select ORG_ID, ORG_NAME from SYS_ORGANISE where ORG_ID like 'T10%' order by ORG_ID", "JLXT", "");
            // Only T10D and T10S remain, in ORG_ID order, which shows the delete reached the
            // table.
            Assert.Equal(new[] { "T10D", "T10S" }, new[] { saved.Rows[0][0], saved.Rows[1][0] });
            string dept = "unchanged";
            // The ref overload returns the saved name and writes the station's PARENT_ORG_ID into
            // dept.
            Assert.Equal("测试站二", OracleLink.getStationName("T10S", ref dept));
            Assert.Equal("T10D", dept);
            Assert.Equal("T10D", OracleLink.getDeptID("T10S"));
            Assert.Equal("测试作业区", OracleLink.getStationName("T10D"));
            // The two surviving T10 rows give an affected-row count of 2.
            Assert.Equal(2, OracleLink.ExecuteNonQuery("update SYS_ORGANISE set TBTIME = '1' where ORG_ID like 'T10%'", "JLXT", ""));

            // For an unknown id both lookups return an empty string, and the ref argument keeps
            // its value.
            dept = "unchanged";
            Assert.Equal("", OracleLink.getStationName("T10-none", ref dept));
            Assert.Equal("unchanged", dept);
            Assert.Equal("", OracleLink.getDeptID("T10-none"));
        }

        [Fact]
        public void SavesDayBaselinesInDtjk()
        {
            OracleLink.ExecuteNonQuery("delete from PGFLOW_TOTAL where STATION_ID = 'T10'", "DTJK", "");
            DataTable baselines = OracleLink.ExecuteDataTable("select * from PGFLOW_TOTAL where STATION_ID = 'T10'", "DTJK", "");
            DataRow row = baselines.NewRow();
            row["rtime"] = DateTime.Today;
            row["station_id"] = "T10";
            row["jld_id"] = 1;
            row["flowtotal"] = "1234.5";
            baselines.Rows.Add(row);
            OracleLink.SaveDataTable("select * from PGFLOW_TOTAL where STATION_ID = 'T10'", baselines, "DTJK", "");

            DataTable saved = OracleLink.ExecuteDataTable("select * from PGFLOW_TOTAL where STATION_ID = 'T10'", "DTJK", "");
            Assert.Single(saved.Rows);
            Assert.Equal(1234.5m, saved.Rows[0]["flowtotal"]);
            Assert.Equal("1", saved.Rows[0]["jld_id"]);
        }

        [Fact]
        public void FailuresComeBackAsNullOrThrowAsEachHelperSays()
        {
            Assert.Null(OracleLink.ExecuteDataTable("select * from no_such_table", "JLXT", ""));
            Assert.Null(OracleLink.ExecuteDataTable("select * from SYS_ORGANISE", "OTHER", ""));
            Assert.ThrowsAny<Exception>(() => OracleLink.ExecuteNonQuery("update no_such_table set x = 1", "DTJK", ""));
            DataTable table = new DataTable();
            table.Columns.Add("x");
            table.Rows.Add("1");
            Assert.Contains("oracle保存表格错误", Assert.ThrowsAny<Exception>(() => OracleLink.SaveDataTable("select * from no_such_table", table, "JLXT", "")).Message);
        }

        [Fact]
        public void AppendsLinesToAFile()
        {
            string file = Path.GetTempFileName();
            File.Delete(file);
            OracleLink.strAppend(file, "第一行");
            OracleLink.strAppend(file, "second");
            Assert.Equal(new[] { "第一行", "second" }, File.ReadAllLines(file));
        }
    }
}
