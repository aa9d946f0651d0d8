/*
 * Builds a statistical report sheet in Excel from the Cases data. Each method opens a new Excel
 * instance with a workbook based on the template in the Templates folder under the current
 * directory, and writes the section title and the reporting period. It then fills one template row
 * per organisation code from two aggregate queries run over one DbWorker. The first query supplies
 * case counts and sums, the second supplies counts of people, and the hard-coded table maps each
 * organisation code to its sheet row. The workbook is not saved; Excel is simply made visible to
 * the user.
 */
namespace Ambulance.BaseClasses
{
    using System.Data;
    using System.Data.Common;
    using System.Data.SqlClient;
    using Dapper;
    using System;
    using System.Linq;
    using Excel = Microsoft.Office.Interop.Excel;
    public partial class AmbDb : SqlDbBase
    {
        /// <summary>
        /// With mocode 0 every organisation is reported; any other value limits both queries to
        /// that organisation. The period runs from month m1 of year y1 to month m2 of year y2
        /// inclusive. A month outside 1..12 makes the DateTime constructor throw before Excel is
        /// filled.
        /// </summary>
        public void MakeStatFormTF_2014(int m1, int y1, int m2, int y2, int mocode = 0)
        {
            Excel.Application excelapp = new Excel.Application();
            Excel.Workbook workbook = excelapp.Workbooks.Add(System.Environment.CurrentDirectory + "\\Templates" + "\\стат.xls");
            Excel.Worksheet worksheet = (Excel.Worksheet)workbook.Worksheets[1];//Лист 1;

            // Each pair is an organisation code and its offset in the template; the sheet row is
            // offset plus 11.
            int[,] numofrows = 
            {

                { 450009, 45},
                { 450022, 23},
                { 450025, 53},
                {450029, 0},
                {450030, 1},
                {450031, 2},
                {450032, 15},
                {450033, 3},
                {450034, 4},
                {450035, 5},
                {450036, 6},
                {450037, 7},
                {450038, 8},
                {450039, 9},
                {450040, 10},
                {450041, 11},
                {450042, 12},
                {450043, 13},
                {450044, 14},
                {450045, 16},
                {450046, 17},
                {450047, 18},
                {450048, 19},
                {450049, 20},
                {450050, 21},
                {450051, 22},
            };

            // Month names come from the current culture. A single month gives "за <month year>
            // года." and a range gives "за <first>-<last> года" without the final period.
            var str = "за " + new DateTime(y1, m1, 1).ToString("MMMM yyyy").ToLower();
            if (m1 != m2 || y1 != y2)
            {
                str += "-" + new DateTime(y2, m2, 1).ToString("MMMM yyyy").ToLower() + " года";
            }
            else
            {
                str += " года.";
            }

            worksheet.Cells[2, 1] = "Раздел. VI.  Основные  показатели  деятельности  организаций  по  оказанию";
            worksheet.Cells[3, 1] = "иных  видов  медицинской  помощи";
            worksheet.Cells[5, 1] = str;


            // Months are compared as year*12+month so a range can cross a year boundary, e.g.
            // March 2014 gives 2014*12+3 = 24171. The minors group is under 18 and the elderly
            // group is at least 55 for women or 60 when IsMale is 1. Ages use datediff(yyyy),
            // which counts calendar-year boundaries up to today, not up to the case date. Both of
            // these groups are limited to SMOCode 45001 or 45002; the last pair covers every other
            // non-zero SMOCode.
            string sql = string.Format(
@"  select  {0},
                count(1)Vvis,
                sum(sum)as Vsum,
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end) as v017, 
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then sum else 0 end) as s017,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then 1 else 0 end)as v56,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then sum else 0 end) as s56,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then 1 else 0 end)as vIng,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then sum else 0 end)as sIng
                from    Cases join PersonalData on Cases.PatientId = PersonalData.Id
                where   year(StartDate)*12+month(StartDate) between {1} and {2}", mocode == 0 ? "cases.mocode" : mocode.ToString(), y1 * 12 + m1, y2 * 12 + m2);
            // With a single organisation the first column is a constant and the rows are
            // filtered to it; with mocode 0 the query gives one row per organisation.
            if (mocode == 0)
            {
                sql += " group by cases.mocode";
            }
            else sql += " and cases.mocode=@mocode group by cases.mocode";

            // The inner query groups cases by organisation, patient and calendar day, so the outer
            // count(*) counts patient-days rather than cases. Cases with the four listed IDRMP
            // values are left out.
            string sql2 = string.Format(
@"  select  {0},count(*)as c1,
                sum(case when (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end)as lyudi017,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(lo.IsMale as int))) then 1 else 0 end)as lyudi56,
                sum(case when SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002 then 1 else 0 end)as lyudiIng 
                from MO join
                (SELECT ShortName,COUNT(1) as kol_na_chel,cast(StartDate as date)as dayV,PatientId,SMOCode,
                LastName,FirstName,SecondName,BirthDate,PolSN,IsMale
                    FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId 
                    where (IDRMP!=414 and IDRMP!=407 and IDRMP!=410 and IDRMP!=409)
                    and year(StartDate)*12+month(StartDate) between {1} and {2}
                    group by MOCode,ShortName,SMOCode,PatientId,LastName,FirstName,SecondName,BirthDate,PolSN,cast(StartDate as date),IsMale
                    ) as lo on lo.ShortName=MO.ShortName", mocode == 0 ? "MO.Code" : mocode.ToString(), y1 * 12 + m1, y2 * 12 + m2);

            if (mocode == 0)
            {
                sql2 += "  group by pos1,MO.Code";
            }
            else sql2 += " where MO.Code=@mocode group by pos1,MO.Code";



            using (var db = new DbWorker(this))
            {


                // Query columns alternate count and sum after the code: 1/2 all cases, 3/4 minors,
                // 5/6 elderly, 7/8 other insurers.
                foreach (var r in db.Select(sql, new DbParameter[] { new SqlParameter("@mocode", mocode) }))
                {
                    // mocode is reused for the row's code. Both SQL strings are already built, so
                    // only the @mocode parameter of the next query sees the new value.
                    mocode = r.GetInt32(0);
                    int j;
                    // Linear search of the table. A code the table lacks runs the index past the
                    // end and throws IndexOutOfRangeException.
                    for (j = 0; numofrows[j, 0] != mocode; j++) ;

                    // For example, code 450029 has offset 0 and goes to row 11, while 450009 has
                    // offset 45 and goes to row 56.
                    var ii = numofrows[j, 1] + 11;

                    // Counts go to columns 8 to 11, in the order all, minors, elderly, other
                    // insurers.
                    worksheet.Cells[ii, 8] = r.GetInt32(1);
                    worksheet.Cells[ii, 9] = r.GetInt32(3);
                    worksheet.Cells[ii, 10] = r.GetInt32(5);
                    worksheet.Cells[ii, 11] = r.GetInt32(7);


                    // The matching sums go to columns 16 to 19, read as decimals.
                    worksheet.Cells[ii, 16] = r.GetDecimal(2);
                    worksheet.Cells[ii, 17] = r.GetDecimal(4);
                    worksheet.Cells[ii, 18] = r.GetDecimal(6);
                    worksheet.Cells[ii, 19] = r.GetDecimal(8);

                }
                // Fills the same rows found through the table, this time from the patient-day
                // query.
                foreach (var r in db.Select(sql2, new DbParameter[] { new SqlParameter("@mocode", mocode) }))
                {
                    mocode = r.GetInt32(0);
                    int j;
                    for (j = 0; numofrows[j, 0] != mocode; j++) ;

                    var ii = numofrows[j, 1] + 11;

                    // Columns 12 to 15 receive patient-days, then patient-days for minors, for the
                    // elderly and for other insurers.
                    worksheet.Cells[ii, 12] = r.GetInt32(1);
                    worksheet.Cells[ii, 13] = r.GetInt32(2);
                    worksheet.Cells[ii, 14] = r.GetInt32(3);
                    worksheet.Cells[ii, 15] = r.GetInt32(4);
                }



            }

            // Showing Excel hands the unsaved workbook to the user; no save or close follows.
            excelapp.Visible = true;

        }

        /// <summary>
        /// Same layout and period handling as the method above, but insurers are grouped by code
        /// prefix and the people figures come from the _Persons table.
        /// </summary>
        public void MakeStatFormMO(int m1, int y1, int m2, int y2, int mocode = 0)
        {
            Excel.Application excelapp = new Excel.Application();
            Excel.Workbook workbook = excelapp.Workbooks.Add(System.Environment.CurrentDirectory + "\\Templates" + "\\стат.xls");
            Excel.Worksheet worksheet = (Excel.Worksheet)workbook.Worksheets[1];//Лист 1;

            int[,] numofrows = 
            {

                { 450009,45},
                { 450022,23},
                { 450025,53},
                {450029, 0},
                {450030, 1},
                {450031, 2},
                {450032, 15},
                {450033, 3},
                {450034, 4},
                {450035, 5},
                {450036, 6},
                {450037, 7},
                {450038, 8},
                {450039, 9},
                {450040, 10},
                {450041, 11},
                {450042, 12},
                {450043, 13},
                {450044, 14},
                {450045, 16},
                {450046, 17},
                {450047, 18},
                {450048, 19},
                {450049, 20},
                {450050, 21},
                {450051, 22},
            };

            var str = "за " + new DateTime(y1, m1, 1).ToString("MMMM yyyy").ToLower();
            if (m1 != m2 || y1 != y2)
            {
                str += "-" + new DateTime(y2, m2, 1).ToString("MMMM yyyy").ToLower() + " года";
            }
            else
            {
                str += " года.";
            }

            worksheet.Cells[2, 1] = "Раздел. VI.  Основные  показатели  деятельности  организаций  по  оказанию";
            worksheet.Cells[3, 1] = "иных  видов  медицинской  помощи";
            worksheet.Cells[5, 1] = str;


            // Integer division by 1000 takes the code prefix, e.g. 45001/1000 = 45, so any code
            // starting with 45 counts as local. The column order is the same as in the first
            // method: code, then count and sum pairs.
            string sql = string.Format(
@"  select  {0},
                             count(1),
                             sum(sum),
                             sum(case when cast(smocode/1000 as int)=45 and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end),
                             sum(case when cast(smocode/1000 as int)=45 and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then sum else 0 end),
                             sum(case when (cast(smocode/1000 as int)=45 and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then 1 else 0 end),
                             sum(case when (cast(smocode/1000 as int)=45 and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then sum else 0 end),
                             sum(case when cast(smocode/1000 as int)<>45 then 1 else 0 end),
                             sum(case when cast(smocode/1000 as int)<>45 then sum else 0 end)
                     from    Cases join PersonalData on Cases.PatientId = PersonalData.Id
                     where   year(StartDate)*12+month(StartDate) between {1} and {2}", mocode == 0 ? "cases.mocode" : mocode.ToString(), y1 * 12 + m1, y2 * 12 + m2);
            if (mocode == 0)
            {
                sql += " group by cases.mocode";
            }
            else sql += " and cases.mocode=@mocode group by cases.mocode";

            // Reads _Persons with its own year and month columns, using the same year*12+month
            // range. Minors and elderly are counted where payer is not 45, and the last column
            // counts rows where payer is 45.
            string sql2 = string.Format(
@"  select  {0},
                             count(1),
                             sum(case when payer<>45 and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end),
                             sum(case when (payer<>45 and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then 1 else 0 end),
                             sum(case when payer=45 then 1 else 0 end) 
                     from _Persons a
                     where a.year*12+a.month between {1} and {2}", mocode == 0 ? "a.mocode" : mocode.ToString(), y1 * 12 + m1, y2 * 12 + m2);

            if (mocode == 0)
            {
                sql2 += " group by a.mocode";
            }
            else sql2 += " and a.mocode=@mocode group by a.mocode";



            using (var db = new DbWorker(this))
            {


                // Row lookup and column placement are identical to the first method; a code
                // missing from the table throws here too.
                foreach (var r in db.Select(sql, new DbParameter[] { new SqlParameter("@mocode", mocode) }))
                {
                    mocode = r.GetInt32(0);
                    int j;
                    for (j = 0; numofrows[j, 0] != mocode; j++) ;

                    var ii = numofrows[j, 1] + 11;

                    worksheet.Cells[ii, 8] = r.GetInt32(1);
                    worksheet.Cells[ii, 9] = r.GetInt32(3);
                    worksheet.Cells[ii, 10] = r.GetInt32(5);
                    worksheet.Cells[ii, 11] = r.GetInt32(7);


                    worksheet.Cells[ii, 16] = r.GetDecimal(2);
                    worksheet.Cells[ii, 17] = r.GetDecimal(4);
                    worksheet.Cells[ii, 18] = r.GetDecimal(6);
                    worksheet.Cells[ii, 19] = r.GetDecimal(8);

                }
                // Columns 1 to 4 of this query, the total and the three payer-based counts, go to
                // sheet columns 12 to 15.
                foreach (var r in db.Select(sql2, new DbParameter[] { new SqlParameter("@mocode", mocode) }))
                {
                    mocode = r.GetInt32(0);
                    int j;
                    for (j = 0; numofrows[j, 0] != mocode; j++) ;

                    var ii = numofrows[j, 1] + 11;

                    worksheet.Cells[ii, 12] = r.GetInt32(1);
                    worksheet.Cells[ii, 13] = r.GetInt32(2);
                    worksheet.Cells[ii, 14] = r.GetInt32(3);
                    worksheet.Cells[ii, 15] = r.GetInt32(4);
                }



            }

            // As in the first method, the filled workbook is left open and unsaved for the user.
            excelapp.Visible = true;

        }
    }
}
