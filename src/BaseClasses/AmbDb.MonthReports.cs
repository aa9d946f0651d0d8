/*
 * Fills report templates from the database: an act and an invoice for one MO and month, and a
 * statistical form for a range of months. aktMEK and MakeStatFormTF_2016 drive Excel through
 * interop and leave the filled workbook open on screen. aktMEKzip and Schetzip load an .xls
 * template with NPOI in memory; the act is saved into a folder and the invoice workbook is
 * returned to the caller. Each method opens a DbWorker on this object, runs SQL built by string
 * concatenation or string.Format, reads the rows in order and writes values into fixed cells.
 * Templates are read from the Templates folder under the current directory, and the act reads the
 * payer code and short name from ProgramContext.Current.Company.
 */
#region Using Directives

using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dapper;
#endregion

using EXCEL = Microsoft.Office.Interop.Excel;
using NPOI.HSSF.UserModel;
using SocialExplorer.IO.FastDBF;

namespace Ambulance.BaseClasses
{
    public partial class AmbDb : SqlDbBase
    {
        #region Reports

        #region Month Reports files
        /// <summary>
        /// Builds the act for one month, year and MO code in a new Excel instance, with the current
        /// company as payer. Nothing is saved; the user gets the open workbook.
        /// </summary>
        public void aktMEK(int month, int year, int mocode)
        {
            // The template path is built from Environment.CurrentDirectory, so the process's
            // working directory must hold the Templates folder. Workbooks.Add opens a new workbook
            // based on the template, so the template file itself is not changed.
            EXCEL.Application excelapp = new EXCEL.Application();
            EXCEL.Workbook workbook = excelapp.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\akt СМП.xls");
            EXCEL.Worksheet worksheet = (EXCEL.Worksheet)workbook.Worksheets[1];
            EXCEL.Range usedRange = worksheet.UsedRange;
            // Indexes into usedRange are one-based row and column offsets from the used range's
            // top-left cell.
            usedRange[21, 2] = ProgramContext.Current.Company.ShortName;
            // knd stays 0 if the cost query returns no row, and then the cost cells keep their
            // template values.
            decimal knd = 0;
            #region SELECTS
            using (var db = new DbWorker(this))
            {
                // Totals the case count and sum per report of the given month for the current
                // company as payer. The loop below keeps the values of the last row read.
                string selectDoc = @"  select Payer,ShortName,Number,cast(Month as smallint) as month,Year,sum(csCount) Count,sum(csSum) Sum
                                    from (  
                                        select  Payer,
                                                Month,Year,MOCode,Number,ShortName,
                                                (select count(1) from Cases where ReportId=Reports.Id) csCount,
                                                (select isnull(sum(sum), 0) from Cases where ReportId=Reports.Id) csSum
                                        from Reports join MO on Reports.MOCode=MO.Code
                                        where year=" + year + " and month=" + month + " and mocode=" + mocode + " and Payer=" + ProgramContext.Current.Company.Code + @" and Payer<>0) as t
                                    group by Payer,Month,MOCode,Number,ShortName,Year";
                // Year*12+Month turns a year/month pair into one integer, so a single equality
                // picks the month; month 3 of year y is y*12+3.
                string selectCost = @"select mocode,podushNorm,kolvo_Astra,kolvo_RGS 
                                      from SpPodushNorm 
                                      where Year*12+Month =" + (year * 12 + month) + "and MOCode=" + mocode;
                string tm = "";
                string nd = "";
                foreach (IDataRecord m in db.Select(selectDoc))
                {
                    usedRange[8, 2] = m.GetString(1);
                    usedRange[10, 3] = DateTime.Now.ToShortDateString();
                    usedRange[10, 7] = DateTime.Now.ToShortTimeString();
                    usedRange[21, 3] = m.GetInt32(5);
                    // Pads the month to two digits for the period text, so 3 becomes "03" and 11
                    // stays "11".
                    if (month.ToString().Length == 1)
                        tm = "0" + month;
                    else
                        tm = month.ToString();
                    // The two switches and the February check leave in nd the last day of the
                    // month. A month outside 1–12 matches none of them, so nd stays empty.
                    switch (month)
                    {
                        case 1:
                        case 3:
                        case 5:
                        case 7:
                        case 8:
                        case 10:
                        case 12: nd = "31";
                            break;
                    }
                    switch (month)
                    {
                        case 4:
                        case 6:
                        case 9:
                        case 11:
                            nd = "30";
                            break;
                    }
                    if (month == 2)
                    {
                        if (DateTime.IsLeapYear(year))
                            nd = "29";
                        else
                            nd = "28";
                    }

                    // For February of a leap year this gives "с 01.02.<year> по 29.02.<year>".
                    usedRange[9, 3] = "с 01." + tm + "." + year + " по " + nd + "." + tm + "." + year;

                }

                // Each cost row overwrites row 21, so with several rows only the last one stays in
                // the sheet.
                foreach (IDataRecord r in db.Select(selectCost))
                {
                    // Company code 45001 takes kolvo_Astra (column 2). Any other code takes
                    // kolvo_RGS (column 3).
                    if (ProgramContext.Current.Company.Code == 45001)
                        knd = r.GetDecimal(2);
                    else
                        knd = r.GetDecimal(3);
                    // The sum is the capitation norm times the chosen count. A norm of 150.50 with
                    // knd 1000 gives 150500. It is converted to double because Excel cells take
                    // double.
                    double sum = Convert.ToDouble(r.GetDecimal(1) * knd);
                    usedRange[21, 4] = Convert.ToDouble(knd);
                    usedRange[21, 5] = Convert.ToDouble(r.GetDecimal(1));
                    usedRange[21, 6] = sum;
                    usedRange[21, 7] = sum;
                }
            }
            #endregion
            // Visible is set only after all cells are filled, so the user sees the finished
            // workbook, and the Excel process stays open under the user's control.
            excelapp.Visible = true;
        }

        /// <summary>
        /// NPOI version of aktMEK. It writes "акт.xls" into dir without starting Excel, and takes
        /// the MO code from _mo.
        /// </summary>
        public void aktMEKzip(string dir,  int year, int month, MO _mo)
        {
            // The template is opened read-only. HSSFWorkbook reads the whole stream into memory,
            // which lets the file be closed right after.
            var fs1 = new FileStream(Environment.CurrentDirectory + @"\Templates\akt СМП.xls", FileMode.Open, FileAccess.Read);
            var hssfworkbook1 = new HSSFWorkbook(fs1);
            fs1.Close();
            // NPOI rows are zero-based, so GetRow(20) is sheet row 21, the same row aktMEK fills.
            // Cells[i] is the i-th cell stored in the row, so the template must keep those cells
            // present.
            var sheet1 = hssfworkbook1.GetSheetAt(0);
            sheet1.GetRow(20).Cells[0].SetCellValue(ProgramContext.Current.Company.ShortName);
            decimal knd = 0;
            #region SELECTS
            using (var db = new DbWorker(this))
            {
                string selectDoc = @"  select Payer,ShortName,Number,cast(Month as smallint) as month,Year,sum(csCount) Count,sum(csSum) Sum
                                    from (  
                                        select  Payer,
                                                Month,Year,MOCode,Number,ShortName,
                                                (select count(1) from Cases where ReportId=Reports.Id) csCount,
                                                (select isnull(sum(sum), 0) from Cases where ReportId=Reports.Id) csSum
                                        from Reports join MO on Reports.MOCode=MO.Code
                                        where year=" + year + " and month=" + month + " and mocode=" + _mo.Code.ToString() + " and Payer=" + ProgramContext.Current.Company.Code + @" and Payer<>0) as t
                                    group by Payer,Month,MOCode,Number,ShortName,Year";
                string selectCost = @"select mocode,podushNorm,kolvo_Astra,kolvo_RGS 
                                      from SpPodushNorm 
                                      where Year*12+Month =" + (year * 12 + month) + "and MOCode=" + _mo.Code.ToString();
                string tm = "";
                string nd = "";
                // The loop keeps the values of the last report row read. With no rows, the name,
                // date and period cells keep their template text.
                foreach (IDataRecord m in db.Select(selectDoc))
                {
                    sheet1.GetRow(7).Cells[1].SetCellValue(m.GetString(1));
                    sheet1.GetRow(9).Cells[1].SetCellValue(DateTime.Now.ToShortDateString());
                    sheet1.GetRow(9).Cells[5].SetCellValue(DateTime.Now.ToShortTimeString());
                    sheet1.GetRow(20).Cells[1].SetCellValue(m.GetInt32(5));
                    if (month.ToString().Length == 1)
                        tm = "0" + month;
                    else
                        tm = month.ToString();
                    switch (month)
                    {
                        case 1:
                        case 3:
                        case 5:
                        case 7:
                        case 8:
                        case 10:
                        case 12: nd = "31";
                            break;
                    }
                    switch (month)
                    {
                        case 4:
                        case 6:
                        case 9:
                        case 11:
                            nd = "30";
                            break;
                    }
                    if (month == 2)
                    {
                        if (DateTime.IsLeapYear(year))
                            nd = "29";
                        else
                            nd = "28";
                    }

                    sheet1.GetRow(8).Cells[1].SetCellValue("с 01." + tm + "." + year + " по " + nd + "." + tm + "." + year);

                }

                // As in aktMEK, the last cost row wins. The knd choice reads the code of the
                // current company, not of the MO.
                foreach (IDataRecord r in db.Select(selectCost))
                {
                    if (ProgramContext.Current.Company.Code == 45001)
                        knd = r.GetDecimal(2);
                    else
                        knd = r.GetDecimal(3);
                    double sum = Convert.ToDouble(r.GetDecimal(1) * knd);
                    sheet1.GetRow(20).Cells[2].SetCellValue(Convert.ToDouble(knd));
                    sheet1.GetRow(20).Cells[3].SetCellValue(Convert.ToDouble(r.GetDecimal(1)));
                    sheet1.GetRow(20).Cells[4].SetCellValue(sum);
                    sheet1.GetRow(20).Cells[5].SetCellValue(sum);
                }
            }
            #endregion
            // FileMode.Create overwrites any акт.xls already in dir. The using block closes the
            // stream after Write.
            using (var fs = new FileStream(dir + @"\акт.xls", FileMode.Create, FileAccess.Write))
            {
                hssfworkbook1.Write(fs);
            }
        }
       
        
        /// <summary>
        /// Builds the invoice from a template for one MO and payer code and returns the filled
        /// workbook without saving it, so the caller decides where to write it. smoCode both
        /// filters the reports by Payer and picks the count column for the cost.
        /// </summary>
        public HSSFWorkbook Schetzip(string dir, int year, int month, int moCode, int smoCode)
        {
            var fs1 = new FileStream(Environment.CurrentDirectory + @"\Templates\счет СМП.xls", FileMode.Open, FileAccess.Read);
            var hssfworkbook1 = new HSSFWorkbook(fs1);
            var sheet1 = hssfworkbook1.GetSheetAt(0);
            decimal knd = 0;
            #region SELECTS
            using (var db = new DbWorker(this))
            {
                string selectDoc = @"  select Payer,ShortName,Number,cast(Month as smallint) as month,Year,sum(csCount) Count,sum(csSum) Sum
                                    from (  
                                        select  Payer,
                                                Month,Year,MOCode,Number,ShortName,
                                                (select count(1) from Cases where ReportId=Reports.Id) csCount,
                                                (select isnull(sum(sum), 0) from Cases where ReportId=Reports.Id) csSum
                                        from Reports join MO on Reports.MOCode=MO.Code
                                        where year=" + year + " and month=" + month + " and mocode=" + moCode + " and Payer=" + smoCode + @" and Payer<>0) as t
                                    group by Payer,Month,MOCode,Number,ShortName,Year";
                string selectCost = @"select mocode,podushNorm,kolvo_Astra,kolvo_RGS 
                                      from SpPodushNorm 
                                      where Year*12+Month =" + (year * 12 + month) + "and MOCode=" + moCode;
                string tm = "";
                string nd = "";
                foreach (IDataRecord m in db.Select(selectDoc))
                {
                    // The MO short name goes into two places on the sheet, rows 1 and 8 in
                    // one-based numbering.
                    sheet1.GetRow(0).Cells[0].SetCellValue(m.GetString(1));
                    sheet1.GetRow(7).Cells[0].SetCellValue(m.GetString(1));
                    // Column 2 of the report query is the report Number. The cell next to it gets
                    // " от " plus today's date.
                    sheet1.GetRow(12).Cells[3].SetCellValue(m.GetString(2));
                    sheet1.GetRow(12).Cells[4].SetCellValue("  от " + DateTime.Now.ToShortDateString());
                    if (month.ToString().Length == 1)
                        tm = "0" + month;
                    else
                        tm = month.ToString();
                    switch (month)
                    {
                        case 1:
                        case 3:
                        case 5:
                        case 7:
                        case 8:
                        case 10:
                        case 12: nd = "31";
                            break;
                    }
                    switch (month)
                    {
                        case 4:
                        case 6:
                        case 9:
                        case 11:
                            nd = "30";
                            break;
                    }
                    if (month == 2)
                    {
                        if (DateTime.IsLeapYear(year))
                            nd = "29";
                        else
                            nd = "28";
                    }

                    // The period text is prefixed with the service wording. The last-day logic is
                    // the same as in aktMEK.
                    sheet1.GetRow(19).Cells[1].SetCellValue("Оказанная медицинская помощь с 01." + tm + "." + year + " по " + nd + "." + tm + "." + year);

                }

                foreach (IDataRecord r in db.Select(selectCost))
                {
                    // Here the column choice depends on the smoCode argument rather than the
                    // current company. 45001 takes kolvo_Astra, any other value takes kolvo_RGS.
                    if (smoCode == 45001)
                        knd = r.GetDecimal(2);
                    else
                        knd = r.GetDecimal(3);
                    double sum = Convert.ToDouble(r.GetDecimal(1) * knd);
                    string str = "";
                    int numb = 0;
                    // Convert.ToInt32 rounds to the nearest integer, so the fraction can be
                    // negative. For 1234.75 it rounds to 1235, the fraction is -0.25 and the
                    // kopecks become 100 - 25 = 75. For 1234.25 they are 25.
                    if (Convert.ToInt32(((sum - Convert.ToDouble(Convert.ToInt32(sum))) * 100)) < 0)
                        numb = 100 + Convert.ToInt32(((sum - Convert.ToDouble(Convert.ToInt32(sum))) * 100));
                    else
                        numb = Convert.ToInt32(((sum - Convert.ToDouble(Convert.ToInt32(sum))) * 100));
                    // Row 20 (zero-based 19) holds the count, the norm and the sum. Rows 20–21 of
                    // column 7 and row 23 of column 3 repeat the sum as totals.
                    sheet1.GetRow(19).Cells[5].SetCellValue(Convert.ToDouble(knd));
                    sheet1.GetRow(19).Cells[6].SetCellValue(Convert.ToDouble(r.GetDecimal(1)));
                    sheet1.GetRow(23).Cells[3].SetCellValue(sum);
                    sheet1.GetRow(19).Cells[7].SetCellValue(sum);
                    sheet1.GetRow(20).Cells[7].SetCellValue(sum);
                    sheet1.GetRow(21).Cells[7].SetCellValue(sum);
                    // The (int) cast truncates, so 1234.75 passes 1234 to RusNumber.Str. The
                    // kopecks from above supply the 75.
                    str = RusNumber.Str((int)sum) + "руб.  " + numb + " коп.";
                    sheet1.GetRow(24).Cells[0].SetCellValue(str);
                }
            }
            #endregion
            // The workbook lives only in memory. The dir argument is not read in this method.
            return hssfworkbook1;
        }

        #endregion
        #region MEK

        #region Month Reports files
        /// <summary>
        /// Стата с учетом отказчиков
        /// </summary>
        /// <param name="m1">Мес НАЧАЛО периода</param>
        /// <param name="y1">Год НАЧАЛО периода</param>
        /// <param name="m2">Мес КОНЕЦ периода</param>
        /// <param name="y2">Год КОНЕЦ периода</param>
        public void MakeStatFormTF(int m1, int y1, int m2, int y2, int mocode = 0)
        {
            // The start year y1 alone picks the layout variant. The end month and year are only
            // passed through.
            if (y1 >= 2016)
                MakeStatFormTF_2016(m1, y1, m2, y2, mocode);
            else if (y1 == 2015)
                MakeStatFormTF_2015(m1, y1, m2, y2, mocode);
            else
                MakeStatFormTF_2014(m1, y1, m2, y2, mocode);
        }
        /// <summary>
        /// Fills two sheets of the statistics template for the months m1/y1 to m2/y2. Sheet 1 uses
        /// talons with prNov=0. Sheet 2 drops MEK-sanctioned talons and adds prNov=1 talons. mocode
        /// 0 means all MOs.
        /// </summary>
        public void MakeStatFormTF_2016(int m1, int y1, int m2, int y2, int mocode = 0)
        {
            EXCEL.Application excelapp = new EXCEL.Application();
            EXCEL.Workbook workbook = excelapp.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\стат в т.ч. с МЭК.xls");
            EXCEL.Worksheet worksheet = (EXCEL.Worksheet)workbook.Worksheets[1];

            // Maps each MO code to a row offset in the template. The sheet row is offset + 11, so
            // 450030 with offset 1 lands in row 12. Offsets run up to 53, giving row 64, which
            // fits the 75-slot arrays below.
            var armoid = new[,]
            {
                {450009, 45}, 
                {450022, 23}, 
                {450025, 53}, 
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
                {450051, 22}
            };

            // The month names come from the current culture. A single month gives "за <month>
            // <year> года." and a range gives "за <month> <year>-<month> <year> года".
            string period = "за " + new DateTime(y1, m1, 1).ToString("MMMM yyyy").ToLower();
            if (m1 != m2 || y1 != y2)
            {
                period = period + "-" + new DateTime(y2, m2, 1).ToString("MMMM yyyy").ToLower() + " года";
            }
            else period += " года.";
            worksheet.Cells[2, 1] = "Раздел. VI.  Основные  показатели  деятельности  организаций  по  оказанию";
            worksheet.Cells[3, 1] = "иных  видов  медицинской  помощи";
            worksheet.Cells[5, 1] = period;

            //Из стат талонов
            var qSelectTalon = string.Format(@"  select  {0},
                count(1)Vvis,
                sum(sum)as Vsum,
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end) as v017, 
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then sum else 0 end) as s017,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then 1 else 0 end)as v56,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then sum else 0 end) as s56,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then 1 else 0 end)as vIng,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then sum else 0 end)as sIng
                from    Cases join PersonalData on Cases.PatientId = PersonalData.Id
                where   year(StartDate)*12+month(StartDate) between {1} and {2} and smocode!=0 and prnov=0", mocode == 0 ? "cases.mocode" : mocode.ToString(), y1 * 12 + m1, y2 * 12 + m2);
            // {0} is the literal mocode when filtering, so column 0 still returns the code. The
            // period is an inclusive range of year*12+month values, so m1 of 11 in year y to m2 of
            // 2 in year y+1 covers y*12+11 to y*12+14. datediff(yyyy) counts year boundaries
            // crossed, so the age groups are by birth year, and the 55 + 5*IsMale limit is 55 for
            // women and 60 for men.
            if (mocode == 0)
                qSelectTalon += " group by cases.mocode";
            else qSelectTalon += " and cases.mocode=@mocode group by cases.mocode";
            // The format string uses only {1} and {2}. Each SpPodushNorm row contributes
            // PodushNorm*(kolvo_Astra+kolvo_RGS) for every month in the range.
            var qSelectCost = string.Format(@"select MOcode,SUM(sAR)
		        from(SELECT mocode,PodushNorm*kolvo_Astra +kolvo_RGS*PodushNorm as sAR
		        FROM SpPodushNorm
		        where   year*12+month between {1} and {2} )as qqq", mocode == 0 ? "cases.mocode" : mocode.ToString(), y1 * 12 + m1, y2 * 12 + m2);

            // The filter goes after the derived table qqq, so it applies to the summed rows, not
            // inside the subquery.
            if (mocode == 0)
                qSelectCost += " group by mocode";
            else qSelectCost += " where mocode=@mocode group by mocode";
            
            //Из стат талонов с учетом отказов
            var qSelectTalon2 = string.Format(@"  select  {0},
                count(1)Vvis,
                sum(sum)as Vsum,
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then 1 else 0 end) as v017, 
                sum(case when  (SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)<18 then sum else 0 end) as s017,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then 1 else 0 end)as v56,
                sum(case when ((SMOCode=45001 or SMOCode=45002) and datediff(yyyy,BirthDate,CURRENT_TIMESTAMP)>=(55 + 5*cast(IsMale as int))) then sum else 0 end) as s56,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then 1 else 0 end)as vIng,
                sum(case when (SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002) then sum else 0 end)as sIng
                from    Cases join PersonalData on Cases.PatientId = PersonalData.Id
                where   year(StartDate)*12+month(StartDate) between {1} and {2} and smocode!=0 and ((SANK_MEK is null and prNov=0) or prNov=1)", mocode == 0 ? "cases.mocode" : mocode.ToString(), y1 * 12 + m1, y2 * 12 + m2);
            
            // Unlike qSelectTalon, this query keeps talons without SANK_MEK among prNov=0 and adds
            // all prNov=1 talons, which gives the figures after refusals.
            if (mocode == 0)
                qSelectTalon2 += " group by cases.mocode";
            else qSelectTalon2 += " and cases.mocode=@mocode group by cases.mocode";
            
            // The cost query has the same text as qSelectCost, so both sheets get the same
            // capitation totals.
            var qSelectCost2 = string.Format(@"select MOcode,SUM(sAR)
		        from(SELECT mocode,PodushNorm*kolvo_Astra +kolvo_RGS*PodushNorm as sAR
		        FROM SpPodushNorm
		        where   year*12+month between {1} and {2} )as qqq", mocode == 0 ? "cases.mocode" : mocode.ToString(), y1 * 12 + m1, y2 * 12 + m2);

            if (mocode == 0)
                qSelectCost2 += " group by mocode";         
            else qSelectCost2 += " where mocode=@mocode group by mocode";

            // One DbWorker runs the three reads for sheet 1 in order. The arrays, indexed by sheet
            // row, carry talon figures from the first read into the cost read.
            using (var db = new DbWorker(this))
            {
                // 75 slots cover every row the armoid table can produce, up to row 64.
                var cst = new decimal[75];
                var visits = new decimal[75];
                var visits017 = new decimal[75];
                var visits56 = new decimal[75];

                foreach (IDataRecord r in db.Select(qSelectTalon, new DbParameter[] { new SqlParameter("@mocode", mocode) })) //Талоны
                {
                    int k = 0;
                    // Overwrites the mocode parameter. All queries were built before this point,
                    // so the overwrite does not change them, and a filtered query returns only
                    // rows of that code.
                    mocode = r.GetInt32(0);
                    // Linear search through armoid. A code that is not in the table runs k past
                    // the last entry and throws IndexOutOfRangeException, which ends the report.
                    while (armoid[k, 0] != mocode) { k++; }
                    // The same offset + 11 row is used for every loop, so talon and cost values
                    // for one MO land on the same sheet row.
                    int xc = armoid[k, 1] + 11;
                    worksheet.Cells[xc, 8] = r.GetInt32(1);
                    worksheet.Cells[xc, 9] = r.GetInt32(3);
                    worksheet.Cells[xc, 10] = r.GetInt32(5);
                    worksheet.Cells[xc, 11] = r.GetInt32(7);
                    // Column 8 of the query is sIng, the sum for other payers. It is shown in
                    // column 19 and kept in cst so the cost loop can add it to the capitation
                    // total.
                    worksheet.Cells[xc, 19] = r.GetDecimal(8);
                    cst[xc] = r.GetDecimal(8);

                    visits[xc] = r.GetInt32(1);
                    visits017[xc] = r.GetInt32(3);
                    visits56[xc] = r.GetInt32(5);
                }

                // Must run after the talon loop, because it reads cst, visits, visits017 and visits56
                // filled there. For an MO with no talons the arrays stay 0, so the shares are 0.
                foreach (IDataRecord r1 in db.Select(qSelectCost, new DbParameter[] { new SqlParameter("@mocode", mocode) })) //Стоимость
                {
                    int k = 0;
                    mocode = r1.GetInt32(0);
                    while (armoid[k, 0] != mocode) { k++; }
                    int xc = armoid[k, 1] + 11;
                    // p32 is capitation plus other-payer sum. Shares are p32 divided by all visits
                    // times the group's visits, rounded to cents through *100 and Int64. For p32
                    // 1000, 3 visits and 1 child visit: 333.333…*100 gives 33333, which becomes
                    // 333.33.
                    var p32 = r1.GetDecimal(1) + cst[xc];
                    worksheet.Cells[xc, 16] = p32;
                    worksheet.Cells[xc, 17] = visits[xc] == 0 ? 0 : (Convert.ToDecimal(Convert.ToInt64(p32 / visits[xc] * visits017[xc] * 100)) / 100);
                    worksheet.Cells[xc, 18] = visits[xc] == 0 ? 0 : (Convert.ToDecimal(Convert.ToInt64(p32 / visits[xc] * visits56[xc] * 100)) / 100);
                }

                // Runs the same query as the first loop, so columns 12–15 get the same counts as
                // columns 8–11 on this sheet.
                foreach (IDataRecord r2 in db.Select(qSelectTalon, new DbParameter[] { new SqlParameter("@mocode", mocode) })) //Талоны У
                {
                    int k = 0;
                    mocode = r2.GetInt32(0);
                    while (armoid[k, 0] != mocode) { k++; }
                    int xc = armoid[k, 1] + 11;
                    worksheet.Cells[xc, 12] = r2.GetInt32(1);
                    worksheet.Cells[xc, 13] = r2.GetInt32(3);
                    worksheet.Cells[xc, 14] = r2.GetInt32(5);
                    worksheet.Cells[xc, 15] = r2.GetInt32(7);
                }
            }
            //Из стат талонов с учетом отказов
            {
                // The second block repeats the three reads on sheet 2 with qSelectTalon2 and
                // qSelectCost2.
                EXCEL.Worksheet worksheet0 = (EXCEL.Worksheet)workbook.Worksheets[2];

                using (var db = new DbWorker(this))
                {
                    // New arrays, so sheet-1 figures do not carry over into the sheet-2 shares.
                    var cst = new decimal[75];
                    var visits = new decimal[75];
                    var visits017 = new decimal[75];
                    var visits56 = new decimal[75];

                    foreach (IDataRecord r in db.Select(qSelectTalon2, new DbParameter[] { new SqlParameter("@mocode", mocode) })) //Талоны
                    {
                        int k = 0;
                        mocode = r.GetInt32(0);
                        while (armoid[k, 0] != mocode) { k++; }
                        int xc = armoid[k, 1] + 11;
                        worksheet0.Cells[xc, 8] = r.GetInt32(1);
                        worksheet0.Cells[xc, 9] = r.GetInt32(3);
                        worksheet0.Cells[xc, 10] = r.GetInt32(5);
                        worksheet0.Cells[xc, 11] = r.GetInt32(7);
                        worksheet0.Cells[xc, 19] = r.GetDecimal(8);
                        cst[xc] = r.GetDecimal(8);

                        visits[xc] = r.GetInt32(1);
                        visits017[xc] = r.GetInt32(3);
                        visits56[xc] = r.GetInt32(5);
                    }

                    foreach (IDataRecord r1 in db.Select(qSelectCost2, new DbParameter[] { new SqlParameter("@mocode", mocode) })) //Стоимость
                    {
                        int k = 0;
                        mocode = r1.GetInt32(0);
                        while (armoid[k, 0] != mocode) { k++; }
                        int xc = armoid[k, 1] + 11;
                        var p32 = r1.GetDecimal(1) + cst[xc];
                        worksheet0.Cells[xc, 16] = p32;
                        worksheet0.Cells[xc, 17] = visits[xc] == 0 ? 0 : (Convert.ToDecimal(Convert.ToInt64(p32 / visits[xc] * visits017[xc] * 100)) / 100);
                        worksheet0.Cells[xc, 18] = visits[xc] == 0 ? 0 : (Convert.ToDecimal(Convert.ToInt64(p32 / visits[xc] * visits56[xc] * 100)) / 100);
                    }

                    foreach (IDataRecord r2 in db.Select(qSelectTalon2, new DbParameter[] { new SqlParameter("@mocode", mocode) })) //Талоны У
                    {
                        int k = 0;
                        mocode = r2.GetInt32(0);
                        while (armoid[k, 0] != mocode) { k++; }
                        int xc = armoid[k, 1] + 11;
                        worksheet0.Cells[xc, 12] = r2.GetInt32(1);
                        worksheet0.Cells[xc, 13] = r2.GetInt32(3);
                        worksheet0.Cells[xc, 14] = r2.GetInt32(5);
                        worksheet0.Cells[xc, 15] = r2.GetInt32(7);
                    }
                }

                // Excel is shown only after both sheets are filled. The workbook is left open and
                // unsaved for the user.
                excelapp.Visible = true;
            }
        }
        #endregion
        
        #endregion
        #endregion
    }
}
