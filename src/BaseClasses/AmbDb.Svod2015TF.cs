/*
 * Builds a summary of ambulance-care billing for a month range by filling an Excel workbook made
 * from a template, then shows it unsaved. Counts and sums come from several SQL queries run
 * through one DbWorker, each limiting the range by comparing year*12+month as one number. Each
 * organisation's figures go to a row derived from its pos1: pos1+5 on the first two sheets and
 * pos1+2 on the third. Within a row, the Payer value of each record picks the column.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Data;
using System.Windows;
using Microsoft.Office.Interop.Excel;
using System.Data.Common;
using Dapper;

namespace Ambulance.BaseClasses
{
    public partial class AmbDb : SqlDbBase
    {
        /// <summary>
        /// m1/y1 and m2/y2 are the first and last month of the range, both inclusive; a month
        /// outside 1 to 12 makes the DateTime constructor throw.
        /// </summary>
        public void MakeSvod_2015TF(int m1, int y1, int m2, int y2)
        {
            // Starts a separate Excel instance over COM, so Excel must be installed; nothing here
            // quits it, and it stays running for the user.
            var excelapp = new Microsoft.Office.Interop.Excel.Application();
            // Adding a workbook from a file path creates a new workbook based on the template, so
            // the template file under Templates in the working directory is not changed.
            Workbook wb = excelapp.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\свод.xls");           
            Worksheet ws = (Microsoft.Office.Interop.Excel.Worksheet)wb.Worksheets[1];
            // Cells of UsedRange are indexed from the range's top-left cell, so the numbers used
            // through range match ws.Cells only when the template's used area starts at A1.
            Microsoft.Office.Interop.Excel.Range range = ws.UsedRange;
            // Month names come from the current culture and are lower-cased; a range of several
            // months joins its two ends with a hyphen, while a single month ends with a period.
            string so="Предъявлено счетов по скорой медицинской помощи за " + new DateTime(y1, m1, 1).ToString("MMMM yyyy").ToLower();
            if (m1 != m2 || y1 != y2)
                so = so + "-" + new DateTime(y2, m2, 1).ToString("MMMM yyyy").ToLower() + " года";
            else
                so = so + " года.";
            range.Cells[1, 1].Value2 = so;
            int rowind = 5;
            int j = 0;
            using (DbWorker worker = new DbWorker(this))
            {
                // Reports per organisation and payer; the join to SpPodushNorm keeps only months
                // that also have a norm row, and State&2=2 keeps organisations with that bit set.
                // March 2015 becomes 2015*12+3 = 24183, so November 2015 to February 2016 is 24191
                // to 24194.
                var qr = worker.Select(@"select Code,csCount,Sum,Payer,pos1,PodushNorm,kolvo_Astra,kolvo_RGS 
                                        from MO left join Reports on Reports.MOCode=MO.Code 
                                        join SpPodushNorm on MO.Code=SpPodushNorm.MOcode 
                                        and Reports.Year=SpPodushNorm.Year and Reports.Month=SpPodushNorm.Month
                                        where State&2=2 and Reports.Year*12+Reports.Month between " + (y1 * 12 + m1)
                                        + " and " + (y2 * 12 + m2) +
                                        @"
                                        order by pos1");
                // Norm values and both kolvo counts per organisation and month, read without the
                // Reports join.
                var qr2 = worker.Select(@"select mocode,podushNorm,kolvo_Astra,kolvo_RGS from SpPodushNorm where Year*12+Month between " + (y1 * 12 + m1)
                                        + " and " + (y2 * 12 + m2));
                var qr3 = worker.Select(@"select Payer,a.mocode,count(1) 
                                        from _Persons a 
                                        where a.year*12+a.month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @" 
                                        group by a.Payer,a.mocode");

                // Counts, per organisation, distinct groups of patient, SMO, personal data and day
                // among cases whose IDRMP is outside the listed codes, so several calls for one
                // person on one day count once; organisations with no such cases get no row.
                var q31 = @"
                        select pos1,MO.ShortName,count(*)as count1
                          from MO join
                            (SELECT ShortName,COUNT(1) as kol_na_chel,cast(StartDate as date)as dayV,PatientId,SMOCode,LastName,FirstName,SecondName,BirthDate,PolSN
                                FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId 
                                where (IDRMP!=414 and IDRMP!=407 and IDRMP!=410 and IDRMP!=409) and SMOCode!=0
                                and year(StartDate)*12+month(StartDate) between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @"
                                group by MOCode,ShortName,SMOCode,PatientId,LastName,FirstName,SecondName,BirthDate,PolSN,cast(StartDate as date)
                            ) as lo on lo.ShortName=MO.ShortName
                                group by pos1,MO.ShortName
                                order by pos1";
                // The left join with isnull gives every organisation a row, zero when it has no
                // cases of this HType; q33 and q34 do the same for HType 2 and 3.
                var q32 = @"SELECT pos1, isnull(extr,0)
                                FROM MO left join
                                (SELECT COUNT(1) as extr,MOCode
                                FROM Cases
                                where HType=1 and SMOCode!=0
                                and year(StartDate)*12+month(StartDate)  between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @"
                                group by MOCode)as cas on cas.MOCode=MO.Code
                                order by pos1";
                var q33 = @"SELECT pos1, isnull(neotl,0)
                                FROM MO left join
                                (SELECT COUNT(1) as neotl,MOCode
                                FROM Cases
                                where HType=2 and SMOCode!=0
                                and year(StartDate)*12+month(StartDate)  between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @"
                                group by MOCode)as cas on cas.MOCode=MO.Code
                                order by pos1";
                var q34 = @"SELECT pos1, isnull(transpr,0)
                                FROM MO left join
                                (SELECT COUNT(1) as transpr,MOCode
                                FROM Cases
                                where HType=3 and SMOCode!=0
                                and year(StartDate)*12+month(StartDate)  between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @"
                                group by MOCode)as cas on cas.MOCode=MO.Code
                                order by pos1";
                // Counts cases whose IDRMP is one of the listed codes, again with zero for
                // organisations without any.
                var q35 = @"SELECT pos1, isnull(bezrez,0)
                                FROM MO left join
                                (SELECT COUNT(1) as bezrez,MOCode
                                FROM Cases
                                where (IDRMP=414 or IDRMP=407 or IDRMP=408 or IDRMP=410 or IDRMP=409) and SMOCode!=0
                                and year(StartDate)*12+month(StartDate)  between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @"
                                group by MOCode) as cas on MO.Code=cas.MOCode
                                order by pos1";
                // Each record's eight values are copied into a new array so the group holds its
                // own values; every value must box the exact type it is later cast to, or the cast
                // throws.
                foreach (var mc in qr.GroupBy(rc => (int)rc[0], rc => { var obj = new Object[8]; rc.GetValues(obj); return obj; }))
                {
                    rowind = 5 + (int)mc.First()[4];
                    // Each column sums only rows whose Payer equals one code, so a payer code not
                    // named here appears in no column.
                    range.Cells[rowind, 11].Value2 = mc.Sum(d => (int)d[3]==0?(int)d[1]:0);
                    range.Cells[rowind, 8].Value2 = mc.Sum(d => (int)d[3] == 45 ? (int)d[1] : 0);
                    range.Cells[rowind, 10].Value2 = mc.Sum(d => (int)d[3] == 45 ? (decimal)d[2] : 0.00M);
                    range.Cells[rowind, 2].Value2 = mc.Sum(d => (int)d[3] == 45001 ? (int)d[1] : 0);
                    range.Cells[rowind, 5].Value2 = mc.Sum(d => (int)d[3] == 45002 ? (int)d[1] : 0);
                }
                foreach (var mc in qr2.GroupBy(rc => (int)rc[0], rc => { var add = new Object[4]; rc.GetValues(add); return add; }))
                {
                    // Here the row comes from the Pos1 that Current.MO holds for the code, not
                    // from the query.
                    rowind = 5 + Current.MO[mc.Key].Pos1;
                    // Months in the range add up: two months with norm 10.5 and kolvo 100 give
                    // 10.5*100*2 = 2100.
                    range.Cells[rowind, 4].Value2 = mc.Sum(d => (decimal)d[1] * (decimal)d[2]);
                    range.Cells[rowind, 7].Value2 = mc.Sum(d => (decimal)d[1] * (decimal)d[3]);
                }
                // Grouped by mocode, the second column; each payer's count goes to its own column.
                foreach (var mc in qr3.GroupBy(rc => (int)rc[1], rc => { var add = new Object[3]; rc.GetValues(add); return add; }))
                {
                    rowind = 5 + Current.MO[mc.Key].Pos1;
                    range.Cells[rowind, 3].Value2 = mc.Sum(d => (int)d[0] == 45001 ? (int)d[2] : 0);
                    range.Cells[rowind, 6].Value2 = mc.Sum(d => (int)d[0] == 45002 ? (int)d[2] : 0);
                    range.Cells[rowind, 9].Value2 = mc.Sum(d => (int)d[0] == 45 ? (int)d[2] : 0);
                    range.Cells[rowind, 12].Value2 = mc.Sum(d => (int)d[0] == 0 ? (int)d[2] : 0);
                }
                // q31 rows are placed at pos1+5, the MO's row used by the loops above.
                foreach (var rc1 in worker.Select(q31))
                {
                    j = rc1.GetInt32(0);
                    int rowind1 = j + 5;
                    // ws.Cells is assigned directly, so this column is counted from A1 whatever
                    // the used range is.
                    ws.Cells[rowind1, 17] = rc1.GetInt32(2);
                }
                // The same queries now fill the second sheet with a wider layout; ws and range
                // both point to it.
                ws = (Microsoft.Office.Interop.Excel.Worksheet)wb.Worksheets[2];
                range = ws.UsedRange;

                foreach (var mc in qr.GroupBy(rc => (int)rc[0], rc => { var add = new Object[8]; rc.GetValues(add); return add; }))
                {
                    rowind = 5 + (int)mc.First()[4];
                    range.Cells[rowind, 15].Value2 = mc.Sum(d => (int)d[3] == 0 ? (int)d[1] : 0);
                    range.Cells[rowind, 12].Value2 = mc.Sum(d => (int)d[3] == 45 ? (int)d[1] : 0);
                    range.Cells[rowind, 14].Value2 = mc.Sum(d => (int)d[3] == 45 ? (decimal)d[2] : 0.00M);
                    range.Cells[rowind, 2].Value2 = mc.Sum(d => (int)d[3] == 45001 ? (int)d[1] : 0);
                    range.Cells[rowind, 7].Value2 = mc.Sum(d => (int)d[3] == 45002 ? (int)d[1] : 0);
                }

                foreach (var mc in qr2.GroupBy(rc => (int)rc[0], rc => { var add = new Object[4]; rc.GetValues(add); return add; }))
                {
                    rowind = 5 + Current.MO[mc.Key].Pos1;
                    // Unlike the first sheet, this one also gets the summed norm and the summed
                    // counts next to their products; columns 4 and 9 receive the same sum.
                    range.Cells[rowind, 4].Value2 = mc.Sum(d => (decimal)d[1]);
                    range.Cells[rowind, 5].Value2 = mc.Sum(d => (decimal)d[2]);
                    range.Cells[rowind, 6].Value2 = mc.Sum(d => (decimal)d[1] * (decimal)d[2]);
                    range.Cells[rowind, 9].Value2 = mc.Sum(d => (decimal)d[1]);
                    range.Cells[rowind, 10].Value2 = mc.Sum(d => (decimal)d[3]);
                    range.Cells[rowind, 11].Value2 = mc.Sum(d => (decimal)d[1] * (decimal)d[3]);
                }

                foreach (var mc in qr3.GroupBy(rc => (int)rc[1], rc => { var add = new Object[3]; rc.GetValues(add); return add; }))
                {
                    rowind = 5 + Current.MO[mc.Key].Pos1;
                    range.Cells[rowind, 3].Value2 = mc.Sum(d => (int)d[0] == 45001 ? (int)d[2] : 0);
                    range.Cells[rowind, 8].Value2 = mc.Sum(d => (int)d[0] == 45002 ? (int)d[2] : 0);
                    range.Cells[rowind, 13].Value2 = mc.Sum(d => (int)d[0] == 45 ? (int)d[2] : 0);
                    range.Cells[rowind, 16].Value2 = mc.Sum(d => (int)d[0] == 0 ? (int)d[2] : 0);
                }

                foreach (var rc1 in worker.Select(q31))
                {
                    j = rc1.GetInt32(0);
                    int rowind1 = j + 5;
                    ws.Cells[rowind1, 21] = rc1.GetInt32(2);
                }
                // The third sheet uses an offset of 2, so pos1 3 lands on row 5 here but on row 8
                // on the first two sheets.
                ws = (Microsoft.Office.Interop.Excel.Worksheet)wb.Worksheets[3];
                range = ws.UsedRange;

                foreach (var rc1 in worker.Select(q32))
                {
                    j = rc1.GetInt32(0);
                    int rowind1 = j + 2;
                    ws.Cells[rowind1, 3] = rc1.GetInt32(1);
                }
                foreach (var rc1 in worker.Select(q33))
                {
                    j = rc1.GetInt32(0);
                    int rowind1 = j + 2;
                    ws.Cells[rowind1, 4] = rc1.GetInt32(1);
                }
                foreach (var rc1 in worker.Select(q34))
                {
                    j = rc1.GetInt32(0);
                    int rowind1 = j + 2;
                    ws.Cells[rowind1, 5] = rc1.GetInt32(1);
                }
                foreach (var rc1 in worker.Select(q35))
                {
                    j = rc1.GetInt32(0);
                    int rowind1 = j + 2;
                    ws.Cells[rowind1, 6] = rc1.GetInt32(1);
                }
                // q31 runs a third time to put the patient-day count in column 7 of this sheet.
                foreach (var rc1 in worker.Select(q31))
                {
                    j = rc1.GetInt32(0);
                    int rowind1 = j + 2;
                    ws.Cells[rowind1, 7] = rc1.GetInt32(2);
                }
            }
            // Showing the workbook unsaved leaves saving or closing it to the user.
            excelapp.Visible = true;
        }

    }
}
