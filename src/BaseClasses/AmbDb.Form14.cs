/*
 * Builds "form 14", an Excel report for one medical organisation. It fills a copy of the
 * form14.xls template with visit counts and amounts from Cases joined to PersonalData, plus
 * per-capita sums from SpPodushNorm. MakeForm14 and MakeForm14MO each hand off to a 2015 or a 2016
 * variant based on the year. Each variant formats its SQL as text and runs the queries in order
 * through one DbWorker. The first query's totals are kept in locals that the second query's
 * apportionment reads. The finished workbook is shown in Excel unsaved and left open for the user.
 */
using Dapper;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using System.Windows;

namespace Ambulance.BaseClasses
{
    public partial class AmbDb : SqlDbBase
    {
        /// <summary>
        /// Only the year chooses the variant: 2016 or later takes the 2016 path, anything earlier
        /// the 2015 path. The month is passed on unchecked.
        /// </summary>
        public void MakeForm14(int month, int year, MO mo)
        {
            if (year >= 2016) MakeForm14_2016(month, year, mo);
            else MakeForm14_2015(month, year, mo);
        }

        /// <summary>
        /// Reports the cumulative period from January to the given month of one year for a single
        /// organisation. It writes a header row and then three query results into columns 5 and 6
        /// of the template.
        /// </summary>
        public void MakeForm14_2015(int month, int year, MO mo)
        {
            int MOCode = mo.Code;

            // Each call starts a separate Excel instance through COM. The template path depends on
            // the process's current directory, not the executable's folder.
            Excel._Application excel = new Excel.Application();
            Excel._Workbook owb;
            owb = excel.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\форма14.xls");
            // Excel collections are 1-based, so index 1 is the template's first sheet.
            Excel._Worksheet osheet = (Excel._Worksheet)(owb.Worksheets[1]);

            // A month outside 1 to 12 matches no case, so sMonth stays empty and the period cell
            // reads just "январь-".
            string sMonth = "";
            switch (month)
            {
                case 1: sMonth = "январь"; break;
                case 2: sMonth = "февраль"; break;
                case 3: sMonth = "март"; break;
                case 4: sMonth = "апрель"; break;
                case 5: sMonth = "май"; break;
                case 6: sMonth = "июнь"; break;
                case 7: sMonth = "июль"; break;
                case 8: sMonth = "август"; break;
                case 9: sMonth = "сентябрь"; break;
                case 10: sMonth = "октябрь"; break;
                case 11: sMonth = "ноябрь"; break;
                case 12: sMonth = "декабрь"; break;
            }
            // Row 2 of the sheet is the header: organisation short name, period text and year.
            osheet.Cells[2, 1] = mo.ShortName;
            osheet.Cells[2, 2] = "январь-" + sMonth;
            osheet.Cells[2, 3] = year;

            // Periods are compared as year*12+month, which orders months across year ends. March
            // 2015 gives 24181 to 24183. Result columns are: 0 code, 1 visits, 2 amount, 3/4
            // under-18, 5/6 older group, 7/8 other SMOCode. datediff(yyyy) counts year boundaries
            // crossed up to the moment the report runs, not full years up to the period. The older
            // threshold is 60 when IsMale is 1 and 55 when it is 0. Grouping by the single
            // filtered code yields at most one row.
            string query =
                string.Format(@"  select  {0},
                count(1)Vvis,
                sum(sum)as Vsum,
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end) as v017, 
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then sum else 0 end) as s017,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then 1 else 0 end)as v56,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then sum else 0 end) as s56,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then 1 else 0 end)as vIng,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then sum else 0 end)as sIng
                from    Cases join PersonalData on Cases.PatientId = PersonalData.Id
                where   year(StartDate)*12+month(StartDate) between {1} and {2} and cases.mocode={0} and SMOCode!=0 and ((SANK_MEK is null and prNov=0) or prNov=1)
                group by cases.mocode",
                MOCode, year * 12 + 1, year * 12 + month);
            // Adds PodushNorm times kolvo_Astra plus kolvo_RGS for each stored month of the same
            // range. The table's own year and month columns use the same year*12+month key. The
            // code filter means at most one row comes back.
            string query2 =
                string.Format(
@"select MOcode,SUM(sAR)
		        from(SELECT mocode,PodushNorm*kolvo_Astra +kolvo_RGS*PodushNorm as sAR
		        FROM SpPodushNorm
		        where year*12+month between {1} and {2} and MOcode={0})as qqq
		        group by MOcode", MOCode, year * 12 + 1, year * 12 + month);
            // The inner query collapses cases to one row per patient per calendar day, also keyed
            // by SMOCode and personal fields. It drops IDRMP 414, 407, 410 and 409 and applies the
            // same sanction filter as the first query. The outer query counts those patient-days
            // in total and by the same three groups. The organisation filter sits outside the
            // subquery, after the join on ShortName.
            string query3 =
                string.Format(@"  select  {0},count(*)as c1,
                sum(case when (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end)as lyudi017,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(lo.IsMale as int))) then 1 else 0 end)as lyudi56,
                sum(case when SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002 then 1 else 0 end)as lyudiIng 
                from MO join
                (SELECT ShortName,COUNT(1) as kol_na_chel,cast(StartDate as date)as dayV,PatientId,SMOCode,
                LastName,FirstName,SecondName,BirthDate,PolSN,IsMale,MOCode
                    FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId 
                    where (IDRMP!=414 and IDRMP!=407 and IDRMP!=410 and IDRMP!=409)
                    and year(StartDate)*12+month(StartDate) between {1} and {2} and ((SANK_MEK is null and prNov=0) or prNov=1)
                    group by MOCode,ShortName,SMOCode,PatientId,LastName,FirstName,SecondName,BirthDate,PolSN,cast(StartDate as date),IsMale
                    ) as lo on lo.ShortName=MO.ShortName 
                    where lo.MOCode={0} and SMOCode!=0
                 group by pos1,MO.Code", MOCode, year * 12 + 1, year * 12 + month);

            // One DbWorker serves all three queries. The query2 loop must follow the query loop
            // because it reads ingSum and v2 to v4 set there.
            using (var db = new DbWorker(this))
            {
                // These start at 0, so if the first query returns no row, u is only the per-capita
                // sum and rows 16 and 17 get 0. They are decimal, so u / v2 divides in decimal,
                // not in integers.
                decimal ingSum = 0;
                decimal v2 = 0;
                decimal v3 = 0;
                decimal v4 = 0;

                // Rows 7 to 10 get the visit counts from result columns 1, 3, 5 and 7. The amount
                // columns 2, 4 and 6 are not written. Columns 5 and 6 of the sheet receive
                // identical values.
                foreach (var rec in db.Select(query))
                {
                    MOCode = rec.GetInt32(0);
                    osheet.Cells[7, 5] = rec.GetInt32(1);
                    osheet.Cells[8, 5] = rec.GetInt32(3);
                    osheet.Cells[9, 5] = rec.GetInt32(5);
                    osheet.Cells[10, 5] = rec.GetInt32(7);
                    // Column 8 is sIng, the amount for other insurers. It is written to row 18 and
                    // also seeds ingSum below.
                    osheet.Cells[18, 5] = rec.GetDecimal(8);

                    osheet.Cells[7, 6] = rec.GetInt32(1);
                    osheet.Cells[8, 6] = rec.GetInt32(3);
                    osheet.Cells[9, 6] = rec.GetInt32(5);
                    osheet.Cells[10, 6] = rec.GetInt32(7);
                    osheet.Cells[18, 6] = rec.GetDecimal(8);

                    // Kept for the next loop. v3 is the under-18 count and v4 the older-group
                    // count.
                    ingSum = rec.GetDecimal(8);
                    v2 = rec.GetInt32(1);
                    v3 = rec.GetInt32(3);
                    v4 = rec.GetInt32(5);
                }
                // u is the per-capita total plus the other-insurer amount. Rows 16 and 17
                // apportion u by the share of visits in each age group, rounded to kopecks. For
                // example, with u=1000, v2=40 and v3=12: 1000/40*12 = 300, which becomes 30000 and
                // then 300.00. Convert.ToInt64 rounds halves to even. If v2 is 0 (no visits), rows
                // 16 and 17 get 0.
                foreach (var rec in db.Select(query2))
                {
                    var u = rec.GetDecimal(1) + ingSum;
                    osheet.Cells[15, 5] = u;
                    // The division comes before the multiplication. With u=1000, v2=3 and v3=1,
                    // 333.333...×100 is 33333.33, which becomes 33333 and then 333.33.
                    osheet.Cells[16, 5] = Convert.ToDecimal(Convert.ToInt64(v2 == 0 ? 0 : u / v2 * v3 * 100)) / 100;
                    osheet.Cells[17, 5] = Convert.ToDecimal(Convert.ToInt64(v2 == 0 ? 0 : u / v2 * v4 * 100)) / 100;

                    osheet.Cells[15, 6] = u;
                    osheet.Cells[16, 6] = Convert.ToDecimal(Convert.ToInt64(v2 == 0 ? 0 : u / v2 * v3 * 100)) / 100;
                    osheet.Cells[17, 6] = Convert.ToDecimal(Convert.ToInt64(v2 == 0 ? 0 : u / v2 * v4 * 100)) / 100;
                }

                // Rows 11 to 14 get patient-day counts rather than visit counts. Each returned row
                // overwrites these cells, so if several rows come back the last one stays.
                foreach (var rec in db.Select(query3))
                {
                    MOCode = rec.GetInt32(0);
                    osheet.Cells[11, 5] = rec.GetInt32(1);
                    osheet.Cells[12, 5] = rec.GetInt32(2);
                    osheet.Cells[13, 5] = rec.GetInt32(3);
                    osheet.Cells[14, 5] = rec.GetInt32(4);

                    osheet.Cells[11, 6] = rec.GetInt32(1);
                    osheet.Cells[12, 6] = rec.GetInt32(2);
                    osheet.Cells[13, 6] = rec.GetInt32(3);
                    osheet.Cells[14, 6] = rec.GetInt32(4);
                }
            }
            // The workbook is only shown. Nothing here saves or closes it or quits Excel, so that
            // is left to the user.
            excel.Visible = true;
        }



        /// <summary>
        /// Same template, header, first two queries and apportionment as the 2015 variant, for
        /// January to the given month. There is no patient-day query. Rows 11 to 14 are filled by
        /// running the first query a second time.
        /// </summary>
        public void MakeForm14_2016(int month, int year, MO mo)
        {
            int MOCode = mo.Code;

            Excel._Application excel = new Excel.Application();
            Excel._Workbook owb;
            owb = excel.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\форма14.xls");
            Excel._Worksheet osheet = (Excel._Worksheet)(owb.Worksheets[1]);

            string sMonth = "";
            switch (month)
            {
                case 1: sMonth = "январь"; break;
                case 2: sMonth = "февраль"; break;
                case 3: sMonth = "март"; break;
                case 4: sMonth = "апрель"; break;
                case 5: sMonth = "май"; break;
                case 6: sMonth = "июнь"; break;
                case 7: sMonth = "июль"; break;
                case 8: sMonth = "август"; break;
                case 9: sMonth = "сентябрь"; break;
                case 10: sMonth = "октябрь"; break;
                case 11: sMonth = "ноябрь"; break;
                case 12: sMonth = "декабрь"; break;
            }
            osheet.Cells[2, 1] = mo.ShortName;
            osheet.Cells[2, 2] = "январь-" + sMonth;
            osheet.Cells[2, 3] = year;

            // Same text and filters as the 2015 variant's first query, including the sanction
            // condition. Result column indices are unchanged.
            string query =
                string.Format(@"  select  {0},
                count(1)Vvis,
                sum(sum)as Vsum,
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end) as v017, 
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then sum else 0 end) as s017,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then 1 else 0 end)as v56,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then sum else 0 end) as s56,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then 1 else 0 end)as vIng,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then sum else 0 end)as sIng
                from    Cases join PersonalData on Cases.PatientId = PersonalData.Id
                where   year(StartDate)*12+month(StartDate) between {1} and {2} and cases.mocode={0} and SMOCode!=0 and ((SANK_MEK is null and prNov=0) or prNov=1)
                group by cases.mocode",
                MOCode, year * 12 + 1, year * 12 + month);
            // Per-capita sum for the same month range and organisation. It feeds u in the loop
            // below.
            string query2 =
                string.Format(
@"select MOcode,SUM(sAR)
		        from(SELECT mocode,PodushNorm*kolvo_Astra +kolvo_RGS*PodushNorm as sAR
		        FROM SpPodushNorm
		        where year*12+month between {1} and {2} and MOcode={0})as qqq
		        group by MOcode", MOCode, year * 12 + 1, year * 12 + month);

            // The first two loops match the 2015 variant. The third loop runs the first query
            // again instead of a patient-day query.
            using (var db = new DbWorker(this))
            {
                decimal ingSum = 0;
                decimal v2 = 0;
                decimal v3 = 0;
                decimal v4 = 0;

                foreach (var rec in db.Select(query))
                {
                    MOCode = rec.GetInt32(0);
                    osheet.Cells[7, 5] = rec.GetInt32(1);
                    osheet.Cells[8, 5] = rec.GetInt32(3);
                    osheet.Cells[9, 5] = rec.GetInt32(5);
                    osheet.Cells[10, 5] = rec.GetInt32(7);
                    osheet.Cells[18, 5] = rec.GetDecimal(8);

                    osheet.Cells[7, 6] = rec.GetInt32(1);
                    osheet.Cells[8, 6] = rec.GetInt32(3);
                    osheet.Cells[9, 6] = rec.GetInt32(5);
                    osheet.Cells[10, 6] = rec.GetInt32(7);
                    osheet.Cells[18, 6] = rec.GetDecimal(8);

                    ingSum = rec.GetDecimal(8);
                    v2 = rec.GetInt32(1);
                    v3 = rec.GetInt32(3);
                    v4 = rec.GetInt32(5);
                }
                // Runs after the first loop so that ingSum and v2 to v4 are already set. With no
                // row from the first query, rows 16 and 17 get 0.
                foreach (var rec in db.Select(query2))
                {
                    var u = rec.GetDecimal(1) + ingSum;
                    osheet.Cells[15, 5] = u;
                    osheet.Cells[16, 5] = Convert.ToDecimal(Convert.ToInt64(v2 == 0 ? 0 : u / v2 * v3 * 100)) / 100;
                    osheet.Cells[17, 5] = Convert.ToDecimal(Convert.ToInt64(v2 == 0 ? 0 : u / v2 * v4 * 100)) / 100;

                    osheet.Cells[15, 6] = u;
                    osheet.Cells[16, 6] = Convert.ToDecimal(Convert.ToInt64(v2 == 0 ? 0 : u / v2 * v3 * 100)) / 100;
                    osheet.Cells[17, 6] = Convert.ToDecimal(Convert.ToInt64(v2 == 0 ? 0 : u / v2 * v4 * 100)) / 100;
                }

                // This second execution writes columns 1, 3, 5 and 7 into rows 11 to 14, so those
                // rows repeat the visit counts of rows 7 to 10.
                foreach (var rec in db.Select(query))
                {
                    MOCode = rec.GetInt32(0);
                    osheet.Cells[11, 5] = rec.GetInt32(1);
                    osheet.Cells[12, 5] = rec.GetInt32(3);
                    osheet.Cells[13, 5] = rec.GetInt32(5);
                    osheet.Cells[14, 5] = rec.GetInt32(7);

                    osheet.Cells[11, 6] = rec.GetInt32(1);
                    osheet.Cells[12, 6] = rec.GetInt32(3);
                    osheet.Cells[13, 6] = rec.GetInt32(5);
                    osheet.Cells[14, 6] = rec.GetInt32(7);
                }
            }
            // Shows the unsaved workbook to the user, as the 2015 variant does.
            excel.Visible = true;
        }


        /// <summary>
        /// Takes an arbitrary start and end month, and only y1 picks the variant. A range starting
        /// in 2015 and ending in 2016 goes the 2015 way.
        /// </summary>
        public void MakeForm14MO(int m1, int y1, int m2, int y2, int mocode = 0)
        {
            if (y1 >= 2016) MakeForm14MO2016(m1, y1, m2, y2, mocode);
            else
                MakeForm14MO2015(m1, y1, m2, y2, mocode);
        }

        /// <summary>
        /// Differs from the single-year form in three ways. It writes no header row 2. Its first
        /// and third queries have no SANK_MEK/prNov condition. The patient-day query groups by
        /// MO.Code only.
        /// </summary>
        public void MakeForm14MO2015(int m1, int y1, int m2, int y2, int mocode = 0)
        {
            Excel._Application excel = new Excel.Application();
            Excel._Workbook owb;
            owb = excel.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\форма14.xls");
            Excel._Worksheet osheet = (Excel._Worksheet)(owb.Worksheets[1]);

            // The range runs from y1*12+m1 to y2*12+m2. November 2015 to February 2016 gives 24191
            // to 24194, four months. If the start is after the end, BETWEEN matches nothing and no
            // cells are written.
            string query =
                string.Format(@"  select  {0},
                count(1)Vvis,
                sum(sum)as Vsum,
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end) as v017, 
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then sum else 0 end) as s017,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then 1 else 0 end)as v56,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then sum else 0 end) as s56,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then 1 else 0 end)as vIng,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then sum else 0 end)as sIng
                from    Cases join PersonalData on Cases.PatientId = PersonalData.Id
                where   year(StartDate)*12+month(StartDate) between {1} and {2} and cases.mocode={0} and SMOCode!=0
                group by cases.mocode",
                mocode, y1 * 12 + m1, y2 * 12 + m2);
            // Per-capita sum over the same arbitrary range for the given code.
            string query2 =
                string.Format(
@"select MOcode,SUM(sAR)
		        from(SELECT mocode,PodushNorm*kolvo_Astra +kolvo_RGS*PodushNorm as sAR
		        FROM SpPodushNorm
		        where year*12+month between {1} and {2} and MOcode={0})as qqq
		        group by MOcode", mocode, y1 * 12 + m1, y2 * 12 + m2);
            // Same patient-day counting as in MakeForm14_2015, but with no sanction filter. The
            // inner query is restricted only by period and IDRMP, and the code is filtered after
            // the join.
            string query3 =
                string.Format(@"  select  {0},count(*)as c1,
                sum(case when (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end)as lyudi017,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(lo.IsMale as int))) then 1 else 0 end)as lyudi56,
                sum(case when SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002 then 1 else 0 end)as lyudiIng 
                from MO join
                (SELECT ShortName,COUNT(1) as kol_na_chel,cast(StartDate as date)as dayV,PatientId,SMOCode,
                LastName,FirstName,SecondName,BirthDate,PolSN,IsMale,MOCode
                    FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId 
                    where (IDRMP!=414 and IDRMP!=407 and IDRMP!=410 and IDRMP!=409)
                    and year(StartDate)*12+month(StartDate) between {1} and {2}
                    group by MOCode,ShortName,SMOCode,PatientId,LastName,FirstName,SecondName,BirthDate,PolSN,cast(StartDate as date),IsMale
                    ) as lo on lo.ShortName=MO.ShortName 
                    where lo.MOCode={0} and SMOCode!=0
                 group by MO.Code", mocode, y1 * 12 + m1, y2 * 12 + m2);


            // The order matters here as in the single-year form: the second loop depends on values
            // captured by the first.
            using (var db = new DbWorker(this))
            {
                decimal ingSum = 0;
                decimal v2 = 0;
                decimal v3 = 0;
                decimal v4 = 0;

                foreach (var rec in db.Select(query))
                {
                    mocode = rec.GetInt32(0);
                    osheet.Cells[7, 5] = rec.GetInt32(1);
                    osheet.Cells[8, 5] = rec.GetInt32(3);
                    osheet.Cells[9, 5] = rec.GetInt32(5);
                    osheet.Cells[10, 5] = rec.GetInt32(7);
                    osheet.Cells[18, 5] = rec.GetDecimal(8);

                    osheet.Cells[7, 6] = rec.GetInt32(1);
                    osheet.Cells[8, 6] = rec.GetInt32(3);
                    osheet.Cells[9, 6] = rec.GetInt32(5);
                    osheet.Cells[10, 6] = rec.GetInt32(7);
                    osheet.Cells[18, 6] = rec.GetDecimal(8);

                    ingSum = rec.GetDecimal(8);
                    v2 = rec.GetInt32(1);
                    v3 = rec.GetInt32(3);
                    v4 = rec.GetInt32(5);
                }
                // Apportions the per-capita total the same way as the single-month form. If the
                // first query returned no row, v2 is 0 and rows 16 and 17 get 0.
                foreach (var rec in db.Select(query2))
                {
                    var u = rec.GetDecimal(1) + ingSum;
                    osheet.Cells[15, 5] = u;
                    osheet.Cells[16, 5] = Convert.ToDecimal(Convert.ToInt64(v2 == 0 ? 0 : u / v2 * v3 * 100)) / 100;
                    osheet.Cells[17, 5] = Convert.ToDecimal(Convert.ToInt64(v2 == 0 ? 0 : u / v2 * v4 * 100)) / 100;

                    osheet.Cells[15, 6] = u;
                    osheet.Cells[16, 6] = Convert.ToDecimal(Convert.ToInt64(v2 == 0 ? 0 : u / v2 * v3 * 100)) / 100;
                    osheet.Cells[17, 6] = Convert.ToDecimal(Convert.ToInt64(v2 == 0 ? 0 : u / v2 * v4 * 100)) / 100;
                }

                // Writes patient-day counts into rows 11 to 14. If several rows come back, the
                // last one written stays.
                foreach (var rec in db.Select(query3))
                {
                    mocode = rec.GetInt32(0);
                    osheet.Cells[11, 5] = rec.GetInt32(1);
                    osheet.Cells[12, 5] = rec.GetInt32(2);
                    osheet.Cells[13, 5] = rec.GetInt32(3);
                    osheet.Cells[14, 5] = rec.GetInt32(4);

                    osheet.Cells[11, 6] = rec.GetInt32(1);
                    osheet.Cells[12, 6] = rec.GetInt32(2);
                    osheet.Cells[13, 6] = rec.GetInt32(3);
                    osheet.Cells[14, 6] = rec.GetInt32(4);
                }
            }
            // The workbook is left visible and unsaved.
            excel.Visible = true;
        }

        /// <summary>
        /// The range form for 2016 and later. It has no header row, no sanction filter and no
        /// patient-day query. Rows 11 to 14 come from a second run of the first query.
        /// </summary>
        public void MakeForm14MO2016(int m1, int y1, int m2, int y2, int mocode = 0)
        {
            Excel._Application excel = new Excel.Application();
            Excel._Workbook owb;
            owb = excel.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\форма14.xls");
            Excel._Worksheet osheet = (Excel._Worksheet)(owb.Worksheets[1]);

            // Same as the 2015 range query. The code and both range keys are formatted straight
            // into the SQL text.
            string query =
                string.Format(@"  select  {0},
                count(1)Vvis,
                sum(sum)as Vsum,
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end) as v017, 
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then sum else 0 end) as s017,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then 1 else 0 end)as v56,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then sum else 0 end) as s56,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then 1 else 0 end)as vIng,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then sum else 0 end)as sIng
                from    Cases join PersonalData on Cases.PatientId = PersonalData.Id
                where   year(StartDate)*12+month(StartDate) between {1} and {2} and cases.mocode={0} and SMOCode!=0
                group by cases.mocode",
                mocode, y1 * 12 + m1, y2 * 12 + m2);
            // Per-capita sum over the range. It feeds u below.
            string query2 =
                string.Format(
@"select MOcode,SUM(sAR)
		        from(SELECT mocode,PodushNorm*kolvo_Astra +kolvo_RGS*PodushNorm as sAR
		        FROM SpPodushNorm
		        where year*12+month between {1} and {2} and MOcode={0})as qqq
		        group by MOcode", mocode, y1 * 12 + m1, y2 * 12 + m2);


            // With no row from the first query, the locals stay 0. Rows 16 and 17 then get 0 and u
            // equals the per-capita sum.
            using (var db = new DbWorker(this))
            {
                decimal ingSum = 0;
                decimal v2 = 0;
                decimal v3 = 0;
                decimal v4 = 0;

                foreach (var rec in db.Select(query))
                {
                    mocode = rec.GetInt32(0);
                    osheet.Cells[7, 5] = rec.GetInt32(1);
                    osheet.Cells[8, 5] = rec.GetInt32(3);
                    osheet.Cells[9, 5] = rec.GetInt32(5);
                    osheet.Cells[10, 5] = rec.GetInt32(7);
                    osheet.Cells[18, 5] = rec.GetDecimal(8);

                    osheet.Cells[7, 6] = rec.GetInt32(1);
                    osheet.Cells[8, 6] = rec.GetInt32(3);
                    osheet.Cells[9, 6] = rec.GetInt32(5);
                    osheet.Cells[10, 6] = rec.GetInt32(7);
                    osheet.Cells[18, 6] = rec.GetDecimal(8);

                    ingSum = rec.GetDecimal(8);
                    v2 = rec.GetInt32(1);
                    v3 = rec.GetInt32(3);
                    v4 = rec.GetInt32(5);
                }
                foreach (var rec in db.Select(query2))
                {
                    var u = rec.GetDecimal(1) + ingSum;
                    osheet.Cells[15, 5] = u;
                    osheet.Cells[16, 5] = Convert.ToDecimal(Convert.ToInt64(v2 == 0 ? 0 : u / v2 * v3 * 100)) / 100;
                    osheet.Cells[17, 5] = Convert.ToDecimal(Convert.ToInt64(v2 == 0 ? 0 : u / v2 * v4 * 100)) / 100;

                    osheet.Cells[15, 6] = u;
                    osheet.Cells[16, 6] = Convert.ToDecimal(Convert.ToInt64(v2 == 0 ? 0 : u / v2 * v3 * 100)) / 100;
                    osheet.Cells[17, 6] = Convert.ToDecimal(Convert.ToInt64(v2 == 0 ? 0 : u / v2 * v4 * 100)) / 100;
                }

                // Repeats the first query, so rows 11 to 14 hold the same visit counts as rows 7
                // to 10.
                foreach (var rec in db.Select(query))
                {
                    mocode = rec.GetInt32(0);
                    osheet.Cells[11, 5] = rec.GetInt32(1);
                    osheet.Cells[12, 5] = rec.GetInt32(3);
                    osheet.Cells[13, 5] = rec.GetInt32(5);
                    osheet.Cells[14, 5] = rec.GetInt32(7);

                    osheet.Cells[11, 6] = rec.GetInt32(1);
                    osheet.Cells[12, 6] = rec.GetInt32(3);
                    osheet.Cells[13, 6] = rec.GetInt32(5);
                    osheet.Cells[14, 6] = rec.GetInt32(7);
                }
            }
            // Only shows the workbook. Nothing here saves it or releases the Excel instance.
            excel.Visible = true;
        }

    }
}
