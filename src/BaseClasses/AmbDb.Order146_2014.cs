/*
 * Builds a report workbook from an Excel template, using case counts and case sums per payer from
 * Reports and Cases and person counts from _Persons for one year up to the given month, optionally
 * limited to one mocode. Each figure is written twice: once for the month alone and once as a
 * running total over months up to and including it. Payers for which IsLocalCode is true fill row
 * 6 of sheet 1, the rest fill row 20, and payers 45001 and 45002 fill row 6 of sheets 2 and 3. The
 * workbook is made visible to the user rather than saved.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using Dapper;
using Excel = Microsoft.Office.Interop.Excel;

namespace Ambulance.BaseClasses
{
    using ReportPayers = Dictionary<int, decimal>;
    using ReportRow = KeyValuePair<int, decimal>;
    public partial class AmbDb : SqlDbBase
    {
        /// <summary>
        /// A mocode of 0 means no mocode filter, and both queries skip rows whose Payer is 0.
        /// </summary>
        public void MakeOrder146_2014(int month, int year, int mocode = 0)
        {
            var exApp = new Excel.Application();
            // The template path is built from the process's current directory, so it depends on
            // where the program is started from.
            var wb = exApp.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\приказ146.xls");
            using (var dw = new DbWorker(this))
            {
                string sql;
                // For each report, the subqueries give its case count and its case sum; isnull
                // turns a report with no cases into a sum of 0. The outer query then totals these
                // per Payer and Month.
                sql = string.Format(@"  select Payer,Month,sum(csCount) Count,sum(csSum) Sum
                        from (  select  Payer,
                                        Month,
                                        (select count(1) from Cases where ReportId=Reports.Id) csCount,
                                        (select isnull(sum(sum), 0) from Cases where ReportId=Reports.Id) csSum
                                from Reports where year={0} and month<={1} {2} and Payer<>0) as t
                        group by Payer,Month",
                            year, month, mocode != 0 ? " and mocode=" + mocode.ToString() : "");
                var report =
                    dw.Select(sql, r => {
                        // GetByte reads Month as a single byte, so the Month column must come back
                        // as tinyint.
                        return new { Payer = r.GetInt32(0), Month = r.GetByte(1), Count = r.GetInt32(2), Sum = r.GetDecimal(3) };
                    }).ToList();
                // rep1 holds the requested month only, while reportByPayer adds up every month up
                // to it. With month 2, a payer with count 3 in month 1 and 5 in month 2 gives 5 in
                // rep1 and 8 in reportByPayer.
                var rep1 = report.Where(r => r.Month == month).ToList();
                var reportByPayer = report.GroupBy(r => r.Payer, (a, b) =>
                    new { Payer = a, Count = b.Sum(r => r.Count), Sum = b.Sum(r => r.Sum) });
                sql = string.Format(@"select a.Payer,a.Month,count(1) from _Persons a where Payer<>0 and Year={2} and Month<={0} {1} group by a.Payer,a.Month",
                       month, mocode != 0 ? " and mocode=" + mocode.ToString() : "", year);
                var persons = dw.Select(sql, r => new { Payer = r.GetInt32(0), Month = r.GetByte(1), Count = r.GetInt32(2) }).ToList();
                var persons1 = persons.Where(r => r.Month == month).ToList();
                var personsByPayer = persons.GroupBy(r => r.Payer, (a, b) =>
                    new { Payer = a, Count = b.Sum(r => r.Count) });

                Excel.Worksheet ws = wb.Worksheets[1];
                // Value2 on a whole row yields a 1-based two-dimensional array, so only columns 4
                // to 9 are changed before the row is written back in one assignment. Those columns
                // hold case counts (month, cumulative), person counts (month, cumulative) and sums
                // (month, cumulative).
                dynamic f = ((Excel.Range)ws.Rows[6]).Value2;
                // Sum over an empty selection is 0, so a group with no data writes zeros instead
                // of leaving the cells unchanged.
                f[1, 4] = rep1.Where(r => r.Payer.IsLocalCode()).Sum(r => r.Count);
                f[1, 5] = reportByPayer.Where(r => r.Payer.IsLocalCode()).Sum(r => r.Count);
                f[1, 6] = persons1.Where(r => r.Payer.IsLocalCode()).Sum(r => r.Count);
                f[1, 7] = personsByPayer.Where(r => r.Payer.IsLocalCode()).Sum(r => r.Count);
                f[1, 8] = rep1.Where(r => r.Payer.IsLocalCode()).Sum(r => r.Sum);
                f[1, 9] = reportByPayer.Where(r => r.Payer.IsLocalCode()).Sum(r => r.Sum);
                ((Excel.Range)ws.Rows[6]).Value2 = f;
                // Row 20 has the same column layout, filled with the payers that row 6 left out.
                f = ((Excel.Range)ws.Rows[20]).Value2;
                f[1, 4] = rep1.Where(r => !r.Payer.IsLocalCode()).Sum(r => r.Count);
                f[1, 5] = reportByPayer.Where(r => !r.Payer.IsLocalCode()).Sum(r => r.Count);
                f[1, 6] = persons1.Where(r => !r.Payer.IsLocalCode()).Sum(r => r.Count);
                f[1, 7] = personsByPayer.Where(r => !r.Payer.IsLocalCode()).Sum(r => r.Count);
                f[1, 8] = rep1.Where(r => !r.Payer.IsLocalCode()).Sum(r => r.Sum);
                f[1, 9] = reportByPayer.Where(r => !r.Payer.IsLocalCode()).Sum(r => r.Sum);
                ((Excel.Range)ws.Rows[20]).Value2 = f;

                ws = wb.Worksheets[2];
                f = ((Excel.Range)ws.Rows[6]).Value2;
                f[1, 4] = rep1.Where(r => r.Payer == 45001).Sum(r => r.Count);
                f[1, 5] = reportByPayer.Where(r => r.Payer == 45001).Sum(r => r.Count);
                f[1, 6] = persons1.Where(r => r.Payer == 45001).Sum(r => r.Count);
                f[1, 7] = personsByPayer.Where(r => r.Payer == 45001).Sum(r => r.Count);
                f[1, 8] = rep1.Where(r => r.Payer == 45001).Sum(r => r.Sum);
                f[1, 9] = reportByPayer.Where(r => r.Payer == 45001).Sum(r => r.Sum);
                ((Excel.Range)ws.Rows[6]).Value2 = f;

                ws = wb.Worksheets[3];
                f = ((Excel.Range)ws.Rows[6]).Value2;
                f[1, 4] = rep1.Where(r => r.Payer == 45002).Sum(r => r.Count);
                f[1, 5] = reportByPayer.Where(r => r.Payer == 45002).Sum(r => r.Count);
                f[1, 6] = persons1.Where(r => r.Payer == 45002).Sum(r => r.Count);
                f[1, 7] = personsByPayer.Where(r => r.Payer == 45002).Sum(r => r.Count);
                f[1, 8] = rep1.Where(r => r.Payer == 45002).Sum(r => r.Sum);
                f[1, 9] = reportByPayer.Where(r => r.Payer == 45002).Sum(r => r.Sum);
                ((Excel.Range)ws.Rows[6]).Value2 = f;
            }
            // Excel is shown only after all sheets are filled, and the Excel instance stays open
            // for the user.
            exApp.Visible = true;
        }
    }
}
