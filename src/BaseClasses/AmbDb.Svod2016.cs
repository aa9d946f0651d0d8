/*
 * Builds a multi-sheet Excel workbook from a template for a span of months and fills its cells
 * with SQL aggregates over case and person data. MakeSvod_2016 opens Excel through Office Interop
 * and writes a title. Inside one DbWorker it then normalizes two Cases columns and runs a series
 * of grouped queries. Sheets 1 and 3 take the prNov=0 queries, sheet 2 the variants that add the
 * SANK_MEK condition, and sheet 4 per-MO counts by HType and IDRMP. Each MO's pos1 value serves as
 * its row offset on every sheet, and the finished workbook is shown to the user, not saved.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using Microsoft.Office.Interop.Excel;

namespace Ambulance.BaseClasses
{
    public partial class AmbDb : SqlDbBase
    {
        /// <summary>
        /// The period runs from month m1 of year y1 to month m2 of year y2, both inclusive. Every
        /// query compares year*12+month with y1*12+m1 and y2*12+m2, so January to March 2016
        /// becomes the range 24193 to 24195. Months are 1-based, and new DateTime throws if either
        /// month is outside 1 to 12. A start later than the end makes every BETWEEN match nothing.
        /// </summary>
        public void MakeSvod_2016(int m1,int y1,int m2,int y2)
        {
            Application exApp = new Application();
            // Workbooks.Add with a file path creates a new unsaved workbook based on the template,
            // so the template file itself is not written. The path is resolved from the process's
            // current directory, not from the executable's folder.
            Workbook exBook = exApp.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\свод в т.ч. с МЭК 2016.xls");
            Worksheet exSheet = (Worksheet)exBook.Worksheets[1];
            // UsedRange.Cells counts from the top-left cell of the used range, so the row and
            // column numbers below equal sheet coordinates only when that range starts at A1.
            var range = exSheet.UsedRange;
            var header = "Предъявлено счетов по скорой медицинской помощи за ";
            // The month name and year come from the current culture's "MMMM yyyy" format and are
            // lowercased before being appended to the header.
            var s = header + new DateTime(y1, m1, 1).ToString("MMMM yyyy").ToLower();
            // A span of months gets the header, the start month, a hyphen, the end month and a
            // suffix without a final period. A single month gets the suffix with a period.
            if (m1 != m2 || y1 != y2)
                s = s + "-" + new DateTime(y2, m2, 1).ToString("MMMM yyyy").ToLower() + " года";
            else
                s += " года.";
            range.Cells[1, 1].Value2 = s;
            // The tariff text is taken for the start month only, even when the period covers
            // several months.
            range.Cells[27, 1].Value2 = TarifCalculator.GetTarifCalculator(y1,m1).ToString();
            // rharder is reassigned in every loop to the row being written, and i holds the pos1
            // of the current sheet-4 record.
            var rharder = 5;
            var i = 0;
            // All queries below run through this one DbWorker, which is disposed at the end of the
            // block, before Excel is made visible.
            using (DbWorker db = new DbWorker(this))
            {
                var cmd = db.CreateCommand();
                // Filling a null InputDate from StartDate and a null prNov with 0 permanently
                // changes Cases on every run. The prNov step matters for the filters below: a NULL
                // prNov satisfies neither prNov=0 nor prNov=1, so such cases would drop out of
                // every query.
                cmd.CommandText = string.Format(@"update Cases set InputDate=StartDate where InputDate is null;
                                        update Cases set prNov=0 where prNov is null");
                cmd.ExecuteNonQuery();
                // The filter starts with "and" so it can be spliced after an existing condition.
                // Inside "(SANK_MEK is null " + filter + ")" it yields "(SANK_MEK is null and
                // prNov=0)".
                var filter = "and prNov=0";
                // For each MO code, payer and pos1, returns the number of cases and their total
                // Sum. Only reports whose State has bit 2 set and whose report month lies in the
                // period count, and only cases with prNov=0. Columns are 0 Code, 1 count, 2 Sum, 3
                // Payer, 4 pos1. Because Cases is inner-joined, an MO without matching cases
                // returns no rows, and its cells keep their template content.
                var qonreports =
                    @"select Code,Count(*)count,sum(c.Sum) Sum,Payer,pos1
                                        from MO left join Reports on Reports.MOCode=MO.Code join Cases c on c.ReportId=Reports.Id
                                        where State&2=2 and Reports.Year*12+Reports.Month between " + (y1 * 12 + m1) +
                    @" and " + (y2 * 12 + m2) + @"
                                        " + filter + @"
                                        group by Code,Payer,pos1
                                        order by pos1,Payer,count";

                // Columns are 0 mocode, 1 podushNorm, 2 kolvo_Astra, 3 kolvo_RGS. There is one row
                // per MO and month in the period, so a multi-month span yields several rows per
                // MO, which are summed below.
                var qpoduthn = @"select mocode,podushNorm,kolvo_Astra,kolvo_RGS from SpPodushNorm where Year*12+Month between " +
                    (y1 * 12 + m1) + @" and " + (y2 * 12 + m2);

                // Counts _Persons rows per payer and MO for months in the period, with columns 0
                // Payer, 1 mocode, 2 count. The left join to the grouped cases keeps every
                // _Persons row in range, whether or not it matches.
                var qpoduth =
                    @"select a.Payer,a.mocode,count(1) 
                                             from _Persons a 
                                             left join (select LastName,FirstName,SecondName,BirthDate,Payer,cases.MOCode,Month,Year,IsMale
                                             FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId join Reports on ReportId=Reports.Id
                                             where year*12+month between " + (y1 * 12 + m1) + @" and " + (y2 * 12 + m2) +
                    @"  " + filter +
                    @"
                                             group by LastName,FirstName,SecondName,BirthDate,Payer,cases.MOCode,Month,Year,IsMale)as q 
                                             on q.LastName=a.LastName and a.FirstName=q.FirstName and a.SecondName=q.SecondName and a.BirthDate=q.BirthDate and a.Payer = q.Payer
                                             and q.MOCode=a.MOCode and q.Month=a.Month and a.Year=q.Year and a.IsMale=q.IsMale
                                             where a.year*12+a.month between " + (y1 * 12 + m1) + @" and " + (y2 * 12 + m2) +
                    @" 
                                             group by a.Payer,a.mocode";

                // Same shape as qonreports, but a case qualifies either when it has no SANK_MEK
                // and prNov=0, or when prNov=1 regardless of SANK_MEK.
                var qonreports1 =
                    @"select Code,Count(*)count,sum(c.Sum) Sum,Payer,pos1
                                        from MO left join Reports on Reports.MOCode=MO.Code join Cases c on c.ReportId=Reports.Id
                                        where State&2=2 and Reports.Year*12+Reports.Month between " + (y1 * 12 + m1) +
                    @" and " + (y2 * 12 + m2) + @"
                                        and ((SANK_MEK is null " + filter + @") or prNov=1)
                                        group by Code,Payer,pos1
                                        order by pos1,Payer,count";

                // The text is identical to qpoduthn, and sheet 2 reads its own copy.
                var qpoduthn1 = @"select mocode,podushNorm,kolvo_Astra,kolvo_RGS from SpPodushNorm where Year*12+Month between " +
                    (y1 * 12 + m1) + @" and " + (y2 * 12 + m2);

                // Unlike qpoduth this is an inner join, so only _Persons rows with a qualifying
                // case in the same month, MO and payer are counted, and a.Payer>0 drops payer 0.
                // The subquery is grouped on exactly the join columns, so each _Persons row
                // matches at most once.
                var qpoduth1 =
                    @"select a.Payer,a.mocode,count(1) 
                                             from _Persons a 
                                             join (select LastName,FirstName,SecondName,BirthDate,Payer,cases.MOCode,Month,Year,IsMale
                                             FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId join Reports on ReportId=Reports.Id
                                             where year*12+month between " + (y1 * 12 + m1) + @" and " + (y2 * 12 + m2) +
                    @"  and ((SANK_MEK is null " + filter +
                    @") or prNov=1)
                                             group by LastName,FirstName,SecondName,BirthDate,Payer,cases.MOCode,Month,Year,IsMale)as q 
                                             on q.LastName=a.LastName and a.FirstName=q.FirstName and a.SecondName=q.SecondName and a.BirthDate=q.BirthDate and a.Payer = q.Payer
                                             and q.MOCode=a.MOCode and q.Month=a.Month and a.Year=q.Year and a.IsMale=q.IsMale
                                             where a.year*12+a.month between " + (y1 * 12 + m1) + @" and " + (y2 * 12 + m2) +
                    @" and a.Payer>0
                                             group by a.Payer,a.mocode";

                // These counts use the case's StartDate month, not the report month, and only
                // cases with SMOCode!=0 that meet the SANK_MEK condition. MO is the left side and
                // isnull turns a missing count into 0, so every MO gets a row, ordered by pos1,
                // with columns 0 pos1 and 1 count. bresp, neotl and transpr differ only in HType
                // 1, 2 or 3.
                var bresp =
                    @"SELECT pos1, isnull(extr,0)
                                FROM MO left join
                                (SELECT COUNT(1) as extr,MOCode
                                FROM Cases
                                where HType=1 and SMOCode!=0 and ((SANK_MEK is null " + filter +
                    @") or prNov=1)
                                and year(StartDate)*12+month(StartDate)  between " + (y1 * 12 + m1) + @" and " +
                    (y2 * 12 + m2) + @"
                                group by MOCode)as cas on cas.MOCode=MO.Code
                                order by pos1";

                var neotl =
                    @"SELECT pos1, isnull(neotl,0)
                                FROM MO left join
                                (SELECT COUNT(1) as neotl,MOCode
                                FROM Cases
                                where HType=2 and SMOCode!=0 and ((SANK_MEK is null " + filter +
                    @") or prNov=1)
                                and year(StartDate)*12+month(StartDate)  between " + (y1 * 12 + m1) + @" and " +
                    (y2 * 12 + m2) + @"
                                group by MOCode)as cas on cas.MOCode=MO.Code
                                order by pos1";

                var transpr =
                    @"SELECT pos1, isnull(transpr,0)
                                FROM MO left join
                                (SELECT COUNT(1) as transpr,MOCode
                                FROM Cases
                                where HType=3 and SMOCode!=0 and ((SANK_MEK is null " + filter +
                    @") or prNov=1)
                                and year(StartDate)*12+month(StartDate)  between " + (y1 * 12 + m1) + @" and " +
                    (y2 * 12 + m2) + @"
                                group by MOCode)as cas on cas.MOCode=MO.Code
                                order by pos1";
                // Same layout as the HType counts, but it selects cases whose IDRMP is one of the
                // five listed codes.
                var bezrez =
                    @"SELECT pos1, isnull(bezrez,0)
                                FROM MO left join
                                (SELECT COUNT(1) as bezrez,MOCode
                                FROM Cases
                                where (IDRMP=414 or IDRMP=407 or IDRMP=408 or IDRMP=410 or IDRMP=409) and SMOCode!=0 and ((SANK_MEK is null " +
                    filter + @") or prNov=1)
                                and year(StartDate)*12+month(StartDate)  between " + (y1 * 12 + m1) + @" and " +
                    (y2 * 12 + m2) + @"
                                group by MOCode) as cas on MO.Code=cas.MOCode
                                order by pos1";
                // Sheet 1 places an MO at row startrow+pos1, so pos1 3 goes to row 9. Sheets 2 and
                // 3 use 5+pos1, which puts the same MO on row 8.
                var startrow = 6;
                // Records are grouped by MO code (index 0), and the element selector copies each
                // record's values into an object array.
                foreach (var group in db.Select(qonreports).Cast<IDataRecord>().GroupBy(rc => (int)rc[0], rc =>
                 {
                     // GetValues fills only as many slots as the record has columns. With five
                     // columns, slots 5 to 7 stay null and only indices 0 to 4 are read.
                     object[] os = new object[8];
                     rc.GetValues(os);
                     return os;
                 }))
                {
                    // In this loop the row comes from the pos1 in the query's own rows, while the
                    // later loops look pos1 up in Current.MO by code.
                    rharder = startrow + (int) group.First()[4];
                    // Each cell sums one payer's rows within the MO group. Payer 0 count goes to
                    // column 14, payer 45 count and Sum to columns 10 and 13, and the payer 45001
                    // and 45002 counts to columns 2 and 6. The casts unbox, so count must arrive
                    // as int and Sum as decimal, or an InvalidCastException is thrown.
                    range.Cells[rharder, 14].Value2 = group.Sum(d => (int) d[3] == 0 ? (int) d[1] : 0);
                    range.Cells[rharder, 10].Value2 = group.Sum(d => (int) d[3] == 45 ? (int) d[1] : 0);
                    range.Cells[rharder, 13].Value2 =
                        group.Sum(d => (int) d[3] == 45 ? (decimal) d[2] : 0.00M);
                    range.Cells[rharder, 2].Value2  = group.Sum(d => (int) d[3] == 45001 ? (int) d[1] : 0);
                    range.Cells[rharder, 6].Value2  = group.Sum(d => (int) d[3] == 45002 ? (int) d[1] : 0);
                }
                foreach (var group in db.Select(qpoduthn).Cast<IDataRecord>().GroupBy(rc => (int) rc[0], rc =>
                {
                    object[] os = new object[4];
                    rc.GetValues(os);
                    return os;
                }))
                {
                    rharder = startrow + Current.MO[group.Key].Pos1;
                    // Column 5 gets the sum over months of podushNorm times kolvo_Astra, and
                    // column 9 the same with kolvo_RGS. With two months, norms 10 and 12 and
                    // counts 100 and 90, that is 10*100+12*90 = 2080. All three values must be
                    // stored as decimal for the unboxing casts to succeed.
                    range.Cells[rharder, 5].Value2 = group.Sum(d => (decimal) d[1] * (decimal) d[2]);
                    range.Cells[rharder, 9].Value2 = group.Sum(d => (decimal) d[1] * (decimal) d[3]);
                }
                // qonreports is run again, and the same per-payer case counts are written a second
                // time into columns 3, 7, 11 and 15.
                foreach (var group in db.Select(qonreports).Cast<IDataRecord>().GroupBy(rc => (int) rc[0], rc =>
                {
                    object[] os = new object[8];
                    rc.GetValues(os);
                    return os;
                }))
                {
                    rharder = startrow + Current.MO[group.Key].Pos1;
                    range.Cells[rharder, 3].Value2 = group.Sum(d => (int) d[3] == 45001 ? (int) d[1] : 0);
                    range.Cells[rharder, 7].Value2 = group.Sum(d => (int) d[3] == 45002 ? (int) d[1] : 0);
                    range.Cells[rharder, 11].Value2 = group.Sum(d => (int) d[3] == 45 ? (int) d[1] : 0);
                    range.Cells[rharder, 15].Value2 = group.Sum(d => (int) d[3] == 0 ? (int) d[1] : 0);
                }
                // Records are grouped by mocode (index 1). Person counts for payers 45001, 45002,
                // 45 and 0 go to columns 4, 8, 12 and 16.
                foreach (var group in db.Select(qpoduth).Cast<IDataRecord>().GroupBy(rc => (int) rc[1], rc =>
                {
                    object[] os = new object[3];
                    rc.GetValues(os);
                    return os;
                }))
                {
                    rharder = startrow + Current.MO[group.Key].Pos1;
                    range.Cells[rharder, 4].Value2 = group.Sum(d => (int) d[0] == 45001 ? (int) d[2] : 0);
                    range.Cells[rharder, 8].Value2 = group.Sum(d => (int) d[0] == 45002 ? (int) d[2] : 0);
                    range.Cells[rharder, 12].Value2 = group.Sum(d => (int) d[0] == 45 ? (int) d[2] : 0);
                    range.Cells[rharder, 16].Value2 = group.Sum(d => (int) d[0] == 0 ? (int) d[2] : 0);
                }
                // Switching to sheet 2 also resets range to that sheet's used range, which every
                // later range.Cells write depends on.
                exSheet = (Worksheet)exBook.Worksheets[2];
                range = exSheet.UsedRange;
                // Sheet 2 repeats the sheet-1 column layout but uses the SANK_MEK-filtered queries
                // and rows at 5+pos1.
                foreach (var group in db.Select(qonreports1).Cast<IDataRecord>().GroupBy(rc => (int)rc[0], rc =>
                {
                    object[] os = new object[8];
                    rc.GetValues(os);
                    return os;
                }))
                {
                    rharder = 5 + (int)group.First()[4];
                    range.Cells[rharder, 14].Value2 = group.Sum(d => (int)d[3] == 0 ? (int)d[1] : 0);
                    range.Cells[rharder, 10].Value2 = group.Sum(d => (int)d[3] == 45 ? (int)d[1] : 0);
                    range.Cells[rharder, 13].Value2 = group.Sum(d => (int)d[3] == 45 ? (decimal)d[2] : 0.00M);
                    range.Cells[rharder, 2].Value2 = group.Sum(d => (int)d[3] == 45001 ? (int)d[1] : 0);
                    range.Cells[rharder, 6].Value2 = group.Sum(d => (int)d[3] == 45002 ? (int)d[1] : 0);
                }

                foreach (var group in db.Select(qpoduthn1).Cast<IDataRecord>().GroupBy(rc => (int)rc[0], rc =>
                {
                    object[] os = new object[4];
                    rc.GetValues(os);
                    return os;
                }))
                {
                    rharder = 5 + Current.MO[group.Key].Pos1;
                    range.Cells[rharder, 5].Value2 = group.Sum(d => (decimal)d[1] * (decimal)d[2]);
                    range.Cells[rharder, 9].Value2 = group.Sum(d => (decimal)d[1] * (decimal)d[3]);
                }
                foreach (var group in db.Select(qonreports1).Cast<IDataRecord>().GroupBy(rc => (int)rc[0], rc =>
                {
                    object[] os = new object[8];
                    rc.GetValues(os);
                    return os;
                }))
                {
                    rharder = 5 + Current.MO[group.Key].Pos1;
                    range.Cells[rharder, 3].Value2 = group.Sum(d => (int)d[3] == 45001 ? (int)d[1] : 0);
                    range.Cells[rharder, 7].Value2 = group.Sum(d => (int)d[3] == 45002 ? (int)d[1] : 0);
                    range.Cells[rharder, 11].Value2 = group.Sum(d => (int)d[3] == 45 ? (int)d[1] : 0);
                    range.Cells[rharder, 15].Value2 = group.Sum(d => (int)d[3] == 0 ? (int)d[1] : 0);
                }
                // Columns 4, 8 and 12 take their counts from qpoduth1, and column 16 is filled by
                // the next loop.
                foreach (var group in db.Select(qpoduth1).Cast<IDataRecord>().GroupBy(rc => (int)rc[1], rc =>
                {
                    object[] os = new object[3];
                    rc.GetValues(os);
                    return os;
                }))
                {
                    rharder = 5 + Current.MO[group.Key].Pos1;
                    range.Cells[rharder, 4].Value2 = group.Sum(d => (int)d[0] == 45001 ? (int)d[2] : 0);
                    range.Cells[rharder, 8].Value2 = group.Sum(d => (int)d[0] == 45002 ? (int)d[2] : 0);
                    range.Cells[rharder, 12].Value2 = group.Sum(d => (int)d[0] == 45 ? (int)d[2] : 0);
                }
                // qpoduth1 excludes payer 0 through a.Payer>0, so the payer-0 person count for
                // column 16 comes from the unfiltered qpoduth.
                foreach (var group in db.Select(qpoduth).Cast<IDataRecord>().GroupBy(rc => (int)rc[1], rc =>
                {
                    object[] os = new object[3];
                    rc.GetValues(os);
                    return os;
                }))
                {
                    rharder = 5 + Current.MO[group.Key].Pos1;
                    range.Cells[rharder, 16].Value2 = group.Sum(d => (int)d[0] == 0 ? (int)d[2] : 0);
                }
                // Sheet 3 uses the prNov=0 queries again, with the payer columns shifted to make
                // room for separate norm and count columns.
                exSheet = (Worksheet)exBook.Worksheets[3];
                range = exSheet.UsedRange;
                foreach (var group in db.Select(qonreports).Cast<IDataRecord>().GroupBy(rc => (int)rc[0], rc =>
                {
                    object[] os = new object[8];
                    rc.GetValues(os);
                    return os;
                }))
                {
                    rharder = 5 + (int)group.First()[4];
                    range.Cells[rharder, 15].Value2 = group.Sum(d => (int)d[3] == 0 ? (int)d[1] : 0);
                    range.Cells[rharder, 12].Value2 = group.Sum(d => (int)d[3] == 45 ? (int)d[1] : 0);
                    range.Cells[rharder, 14].Value2 = group.Sum(d => (int)d[3] == 45 ? (decimal)d[2] : 0.00M);
                    range.Cells[rharder, 2].Value2 = group.Sum(d => (int)d[3] == 45001 ? (int)d[1] : 0);
                    range.Cells[rharder, 7].Value2 = group.Sum(d => (int)d[3] == 45002 ? (int)d[1] : 0);
                }
                foreach (var group in db.Select(qpoduthn).Cast<IDataRecord>().GroupBy(rc => (int)rc[0], rc =>
                {
                    object[] os = new object[4];
                    rc.GetValues(os);
                    return os;
                }))
                {
                    rharder = 5 + Current.MO[group.Key].Pos1;
                    // The norm and each count are written both separately and as a product. With a
                    // multi-month period, columns 4 and 9 hold the sum of the monthly norms and
                    // column 6 the sum of the monthly products, not norm times total count.
                    range.Cells[rharder, 4].Value2 = group.Sum(d => (decimal)d[1]);
                    range.Cells[rharder, 5].Value2 = group.Sum(d => (decimal)d[2]);
                    range.Cells[rharder, 6].Value2 = group.Sum(d => (decimal)d[1] * (decimal)d[2]);
                    range.Cells[rharder, 9].Value2 = group.Sum(d => (decimal)d[1]);
                    range.Cells[rharder, 10].Value2 = group.Sum(d => (decimal)d[3]);
                    range.Cells[rharder, 11].Value2 = group.Sum(d => (decimal)d[1] * (decimal)d[3]);
                }
                // The second-pass counts for sheet 3 go to columns 3, 8, 13 and 16.
                foreach (var group in db.Select(qonreports).Cast<IDataRecord>().GroupBy(rc => (int)rc[0], rc =>
                {
                    object[] os = new object[8];
                    rc.GetValues(os);
                    return os;
                }))
                {
                    rharder = 5 + Current.MO[group.Key].Pos1;
                    range.Cells[rharder, 3].Value2 = group.Sum(d => (int)d[3] == 45001 ? (int)d[1] : 0);
                    range.Cells[rharder, 8].Value2 = group.Sum(d => (int)d[3] == 45002 ? (int)d[1] : 0);
                    range.Cells[rharder, 13].Value2 = group.Sum(d => (int)d[3] == 45 ? (int)d[1] : 0);
                    range.Cells[rharder, 16].Value2 = group.Sum(d => (int)d[3] == 0 ? (int)d[1] : 0);
                }

                // Sheet 4 writes through exSheet.Cells, which counts from A1 regardless of where
                // the used range starts.
                exSheet = (Worksheet)exBook.Worksheets[4];
                range = exSheet.UsedRange;
                foreach (var data in db.Select(bresp))
                {
                    i = data.GetInt32(0);
                    // Sheet-4 rows are pos1+2, so pos1 3 lands on row 5. GetInt32 needs both
                    // columns to be int, which COUNT and isnull over it return.
                    var row = i + 2;
                    // Columns 3 to 6 receive the HType 1, 2 and 3 counts and the IDRMP count, in
                    // that order, one loop per query.
                    exSheet.Cells[row, 3] = data.GetInt32(1);
                }
                foreach (var data in db.Select(neotl))
                {
                    i = data.GetInt32(0);
                    var row = i + 2;
                    exSheet.Cells[row, 4] = data.GetInt32(1);
                }
                foreach (var data in db.Select(transpr))
                {
                    i = data.GetInt32(0);
                    var row = i + 2;
                    exSheet.Cells[row, 5] = data.GetInt32(1);
                }
                foreach (var data in db.Select(bezrez))
                {
                    i = data.GetInt32(0);
                    var row = i + 2;
                    exSheet.Cells[row, 6] = data.GetInt32(1);
                }
            }
            // The workbook is left open and visible for the user, and nothing here saves or closes
            // it or quits Excel.
            exApp.Visible = true;
        }
    }
}
