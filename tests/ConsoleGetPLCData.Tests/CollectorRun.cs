using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using GetData_PLC;

namespace ConsoleGetPLCData.Tests
{
    /// <summary>
    /// Runs the collector as a user does, from a fresh working folder, against the database stand-in
    /// with its sample data (stubs/db/setup.sh) plus a two-address Ethernet station T4 polled every 5 s and a
    /// two-address station T5 without points whose addresses share one port, and against the device
    /// stand-ins: the PLC of E1 and T4's first address on port 5020, the DTUs of G0 and G5.
    /// T4's second address (port 5029) has no device, so its connection is refused.
    /// </summary>
    public sealed class CollectorRun : IDisposable
    {
        public const string PlcRegisters = "16=8230 17=4627 18=5424 19=69 "
            + "400=20.5 402=1.5 404=35.5 406=1200.5 408=300.5 410=2400.5 412=123456.5 414=50000.5 416=60000.5 418=600 419=1440 "
            + "420=18.5 422=1.25 424=45.5 426=800.5 428=200.5 430=1900.5 432=99999.5 434=30000.5 436=40000.5 438=500 439=1440 "
            + "5000=142.5 2600=3.5 24360=90.5 24600=91.5 24644=100.0 24648=0.6";
        public const string G0Registers = "400=10.5 406=0.0 412=7000.5 420=11.5 426=400.5 432=8000.5";
        public const string G5Registers = "1:4=120.5 1:6=12.5 1:8=1250.5 1:10=15.5 2:4=80.5 2:6=9.5 2:8=2100.5";

        /// <summary>T4's READTIMESPAN, in milliseconds.</summary>
        public const int T4Interval = 5000;
        public readonly DateTime Started = DateTime.Now;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "collector-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> processes = new List<Process>();
        private Process g5Dtu;
        private readonly List<string> output = new List<string>();

        public CollectorRun()
        {
            RemoveTestStations();
            OracleLink.ExecuteNonQuery("insert into SYS_ORGANISE (ORG_ID, ORG_NAME, PARENT_ORG_ID, STATE, PLC, IP, PORT, NETTYPE, DEVICETYPE, READTIMESPAN, TBTIME) "
                + "values ('T5', '共端口站', 'D1', '启用', '1', '127.0.0.1,127.0.0.1', '5020', '0', '0', '5000', '')", "JLXT", "");
            OracleLink.ExecuteNonQuery("insert into SYS_ORGANISE (ORG_ID, ORG_NAME, PARENT_ORG_ID, STATE, PLC, IP, PORT, NETTYPE, DEVICETYPE, READTIMESPAN, TBTIME) "
                + "values ('T4', '双址站', 'D1', '启用', '1', '127.0.0.1,127.0.0.1', '5020,5029', '0', '0', '" + T4Interval + "', '')", "JLXT", "");
            OracleLink.ExecuteNonQuery("insert into RV2_BASEINFO (ID, XH, JLD_ID, JLD_NAME, STATION_NAME, DEVICE_ID, PLC, FLOWMETER_TYPE, AZDD, READPARFLAG) "
                + "values ('T4a', 'XT4a', '0', '双址一号', 'T4', '0', '1', '差压', '', ''), ('T4b', 'XT4b', '1', '双址二号', 'T4', '1', '1', '差压', '', '')", "JLXT", "");
            Directory.CreateDirectory(Dir);
            Start("Device.exe", "plc 5020 " + PlcRegisters);
            Start("Device.exe", "dtu 127.0.0.1:6000 " + G0Registers);
            g5Dtu = Start("Device.exe", "dtu 127.0.0.1:6005 " + G5Registers);
            Start("ConsoleGetPLCData.exe", "");
            WaitFor(() => Table(@"Data\RealTime\ScData.xml").Select("SCID='1' and SsOutTotal='120.5'").Length == 1
                && Row("G0", "4")["SSL"] == "400.5" && Row("G5", "6")["SSL"] == "80.5"
                && Row("E1", "2")["SSGKLL"] != "", 90);
        }

        private Process Start(string exe, string arguments)
        {
            Process process = Process.Start(Mono(exe, arguments, Dir));
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes.Add(process);
            return process;
        }

        /// <summary>Ends G5's DTU, as when the unit drops its link, and starts it again; returns how many output lines were seen before the restart.</summary>
        public int RestartG5Dtu()
        {
            g5Dtu.Kill();
            g5Dtu.WaitForExit();
            int seen = Output().Length;
            g5Dtu = Start("Device.exe", "dtu 127.0.0.1:6005 " + G5Registers);
            return seen;
        }

        /// <summary>Runs one of the built programs under Mono as README.md says, with its standard streams redirected.</summary>
        public static ProcessStartInfo Mono(string exe, string arguments, string workingDirectory)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + arguments)
            {
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["LANG"] = "zh_CN.UTF-8";
            return info;
        }

        /// <summary>Polls the condition, which may throw while files are still being written, until it holds.</summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                try
                {
                    if (condition())
                        return true;
                }
                catch (Exception)
                {
                }
                Thread.Sleep(500);
            }
            return false;
        }

        /// <summary>What the devices and the collector printed so far.</summary>
        public string[] Output()
        {
            lock (output)
                return output.ToArray();
        }

        public string File(string relative)
        {
            return Path.Combine(Dir, relative.Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>The first table of an XML file the collector wrote with its schema.</summary>
        public DataTable Table(string relative)
        {
            return Set(relative).Tables[0];
        }

        public DataSet Set(string relative)
        {
            DataSet ds = new DataSet();
            ds.ReadXml(File(relative), XmlReadMode.ReadSchema);
            return ds;
        }

        public Dictionary<string, object> Station(string id)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(File(@"Data\RealTime\JlData\JSON\" + id + ".json")));
        }

        /// <summary>The point with that RV2_BASEINFO ID in the station's JSON snapshot.</summary>
        public Dictionary<string, string> Row(string station, string id)
        {
            foreach (Dictionary<string, object> row in (System.Collections.IEnumerable)Station(station)["rows"])
            {
                if ((string)row["ID"] == id)
                {
                    Dictionary<string, string> values = new Dictionary<string, string>();
                    foreach (KeyValuePair<string, object> pair in row)
                        values[pair.Key] = (string)pair.Value;
                    return values;
                }
            }
            throw new KeyNotFoundException(station + "/" + id);
        }

        private static void RemoveTestStations()
        {
            OracleLink.ExecuteNonQuery("delete from SYS_ORGANISE where ORG_ID = 'T5'", "JLXT", "");
            OracleLink.ExecuteNonQuery("delete from SYS_ORGANISE where ORG_ID = 'T4'", "JLXT", "");
            OracleLink.ExecuteNonQuery("delete from RV2_BASEINFO where STATION_NAME = 'T4'", "JLXT", "");
        }

        public void Dispose()
        {
            foreach (Process process in processes)
            {
                try
                {
                    process.Kill();
                    process.WaitForExit(5000);
                }
                catch (InvalidOperationException)
                {
                }
            }
            RemoveTestStations();
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
