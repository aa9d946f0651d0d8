/*
 * Fills a copy of an Excel template with a billing summary for a range of months and then shows it
 * to the user. MakeSvod2015 picks a builder by the start year alone. MakeSvod writes a title line,
 * then runs three queries through one DbWorker. Each MO's figures go on row 5 plus its pos1 value,
 * and the payer code picks the column. Periods are compared as year*12+month, so a range can cross
 * a year end: December 2014 is 24180 and January 2015 is 24181.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.Office.Interop.Excel;

namespace Ambulance.BaseClasses
{
    public partial class AmbDb:SqlDbBase
    {
        /// <summary>
        /// The range is inclusive at both ends because every query uses SQL between. For example,
        /// m1=11, y1=2014, m2=2, y2=2015 covers 24179 through 24182, four months.
        /// </summary>
        public void MakeSvod(int m1, int y1, int m2, int y2)
        {
            var excel = new Microsoft.Office.Interop.Excel.Application();
            // Workbooks.Add opens the file as a template, so the sheet is filled in a new unsaved
            // workbook. The path is relative to the process's current directory.
            Workbook wbook = excel.Workbooks.Add(Environment.CurrentDirectory + "\\Templates\\свод.xls");
            Worksheet wsheet = (Worksheet)(wbook.Worksheets[1]);
            Microsoft.Office.Interop.Excel.Range usedRange = wsheet.UsedRange;
            // Month names come from the current culture and are lowercased.
            string s = "Предъявлено счетов по скорой медицинской помощи за " +
                       new DateTime(y1, m1, 1).ToString("MMMM yyyy").ToLower();
            // A single month ends with " года." and a span joins both months with a hyphen and
            // ends with " года" without the period.
            if (m1 != m2 || y1 != y2)
                s += "-" + new DateTime(y2, m2, 1).ToString("MMMM yyyy").ToLower() + " года";
            else
                s += " года.";
            usedRange.Cells[1, 1].Value2 = s;
            int row = 5;
            int m = 0;
            using (var dbw = new DbWorker(this))
            {
                // Returns one row per matching report with the MO code, count, sum, payer and
                // pos1, ordered by pos1.
                IEnumerable<IDataRecord> sc =
                    dbw.Select(
                        "select Code,csCount,Sum,Payer,pos1 \r\n" +
                        "                                     from MO left join Reports on Reports.MOCode=MO.Code \r\n" +
                        "                                     where State&2=2 and year*12+month between " +
                        (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + "\r\n" +
                        "                                     order by pos1");
                // Returns one count of _Persons rows per payer and MO within the period. Its
                // columns are payer, MO code and count.
                IEnumerable<IDataRecord> counts = dbw.Select("select Payer,a.mocode,count(1) \r\n" +
                                                             "                                        from _Persons a \r\n" +
                                                             "                                        where a.year*12+a.month between " +
                                                             (y1 * 12 + m1) + " and " + (y2 * 12 + m2) +
                                                             " \r\n" +
                                                             "                                        group by a.Payer,a.mocode");

                // The inner query turns each patient's cases at one MO on one calendar day into a
                // single row, leaving out four IDRMP values. The outer query counts those rows per
                // MO, so three cases for one patient on one day count as 1.
                string pat =
                    @"
                        select pos1,MO.ShortName,count(*)as count1
                          from MO join
                            (SELECT ShortName,COUNT(1) as kol_na_chel,cast(StartDate as date)as dayV,PatientId,SMOCode,LastName,FirstName,SecondName,BirthDate,PolSN
                                FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId 
                                where (IDRMP!=414 and IDRMP!=407 and IDRMP!=410 and IDRMP!=409)
                                and year(StartDate)*12+month(StartDate) between " +
                    (y1*12+m1) + " and " + (y2*12+m2) + @"
                                group by MOCode,ShortName,SMOCode,PatientId,LastName,FirstName,SecondName,BirthDate,PolSN,cast(StartDate as date)
                            ) as lo on lo.ShortName=MO.ShortName
                                group by pos1,MO.ShortName
                                order by pos1";
                // Groups the report rows by MO code. GetValues copies each record's fields into a
                // new array, so the groups hold plain values.
                foreach (IGrouping<int,object[]> f in sc.GroupBy(rc=> (int) rc[0],rc=>
                                                                                                               {
                                                                                                                   var vals = new object[5];
                                                                                                                   rc.GetValues(vals);
                                                                                                                   return vals;
                                                                                                               } 
                         ))
                {
                    // Every row in a group belongs to one MO, so the first row's pos1 gives the
                    // row for all of them.
                    row = 5 + (int) f.First()[4];
                    usedRange.Cells[row, 11].Value2 =
                        f.Sum(d => (int) d[3] == 0 ? (int) d[1] : 0);
                    usedRange.Cells[row, 13].Value2 =
                        f.Sum(d => (int) d[3] == 0 ? (decimal) d[2] : 0);

                    usedRange.Cells[row, 2].Value2 =
                        f.Sum(d => (int)d[3] == 45001 ? (int)d[1] : 0);
                    usedRange.Cells[row, 4].Value2 =
                        f.Sum(d => (int)d[3] == 45001 ? (decimal)d[2] : 0);
                    usedRange.Cells[row, 5].Value2 =
                        f.Sum(d => (int)d[3] == 45002 ? (int)d[1] : 0);
                    usedRange.Cells[row, 7].Value2 =
                        f.Sum(d => (int)d[3] == 45002 ? (decimal)d[2] : 0);
                    usedRange.Cells[row, 8].Value2 =
                        f.Sum(d => (int)d[3] == 45 ? (int)d[1] : 0);
                    usedRange.Cells[row, 10].Value2 =
                        f.Sum(d => (int)d[3] == 45 ? (decimal)d[2] : 0);
                }
                foreach (IGrouping<int,object[]> f in counts.GroupBy(rc=> (int) rc[1],rc=> 
                                                                                                       {
                                                                                                           var vals = new object[3];
                                                                                                           rc.GetValues(vals);
                                                                                                           return vals;
                                                                                                       } ))
                {
                    // This block takes the row from Current.MO, indexed by the MO code in the
                    // group key, rather than from a query column.
                    row = 5 + Current.MO[f.Key].Pos1;
                    usedRange.Cells[row, 3].Value2 =
                        f.Sum(d => (int) d[0] == 45001 ? (int) d[2] : 0);
                    usedRange.Cells[row, 6].Value2 =
                        f.Sum(d => (int) d[0] == 45002 ? (int) d[2] : 0);
                    usedRange.Cells[row, 9].Value2 =
                        f.Sum(d => (int) d[0]==45 ? (int) d[2] : 0);
                    usedRange.Cells[row, 12].Value2 =
                        f.Sum(d => (int) d[0] == 0 ? (int) d[2] : 0);
                }
                // The row is 5 + pos1, as in the other blocks, so the count lands on its own MO.
                foreach (IDataRecord row1 in dbw.Select(pat))
                {
                    // Column 0 is pos1 and column 2 is the patient-day count.
                    m = row1.GetInt32(0);
                    var mr = m + 5;
                    wsheet.Cells[mr, 17] = row1.GetInt32(2);
                }
            }
            // The workbook is only made visible. It is not saved or closed, so the user handles it
            // in Excel.
            excel.Visible = true;
        }


        /// <summary>
        /// Only y1 is checked, so a range that starts in 2015 and ends in 2016 still goes to
        /// MakeSvod_2015.
        /// </summary>
        public void MakeSvod2015(int m1, int y1, int m2, int y2)
        {
            if (y1 >= 2016)
            {
                MakeSvod_2016(m1, y1, m2, y2);
                return;
            }
            if (y1 == 2015)
            {
                MakeSvod_2015(m1, y1, m2, y2);
                return;
            }

            // Start years before 2015 fall through to the generic MakeSvod layout.
            MakeSvod(m1, y1, m2, y2);
        }
    }
}
