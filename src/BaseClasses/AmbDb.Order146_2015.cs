/*
 * Fills an Excel report from a template with case counts, case sums and per-capita norm sums from
 * the database, both for one month and for the year up to that month. The method loops over two
 * period modes and three payer groups. For each combination it runs three queries through its own
 * DbWorker and writes the results into the worksheet for that payer group. Counts and norm sums
 * from the second and third groups are added up across passes and written as totals to row 6 of
 * the first worksheet. At the end Excel is made visible, with the workbook left open and unsaved.
 */
using System;
using System.Linq;
using Dapper;
using System.Data.Common;

namespace Ambulance.BaseClasses
{
    public partial class AmbDb : SqlDbBase
    {
        /// <summary>
        /// A mocode of 0 means all MOs; any other value adds a Cases.mocode or MOCode condition to
        /// all three queries. The month value serves both as an exact match and as an upper bound
        /// within the year.
        /// </summary>
        public void MakeOrder146_2015(int month, int year, int mocode = 0)
        {
            Microsoft.Office.Interop.Excel.Application excelApp = new Microsoft.Office.Interop.Excel.Application();
            // The template is looked up under Templates in the process's current directory, so the
            // working directory at call time decides which file opens.
            Microsoft.Office.Interop.Excel.Workbook excelWB = excelApp.Workbooks.Add(System.Environment.CurrentDirectory + @"\Templates\приказ146.xls");
            Microsoft.Office.Interop.Excel.Worksheet excelWs = null;
            using (DbWorker dbWorker = new DbWorker(this))
            {
                // Index j picks the same payer group in all three arrays. Payer 45 pairs with
                // every nonzero SMO code other than 45001 and 45002, and the other two pair with
                // themselves.
                int[] smoCodes = {45, 45001, 45002 };
                string[] smoCodeFilter = { "SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002", "SMOCode=45001", "SMOCode=45002" };
                // Index i picks the period: with month 3, i=0 gives only month 3 and i=1 gives
                // months 1 to 3 of the year.
                string[] eqSign = { "=", "<=" };
                // Names ending in 1 hold single-month values and names ending in 2 hold
                // year-to-date values; only groups j=1 and j=2 add to them.
                int ukCount1 = 0;
                int ukCount2 = 0;
                int erslCount1 = 0;
                int erslCount2 = 0;
                decimal normSum1 = 0;
                decimal normSum2 = 0;
                for (int i = 0; i <= 1; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        var query = String.Format(@"select Payer,count(1) as csCount, isnull(sum(Cases.sum), 0) 
                                                from Cases join Reports on ReportId=Reports.Id
                                                 where year={0} and month{4}{1} {2} and Payer={3}
                                                 group by Payer", year, month, mocode!=0?" and Cases.mocode="+mocode.ToString():"", smoCodes[j], eqSign[i]);
                        // Counts distinct combinations of MO, SMO, patient and calendar day among
                        // cases whose IDRMP is outside the four excluded values, so several cases
                        // for one patient on one day count once.
                        var query1 = String.Format(@"  select  count(*)as c1                                
                                                from MO join
                                                (SELECT ShortName,COUNT(1) as kol_na_chel,cast(StartDate as date)as dayV,PatientId,SMOCode,
                                                LastName,FirstName,SecondName,BirthDate,PolSN,IsMale
                                                    FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId 
                                                    where (IDRMP!=414 and IDRMP!=407 and IDRMP!=410 and IDRMP!=409)
                                                    and year(StartDate)={1} and month(StartDate){4}{2}{0}
                                                    group by MOCode,ShortName,SMOCode,PatientId,LastName,FirstName,SecondName,BirthDate,PolSN,cast(StartDate as date),IsMale
                                                    ) as lo on lo.ShortName=MO.ShortName 
                                                where {3}", mocode==0?"":" and MOCode="+mocode.ToString(), year, month, smoCodeFilter[j],eqSign[i]);
                        // Returns two sums of norm times quantity. Column 0 is read for j=1 and
                        // column 1 for j=2, through GetDecimal(j-1).
                        var query2 = String.Format(@"select isnull(SUM(sA), 0) sA, isnull(SUM(sR), 0) sR
                                                        from
                                                        (SELECT mocode,PodushNorm*kolvo_Astra as sA,kolvo_RGS*PodushNorm as sR
	                                                        FROM SpPodushNorm
	                                                        where year={0} and month{2}{1}{3})as qqq",year,month,eqSign[i],mocode==0?"":" and MOCode="+mocode.ToString());
                        excelWs =(Microsoft.Office.Interop.Excel.Worksheet) excelWB.Worksheets[j+1];
                        using (DbWorker dbWorker2 = new DbWorker(this))
                        {
                            int k = 0;
                            // The first group writes at row 20 instead of row 6, which leaves row
                            // 6 of the first worksheet free for the totals.
                            if(j==0)k = 14;
                            foreach (var r in dbWorker2.Select(query))
                            {
                                // Columns 4 and 8 take the single-month count and sum, and columns
                                // 5 and 9 take the year-to-date ones. The case sum is written only
                                // for the first group, which skips the norm sums below.
                                if (i == 0)
                                {
                                    if (j == 0)
                                        excelWs.Cells[6 + k, 8] = r.GetDecimal(2);
                                    excelWs.Cells[6 + k, 4] = r.GetInt32(1);
                                    if (j == 1 || j == 2)
                                        ukCount1 += r.GetInt32(1);
                                    
                                }
                                if (i == 1)
                                {
                                    if (j == 0)
                                        excelWs.Cells[6 + k, 9] = r.GetDecimal(2);
                                    excelWs.Cells[6 + k, 5] = r.GetInt32(1);
                                    if (j == 1 || j == 2)
                                        ukCount2 += r.GetInt32(1);
                                    
                                }

                            }
                            foreach(var r in dbWorker2.Select(query1))
                            {
                                if(i==0)
                                {
                                    excelWs.Cells[6 + k, 6] = r.GetInt32(0);
                                    if (j == 1 || j == 2)
                                        erslCount1 += r.GetInt32(0);
                                    
                                }
                                if (i == 1)
                                {
                                    excelWs.Cells[6 + k, 7] = r.GetInt32(0);
                                    if (j == 1 || j == 2)
                                        erslCount2 += r.GetInt32(0);
                                    
                                }
                            }
                            // For the second and third groups, row 6 columns 8 and 9 receive the
                            // norm sum in place of a case sum.
                            if (j != 0)
                                foreach (var r in dbWorker2.Select(query2))
                                {
                                    if (i == 0)
                                    {
                                        excelWs.Cells[6,8] = r.GetDecimal(j-1);
                                        normSum1 += r.GetDecimal(j-1);
                                        
                                    }
                                    if (i == 1)
                                    {
                                        excelWs.Cells[6,9] = r.GetDecimal(j-1);
                                        normSum2 += r.GetDecimal(j-1);
                                        
                                    }

                                }

                        }
                        // The totals are rewritten to the first worksheet after every pass, so the
                        // last pass (i=1, j=2) leaves the complete figures.
                        excelWs =(Microsoft.Office.Interop.Excel.Worksheet) excelWB.Worksheets[1];
                        excelWs.Cells[6, 4] = ukCount1;
                        excelWs.Cells[6, 5] =ukCount2;
                        excelWs.Cells[6, 6] = erslCount1;
                        excelWs.Cells[6, 7] = erslCount2;
                        excelWs.Cells[6, 8] = normSum1;
                        excelWs.Cells[6, 9] = normSum2;

                    }
                    
                }

                
                // The filled workbook is shown to the user; nothing is saved or closed here.
                excelApp.Visible = true;
            } 

        }

    }
}
