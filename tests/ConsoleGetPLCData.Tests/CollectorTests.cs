/*
 * Every fact here shares one collector run. xUnit builds a single CollectorRun for the class, so
 * all facts see the same working folder, database rows, device processes and collected output, in
 * no fixed order. Most facts only read what the collector wrote: the XML tables under Data, the
 * per-station JSON snapshots and its printed lines. Others drive it by setting request flags in
 * the database, then poll until the collector clears the flag and a later timestamp appears. Since
 * another fact may already have run a pass or a request, those checks compare against times taken
 * just before the request, not against fixed values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

namespace ConsoleGetPLCData.Tests
{
    /// <summary>One run of the collector against the stand-ins (see CollectorRun).</summary>
    public class CollectorTests : IClassFixture<CollectorRun>
    {
        /// <summary>
        /// The shared run, created once before the first fact and disposed after the last.
        /// </summary>
        private readonly CollectorRun run;

        public CollectorTests(CollectorRun run)
        {
            this.run = run;
        }

        [Fact]
        public void StartUpBuildsEachStationsTablesAndSplitsTheTwoAddressStation()
        {
            DataSet live = run.Set(@"Data\Config\dsJlDataRealTime.xml");
            DataSet pars = run.Set(@"Data\Config\dsPparameter.xml");
            DataSet times = run.Set(@"Data\Config\dsZhanDateTime.xml");
            // Each station gets a table in all three config sets. The two-address stations appear
            // only as their per-address halves _0 and _1, and that includes T5, which has no
            // points and one port for both addresses.
            foreach (string id in new[] { "E1", "G0", "G5", "T4_0", "T4_1", "T5_0", "T5_1" })
                Assert.True(live.Tables.Contains(id) && pars.Tables.Contains(id) && times.Tables.Contains(id), id);
            Assert.False(live.Tables.Contains("T4"));
            // Splitting T4 leaves exactly one of its two points in each half: T4a in _0 and T4b in
            // _1.
            Assert.Equal("T4a", ((DataRow)Assert.Single(live.Tables["T4_0"].Rows))["ID"]);
            Assert.Equal("T4b", ((DataRow)Assert.Single(live.Tables["T4_1"].Rows))["ID"]);
            // The second half's ZCNAME is the station name with "_1" appended, for both split
            // stations.
            Assert.Equal("双址站_1", times.Tables["T4_1"].Rows[0]["ZCNAME"]);
            Assert.Equal("共端口站_1", times.Tables["T5_1"].Rows[0]["ZCNAME"]);

            // Values come back from XML as strings, so the expected row is compared as strings,
            // including JLD_ID and readparflag.
            DataRow pulse = live.Tables["E1"].Select("ID='1'")[0];
            Assert.Equal(new object[] { "E1脉冲计量点", "0", "脉冲", "E1", "以太网站", "D1", "1" },
                new[] { pulse["JLD_NAME"], pulse["JLD_ID"], pulse["MeterTYPE"], pulse["STATION_ID"], pulse["STATION_NAME"], pulse["DEPT_ID"], pulse["readparflag"] });
            DataRow range = pars.Tables["E1"].Select("ID='1'")[0];
            // Point 1 gets the range 0 to 100, which the pass checks flows against. Point 2 has no
            // range, so its CLXX reads back as DBNull.
            Assert.Equal(new object[] { "0", "100" }, new[] { range["CLXX"], range["CLSX"] });
            Assert.Equal(DBNull.Value, pars.Tables["E1"].Select("ID='2'")[0]["CLXX"]);
        }

        [Fact]
        public void EthernetPassReadsValuesPulseFlowParametersAndMarksARefusedStation()
        {
            Dictionary<string, string> pulse = run.Row("E1", "1");
            Assert.Equal(new[] { "20.5", "1.5", "1200.5", "123456.5", "600", "1" },
                new[] { pulse["WD"], pulse["YL"], pulse["SSL"], pulse["LJL"], pulse["JRSJ"], pulse["LinkStatu"] });
            // SSGKLL 142.5 is above point 1's upper bound CLSX 100, hence 超上限. readparflag is 0 in
            // the snapshot, although the start-up table held 1.
            Assert.Equal(new[] { "142.5", "3.5", "超上限", "0" }, new[] { pulse["SSGKLL"], pulse["CY"], pulse["CXFlag"], pulse["readparflag"] });

            Dictionary<string, string> dp = run.Row("E1", "2");
            // The expected flow is computed from the same float operands and formatted with "#.#",
            // which keeps at most one decimal. That way the string matches the collector's
            // rounding.
            Assert.Equal((1615.7238 * 800.5f * 0.6f / 100f).ToString("#.#"), dp["SSGKLL"]);
            // Point 2 has no range set at start-up and is flagged 正常.
            Assert.Equal(new[] { "45.5", "正常" }, new[] { dp["CY"], dp["CXFlag"] });
            Assert.Equal("2026-12-13 15:30:45", run.Table(@"Data\RealTime\DateTime\E1.xml").Rows[0]["PLCTime"]);

            // Parameters land in Data\par after the values, so the file is polled until GJ reads
            // 100 before the other columns are checked.
            Assert.True(CollectorRun.WaitFor(() => run.Table(@"Data\par\E1.xml").Select("JLD_ID='1'")[0]["GJ"].ToString() == "100", 10));
            DataRow par = run.Table(@"Data\par\E1.xml").Select("JLD_ID='1'")[0];
            Assert.Equal(new object[] { "91.5", "0.6", "0", "E1差压计量点" }, new[] { par["CH4"], par["Gr"], par["N2"], par["JLD_NAME"] });
            Assert.NotEqual("", par["ReadTime"].ToString());

            Assert.Equal("1", run.Row("T4_0", "T4a")["LinkStatu"]);
            Assert.Equal("20.5", run.Row("T4_0", "T4a")["WD"]);
            // T4's second address has no device. Its half shows LinkStatu 0 while the first half,
            // on port 5020, still reads data.
            Assert.Equal("0", run.Row("T4_1", "T4b")["LinkStatu"]);
            int refused = run.Output().Count(line => line.Contains("T4_1网络连接故障"));
            // Refusals should be logged about once per T4 pass, not in a tight retry loop. The
            // upper bound is the number of 5000 ms intervals since start, plus 2 for slack. For
            // example, after 60 s the count must lie between 1 and 14.
            Assert.InRange(refused, 1, (DateTime.Now - run.Started).TotalMilliseconds / CollectorRun.T4Interval + 2);
        }

        [Fact]
        public void GprsPassDecodesTypeZeroBatchesAndTypeFiveMetersWithTheirDayBaselines()
        {
            // Both G0 points come from one DTU batch, and the first point's zero flow reads back
            // as "0".
            Dictionary<string, string> first = run.Row("G0", "3"), second = run.Row("G0", "4");
            Assert.Equal(new[] { "10.5", "0", "7000.5" }, new[] { first["WD"], first["SSL"], first["LJL"] });
            Assert.Equal(new[] { "11.5", "400.5", "8000.5", "1" }, new[] { second["WD"], second["SSL"], second["LJL"], second["LinkStatu"] });
            Assert.NotEqual("", first["RTIME"]);

            Dictionary<string, string> meter = run.Row("G5", "5");
            Assert.Equal(new[] { "120.5", "12.5", "1250.5", "15.5" }, new[] { meter["SSL"], meter["SSGKLL"], meter["LJL"], meter["WD"] });
            // Today's amount JRL comes from the total against the meter's day baseline: LJL 1250.5
            // gives JRL 250.5, and yesterday's ZRL is 100. SYL stays empty.
            Assert.Equal(new[] { "250.5", "100", "1", "" }, new[] { meter["JRL"], meter["ZRL"], meter["LinkStatu"], meter["SYL"] });
            Dictionary<string, string> other = run.Row("G5", "6");
            // The second meter has today's amount but no yesterday figure, so ZRL is empty rather
            // than 0.
            Assert.Equal(new[] { "100.5", "" }, new[] { other["JRL"], other["ZRL"] });

            // The DTU drops its link and connects again: the collector takes the new connection and polls it.
            int seen = run.RestartG5Dtu();
            // Skipping the lines seen before the restart means only a poll of the new connection
            // can satisfy the wait, not the old DTU's earlier reads.
            Assert.True(CollectorRun.WaitFor(() => run.Output().Skip(seen).Contains("DTU slave 1 read 30 registers from 4"), 30));
        }

        [Fact]
        public void JsonSnapshotCarriesEveryStationWithItsNamesAndClock()
        {
            Dictionary<string, object> total = new System.Web.Script.Serialization.JavaScriptSerializer()
                .Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(run.File(@"Data\RealTime\JlData\JSON\Total.json")));
            // Keys are sorted, so their order in the file does not matter. Total.json must hold
            // exactly these seven stations, with the split halves in place of T4 and T5.
            Assert.Equal(new[] { "E1", "G0", "G5", "T4_0", "T4_1", "T5_0", "T5_1" }, new SortedSet<string>(total.Keys));
            Dictionary<string, object> e1 = run.Station("E1");
            // The JSON deserializer yields the row count as an int, hence 2 and not "2".
            Assert.Equal(new object[] { 2, "D1", "一号作业区", "以太网站", "2026-12-13 15:30:45" },
                new[] { e1["total"], e1["Dept_ID"], e1["Dept_Name"], e1["Station_Name"], e1["Time"] });
            // Unlike ZCNAME in the config tables, the snapshot name joins the station name and
            // index without an underscore.
            Assert.Equal("双址站0", run.Station("T4_0")["Station_Name"]);
            // title is a list of field/title pairs, and xUnit compares the dictionaries by
            // content.
            Assert.Contains(new Dictionary<string, object> { { "field", "SSL" }, { "title", "瞬时流量(Nm³/d)" } }, ((System.Collections.IEnumerable)e1["title"]).Cast<object>());
        }

        [Fact]
        public void LossBalancesSumEachSideForNowTodayAndYesterday()
        {
            DataTable balances = run.Table(@"Data\RealTime\ScData.xml");
            DataRow line = balances.Select("SCID='1'")[0];
            // Pressures of the inlet points are joined with ★. The current difference is out minus
            // in, 120.5 − 2001 = −1880.5, and −1880.5 / 2001 gives −93.98%. Today's figures follow
            // the same rule: 250.5 − 501 = −250.5, which is −50%.
            Assert.Equal(new object[] { "1.5★1.25", "0", "2001", "120.5", "-1880.5", "-93.98%" },
                new[] { line["IN_P"], line["OUT_P"], line["SsInTotal"], line["SsOutTotal"], line["SsSc"], line["SsPer"] });
            Assert.Equal(new object[] { "501", "250.5", "-250.5", "-50%", "4301", "100" },
                new[] { line["JrInTotal"], line["JrOutTotal"], line["JrSc"], line["JrPer"], line["ZrInTotal"], line["ZrOutTotal"] });

            DataRow station = balances.Select("SCID='2'")[0];
            // With nothing on the inlet side, the current percentage reads 故障 instead of dividing
            // by zero. Today's difference of 0 still shows 0%.
            Assert.Equal(new object[] { "0", "400.5", "400.5", "故障", "0", "0%" },
                new[] { station["SsInTotal"], station["SsOutTotal"], station["SsSc"], station["SsPer"], station["JrSc"], station["JrPer"] });

            // Each balance kind also gets its own file with only its row: the line balance 1, the
            // station balance 2 and the custom balance 3.
            Assert.Equal("1", ((DataRow)Assert.Single(run.Table(@"Data\RealTime\ScData\XIANSC.xml").Rows))["SCID"]);
            Assert.Equal("2", ((DataRow)Assert.Single(run.Table(@"Data\RealTime\ScData\ZHANSC.xml").Rows))["SCID"]);
            Assert.Equal("3", ((DataRow)Assert.Single(run.Table(@"Data\RealTime\ScData\ZDYSC.xml").Rows))["SCID"]);
        }

        /// <summary>
        /// Returns the first cell as text. A NULL cell becomes DBNull, whose text is empty, so a
        /// cleared flag compares equal to "".
        /// </summary>
        private static string Jlxt(string sql)
        {
            return GetData_PLC.OracleLink.ExecuteDataTable(sql, "JLXT", "").Rows[0][0].ToString();
        }

        [Fact]
        public void ParameterReReadIsDoneOnRequestAndTheFlagCleared()
        {
            string before = run.Table(@"Data\par\E1.xml").Select("JLD_ID='1'")[0]["ReadTime"].ToString();
            // ReadTime has whole-second resolution, so waiting a second lets the re-read produce a
            // strictly later string.
            System.Threading.Thread.Sleep(1000);
            GetData_PLC.OracleLink.ExecuteNonQuery("update RV2_BASEINFO set READPARFLAG = '1' where ID = '2'", "JLXT", "");

            // The collector clears the flag once it has handled the request; a NULL or an empty
            // value both read as "".
            Assert.True(CollectorRun.WaitFor(() => Jlxt("select READPARFLAG from RV2_BASEINFO where ID = '2'") == "", 15));
            // Times in "yyyy-MM-dd HH:mm:ss" form sort the same way as text and as time, so an
            // ordinal compare detects a later ReadTime.
            Assert.True(CollectorRun.WaitFor(() => string.CompareOrdinal(run.Table(@"Data\par\E1.xml").Select("JLD_ID='1'")[0]["ReadTime"].ToString(), before) > 0, 15));
            DataRow par = run.Table(@"Data\par\E1.xml").Select("JLD_ID='1'")[0];
            Assert.Equal(new object[] { "91.5", "100", "0.6" }, new[] { par["CH4"], par["GJ"], par["Gr"] });

            // T4a is on the first address of the split T4, polled more slowly than the snapshots:
            // asked for just after a pass, it is read on the next one.
            string seen = run.Row("T4_0", "T4a")["RTIME"];
            Assert.True(CollectorRun.WaitFor(() => run.Row("T4_0", "T4a")["RTIME"] != seen, 15));
            // This is taken in the same format as ReadTime so that the ordinal compare below
            // works.
            string requested = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            GetData_PLC.OracleLink.ExecuteNonQuery("update RV2_BASEINFO set READPARFLAG = '1' where ID = 'T4a'", "JLXT", "");
            Assert.True(CollectorRun.WaitFor(() => Jlxt("select READPARFLAG from RV2_BASEINFO where ID = 'T4a'") == "", 15));
            Assert.True(CollectorRun.WaitFor(() => string.CompareOrdinal(run.Table(@"Data\par\T4_0.xml").Rows[0]["ReadTime"].ToString(), requested) > 0, 15));
        }

        [Fact]
        public void ClockSyncWritesTheServerTimeIntoThePlcOnRequest()
        {
            // One second is subtracted so that a sync stamped within the same second as the
            // request still counts as later.
            DateTime requested = DateTime.Now.AddSeconds(-1);
            GetData_PLC.OracleLink.ExecuteNonQuery("update SYS_ORGANISE set TBTIME = '1' where ORG_ID in ('E1', 'T4')", "JLXT", "");

            // Both flags must be cleared. T4 is handled through its split halves, yet its single
            // SYS_ORGANISE row is still reset.
            Assert.True(CollectorRun.WaitFor(() => Jlxt("select count(*) from SYS_ORGANISE where ORG_ID in ('E1', 'T4') and TBTIME = '1'") == "0", 15));
            foreach (string station in new[] { "E1", "T4_0" })
            {
                // T4's sync is recorded in the file of its first half, T4_0.
                Assert.True(CollectorRun.WaitFor(() => DateTime.Parse(run.Table(@"Data\RealTime\DateTime\" + station + ".xml").Rows[0]["TongBuTime"].ToString()) > requested, 20), station);
                Assert.Equal("成功", run.Table(@"Data\RealTime\DateTime\" + station + ".xml").Rows[0]["TongBuFlag"]);
            }
            string[] writes = run.Output().Where(line => line.StartsWith("PLC write")).ToArray();
            // The year is written with each decimal digit in one hex nibble: its digits are parsed
            // as a hexadecimal number.
            Assert.Contains("PLC write 380 = " + Convert.ToInt32(DateTime.Now.Year.ToString(), 16), writes);
            Assert.Contains("PLC write 384 = 1", writes);
            Assert.Contains("PLC write 386 = 1", writes);
        }

        [Fact]
        public void StationRestartReloadsItsTablesAndStartsANewCollector()
        {
            string requested = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // A restart request names one station or split half in THREAD_ZCID. The flag lives in
            // DTJK's control row 1, not in JLXT.
            GetData_PLC.OracleLink.ExecuteNonQuery("update control set THREADRESTARTFLAG = '1', THREAD_ZCID = 'E1' where ID = 1", "DTJK", "");

            // Unlike READPARFLAG, this flag is reset to "0" rather than cleared.
            Assert.True(CollectorRun.WaitFor(() => GetData_PLC.OracleLink.ExecuteDataTable("select THREADRESTARTFLAG from control where ID = 1", "DTJK", "").Rows[0][0].ToString() == "0", 15));
            Assert.True(CollectorRun.WaitFor(() => run.Output().Contains("重启以太网站采集成功"), 10));
            Assert.True(CollectorRun.WaitFor(() => string.CompareOrdinal(run.Row("E1", "2")["RTIME"], requested) > 0, 15));
            Dictionary<string, string> restarted = run.Row("E1", "2");
            Assert.Equal(new[] { "E1差压计量点", "差压", "800.5", "1" }, new[] { restarted["JLD_NAME"], restarted["MeterTYPE"], restarted["SSL"], restarted["LinkStatu"] });
            // The reloaded table still holds E1's two points, so a restart does not duplicate
            // rows.
            Assert.Equal(2, ((System.Collections.ArrayList)run.Station("E1")["rows"]).Count);

            requested = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // A split half is restarted by its own ID, and the success message names it as the
            // station name plus "_0".
            GetData_PLC.OracleLink.ExecuteNonQuery("update control set THREADRESTARTFLAG = '1', THREAD_ZCID = 'T4_0' where ID = 1", "DTJK", "");
            Assert.True(CollectorRun.WaitFor(() => run.Output().Contains("重启双址站_0采集成功"), 15));
            Assert.True(CollectorRun.WaitFor(() => string.CompareOrdinal(run.Row("T4_0", "T4a")["RTIME"], requested) > 0, 15));
        }
    }
}
