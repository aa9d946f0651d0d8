/*
 * Builds a statistics report in Excel from case data in SQL Server. Each method opens a template
 * workbook through Office interop, writes a period title, then runs grouped queries and writes one
 * sheet row per organisation code. Rows are found by scanning a fixed code table and adding 11 to
 * the matched offset. For each sheet, a first query fills visit counts and sums and keeps them in
 * arrays indexed by row. A second query adds per-capita amounts to those sums and splits the total
 * by age-group share of visits, so it must follow the first, and a third writes patient-day
 * counts.
 */
using System;
using System.Linq;
using System.Data;
using Dapper;
using System.Data.SqlClient;
using System.Windows;
using Microsoft.Office.Interop.Excel;
using System.Data.Common;
using NPOI.HSSF.UserModel;
using SocialExplorer.IO.FastDBF;


namespace Ambulance.BaseClasses
{
    public partial class AmbDb : SqlDbBase
    {
        
#region Форма статистического отчета Том1  2015

        /// <summary>
        /// Fills a copy of the statistics template for months m1/y1 through m2/y2. Sheet 1 holds
        /// cases with prNov=0. Sheet 2 holds the broader "vo" set. The workbook is shown to the
        /// user and not saved. When mocode is non-zero, every query is filtered to that code, so
        /// each sheet gets at most one row, for it.
        /// </summary>
        public void MakeStatFormTF_2015(int m1, int y1, int m2, int y2, int mocode = 0)
        {

            // Starts a new Excel instance. Workbooks.Add with a path creates an unsaved workbook
            // based on that template. The path is built from the process's current directory, not
            // the executable's folder, so the Templates folder must be found relative to wherever
            // the program is run from.
            var excel = new Microsoft.Office.Interop.Excel.Application();
            var wb = excel.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\стат в т.ч. с МЭК.xls");

            // Worksheets is 1-based in Excel interop, so index 1 is the first sheet of the
            // template.
            Microsoft.Office.Interop.Excel.Worksheet sheet = (dynamic)wb.Worksheets[1];
            // Pairs an organisation code with a row offset, and the sheet row is offset + 11, so
            // offsets 0 to 53 map to rows 11 to 64. Lookups scan from the start, so entry order
            // does not matter. A code returned by a query that is absent here makes the scan run
            // past the last entry and throw IndexOutOfRangeException, which stops the report
            // part-way with the earlier cells already written.
            int[,] mocodearr = new int[,] {
                {450009,45},
                {450022,23},
                {450025,53},
                {450029,0},
                {450030,1},
                {450031,2},
                {450032,15},
                {450033,3},
                {450034,4},
                {450035,5},
                {450036,6},
                {450037,7},
                {450038,8},
                {450039,9},
                {450040,10},
                {450041,11},
                {450042,12},
                {450043,13},
                {450044,14},
                {450045,16},
                {450046,17},
                {450047,18},
                {450048,19},
                {450049,20},
                {450050,21},
                {450051,22}
            };
            // Month names come from the current culture's formatting. A month outside 1 to 12
            // makes the DateTime constructor throw before any query runs.
            string s = "за " + new DateTime(y1, m1, 1).ToString("MMMM yyyy").ToLower();
            // A range joins the two month names with a hyphen and ends in " года" with no period.
            // A single month, with the same month and year at both ends, ends in " года." with a
            // period.
            if (m1 != m2 || y1 != y2)
            {
                s += "-" + new DateTime(y2, m2, 1).ToString("MMMM yyyy").ToLower() + " года";
            }
            else s += " года.";
            // Rows 2, 3 and 5 of column 1 receive the section heading lines and the period text.
            sheet.Cells[2, 1] = "Раздел. VI.  Основные  показатели  деятельности  организаций  по  оказанию";
            sheet.Cells[3, 1] = "иных  видов  медицинской  помощи";
            sheet.Cells[5, 1] = s;

            // Returns per code: 0 the code, 1 the visit count, 2 the total sum, 3 and 4 the
            // under-18 count and sum, 5 and 6 the count and sum for ages 55 (IsMale 0) or 60
            // (IsMale 1) and over, and 7 and 8 the count and sum for SMO codes other than 45001
            // and 45002. The period is compared as year*12+month, so December 2014 is 24180 and
            // January 2015 is 24181, which keeps ranges that cross a year in order, and a start
            // after the end matches nothing. Ages use datediff in years against the current time,
            // which counts calendar-year boundaries, and a null IsMale fails both age checks.
            string sqlText1 = $@"  select  {(mocode == 0 ? "cases.mocode" : mocode.ToString())},
                count(1)Vvis,
                sum(sum)as Vsum,
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end) as v017, 
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then sum else 0 end) as s017,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then 1 else 0 end)as v56,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then sum else 0 end) as s56,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then 1 else 0 end)as vIng,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then sum else 0 end)as sIng
                from    Cases join PersonalData on Cases.PatientId = PersonalData.Id
                where   year(StartDate)*12+month(StartDate) between {y1 * 12 + m1} and {y2 * 12 + m2} and smocode!=0 and prnov=0";
            // Unfiltered, the code column comes from the table and one row per code is returned.
            // Filtered, the code is a literal in the select list and @mocode restricts the rows,
            // so at most one row comes back.
            if (mocode == 0)
                sqlText1 += " group by cases.mocode";
            else sqlText1 += " and cases.mocode=@mocode group by cases.mocode";
            // Sums PodushNorm times the two kolvo counts per code over every SpPodushNorm month
            // row in the same month-key range. In the filtered case the where clause goes on the
            // outer query, after the derived table.
            string sqlText11 = $@"select MOcode,SUM(sAR)
		        from(SELECT mocode,PodushNorm*kolvo_Astra +kolvo_RGS*PodushNorm as sAR
		        FROM SpPodushNorm
		        where   year*12+month between {y1 * 12 + m1} and {y2 * 12 + m2} )as qqq";
            if (mocode == 0)
                sqlText11 += " group by mocode";
            else sqlText11 += " where mocode=@mocode group by mocode";


            // The inner query collapses cases to one row per organisation, SMO code, patient and
            // calendar day, and it skips four IDRMP values. The outer count(*) therefore counts
            // patient-days rather than cases: three cases of one patient on one day count once,
            // and on two days they count twice. The result columns are 0 the code, 1 patient-days,
            // 2 under-18, 3 the 55/60-plus group and 4 other SMO codes. Inner rows are joined back
            // to MO by ShortName, not by code.
            string sqlText2 = $@"  select  {(mocode == 0 ? "MO.Code" : mocode.ToString())},count(*)as c1,
                sum(case when (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end)as lyudi017,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(lo.IsMale as int))) then 1 else 0 end)as lyudi56,
                sum(case when SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002 then 1 else 0 end)as lyudiIng 
                from MO join
                (SELECT ShortName,COUNT(1) as kol_na_chel,cast(StartDate as date)as dayV,PatientId,SMOCode,
                LastName,FirstName,SecondName,BirthDate,PolSN,IsMale
                    FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId 
                    where (IDRMP!=414 and IDRMP!=407 and IDRMP!=410 and IDRMP!=409)
                    and year(StartDate)*12+month(StartDate) between {y1 * 12 + m1} and {y2 * 12 + m2} and smocode!=0  and prnov=0
                    group by MOCode,ShortName,SMOCode,PatientId,LastName,FirstName,SecondName,BirthDate,PolSN,cast(StartDate as date),IsMale
                    ) as lo on lo.ShortName=MO.ShortName";
            // In the filtered case the where clause sits before group by, restricting the joined
            // MO rows to the one code.
            if (mocode == 0) sqlText2 += "  group by pos1,MO.Code";
            else sqlText2 += " where MO.Code=@mocode group by pos1,MO.Code";
            //и вообще
            string sqlText1vo = $@"  select  {(mocode == 0 ? "cases.mocode" : mocode.ToString())},
                count(1)Vvis,
                sum(sum)as Vsum,
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end) as v017, 
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then sum else 0 end) as s017,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then 1 else 0 end)as v56,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then sum else 0 end) as s56,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then 1 else 0 end)as vIng,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then sum else 0 end)as sIng
                from    Cases join PersonalData on Cases.PatientId = PersonalData.Id
                where   year(StartDate)*12+month(StartDate) between {y1 * 12 + m1} and {y2 * 12 + m2} and smocode!=0 and ((SANK_MEK is null and prNov=0) or prNov=1)";
            if (mocode == 0)
                sqlText1vo += " group by cases.mocode";
            else sqlText1vo += " and cases.mocode=@mocode group by cases.mocode";
            // Identical to sqlText11. The per-capita amounts do not depend on the case filter, so
            // both sheets add the same amounts to their own sums.
            string sqlText11vo = $@"select MOcode,SUM(sAR)
		        from(SELECT mocode,PodushNorm*kolvo_Astra +kolvo_RGS*PodushNorm as sAR
		        FROM SpPodushNorm
		        where   year*12+month between {y1 * 12 + m1} and {y2 * 12 + m2} )as qqq";
            if (mocode == 0)
                sqlText11vo += " group by mocode";
            else sqlText11vo += " where mocode=@mocode group by mocode";


            // Patient-day counts for sheet 2, with the same case filter as sqlText1vo.
            string sqlText2vo = $@"  select  {(mocode == 0 ? "MO.Code" : mocode.ToString())},count(*)as c1,
                sum(case when (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end)as lyudi017,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(lo.IsMale as int))) then 1 else 0 end)as lyudi56,
                sum(case when SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002 then 1 else 0 end)as lyudiIng 
                from MO join
                (SELECT ShortName,COUNT(1) as kol_na_chel,cast(StartDate as date)as dayV,PatientId,SMOCode,
                LastName,FirstName,SecondName,BirthDate,PolSN,IsMale
                    FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId 
                    where (IDRMP!=414 and IDRMP!=407 and IDRMP!=410 and IDRMP!=409)
                    and year(StartDate)*12+month(StartDate) between {y1 * 12 + m1} and {y2 * 12 + m2} and smocode!=0 and ((SANK_MEK is null and prNov=0) or prNov=1)
                    group by MOCode,ShortName,SMOCode,PatientId,LastName,FirstName,SecondName,BirthDate,PolSN,cast(StartDate as date),IsMale
                    ) as lo on lo.ShortName=MO.ShortName";
            if (mocode == 0) sqlText2vo += "  group by pos1,MO.Code";
            else sqlText2vo += " where MO.Code=@mocode group by pos1,MO.Code";


            // One worker serves the three sheet-1 queries, which run one after another, and each
            // record is written to the sheet inside its own loop.
            using (DbWorker dw = new DbWorker(this))
            {
                // Indexed by sheet row, and 75 covers the largest row, 64. sm holds the
                // out-of-region sum (column 8). visits holds total visits, visits017 the under-18 count
                // and visits56 the 55/60-plus count. The sqlText11 loop reads them, so the sqlText1 loop
                // must run first.
                decimal[] sm = new decimal[75],
                    visits = new decimal[75],
                    visits017 = new decimal[75],
                    visits56 = new decimal[75];
                // The @mocode parameter is passed every time, but the unfiltered SQL contains no
                // @mocode, so there it has no effect.
                foreach (var rec in dw.Select(sqlText1, new DbParameter[] { new SqlParameter("@mocode", mocode) }))
                {
                    int i = 0;
                    // Overwrites the mocode parameter. The SQL strings were built earlier, so this
                    // does not change them, and a filtered query returns only rows of that code.
                    mocode = rec.GetInt32(0);
                    while (mocodearr[i, 0] != mocode) i++;
                    // For example, code 450032 has offset 15 and lands on row 26, and 450009 has
                    // offset 45 and lands on row 56.
                    int ii = mocodearr[i, 1] + 11;
                    // Columns 8 to 11 take the counts at ordinals 1, 3, 5 and 7, and column 19
                    // takes the sum at ordinal 8.
                    sheet.Cells[ii, 8] = rec.GetInt32(1);
                    sheet.Cells[ii, 9] = rec.GetInt32(3);
                    sheet.Cells[ii, 10] = rec.GetInt32(5);
                    sheet.Cells[ii, 11] = rec.GetInt32(7);
                    sheet.Cells[ii, 19] = rec.GetDecimal(8);
                    sm[ii] = rec.GetDecimal(8);
                    // Kept under the same row index so the next loop can pair each per-capita
                    // total with this row's visit counts.
                    visits[ii] = rec.GetInt32(1);
                    visits017[ii] = rec.GetInt32(3);
                    visits56[ii] = rec.GetInt32(5);

                }
                // A code with cases but no SpPodushNorm rows in the period returns nothing here,
                // so its columns 16 to 18 are not written.
                foreach (var rec in dw.Select(sqlText11, new DbParameter[] { new SqlParameter("@mocode", mocode) }))
                {
                    int i = 0;
                    mocode = rec.GetInt32(0);
                    while (mocodearr[i, 0] != mocode) i++;
                    int ii = mocodearr[i, 1] + 11;
                    // An organisation missing from sqlText1 has zeros in sm and visits. Its total is
                    // then just the per-capita amount, and the shares in columns 17 and 18 are
                    // written as 0.
                    decimal tt = rec.GetDecimal(1) + sm[ii];
                    sheet.Cells[ii, 16] = tt;
                    // Splits the total by the under-18 share of visits, rounded to kopecks.
                    // Convert.ToInt64 rounds halves to even. For example, tt=1000, visits=3, visits017=1
                    // gives 33333.33 after multiplying by 100, which truncates to 33333 and
                    // becomes 333.33.
                    sheet.Cells[ii, 17] = visits[ii] == 0 ? 0 : Convert.ToDecimal(Convert.ToInt64(tt / visits[ii] * visits017[ii] * 100)) / 100;
                    // Same split for the 55/60-plus share: tt=1000, visits=4 and visits56=1 give
                    // 25000 after scaling by 100, so 250.00.
                    sheet.Cells[ii, 18] = visits[ii] == 0 ? 0 : Convert.ToDecimal(Convert.ToInt64(tt / visits[ii] * visits56[ii] * 100)) / 100;
                }
                // Writes patient-day counts to columns 12 to 15. It reads none of the arrays, so
                // it does not depend on running after the other two loops.
                foreach (var rec in dw.Select(sqlText2, new DbParameter[] { new SqlParameter("@mocode", mocode) }))
                {
                    int i = 0;
                    mocode = rec.GetInt32(0);
                    while (mocodearr[i, 0] != mocode) i++;
                    int ii = mocodearr[i, 1] + 11;
                    sheet.Cells[ii, 12] = rec.GetInt32(1);
                    sheet.Cells[ii, 13] = rec.GetInt32(2);
                    sheet.Cells[ii, 14] = rec.GetInt32(3);
                    sheet.Cells[ii, 15] = rec.GetInt32(4);
                }
            }

            // Sheet 2 repeats the three-step fill on the same workbook, using the vo queries.
            Microsoft.Office.Interop.Excel.Worksheet sheet2 = (dynamic)wb.Worksheets[2];
            using (DbWorker dw = new DbWorker(this))
            {
                // New arrays, so sheet-1 sums and counts cannot carry into the sheet-2 shares.
                decimal[] sm = new decimal[75],
                    visits = new decimal[75],
                    visits017 = new decimal[75],
                    visits56 = new decimal[75];
                // By now mocode may hold the last code read for sheet 1, which in the filtered
                // case is the filter code itself, and the vo strings were built from the original
                // value.
                foreach (var rec in dw.Select(sqlText1vo, new DbParameter[] { new SqlParameter("@mocode", mocode) }))
                {
                    int i = 0;
                    mocode = rec.GetInt32(0);
                    while (mocodearr[i, 0] != mocode) i++;
                    int ii = mocodearr[i, 1] + 11;
                    sheet2.Cells[ii, 8] = rec.GetInt32(1);
                    sheet2.Cells[ii, 9] = rec.GetInt32(3);
                    sheet2.Cells[ii, 10] = rec.GetInt32(5);
                    sheet2.Cells[ii, 11] = rec.GetInt32(7);
                    sheet2.Cells[ii, 19] = rec.GetDecimal(8);
                    // Holds the out-of-region sum for the vo case set, used by the sqlText11vo loop.
                    sm[ii] = rec.GetDecimal(8);
                    visits[ii] = rec.GetInt32(1);
                    visits017[ii] = rec.GetInt32(3);
                    visits56[ii] = rec.GetInt32(5);

                }
                foreach (var rec in dw.Select(sqlText11vo, new DbParameter[] { new SqlParameter("@mocode", mocode) }))
                {
                    int i = 0;
                    mocode = rec.GetInt32(0);
                    while (mocodearr[i, 0] != mocode) i++;
                    int ii = mocodearr[i, 1] + 11;
                    // Adds the per-capita amount to the vo sum from ordinal 8. Columns 17 and 18
                    // then split it by the vo visit shares, exactly as on sheet 1.
                    decimal tt = rec.GetDecimal(1) + sm[ii];
                    sheet2.Cells[ii, 16] = tt;
                    sheet2.Cells[ii, 17] = visits[ii] == 0 ? 0 : Convert.ToDecimal(Convert.ToInt64(tt / visits[ii] * visits017[ii] * 100)) / 100;
                    sheet2.Cells[ii, 18] = visits[ii] == 0 ? 0 : Convert.ToDecimal(Convert.ToInt64(tt / visits[ii] * visits56[ii] * 100)) / 100;
                }
                // Patient-day counts for sheet 2, written to columns 12 to 15 as on sheet 1.
                foreach (var rec in dw.Select(sqlText2vo, new DbParameter[] { new SqlParameter("@mocode", mocode) }))
                {
                    int i = 0;
                    mocode = rec.GetInt32(0);
                    while (mocodearr[i, 0] != mocode) i++;
                    int ii = mocodearr[i, 1] + 11;
                    sheet2.Cells[ii, 12] = rec.GetInt32(1);
                    sheet2.Cells[ii, 13] = rec.GetInt32(2);
                    sheet2.Cells[ii, 14] = rec.GetInt32(3);
                    sheet2.Cells[ii, 15] = rec.GetInt32(4);

                }
            }

            
            // Shows Excel with the filled, unsaved workbook. The method returns without calling
            // Quit, so closing or saving it is left to the user.
            excel.Visible = true;



            return;



        }

        /// <summary>
        /// Fills only the first sheet of a different template, with the same columns and row
        /// mapping as MakeStatFormTF_2015. Its case queries keep every case with a non-zero SMO
        /// code, with no prNov or SANK_MEK condition, and the per-capita query is unchanged.
        /// </summary>
        public void MakeStatFormTF_2015_(int m1, int y1, int m2, int y2, int mocode = 0)
        {

            var excel = new Microsoft.Office.Interop.Excel.Application();
            var wb = excel.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\стат.xls");

            Microsoft.Office.Interop.Excel.Worksheet sheet = (dynamic)wb.Worksheets[1];
            int[,] mocodearr = new int[,] {
                {450009,45},
                {450022,23},
                {450025,53},
                {450029,0},
                {450030,1},
                {450031,2},
                {450032,15},
                {450033,3},
                {450034,4},
                {450035,5},
                {450036,6},
                {450037,7},
                {450038,8},
                {450039,9},
                {450040,10},
                {450041,11},
                {450042,12},
                {450043,13},
                {450044,14},
                {450045,16},
                {450046,17},
                {450047,18},
                {450048,19},
                {450049,20},
                {450050,21},
                {450051,22}
            };
            string s = "за " + new DateTime(y1, m1, 1).ToString("MMMM yyyy").ToLower();
            if (m1 != m2 || y1 != y2)
            {
                s += "-" + new DateTime(y2, m2, 1).ToString("MMMM yyyy").ToLower() + " года";
            }
            else s += " года.";
            sheet.Cells[2, 1] = "Раздел. VI.  Основные  показатели  деятельности  организаций  по  оказанию";
            sheet.Cells[3, 1] = "иных  видов  медицинской  помощи";
            sheet.Cells[5, 1] = s;

            // Same ordinals as in MakeStatFormTF_2015. Only the where clause differs, ending at
            // smocode!=0.
            string sqlText1 = $@"  select  {(mocode == 0 ? "cases.mocode" : mocode.ToString())},
                count(1)Vvis,
                sum(sum)as Vsum,
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end) as v017, 
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then sum else 0 end) as s017,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then 1 else 0 end)as v56,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then sum else 0 end) as s56,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then 1 else 0 end)as vIng,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then sum else 0 end)as sIng
                from    Cases join PersonalData on Cases.PatientId = PersonalData.Id
                where   year(StartDate)*12+month(StartDate) between {y1 * 12 + m1} and {y2 * 12 + m2} and smocode!=0";
            if (mocode == 0)
                sqlText1 += " group by cases.mocode";
            else sqlText1 += " and cases.mocode=@mocode group by cases.mocode";
            string sqlText11 = $@"select MOcode,SUM(sAR)
		        from(SELECT mocode,PodushNorm*kolvo_Astra +kolvo_RGS*PodushNorm as sAR
		        FROM SpPodushNorm
		        where   year*12+month between {y1 * 12 + m1} and {y2 * 12 + m2} )as qqq";
            if (mocode == 0)
                sqlText11 += " group by mocode";
            else sqlText11 += " where mocode=@mocode group by mocode";




            // Patient-day counts as in the first method, without the prnov condition in the inner
            // query.
            string sqlText2 = $@"  select  {(mocode == 0 ? "MO.Code" : mocode.ToString())},count(*)as c1,
                sum(case when (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end)as lyudi017,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(lo.IsMale as int))) then 1 else 0 end)as lyudi56,
                sum(case when SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002 then 1 else 0 end)as lyudiIng 
                from MO join
                (SELECT ShortName,COUNT(1) as kol_na_chel,cast(StartDate as date)as dayV,PatientId,SMOCode,
                LastName,FirstName,SecondName,BirthDate,PolSN,IsMale
                    FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId 
                    where (IDRMP!=414 and IDRMP!=407 and IDRMP!=410 and IDRMP!=409)
                    and year(StartDate)*12+month(StartDate) between {y1 * 12 + m1} and {y2 * 12 + m2} and smocode!=0
                    group by MOCode,ShortName,SMOCode,PatientId,LastName,FirstName,SecondName,BirthDate,PolSN,cast(StartDate as date),IsMale
                    ) as lo on lo.ShortName=MO.ShortName";
            if (mocode == 0) sqlText2 += "  group by pos1,MO.Code";
            else sqlText2 += " where MO.Code=@mocode group by pos1,MO.Code";







            // Same three loops in the same order. The sqlText11 loop reads sm and the visit arrays
            // that the sqlText1 loop fills, so running it first would write per-capita amounts
            // alone as totals and zero shares.
            using (DbWorker dw = new DbWorker(this))
            {
                decimal[] sm = new decimal[75],
                    visits = new decimal[75],
                    visits017 = new decimal[75],
                    visits56 = new decimal[75];
                foreach (var rec in dw.Select(sqlText1, new DbParameter[] { new SqlParameter("@mocode", mocode) }))
                {
                    int i = 0;
                    // Overwrites the mocode parameter as in the first method, which leaves the
                    // already built SQL strings unchanged.
                    mocode = rec.GetInt32(0);
                    while (mocodearr[i, 0] != mocode) i++;
                    int ii = mocodearr[i, 1] + 11;
                    sheet.Cells[ii, 8] = rec.GetInt32(1);
                    sheet.Cells[ii, 9] = rec.GetInt32(3);
                    sheet.Cells[ii, 10] = rec.GetInt32(5);
                    sheet.Cells[ii, 11] = rec.GetInt32(7);
                    sheet.Cells[ii, 19] = rec.GetDecimal(8);
                    sm[ii] = rec.GetDecimal(8);
                    visits[ii] = rec.GetInt32(1);
                    visits017[ii] = rec.GetInt32(3);
                    visits56[ii] = rec.GetInt32(5);

                }
                foreach (var rec in dw.Select(sqlText11, new DbParameter[] { new SqlParameter("@mocode", mocode) }))
                {
                    int i = 0;
                    mocode = rec.GetInt32(0);
                    while (mocodearr[i, 0] != mocode) i++;
                    int ii = mocodearr[i, 1] + 11;
                    decimal tt = rec.GetDecimal(1) + sm[ii];
                    sheet.Cells[ii, 16] = tt;
                    sheet.Cells[ii, 17] = visits[ii] == 0 ? 0 : Convert.ToDecimal(Convert.ToInt64(tt / visits[ii] * visits017[ii] * 100)) / 100;
                    sheet.Cells[ii, 18] = visits[ii] == 0 ? 0 : Convert.ToDecimal(Convert.ToInt64(tt / visits[ii] * visits56[ii] * 100)) / 100;
                }
                foreach (var rec in dw.Select(sqlText2, new DbParameter[] { new SqlParameter("@mocode", mocode) }))
                {
                    int i = 0;
                    mocode = rec.GetInt32(0);
                    while (mocodearr[i, 0] != mocode) i++;
                    int ii = mocodearr[i, 1] + 11;
                    sheet.Cells[ii, 12] = rec.GetInt32(1);
                    sheet.Cells[ii, 13] = rec.GetInt32(2);
                    sheet.Cells[ii, 14] = rec.GetInt32(3);
                    sheet.Cells[ii, 15] = rec.GetInt32(4);
                }
            }

            // Leaves Excel open with the unsaved workbook, as the first method does.
            excel.Visible = true;
            return;



        }







        #endregion



    }
}
