/*
 * Imports a monthly plan from a user-chosen .xls workbook into the PlanG table. LoadPlan reads
 * columns B, C and D of a fixed block of rows on the first sheet through Excel interop. For each
 * row it looks up the PlanG record for the given month, year and code, then updates it or inserts
 * a new one. Every row reuses one command from a single DbWorker.
 */
using System;
using System.Linq;
using Dapper;
using Microsoft.Office.Interop.Excel;
using System.Windows;
using System.Globalization;
using Microsoft.Win32;
using SocialExplorer.IO.FastDBF;
using System.Data.SqlClient;
using ICSharpCode.SharpZipLib.Zip;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.ComponentModel.DataAnnotations;

namespace Ambulance.BaseClasses
{
    public partial class AmbDb : SqlDbBase
    {
        public void LoadPlan(int m, int y)
        {
            // The current culture's decimal separator is replaced with "." when building SQL
            // literals, so under a comma culture 1234,5 is written as 1234.5.
            string separator =
                System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;



            OpenFileDialog dlg4 = new OpenFileDialog();
            dlg4.Filter = "XLS Files (*.xls)|*.xls";
            // If the dialog is cancelled, nothing is opened or written.
            if (dlg4.ShowDialog() == true)
            {
                Microsoft.Office.Interop.Excel.Application excel = new Microsoft.Office.Interop.Excel.Application();
                try
                {
                    Workbook myBook = excel.Workbooks.Open(dlg4.FileName, 0, false, 5, "", "",
                                                        false, XlPlatform.xlWindows, "",
                                                        true, false, 0, true, false, false);

                    Worksheet mySheet = (Worksheet)myBook.Sheets[1];

                    using (var worker = new DbWorker(this))
                    {


                        var cmd = worker.CreateCommand();

                        // Rows 2 through 27 are read, which is 26 rows; row 1 is skipped.
                        for (int i = 2; i < 28; i++)
                        {
                            Range moCodeData = mySheet.Range["B" + i, "B" + i];
                            Range nCallsData = mySheet.Range["C" + i, "C" + i];
                            Range summData = mySheet.Range["D" + i, "D" + i];
                            // The command is reused, so clearing stops @mocode from being added
                            // again on later rows.
                            cmd.Parameters.Clear();
                            var moCodeParameter = cmd.CreateParameter();
                            moCodeParameter.ParameterName = "@mocode";
                            moCodeParameter.Value = moCodeData.Text;
                            cmd.Parameters.Add(moCodeParameter);
                            cmd.CommandText = string.Format(@"select id
                                                from PlanG
                                                where year=" + y + "  and month=" + m + " and mocode=@mocode");
                            // ExecuteScalar returns null when no row matches, so only an existing
                            // id gives an int and leads to an update.
                            var scalar = cmd.ExecuteScalar();
                            // Convert.ToDecimal parses the cell text with the current culture.
                            // Text it cannot parse throws and goes to the catch, and rows already
                            // written stay in the table.
                            if (scalar is int)
                                cmd.CommandText = (string.Format(@"update PlanG set summ=" + Convert.ToDecimal(summData.Text).ToString().Replace(separator, ".") + ",ncalls=" + Convert.ToDecimal(nCallsData.Text).ToString().Replace(separator, ".") + @" 
                            where year=" + y + "  and month=" + m + " and MOcode=@mocode"));
                            else
                                cmd.CommandText = (string.Format(@"insert into Plang (MOcode,NCalls,Summ,month,year) 
                            values (@mocode," + Convert.ToDecimal(nCallsData.Text).ToString().Replace(separator, ".") + "," + Convert.ToDecimal(summData.Text).ToString().Replace(separator, ".") + "," + m + "," + y + ")"));

                            cmd.ExecuteNonQuery();
                        }
                        excel.Quit();
                        MessageBox.Show("Загрузка завершена");
                    }
                }
                catch
                {
                    // Any exception from any row ends the whole loop here, after Excel is quit.
                    excel.Quit();
                    MessageBox.Show("Загрузка прервана");
                }

            }
        }
    }     
}
