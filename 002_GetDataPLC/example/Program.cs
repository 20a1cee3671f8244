/*
 * Each table gets the same round trip: delete the example rows, select the now empty set to get a
 * DataTable with the table's columns, add rows made by NewRow, pass the table to SaveDataTable,
 * then select again and print. The steps run in a fixed order because each read expects the rows
 * saved just before it.
 */
using System;
using System.Data;
using System.IO;
using GetData_PLC;

namespace GetData_PLC.Example
{
    /// <summary>
    /// Saves a department and a station into SYS_ORGANISE (JLXT) and a day baseline into PGFLOW_TOTAL
    /// (DTJK) through OracleLink, reads them back, looks the station's name and department up, and
    /// appends a line to a file.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Deleting every ORG_ID that starts with EX first lets the example run again without
            // adding a second EXD and EX1. The number of deleted rows is printed.
            Console.WriteLine("Deleted {0} old example rows", OracleLink.ExecuteNonQuery("delete from SYS_ORGANISE where ORG_ID like 'EX%'", "JLXT", ""));
            DataTable stations = OracleLink.ExecuteDataTable("select * from SYS_ORGANISE where ORG_ID like 'EX%'", "JLXT", "");
            stations.Rows.Add(NewStation(stations, "EXD", "示例作业区", ""));
            stations.Rows.Add(NewStation(stations, "EX1", "示例站", "EXD"));
            OracleLink.SaveDataTable("select * from SYS_ORGANISE", stations, "JLXT", "");

            foreach (DataRow row in OracleLink.ExecuteDataTable("select ORG_ID, ORG_NAME, PARENT_ORG_ID from SYS_ORGANISE where ORG_ID like 'EX%' order by ORG_ID", "JLXT", "").Rows)
                Console.WriteLine("Station: {0} {1} {2}", row[0], row[1], row[2]);
            string dept = "";
            // C# evaluates arguments left to right, so dept is read only after getStationName has
            // set it through ref. It is then passed to getStationName a second time.
            Console.WriteLine("EX1 is {0}, department {1} ({2}, {3})", OracleLink.getStationName("EX1", ref dept), dept,
                OracleLink.getDeptID("EX1"), OracleLink.getStationName(dept));

            OracleLink.ExecuteNonQuery("delete from PGFLOW_TOTAL where STATION_ID = 'EX1'", "DTJK", "");
            DataTable baselines = OracleLink.ExecuteDataTable("select * from PGFLOW_TOTAL where STATION_ID = 'EX1'", "DTJK", "");
            DataRow baseline = baselines.NewRow();
            baseline["rtime"] = DateTime.Today.AddDays(-1);
            baseline["station_id"] = "EX1";
            baseline["jld_id"] = "0";
            baseline["flowtotal"] = "15000.5";
            baselines.Rows.Add(baseline);
            OracleLink.SaveDataTable("select * from PGFLOW_TOTAL where STATION_ID = 'EX1'", baselines, "DTJK", "");
            foreach (DataRow row in OracleLink.ExecuteDataTable("select * from PGFLOW_TOTAL where STATION_ID = 'EX1'", "DTJK", "").Rows)
                Console.WriteLine("Baseline: {0} point {1} on {2:yyyy-MM-dd}: {3}", row["station_id"], row["jld_id"], row["rtime"], row["flowtotal"]);

            string file = Path.Combine(Path.GetTempPath(), "GetData_PLC.Example.txt");
            // File.Delete does not throw when the file is missing, so the first run works, and the
            // text read back below holds only this run's line.
            File.Delete(file);
            OracleLink.strAppend(file, "示例站 " + DateTime.Now.ToString("yyyy-MM-dd"));
            Console.WriteLine("Appended: {0}", File.ReadAllText(file).Trim());
        }

        private static DataRow NewStation(DataTable stations, string id, string name, string parent)
        {
            DataRow row = stations.NewRow();
            row["ORG_ID"] = id;
            row["ORG_NAME"] = name;
            row["PARENT_ORG_ID"] = parent;
            return row;
        }
    }
}
