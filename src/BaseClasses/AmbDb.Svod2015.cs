/*
 * Builds an Excel summary of ambulance case billing for an inclusive month range. It creates a
 * workbook from a template, writes a title, and runs SQL through one DbWorker. It then writes
 * per-MO figures into four worksheets, finding each MO's row from its pos1 value: pos1+5 on the
 * first three sheets and pos1+2 on the fourth. Sheets 1 and 3 use the unfiltered queries; sheet 2
 * repeats sheet 1's layout, restricted to cases without SANK_MEK or with prNov=1; sheet 4 counts
 * cases by HType and IDRMP. At the end Excel is made visible and the workbook is left open and
 * unsaved.
 */
using System;
using System.Linq;
using System.Data.Common;
using System.Data;
using Ambulance.BaseClasses;
using Dapper;
using Microsoft.Office.Interop.Excel;

namespace Ambulance.BaseClasses
{
    #region AmbDb

    public partial class AmbDb : SqlDbBase
    {
        /// <summary>
        /// m1/y1 and m2/y2 are the first and last month, both inclusive. Every query compares
        /// year*12+month against y*12+m, so March 2015 to February 2016 becomes 24183 to 24194 and
        /// a range crossing a year end stays contiguous. If the end precedes the start, the between
        /// clauses match nothing and the template stays mostly blank.
        /// </summary>
        public void MakeSvod_2015(int m1, int y1, int m2, int y2)
        {
            //запускаем сервер
            Application oXL = new Application();
            //добавляем книгу
            Microsoft.Office.Interop.Excel.Workbook oWB = oXL.Workbooks.Add(Environment.CurrentDirectory + "\\Templates\\свод в т.ч. с МЭК.xls");
            Worksheet oSheet = oWB.Worksheets[1];
            //оформляем
            Range gm = oSheet.UsedRange;
            string dd = @"Предъявлено счетов по скорой медицинской помощи за ";
            // Month names come from the current culture's MMMM format and are lower-cased. A
            // single month ends with " года.", while a range appends "-", the end month and "
            // года" without the period.
            dd += new DateTime(y1, m1, 1).ToString("MMMM yyyy").ToLower();
            if ((m1 != m2) || (y1 != y2)) dd += @"-" + new DateTime(y2, m2, 1).ToString("MMMM yyyy").ToLower() + " года";
            else dd += " года.";

            gm.Cells[1, 1].Value2 = dd;
            //заполняем
            int xr = 5;
            int k = 0;
            // All queries run through this DbWorker, and every sheet is filled inside the using
            // block, so the worker stays alive until the last write; Excel itself outlives it.
            using (var w = new DbWorker(this))
            {
                // Per MO Code, Payer and pos1, returns the number of cases and their total Sum. It
                // takes only reports whose State has bit 2 set and cases with prNov=0, and it
                // checks the period on the report's Year/Month, not on the case's StartDate.
                // Columns come back as Code, count, Sum, Payer, pos1, the indices the loops below
                // read.
                var sm = w.Select(@"select Code,Count(*)count,sum(c.Sum) Sum,Payer,pos1
                                        from MO left join Reports on Reports.MOCode=MO.Code join Cases c on c.ReportId=Reports.Id
                                        where State&2=2 and Reports.Year*12+Reports.Month between " +
                    (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @"
                                        and prNov=0
                                        group by Code,Payer,pos1
                                        order by pos1,Payer,count");
                // Returns per-month rows of podushNorm and the two kolvo values for each mocode.
                // Nothing is aggregated here, so a multi-month range yields several rows per MO,
                // which the loops sum in C#.
                var ls = w.Select(@"select mocode,podushNorm,kolvo_Astra,kolvo_RGS from SpPodushNorm where Year*12+Month between " +
                    (y1 * 12 + m1) + " and " + (y2 * 12 + m2));
                // Counts _Persons rows per Payer and mocode in the period. q is grouped by exactly
                // the join columns, so each _Persons row matches at most one q row and count(1) is
                // not multiplied. Because of the left join, persons without a matching case are
                // still counted.
                var dif = w.Select(@"select a.Payer,a.mocode,count(1) 
                                        from _Persons a 
                                        left join (select LastName,FirstName,SecondName,BirthDate,Payer,cases.MOCode,Month,Year,IsMale
                                        FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId join Reports on ReportId=Reports.Id
                                        where year*12+month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @"  and prNov=0
                                        group by LastName,FirstName,SecondName,BirthDate,Payer,cases.MOCode,Month,Year,IsMale)as q 
                                        on q.LastName=a.LastName and a.FirstName=q.FirstName and a.SecondName=q.SecondName and a.BirthDate=q.BirthDate and a.Payer = q.Payer
                                        and q.MOCode=a.MOCode and q.Month=a.Month and a.Year=q.Year and a.IsMale=q.IsMale
                                        where a.year*12+a.month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @" 
                                        group by a.Payer,a.mocode");
                // Kept as SQL text and passed to w.Select in each loop that uses it, so it runs
                // again on every use. The inner query makes one group per patient, day, SMO and
                // payer, leaving out IDRMP 414, 407, 410 and 409. The outer count(*) gives the
                // number of such patient-days per MO, with the period taken from StartDate.
                var trs = @"select pos1,MO.ShortName,count(*)as count1                         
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

                // Same as sm, but keeps cases with no SANK_MEK and prNov=0 plus every prNov=1
                // case; it feeds sheet 2.
                var Snyatie1 = w.Select(@"select Code,Count(*)count,sum(c.Sum) Sum,Payer,pos1
                                        from MO left join Reports on Reports.MOCode=MO.Code join Cases c on c.ReportId=Reports.Id
                                        where State&2=2 and Reports.Year*12+Reports.Month between " +
                    (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @"
                                        and ((SANK_MEK is null and prNov=0) or prNov=1)
                                        group by Code,Payer,pos1
                                        order by pos1,Payer,count");
                // Same text as ls, so sheet 2 gets the same norm products as sheet 1.
                var Snyatie2 = w.Select(@"select mocode,podushNorm,kolvo_Astra,kolvo_RGS from SpPodushNorm where Year*12+Month between " +
                    (y1 * 12 + m1) + " and " + (y2 * 12 + m2));
                // Same as dif with the MEK filter but with an inner join, so only _Persons rows
                // that have a matching case in the period are counted.
                var Snyatie3 = w.Select(@"select a.Payer,a.mocode,count(1) 
                                        from _Persons a 
                                        join (select LastName,FirstName,SecondName,BirthDate,Payer,cases.MOCode,Month,Year,IsMale
                                        FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId join Reports on ReportId=Reports.Id
                                        where year*12+month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @"  and ((SANK_MEK is null and prNov=0) or prNov=1)
                                        group by LastName,FirstName,SecondName,BirthDate,Payer,cases.MOCode,Month,Year,IsMale)as q 
                                        on q.LastName=a.LastName and a.FirstName=q.FirstName and a.SecondName=q.SecondName and a.BirthDate=q.BirthDate and a.Payer = q.Payer
                                        and q.MOCode=a.MOCode and q.Month=a.Month and a.Year=q.Year and a.IsMale=q.IsMale
                                        where a.year*12+a.month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @" 
                                        group by a.Payer,a.mocode");
                // trs with the MEK filter added; used for sheet 2 column 17 and sheet 4 column 7.
                var Snyatie4 = @"select pos1,MO.ShortName,count(*)as count1                         
                                from MO join
                                (SELECT ShortName,COUNT(1) as kol_na_chel,cast(StartDate as date)as dayV,PatientId,SMOCode,
                                LastName,FirstName,SecondName,BirthDate,PolSN,IsMale,payer
                                FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId join Reports on ReportId=Reports.Id
                                where (IDRMP!=414 and IDRMP!=407 and IDRMP!=410 and IDRMP!=409)
                                and year(StartDate)*12+month(StartDate) between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @" and ((SANK_MEK is null and prNov=0) or prNov=1)
                                group by cases.MOCode,ShortName,SMOCode,PatientId,LastName,FirstName,SecondName,BirthDate,PolSN,cast(StartDate as date),IsMale,Payer
                                ) as lo on lo.ShortName=MO.ShortName 
                                where SMOCode!=0 
                                group by pos1,MO.ShortName
                                order by pos1";
                // The MO left join with isnull gives every MO a row, with 0 where it has no
                // HType=1 cases, so each pos1 row on sheet 4 gets a value.
                var SnyatieExtr = @"SELECT pos1, isnull(extr,0)
                                FROM MO left join
                                (SELECT COUNT(1) as extr,MOCode
                                FROM Cases
                                where HType=1 and SMOCode!=0 and ((SANK_MEK is null and prNov=0) or prNov=1)
                                and year(StartDate)*12+month(StartDate)  between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @"
                                group by MOCode)as cas on cas.MOCode=MO.Code
                                order by pos1";
                // Same shape as SnyatieExtr, for HType=2.
                var SnyatieNeotl = @"SELECT pos1, isnull(neotl,0)
                                FROM MO left join
                                (SELECT COUNT(1) as neotl,MOCode
                                FROM Cases
                                where HType=2 and SMOCode!=0 and ((SANK_MEK is null and prNov=0) or prNov=1)
                                and year(StartDate)*12+month(StartDate)  between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @"
                                group by MOCode)as cas on cas.MOCode=MO.Code
                                order by pos1";
                // Same shape as SnyatieExtr, for HType=3.
                var SnyatieTRASP = @"SELECT pos1, isnull(transpr,0)
                                FROM MO left join
                                (SELECT COUNT(1) as transpr,MOCode
                                FROM Cases
                                where HType=3 and SMOCode!=0 and ((SANK_MEK is null and prNov=0) or prNov=1)
                                and year(StartDate)*12+month(StartDate)  between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @"
                                group by MOCode)as cas on cas.MOCode=MO.Code
                                order by pos1";
                // Counts IDRMP 414, 407, 408, 410 and 409. This list has 408, which trs and
                // Snyatie4 do not leave out.
                var SnyatieUBPRIND = @"SELECT pos1, isnull(bezrez,0)
                                FROM MO left join
                                (SELECT COUNT(1) as bezrez,MOCode
                                FROM Cases
                                where (IDRMP=414 or IDRMP=407 or IDRMP=408 or IDRMP=410 or IDRMP=409) and SMOCode!=0 and ((SANK_MEK is null and prNov=0) or prNov=1)
                                and year(StartDate)*12+month(StartDate)  between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + @"
                                group by MOCode) as cas on MO.Code=cas.MOCode
                                order by pos1";

                // Records are copied into object arrays and grouped by Code, so all payers of one
                // MO fall in one group. The row is 5 plus the pos1 of the first record. Example: a
                // Code at pos1=3 with rows for payer 45001 (count 7) and payer 0 (count 3) gets 7
                // in row 8 column 2, 3 in column 11, and 0 in columns 5, 8 and 10.
                foreach (var ro in sm.GroupBy(rc => (int)rc[0], rc => { object[] os = new object[8]; rc.GetValues(os); return os; }))
                {
                    xr = 5 + (int)ro.First()[4];
                    // Each column sums the rows of one Payer value and yields 0 when there is
                    // none, so every listed column of the MO's row is written.
                    gm.Cells[xr, 11].Value2 = ro.Sum(d => (int)d[3] == 0 ? (int)d[1] : 0);
                    gm.Cells[xr, 8].Value2 = ro.Sum(d => (int)d[3] == 45 ? (int)d[1] : 0);
                    gm.Cells[xr, 10].Value2 = ro.Sum(d => (int)d[3] == 45 ? (decimal)d[2] : 0.00m);
                    gm.Cells[xr, 2].Value2 = ro.Sum(d => (int)d[3] == 45001 ? (int)d[1] : 0);
                    gm.Cells[xr, 5].Value2 = ro.Sum(d => (int)d[3] == 45002 ? (int)d[1] : 0);
                }
                // SpPodushNorm carries no pos1, so the row is found through Current.MO by mocode.
                foreach (var ro in ls.GroupBy(rc => (int)rc[0], rc => { object[] os = new object[4]; rc.GetValues(os); return os; }))
                {
                    xr = 5 + Current.MO[ro.Key].Pos1;
                    // Each month contributes podushNorm times its kolvo. Two months with norm 100
                    // and kolvo_Astra 10 and 12 give 2200 in column 4.
                    gm.Cells[xr, 4].Value2 = ro.Sum(d => (decimal)d[1] * (decimal)d[2]);
                    gm.Cells[xr, 7].Value2 = ro.Sum(d => (decimal)d[1] * (decimal)d[3]);
                }
                // Grouped by mocode at index 1; Payer is index 0 and the person count is index 2.
                foreach (var ro in dif.GroupBy(rc => (int)rc[1], rc => { object[] os = new object[3]; rc.GetValues(os); return os; }))
                {
                    xr = 5 + Current.MO[ro.Key].Pos1;
                    gm.Cells[xr, 3].Value2 = ro.Sum(d => (int)d[0] == 45001 ? (int)d[2] : 0);
                    gm.Cells[xr, 6].Value2 = ro.Sum(d => (int)d[0] == 45002 ? (int)d[2] : 0);
                    gm.Cells[xr, 9].Value2 = ro.Sum(d => (int)d[0] == 45 ? (int)d[2] : 0);
                    gm.Cells[xr, 12].Value2 = ro.Sum(d => (int)d[0] == 0 ? (int)d[2] : 0);
                }
                // This block writes through oSheet.Cells with row pos1+5, the MO's row used above.
                foreach (var ro in w.Select(trs))
                {
                    k = ro.GetInt32(0);
                    xr = k + 5;
                    // Assigns the integer directly to the cell instead of through Value2; column
                    // 17 gets the patient-day count.
                    oSheet.Cells[xr, 17] = ro.GetInt32(2);
                }

                // gm must be reset here because it still points at sheet 1's UsedRange; sheet 2
                // then repeats sheet 1's columns using the Snyatie results.
                oSheet = oWB.Worksheets[2];
                gm = oSheet.UsedRange;
                foreach (var ro in Snyatie1.GroupBy(rc => (int)rc[0], rc => { object[] os = new object[8]; rc.GetValues(os); return os; }))
                {
                    xr = 5 + (int)ro.First()[4];
                    gm.Cells[xr, 11].Value2 = ro.Sum(d => (int)d[3] == 0 ? (int)d[1] : 0);
                    gm.Cells[xr, 8].Value2 = ro.Sum(d => (int)d[3] == 45 ? (int)d[1] : 0);
                    gm.Cells[xr, 10].Value2 = ro.Sum(d => (int)d[3] == 45 ? (decimal)d[2] : 0.00m);
                    gm.Cells[xr, 2].Value2 = ro.Sum(d => (int)d[3] == 45001 ? (int)d[1] : 0);
                    gm.Cells[xr, 5].Value2 = ro.Sum(d => (int)d[3] == 45002 ? (int)d[1] : 0);
                }
                foreach (var ro in Snyatie2.GroupBy(rc => (int)rc[0], rc => { object[] os = new object[4]; rc.GetValues(os); return os; }))
                {
                    xr = 5 + Current.MO[ro.Key].Pos1;
                    gm.Cells[xr, 4].Value2 = ro.Sum(d => (decimal)d[1] * (decimal)d[2]);
                    gm.Cells[xr, 7].Value2 = ro.Sum(d => (decimal)d[1] * (decimal)d[3]);
                }
                foreach (var ro in Snyatie3.GroupBy(rc => (int)rc[1], rc => { object[] os = new object[3]; rc.GetValues(os); return os; }))
                {
                    xr = 5 + Current.MO[ro.Key].Pos1;
                    gm.Cells[xr, 3].Value2 = ro.Sum(d => (int)d[0] == 45001 ? (int)d[2] : 0);
                    gm.Cells[xr, 6].Value2 = ro.Sum(d => (int)d[0] == 45002 ? (int)d[2] : 0);
                    gm.Cells[xr, 9].Value2 = ro.Sum(d => (int)d[0] == 45 ? (int)d[2] : 0);
                    gm.Cells[xr, 12].Value2 = ro.Sum(d => (int)d[0] == 0 ? (int)d[2] : 0);
                }
                foreach (var ro in w.Select(Snyatie4))
                {
                    k = ro.GetInt32(0);
                    xr = k + 5;
                    oSheet.Cells[xr, 17] = ro.GetInt32(2);
                }

                // Sheet 3 enumerates the unfiltered sm, ls and dif results again in a wider
                // layout. The payer counts move right to make room for separate norm and kolvo
                // columns.
                oSheet = oWB.Worksheets[3];
                gm = oSheet.UsedRange;
                foreach (var ro in sm.GroupBy(rc => (int)rc[0], rc => { object[] os = new object[8]; rc.GetValues(os); return os; }))
                {
                    xr = 5 + (int)ro.First()[4];
                    gm.Cells[xr, 15].Value2 = ro.Sum(d => (int)d[3] == 0 ? (int)d[1] : 0);
                    gm.Cells[xr, 12].Value2 = ro.Sum(d => (int)d[3] == 45 ? (int)d[1] : 0);
                    gm.Cells[xr, 14].Value2 = ro.Sum(d => (int)d[3] == 45 ? (decimal)d[2] : 0.00m);
                    gm.Cells[xr, 2].Value2 = ro.Sum(d => (int)d[3] == 45001 ? (int)d[1] : 0);
                    gm.Cells[xr, 7].Value2 = ro.Sum(d => (int)d[3] == 45002 ? (int)d[1] : 0);
                }
                foreach (var ro in ls.GroupBy(rc => (int)rc[0], rc => { object[] os = new object[4]; rc.GetValues(os); return os; }))
                {
                    xr = 5 + Current.MO[ro.Key].Pos1;
                    // Besides the products, the raw sums are written: columns 4 and 9 both get the
                    // summed podushNorm, so two months with norms 100 and 110 give 210. Columns 5
                    // and 10 get the kolvo sums, and columns 6 and 11 the products.
                    gm.Cells[xr, 4].Value2 = ro.Sum(d => (decimal)d[1]);
                    gm.Cells[xr, 5].Value2 = ro.Sum(d => (decimal)d[2]);
                    gm.Cells[xr, 6].Value2 = ro.Sum(d => (decimal)d[1] * (decimal)d[2]);
                    gm.Cells[xr, 9].Value2 = ro.Sum(d => (decimal)d[1]);
                    gm.Cells[xr, 10].Value2 = ro.Sum(d => (decimal)d[3]);
                    gm.Cells[xr, 11].Value2 = ro.Sum(d => (decimal)d[1] * (decimal)d[3]);
                }
                foreach (var ro in dif.GroupBy(rc => (int)rc[1], rc => { object[] os = new object[3]; rc.GetValues(os); return os; }))
                {
                    xr = 5 + Current.MO[ro.Key].Pos1;
                    gm.Cells[xr, 3].Value2 = ro.Sum(d => (int)d[0] == 45001 ? (int)d[2] : 0);
                    gm.Cells[xr, 8].Value2 = ro.Sum(d => (int)d[0] == 45002 ? (int)d[2] : 0);
                    gm.Cells[xr, 13].Value2 = ro.Sum(d => (int)d[0] == 45 ? (int)d[2] : 0);
                    gm.Cells[xr, 16].Value2 = ro.Sum(d => (int)d[0] == 0 ? (int)d[2] : 0);
                }
                // trs is run again here, and its patient-day counts land in column 21.
                foreach (var ro in w.Select(trs))
                {
                    k = ro.GetInt32(0);
                    xr = k + 5;
                    oSheet.Cells[xr, 21] = ro.GetInt32(2);
                }

                // Rows on sheet 4 are pos1+2, three rows above where the same MO sits on the first
                // three sheets.
                oSheet = oWB.Worksheets[4];
                gm = oSheet.UsedRange;
                foreach (var ro in w.Select(SnyatieExtr))
                {
                    k = ro.GetInt32(0);
                    xr = k + 2;
                    // Column 3 gets the HType=1 count; MOs with none get 0 from isnull.
                    oSheet.Cells[xr, 3] = ro.GetInt32(1);

                }
                foreach (var ro in w.Select(SnyatieNeotl))
                {
                    k = ro.GetInt32(0);
                    xr = k + 2;
                    // Column 4 gets the HType=2 count.
                    oSheet.Cells[xr, 4] = ro.GetInt32(1);
                }
                foreach (var ro in w.Select(SnyatieTRASP))
                {
                    k = ro.GetInt32(0);
                    xr = k + 2;
                    // Column 5 gets the HType=3 count.
                    oSheet.Cells[xr, 5] = ro.GetInt32(1);
                }
                foreach (var ro in w.Select(SnyatieUBPRIND))
                {
                    k = ro.GetInt32(0);
                    xr = k + 2;
                    // Column 6 gets the count of the listed IDRMP codes.
                    oSheet.Cells[xr, 6] = ro.GetInt32(1);
                }
                foreach (var ro in w.Select(Snyatie4))
                {
                    k = ro.GetInt32(0);
                    xr = k + 2;
                    // Column 7 gets Snyatie4's patient-day count, read from index 2 because index
                    // 1 is ShortName.
                    oSheet.Cells[xr, 7] = ro.GetInt32(2);
                }
            }
            //делаем доступным
            oXL.Visible = true;
        }
    }

    #endregion
}
