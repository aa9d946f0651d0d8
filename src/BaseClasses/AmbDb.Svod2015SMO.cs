/*
 * Fills a three-sheet Excel summary template with case counts, sums and per-capita figures per MO
 * for an inclusive month range, then shows the workbook. One database worker first sets null
 * InputDate and prNov values in Cases, then runs paired queries: the q set keeps cases with
 * prNov=0, the r set keeps cases with prNov=0 and no SANK_MEK value plus cases with prNov=1.
 * Sheets 1 and 3 are filled from the q set and sheet 2 from the r set, each MO on row 5 plus its
 * pos1. Sheet 3 also gets a per-patient-per-day visit count.
 */
using System;
using System.Linq;
using System.Data;
using Dapper;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace Ambulance.BaseClasses
{
    public partial class AmbDb : SqlDbBase
    {
        /// <summary>
        /// Periods are compared as Year*12+Month, so March 2015 becomes 24183 and January to March
        /// 2015 covers keys 24181 to 24183 inclusive; a month outside 1 to 12 throws when the
        /// heading date is built.
        /// </summary>
        public void MakeSvod2015SMO(int m1, int y1, int m2, int y2)
        {
            Excel.Application excel = new Excel.Application();
            // The row and column positions written below depend on this template's layout; the
            // path is taken relative to the process's current directory.
            Excel.Workbook workbook = excel.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\свод в т.ч. с МЭК.xls");
            Excel.Worksheet ws = (Excel.Worksheet)workbook.Worksheets[1];
            Excel.Range range = ws.UsedRange;

            var s = @"Предъявлено счетов по скорой медицинской помощи за ";
            var dt = new DateTime(y1, m1, 1);
            s += dt.ToString("MMMM yyyy").ToLower();
            // The start month is lowercased; a range spanning more than one month appends a dash
            // and the end month, while a single month just closes the sentence.
            if (m1 != m2 || y1 != y2)
            {
                dt = new DateTime(y2, m2, 1);
                s += "-" + dt.ToString("MMMM yyyy").ToLower() + " года";
            }
            else
                s += " года.";
            range.Cells[1, 1].Value2 = s;

            var r = 5;
            using (var dbSNapr = new DbWorker(this))
            {
                var cmd = dbSNapr.CreateCommand();
                // Runs before any query so that rows with a null prNov get 0 and are then picked
                // up by the prNov=0 filters; null InputDate is copied from StartDate in the same
                // batch.
                cmd.CommandText = string.Format(@"update Cases set InputDate=StartDate where InputDate is null;
                                        update Cases set prNov=0 where prNov is null");
                cmd.ExecuteNonQuery();

                // One row per MO code, payer and pos1 with the case count and summed Sum, for
                // reports with State bit 2 set in the range and cases with prNov=0; the inner join
                // to Cases after the left join means MOs without cases give no rows.
                var q1 = dbSNapr.Select(@"select Code,Count(*)count,sum(c.Sum) Sum,Payer,pos1
                                        from MO left join Reports on Reports.MOCode=MO.Code join Cases c on c.ReportId=Reports.Id
                                        where State&2=2 and Reports.Year*12+Reports.Month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @"
                                        and prNov=0
                                        group by Code,Payer,pos1
                                        order by pos1,Payer,count");
                // One row per MO per month from SpPodushNorm; r2 below is the same query, so both
                // sheets get the same norms.
                var q2 = dbSNapr.Select(@"select mocode,podushNorm,kolvo_Astra,kolvo_RGS from SpPodushNorm where Year*12+Month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2));
                // The subquery is grouped by exactly the join columns, so each _Persons row
                // matches at most one group and, with the left join, count(1) counts every
                // _Persons row of the period per payer and MO, matched or not.
                var q3 = dbSNapr.Select(@"select a.Payer,a.mocode,count(1) 
                                        from _Persons a 
                                        left join (select LastName,FirstName,SecondName,BirthDate,Payer,cases.MOCode,Month,Year,IsMale
                                        FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId join Reports on ReportId=Reports.Id
                                        where year*12+month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @"  and prNov=0
                                        group by LastName,FirstName,SecondName,BirthDate,Payer,cases.MOCode,Month,Year,IsMale)as q 
                                        on q.LastName=a.LastName and a.FirstName=q.FirstName and a.SecondName=q.SecondName and a.BirthDate=q.BirthDate and a.Payer = q.Payer
                                        and q.MOCode=a.MOCode and q.Month=a.Month and a.Year=q.Year and a.IsMale=q.IsMale
                                        where a.year*12+a.month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @" 
                                        group by a.Payer,a.mocode");

                // Counts, per pos1 and MO short name, distinct groups of patient, StartDate day,
                // SMOCode and personal data, skipping four IDRMP values and SMOCode 0; it selects
                // by the month of StartDate rather than the report period and has no State filter.
                string munsSMO = @"select pos1,MO.ShortName,count(*)as count1                         
                                from MO join
                                (SELECT ShortName,COUNT(1) as kol_na_chel,cast(StartDate as date)as dayV,PatientId,SMOCode,
                                LastName,FirstName,SecondName,BirthDate,PolSN,IsMale,payer
                                FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId join Reports on ReportId=Reports.Id
                                where (IDRMP!=414 and IDRMP!=407 and IDRMP!=410 and IDRMP!=409)
                                and year(StartDate)*12+month(StartDate) between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @" and prNov=0
                                group by cases.MOCode,ShortName,SMOCode,PatientId,LastName,FirstName,SecondName,BirthDate,PolSN,cast(StartDate as date),IsMale,Payer
                                ) as lo on lo.ShortName=MO.ShortName 
                                where SMOCode!=0 
                                group by pos1,MO.ShortName
                                order by pos1";

                // Same shape as q1, but drops prNov=0 cases that have a SANK_MEK value and adds
                // every case with prNov=1.
                var r1 = dbSNapr.Select(@"select Code,Count(*)count,sum(c.Sum) Sum,Payer,pos1
                                        from MO left join Reports on Reports.MOCode=MO.Code join Cases c on c.ReportId=Reports.Id
                                        where State&2=2 and Reports.Year*12+Reports.Month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @"
                                        and ((SANK_MEK is null and prNov=0) or prNov=1)
                                        group by Code,Payer,pos1
                                        order by pos1,Payer,count");
                var r2 = dbSNapr.Select(@"select mocode,podushNorm,kolvo_Astra,kolvo_RGS from SpPodushNorm where Year*12+Month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2));
                // Inner join, unlike q3, so only _Persons rows matching a qualifying case group in
                // the same month are counted.
                var r3 = dbSNapr.Select(@"select a.Payer,a.mocode,count(1) 
                                        from _Persons a 
                                        join (select LastName,FirstName,SecondName,BirthDate,Payer,cases.MOCode,Month,Year,IsMale
                                        FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId join Reports on ReportId=Reports.Id
                                        where year*12+month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @"  and ((SANK_MEK is null and prNov=0) or prNov=1)
                                        group by LastName,FirstName,SecondName,BirthDate,Payer,cases.MOCode,Month,Year,IsMale)as q 
                                        on q.LastName=a.LastName and a.FirstName=q.FirstName and a.SecondName=q.SecondName and a.BirthDate=q.BirthDate and a.Payer = q.Payer
                                        and q.MOCode=a.MOCode and q.Month=a.Month and a.Year=q.Year and a.IsMale=q.IsMale
                                        where a.year*12+a.month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @" 
                                        group by a.Payer,a.mocode");

                // Each row is copied into an eight-slot array though the query returns five
                // columns; only indexes 0 to 4 are read.
                foreach (var g in q1.GroupBy(rc => (int)rc[0], rc => { var obj = new object[8]; rc.GetValues(obj); return obj; }))
                {

                    // The row comes from the query's pos1 column, so an MO with pos1 3 fills row
                    // 8; an MO with no result rows leaves its template row as it was.
                    r = 5 + (int)g.First()[4];
                    // For example, a group holding payer 45 with count 12 and payer 45001 with
                    // count 4 writes 12 to column 8 and 4 to column 2; rows with a payer other
                    // than 0, 45, 45001 or 45002 are written nowhere.
                    range.Cells[r, 11].Value2 = g.Sum(d => (int)d[3] == 0 ? (int)d[1] : 0);

                    range.Cells[r, 8].Value2 = g.Sum(d => (int)d[3] == 45 ? (int)d[1] : 0);

                    range.Cells[r, 10].Value2 = g.Sum(d => (int)d[3] == 45 ? (decimal)d[2] : (decimal)0.00);

                    range.Cells[r, 2].Value2 = g.Sum(d => (int)d[3] == 45001 ? (int)d[1] : 0);

                    range.Cells[r, 5].Value2 = g.Sum(d => (int)d[3] == 45002 ? (int)d[1] : 0);
                }


                // Over a multi-month range the monthly products are added, e.g. norms 10 and 12
                // with kolvo_Astra 100 and 110 give 10*100 + 12*110 = 2320 in column 4.
                foreach (var g in q2.GroupBy(rc => (int)rc[0], rc => { var obj = new object[4]; rc.GetValues(obj); return obj; }))
                {
                    // Unlike the q1 loop, the row is looked up in Current.MO by mocode, so it
                    // relies on that entry existing there.
                    r = 5 + Current.MO[g.Key].Pos1;
                    range.Cells[r, 4].Value2 = g.Sum(d => (decimal)d[1] * (decimal)d[2]);
                    range.Cells[r, 7].Value2 = g.Sum(d => (decimal)d[1] * (decimal)d[3]);
                }


                // Grouped by MO code in column 1; column 0 is the payer and column 2 the count,
                // written to columns 3, 6, 9 and 12 for payers 45001, 45002, 45 and 0.
                foreach (var g in q3.GroupBy(rc => (int)rc[1], rc => { var obj = new object[3]; rc.GetValues(obj); return obj; }))
                {
                    r = 5 + Current.MO[g.Key].Pos1;
                    range.Cells[r, 3].Value2 = g.Sum(d => (int)d[0] == 45001 ? (int)d[2] : 0);
                    range.Cells[r, 6].Value2 = g.Sum(d => (int)d[0] == 45002 ? (int)d[2] : 0);
                    range.Cells[r, 9].Value2 = g.Sum(d => (int)d[0] == 45 ? (int)d[2] : 0);
                    range.Cells[r, 12].Value2 = g.Sum(d => (int)d[0] == 0 ? (int)d[2] : 0);
                }



                // Sheet 2 uses the sheet 1 columns unchanged, filled from the r queries instead of
                // the q queries.
                ws = (Excel.Worksheet)workbook.Worksheets[2];
                range = ws.UsedRange;

                foreach (var g in r1.GroupBy(rc => (int)rc[0], rc => { var obj = new object[8]; rc.GetValues(obj); return obj; }))
                {
                    r = 5 + (int)g.First()[4];
                    range.Cells[r, 11].Value2 = g.Sum(d => (int)d[3] == 0 ? (int)d[1] : 0);

                    range.Cells[r, 8].Value2 = g.Sum(d => (int)d[3] == 45 ? (int)d[1] : 0);

                    range.Cells[r, 10].Value2 = g.Sum(d => (int)d[3] == 45 ? (decimal)d[2] : (decimal)0.00);

                    range.Cells[r, 2].Value2 = g.Sum(d => (int)d[3] == 45001 ? (int)d[1] : 0);

                    range.Cells[r, 5].Value2 = g.Sum(d => (int)d[3] == 45002 ? (int)d[1] : 0);
                }

                foreach (var g in r2.GroupBy(rc => (int)rc[0], rc => { var obj = new object[4]; rc.GetValues(obj); return obj; }))
                {
                    r = 5 + Current.MO[g.Key].Pos1;
                    range.Cells[r, 4].Value2 = g.Sum(d => (decimal)d[1] * (decimal)d[2]);
                    range.Cells[r, 7].Value2 = g.Sum(d => (decimal)d[1] * (decimal)d[3]);
                }

                foreach (var g in r3.GroupBy(rc => (int)rc[1], rc => { var obj = new object[3]; rc.GetValues(obj); return obj; }))
                {
                    r = 5 + Current.MO[g.Key].Pos1;
                    range.Cells[r, 3].Value2 = g.Sum(d => (int)d[0] == 45001 ? (int)d[2] : 0);
                    range.Cells[r, 6].Value2 = g.Sum(d => (int)d[0] == 45002 ? (int)d[2] : 0);
                    range.Cells[r, 9].Value2 = g.Sum(d => (int)d[0] == 45 ? (int)d[2] : 0);
                    range.Cells[r, 12].Value2 = g.Sum(d => (int)d[0] == 0 ? (int)d[2] : 0);
                }

                // Sheet 3 reuses the q queries with a wider layout: q1 values go to columns 15,
                // 12, 14, 2 and 7, and persons counts to 3, 8, 13 and 16.
                ws = (Excel.Worksheet)workbook.Worksheets[3];
                range = ws.UsedRange;

                foreach (var g in q1.GroupBy(rc => (int)rc[0], rc => { var obj = new object[8]; rc.GetValues(obj); return obj; }))
                {
                    r = 5 + (int)g.First()[4];


                    range.Cells[r, 15].Value2 = g.Sum(d => (int)d[3] == 0 ? (int)d[1] : 0);
                    range.Cells[r, 12].Value2 = g.Sum(d => (int)d[3] == 45 ? (int)d[1] : 0);
                    range.Cells[r, 14].Value2 = g.Sum(d => (int)d[3] == 45 ? (decimal)d[2] : (decimal)0.00);
                    range.Cells[r, 2].Value2 = g.Sum(d => (int)d[3] == 45001 ? (int)d[1] : 0);
                    range.Cells[r, 7].Value2 = g.Sum(d => (int)d[3] == 45002 ? (int)d[1] : 0);
                }

                foreach (var g in q2.GroupBy(rc => (int)rc[0], rc => { var obj = new object[4]; rc.GetValues(obj); return obj; }))
                {
                    r = 5 + Current.MO[g.Key].Pos1;
                    // Columns 4 and 9 both get the summed norm, 5 and 10 the summed quantities, 6
                    // and 11 the summed products; with norms 10 and 12 and kolvo_Astra 100 and
                    // 110, column 4 is 22, column 5 is 210 and column 6 is 2320, not 22*210.
                    range.Cells[r, 4].Value2 = g.Sum(d => (decimal)d[1]);
                    range.Cells[r, 5].Value2 = g.Sum(d => (decimal)d[2]);
                    range.Cells[r, 6].Value2 = g.Sum(d => (decimal)d[1] * (decimal)d[2]);
                    range.Cells[r, 9].Value2 = g.Sum(d => (decimal)d[1]);
                    range.Cells[r, 10].Value2 = g.Sum(d => (decimal)d[3]);
                    range.Cells[r, 11].Value2 = g.Sum(d => (decimal)d[1] * (decimal)d[3]);
                }


                foreach (var g in q3.GroupBy(rc => (int)rc[1], rc => { var obj = new object[3]; rc.GetValues(obj); return obj; }))
                {
                    r = 5 + Current.MO[g.Key].Pos1;
                    range.Cells[r, 3].Value2 = g.Sum(d => (int)d[0] == 45001 ? (int)d[2] : 0);
                    range.Cells[r, 8].Value2 = g.Sum(d => (int)d[0] == 45002 ? (int)d[2] : 0);
                    range.Cells[r, 13].Value2 = g.Sum(d => (int)d[0] == 45 ? (int)d[2] : 0);
                    range.Cells[r, 16].Value2 = g.Sum(d => (int)d[0] == 0 ? (int)d[2] : 0);
                }



                // Runs only now, on the same worker; ws still points at sheet 3, so these counts
                // land in its column 21.
                foreach (var rc in dbSNapr.Select(munsSMO))
                {
                    // The MO's pos1, the query's first column.
                    var i = rc.GetInt32(0);
                    // Cells are written through ws, not the used range, on the MO's row 5 + pos1.
                    int q = i + 5;
                    ws.Cells[q, 21].Value2 = rc.GetInt32(2);
                }
            }
            // The filled workbook is shown without being saved or closed, leaving that to the
            // user.
            excel.Visible = true;
        }
    }
}
