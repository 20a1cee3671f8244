/*
 * Recalculates, in an endless loop, the in/out balance figures held in the shared
 * ProgramGetData.dtScRealTime table. ZhanXianScCal waits 2 s, then on each pass reads SsData.xml,
 * merges all its tables into one TotalData table and saves that to TotalData.xml. When that table
 * has rows, it hands each balance row, with the merged table, to ScDataCal. ScDataCal totals the
 * SSL, JRL and ZRL columns of the rows named by the balance row's input and output ID lists
 * through sumColumon, then writes totals, differences and percentages back into the row. The
 * updated table is then saved whole and also split by SCTYPE into three files.
 */
using System;
using System.Threading;
using System.Data;
#region

namespace ConsoleGetPLCData.CS
{
    class ScCal
    {
        private string strError="";
        /// <summary>
        /// Never returns. Each pass ends with a 1799 ms sleep, so a new pass starts about 1.8 s
        /// plus the work time after the previous one. A SystemException in a pass is logged and the
        /// loop goes on.
        /// </summary>
        public void ZhanXianScCal()
        {
                Thread.Sleep(2000);
                ProgramGetData.strAppend(DateTime.Now.ToString() + "------开始计算输差");
                DataSet dsTotalData;
                DataTable dtTotalData;
                DataRow[] ScRow;
                DataTable dtScTable;
                while (true)
                {
                    // A fresh DataSet and TotalData table are made each pass, so Merge starts from
                    // an empty table and rows from earlier reads are not carried over.
                    dsTotalData = new DataSet();
                    dtTotalData = new DataTable();
                    dtTotalData.TableName = "TotalData";
                try
                {
                    // ReadSchema takes column types from the file itself. If the file is missing
                    // or held open by another writer, the exception lands in the catch below and
                    // the rest of the pass is skipped.
                    dsTotalData.ReadXml(ProgramGetData.strDataPath + "SsData.xml", XmlReadMode.ReadSchema);
                    // Merging every table into one lets ScDataCal find any metering row with a
                    // single ID filter.
                    for (int i = 0; i < dsTotalData.Tables.Count; i++)
                    {
                        dtTotalData.Merge(dsTotalData.Tables[i].Copy());
                    }
                    dtTotalData.WriteXml(ProgramGetData.strDataPath + "TotalData.xml", XmlWriteMode.WriteSchema);
                    // With no rows, nothing is recalculated and the four output files keep their
                    // previous contents.
                    if (dtTotalData.Rows.Count > 0)
                    {
                        for (int i = 0; i < ProgramGetData.dtScRealTime.Rows.Count; i++)
                        {
                            // The 10 ms pause per row adds up: 200 balance rows cost at least 2 s
                            // per pass on top of the sleep below.
                            Thread.Sleep(10);
                            ScDataCal(ProgramGetData.dtScRealTime.Rows[i], dtTotalData);
                        }
                        ProgramGetData.dtScRealTime.WriteXml(ProgramGetData.strDataPath + "ScData.xml", XmlWriteMode.WriteSchema);

                        // Select picks the rows of one SCTYPE and Clone copies only the columns.
                        // The values are copied through ItemArray into new rows because a DataRow
                        // already in dtScRealTime cannot be added to another table.
                        ScRow = ProgramGetData.dtScRealTime.Select("sctype='管线输差'");
                        dtScTable = ProgramGetData.dtScRealTime.Clone();
                        for (int i = 0; i < ScRow.Length; i++)
                        {
                            DataRow thatrow = dtScTable.NewRow();                     
                            thatrow.ItemArray = ScRow[i].ItemArray;
                            dtScTable.Rows.Add(thatrow);
                        }
                        dtScTable.WriteXml(ProgramGetData.strDataPath + @"\ScData\XIANSC.xml", XmlWriteMode.WriteSchema);

                        ScRow = ProgramGetData.dtScRealTime.Select("sctype='站场输差'");
                        dtScTable = ProgramGetData.dtScRealTime.Clone();
                        for (int i = 0; i < ScRow.Length; i++)
                        {
                            DataRow thatrow = dtScTable.NewRow();
                            thatrow.ItemArray = ScRow[i].ItemArray;
                            dtScTable.Rows.Add(thatrow);
                        }
                        dtScTable.WriteXml(ProgramGetData.strDataPath + @"\ScData\ZHANSC.xml", XmlWriteMode.WriteSchema);

                        ScRow = ProgramGetData.dtScRealTime.Select("sctype='自定义输差'");
                        dtScTable = ProgramGetData.dtScRealTime.Clone();
                        for (int i = 0; i < ScRow.Length; i++)
                        {
                            DataRow thatrow = dtScTable.NewRow();
                            thatrow.ItemArray = ScRow[i].ItemArray;
                            dtScTable.Rows.Add(thatrow);
                        }
                        dtScTable.WriteXml(ProgramGetData.strDataPath + @"\ScData\ZDYSC.xml", XmlWriteMode.WriteSchema);

                    
                    }
                }
                catch (SystemException ex)
                {
                    if (ex.Message != null)
                    {
                        ProgramGetData.strAppend(DateTime.Now.ToString() + "------输差计算读取总表格xml时 文件占用");
                    }

                }
                    Thread.Sleep(1799);
                }

        }

        //计算输差
        private void ScDataCal(DataRow _DataRow, DataTable dtTotalData)
        {
            // Fills one balance row in place. Each side's ID list, such as "3,7", becomes the
            // filter "ID in(3,7)" on the merged table, and the matching rows are summed per
            // column. A side with an empty list keeps totals of 0.
            try
            {
                string strInJlds = _DataRow["IN_JLD_ID"].ToString();
                string strOutJlds = _DataRow["OUT_JLD_ID"].ToString();
                string strSCtype = _DataRow["SCTYPE"].ToString();
                string strSelect = "";

                float floatSsIn = 0.0f, floatSsOut = 0.0f, floatJrIn = 0.0f, floatJrOut = 0.0f, floatZrIn = 0.0f, floatZrOut = 0.0f;
                string strSsInP = "", strSsOutP = "";

                DataRow[] drrTotalData;
                if (strInJlds != "")
                {
                    strSelect = "ID in(" + strInJlds + ")";
                    drrTotalData = dtTotalData.Select(strSelect);
                    if (drrTotalData.Length >= 0)
                    {
                        floatSsIn = 0.0f;
                        floatJrIn = 0.0f;
                        floatZrIn = 0.0f;
                        // If no ID matches, Select returns no rows and each sum stays 0.
                        floatSsIn= sumColumon(drrTotalData, "SSL");
                        floatJrIn = sumColumon(drrTotalData, "JRL");
                        floatZrIn = sumColumon(drrTotalData, "ZRL");
                        // Only for the "管线输差" type are the YL values of the matched rows joined
                        // with "★". For example, 1.2 and 1.5 give "1.2★1.5" once the trailing
                        // separator is cut off.
                        if (strSCtype == "管线输差")
                        {
                            for (int i = 0; i < drrTotalData.Length; i++)
                            {
                                strSsInP = strSsInP + drrTotalData[i]["YL"].ToString() + "★";
                            }
                            if (strSsInP.Length > 0)
                                strSsInP = strSsInP.Substring(0, strSsInP.Length - 1);
                        }
                    }
                    else
                    {                      
                        floatSsIn = 0.0f;
                        floatJrIn = 0.0f;
                        floatZrIn = 0.0f;
                        strSsInP = "";
                    }
                    
                }

                if (strOutJlds != "")
                {
                    strSelect = "ID in(" + strOutJlds + ")";
                    drrTotalData = dtTotalData.Select(strSelect);
                    if (drrTotalData.Length >= 0)
                    {
                        floatSsOut = 0.0f;
                        floatJrOut = 0.0f;
                        floatZrOut = 0.0f;
                        floatSsOut = sumColumon(drrTotalData, "SSL");
                        floatJrOut = sumColumon(drrTotalData, "JRL");
                        floatZrOut = sumColumon(drrTotalData, "ZRL");   
                        if (strSCtype == "管线输差")
                        {
                            for (int i = 0; i < drrTotalData.Length; i++)
                            {
                                strSsOutP = strSsOutP + drrTotalData[i]["YL"].ToString() + "★";
                            }
                            if (strSsOutP.Length > 0)
                                strSsOutP = strSsOutP.Substring(0, strSsOutP.Length - 1);
                        }
                    }
                    else
                    {
                        floatSsOut = 0.0f;
                        floatJrOut = 0.0f;
                        floatZrOut = 0.0f;
                        strSsOutP = "";
                    }
                }

               // IN_P and OUT_P are left empty for the other two types.
               _DataRow["IN_P"] = strSsInP;
                _DataRow["OUT_P"]=strSsOutP;
                // Worked case: in 100, out 98 gives SsSc "-2" and SsPer "-2%", from (98 - 100) *
                // 100 / 100.
                _DataRow["SsInTotal"] = floatSsIn.ToString("0.####");
                _DataRow["SsOutTotal"] = floatSsOut.ToString("0.###");
                _DataRow["SsSc"] = (floatSsOut - floatSsIn).ToString("0.####");
                // A zero input total is never divided by. With both totals 0, the difference and
                // percent read "0" and "0%". A nonzero output over a zero input sets the percent
                // to "故障" and leaves the difference equal to the output total.
                if (floatSsIn != 0)
                {
                    _DataRow["SsPer"] = ((floatSsOut - floatSsIn) * 100.0f / floatSsIn).ToString("0.##") + "%";
                }
                else
                {
                    if (floatSsOut == 0)
                   {
                        _DataRow["SsSc"] = "0";
                        _DataRow["SsPer"] = "0%";
                   }
                    else
                    {
                        _DataRow["SsPer"] = "故障";
                    }
                }

                // The JR and ZR columns follow the same totals, difference and zero-input rules as
                // SS.
                _DataRow["JrInTotal"] = floatJrIn.ToString("0.####");
                _DataRow["JrOutTotal"] = floatJrOut.ToString("0.###");
                _DataRow["JrSc"] = (floatJrOut - floatJrIn).ToString("0.####");
                if (floatJrIn != 0)
                {
                    _DataRow["JrPer"] = ((floatJrOut - floatJrIn) * 100.0f / floatJrIn).ToString("0.##") + "%";
                }
                else
                {
                    if (floatJrOut == 0)
                   {
                        _DataRow["JrSc"] = "0";
                        _DataRow["JrPer"] = "0%";
                   }
                    else
                    {
                        _DataRow["JrPer"] = "故障";
                    }
                }

                _DataRow["ZrInTotal"] = floatZrIn.ToString("0.####");
                _DataRow["ZrOutTotal"] = floatZrOut.ToString("0.###");
                _DataRow["ZrSc"] = (floatZrOut - floatZrIn).ToString("0.####");
                if (floatZrIn != 0)
                {
                    _DataRow["ZrPer"] = ((floatZrOut - floatZrIn) * 100.0f / floatZrIn).ToString("0.##") + "%";
                }
                else
                {
                    if (floatZrOut == 0)
                   {
                        _DataRow["ZrSc"] = "0";
                        _DataRow["ZrPer"] = "0%";
                   }
                    else
                    {
                        _DataRow["ZrPer"] = "故障";
                    }
                }
            }
            catch (SystemException ex)
            {
                // A failure, such as an ID list that breaks the filter, is logged. The row then
                // keeps any fields written before the failure, with its older values for the rest.
                if (ex.Message != null)
                {
                    ProgramGetData.strAppend(DateTime.Now.ToString() + "------输差计算时出错");
                }
              
            }
        }

        //求列的和
        private float sumColumon(DataRow[] _DataRow, string _ColumonName)
        {
            // Cells that do not parse as a float under the current culture, such as empty or null
            // cells, are skipped by the catch below. So "12.5", "" and "7" sum to 19.5, and with
            // no rows the sum is 0.
            float _sum = 0.0f;
            foreach (DataRow _row in _DataRow)
            {
                try
                {
                    _sum = _sum + float.Parse(_row[_ColumonName].ToString());
                }
                catch (SystemException ex)
                {
                    if (ex.Message != "")
                    { continue;}
                }
            }
            return _sum;
        }
    }
}
#endregion
