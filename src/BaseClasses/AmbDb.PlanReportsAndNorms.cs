/*
 * Builds Excel reports that set planned calls against actual calls per organisation, and moves
 * per-capita norm data and sanction lists in and out of XML files. Each report method starts Excel
 * through COM interop and creates a workbook from a template in the working directory's Templates
 * folder. It writes a period heading, then fills rows from SQL queries whose pos1 column picks the
 * sheet row, and at the end shows Excel to the user with the workbook unsaved. UnloadNorm writes
 * one company's month of norms to a file named like those LoadNormTF reads back by child-element
 * position to merge into SpPodushNorm, and UnloadNormTF turns that table into a PD_TARIF packet.
 * Periods are compared as year*12+month so a range can cross a year boundary, and each DbWorker
 * reuses one DbCommand, closing each reader before the next query.
 */
using System;
using System.Linq;
using System.Data.Common;
using Dapper;
using System.Data.SqlClient;
using System.Data;
using System.Windows;
using ICSharpCode.SharpZipLib.Zip;

using System.Xml;
using System.Xml.Linq;

namespace Ambulance.BaseClasses
{
    public partial class AmbDb : SqlDbBase
    {
        #region Оставленные функции
        /// <summary>
        /// Fills the plan template with actual and planned call counts per organisation for m1/y1
        /// through m2/y2 inclusive. The bounds become year*12+month, so January to March 2023 is
        /// 24277 to 24279, and a December-to-January range still compares in order. Plan figures
        /// are read only for year y1, even when the range reaches into y2.
        /// </summary>
        public void MakePlan(int m1, int y1, int m2, int y2)
        {
            // Starts a new Excel instance through COM, so Excel must be installed where this runs.
            Microsoft.Office.Interop.Excel.Application aexcel = new Microsoft.Office.Interop.Excel.Application();
            Microsoft.Office.Interop.Excel.Workbook awb;
            Microsoft.Office.Interop.Excel.Worksheet aws;

            // Workbooks.Add with a path creates a new workbook based on that template, leaving the
            // template file as it is; the path is relative to the process working directory.
            awb = aexcel.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\план.xls");
            aws = awb.Worksheets[1];

            // UsedRange begins at the first used cell, so Cells[1, 1] below is the top-left cell
            // of the used area, which is A1 only when the template uses row 1 and column A.
            Microsoft.Office.Interop.Excel.Range r = aws.UsedRange;
            // Month names come from the current culture and are lowercased; a single month gives
            // "За <month yyyy> года." and a range appends "-<month yyyy> года" for the end month,
            // without the full stop.
            string strDate = "За " + new DateTime(y1, m1, 1).ToString("MMMM yyyy").ToLower();
            if (m1 != m2 || y1 != y2)
                strDate += "-" + new DateTime(y2, m2, 1).ToString("MMMM yyyy").ToLower() + " года";
            else
                strDate += " года.";
            r.Cells[1, 1].Value2 = strDate;
            // cell is shared by both loops and holds the current row's pos1.
            int cell = 0;

            using (DbWorker worker = new DbWorker(this))
            {
                // Actual calls: csCount summed per organisation over reports whose State has bit 2
                // set and whose period lies in the range, one row per Code and pos1, ordered by
                // pos1.
                string sql1 = "select Code,sum(csCount)as csCount,pos1 " + Environment.NewLine +
                        "                                     from MO left join Reports on Reports.MOCode=MO.Code " + Environment.NewLine +
                        "                                     where State&2=2 and year*12+month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + Environment.NewLine +
                        "                                     group by Code,pos1" + Environment.NewLine +
                        "                                     order by pos1";
                string sql2 = "select pos1,NCalls" + Environment.NewLine +
                        "                                from PlanG join MO on PlanG.moCode=MO.Code" + Environment.NewLine +
                        "                                where year=" + y1;
                foreach (IDataRecord rec in worker.Select(sql1,
                                                           new DbParameter[] { }))
                {
                    // pos1 is the organisation's position in the template and data rows start six
                    // rows down, so pos1 1 lands in row 7 and pos1 10 in row 16; column 3 gets the
                    // actual count.
                    cell = rec.GetInt32(2);
                    int code = cell + 6;
                    aws.Cells[code, 3] = rec.GetInt32(1);
                }
                foreach (IDataRecord rec in worker.Select(sql2,
                                                           new DbParameter[] { }))
                {
                    cell = rec.GetInt32(0);
                    int code = cell + 6;
                    // The yearly plan NCalls is spread evenly by month: 1200 calls over March to
                    // May gives 1200 / 12 × 3 = 300. The month count is taken as year*12+month, so
                    // November to February counts 4.
                    aws.Cells[code, 2] = (rec.GetDecimal(1) / 12) * (y2 * 12 + m2 - (y1 * 12 + m1) + 1);
                }

            }
            // Making Excel visible hands the filled workbook to the user instead of saving it.
            aexcel.Visible = true;
        }
        /// <summary>
        /// Same layout as MakePlan but for one insurer chosen by the current company code: cases
        /// paid by that payer, norm funding from SpPodushNorm, and monthly plan calls and sums from
        /// PlanG over the whole range.
        /// </summary>
        public void MakePlanSMO(int m1, int y1, int m2, int y2)
        {
            // k_S starts as the current company code and is the Payer value sql1 filters on, so
            // the actual counts are always the current company's own.
            string SMO="0";
            int k_S=ProgramContext.Current.Company.Code;
            // The chosen column name goes straight into sql3; SpPodushNorm holds insured counts
            // only for these two companies, so for any other the norm is multiplied by 0.
            if(ProgramContext.Current.Company.Code==45001)
            {
                SMO = "kolvo_Astra";
                k_S = 45001;
            }
            if (ProgramContext.Current.Company.Code == 45002)
            {
                SMO = "kolvo_RGS";
                k_S = 45002;
            }
            Microsoft.Office.Interop.Excel.Application aexcel = new Microsoft.Office.Interop.Excel.Application();
            Microsoft.Office.Interop.Excel.Workbook awb;
            Microsoft.Office.Interop.Excel.Worksheet aws;

            awb = aexcel.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\планСМО.xls");
            aws = awb.Worksheets[1];

            Microsoft.Office.Interop.Excel.Range r = aws.UsedRange;
            string strDate = "За " + new DateTime(y1, m1, 1).ToString("MMMM yyyy").ToLower();
            if (m1 != m2 || y1 != y2)
                strDate += "-" + new DateTime(y2, m2, 1).ToString("MMMM yyyy").ToLower() + " года";
            else
                strDate += " года.";
            // The heading goes to the second cell of the second row of the used range of
            // планСМО.xls, not to the first cell as in MakePlan.
            r.Cells[2,2].Value2 = strDate;
            int cell = 0;

            using (DbWorker worker = new DbWorker(this))
            {
                // As in MakePlan, but only reports whose Payer equals k_S; the code is formatted
                // into the SQL text as a number.
                string sql1 = "select Code,sum(csCount)as csCount,pos1 " + Environment.NewLine +
                        "                                     from MO left join Reports on Reports.MOCode=MO.Code " + Environment.NewLine +                        
                        "                                     where State&2=2 and Payer="+k_S+" and year*12+month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + Environment.NewLine +
                        "                                     group by Code,pos1" + Environment.NewLine +
                        "                                     order by pos1";
                // Unlike MakePlan, PlanG is filtered by its month column too and summed over the
                // range, so no division by twelve is needed; NCalls goes to column 2 and Summ to
                // column 3.
                string sql2 = "select pos1,sum(NCalls),sum(Summ)" + Environment.NewLine +
                        "                                from PlanG join MO on PlanG.moCode=MO.Code" + Environment.NewLine +
                        "                                where year*12+month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + Environment.NewLine +
                        "                                group by Code,pos1" + Environment.NewLine +
                        "                                order by pos1";
                // Norm funding: PodushNorm times the insured count in the chosen column, summed
                // over every month of the range per organisation.
                string sql3 = "select Code,sum(PodushNorm*"+SMO+"),pos1 " + Environment.NewLine +
                        "                                from MO left join SpPodushNorm on MO.Code=SpPodushNorm.MOcode" + Environment.NewLine +
                        "                                where year*12+month between " + (y1*12+m1) + " and " + (y2 * 12 + m2) + Environment.NewLine +
                        "                                group by Code,pos1" + Environment.NewLine +
                        "                                order by pos1";
                // The three result sets fill separate columns of the same rows (4 actual, 5 norm,
                // 2 and 3 plan), so the order of the loops does not change the sheet.
                foreach (IDataRecord rec in worker.Select(sql1,
                                                           new DbParameter[] { }))
                {
                    cell = rec.GetInt32(2);
                    int code = cell + 6;
                    aws.Cells[code, 4] = rec.GetInt32(1);
                }
                foreach (IDataRecord rec in worker.Select(sql3,
                                                           new DbParameter[] { }))
                {
                    cell = rec.GetInt32(2);
                    int code = cell + 6;
                    aws.Cells[code, 5] = rec.GetDecimal(1);     
                }
                foreach (IDataRecord rec in worker.Select(sql2,
                                                           new DbParameter[] { }))
                {
                    cell = rec.GetInt32(0);
                    int code = cell + 6;
                    aws.Cells[code, 2] = rec.GetDecimal(1);
                    aws.Cells[code, 3] = rec.GetDecimal(2);   
                }

            }
            aexcel.Visible = true;
        }

          /// <summary>
          /// Whole-fund version of MakePlanSMO on the same template. Sheet 1 takes actual counts
          /// for payers 45001, 45002 and 45 together, norm funding for both insurers plus payer-45
          /// report sums, and plan figures; sheet 2 then compares closed cases with planned calls.
          /// </summary>
          public void MakePlanTF(int m1, int y1, int m2, int y2)
        {
            Microsoft.Office.Interop.Excel.Application aexcel = new Microsoft.Office.Interop.Excel.Application();
            Microsoft.Office.Interop.Excel.Workbook awb;
            Microsoft.Office.Interop.Excel.Worksheet aws;

            awb = aexcel.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\планСМО.xls");
            aws = awb.Worksheets[1];

            Microsoft.Office.Interop.Excel.Range r = aws.UsedRange;
            string strDate = "За " + new DateTime(y1, m1, 1).ToString("MMMM yyyy").ToLower();
            if (m1 != m2 || y1 != y2)
                strDate += "-" + new DateTime(y2, m2, 1).ToString("MMMM yyyy").ToLower() + " года";
            else
                strDate += " года.";
            r.Cells[2, 2].Value2 = strDate;
            int cell = 0;

            using (DbWorker worker = new DbWorker(this))
            {
                // The parentheses around the Payer alternatives matter: without them AND would
                // bind tighter than OR and let payer-45002 rows match regardless of state or
                // period.
                string sql1 = "select Code,sum(csCount)as csCount,pos1 " + Environment.NewLine +
                        "                                     from MO left join Reports on Reports.MOCode=MO.Code " + Environment.NewLine +
                        "                                     where State&2=2 and (Payer=45001 or Payer=45002 or Payer=45) and year*12+month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + Environment.NewLine +
                        "                                     group by Code,pos1" + Environment.NewLine +
                        "                                     order by pos1";
                string sql2 = "select pos1,sum(NCalls),sum(Summ)" + Environment.NewLine +
                        "                                from PlanG join MO on PlanG.moCode=MO.Code" + Environment.NewLine +
                        "                                where year*12+month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + Environment.NewLine +
                        "                                group by Code,pos1" + Environment.NewLine +
                        "                                order by pos1";
                // s is the Astra and RGS norm funding, and to it is added the sum from reports
                // with Payer 45 in the same period. The Payer and period filters sit in the left
                // join, so an organisation with no such report keeps its norm funding.
                string sql3 = "select Code,(s+isnull(SUM(r.Sum),0))sumV,pos1,s,SUM(r.Sum)rs" + Environment.NewLine +
                        "                                from mo join (" + Environment.NewLine +
                        "                                select MOcode,(sum(PodushNorm*kolvo_Astra)+sum(PodushNorm*kolvo_RGS)) s ,sum(PodushNorm*kolvo_Astra) a,sum(PodushNorm*kolvo_RGS) r" + Environment.NewLine +
                        "                                from SpPodushNorm" + Environment.NewLine +
                        "                                where year*12+month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + Environment.NewLine +
                        "                                group by MOcode) as n on MO.Code=n.MOcode " + Environment.NewLine +
                        "                                left join Reports r on r.MOCode=n.MOcode " + Environment.NewLine +
                        "                                and (Payer=45) and (r.Year*12+r.Month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + ")" + Environment.NewLine +
                        "                                group by Code,s,pos1" + Environment.NewLine +
                        "                                order by pos1";
                foreach (IDataRecord rec in worker.Select(sql1,
                                                           new DbParameter[] { }))
                {
                    cell = rec.GetInt32(2);
                    int code = cell + 6;
                    aws.Cells[code, 4] = rec.GetInt32(1);
                }
                // Column 5 takes sumV, the combined norm funding plus payer-45 report sums.
                foreach (IDataRecord rec in worker.Select(sql3,
                                                           new DbParameter[] { }))
                {
                    cell = rec.GetInt32(2);
                    int code = cell + 6;
                    aws.Cells[code, 5] = rec.GetDecimal(1);     
                }
                foreach (IDataRecord rec in worker.Select(sql2,
                                                           new DbParameter[] { }))
                {
                    cell = rec.GetInt32(0);
                    int code = cell + 6;
                    aws.Cells[code, 2] = rec.GetDecimal(1);
                    aws.Cells[code, 3] = rec.GetDecimal(2);   
                }

            }
            #region Закрытые случаи
            // The second sheet of the same workbook is filled next; cell carries over, but a fresh
            // DbWorker is opened for these queries.
            aws = awb.Worksheets[2];
            using (DbWorker worker = new DbWorker(this))
            {
                // Counts single cases instead of summing csCount: each Cases row joined through
                // ReportId counts once, and cases with a non-null sank_mek are left out.
                string sql1 = "select Code,COUNT(*)c,pos1 " + Environment.NewLine +
                        "                                     from MO left join Reports on Reports.MOCode=MO.Code join Cases on Reports.Id=Cases.ReportId" + Environment.NewLine +
                        "                                     where State&2=2 and (Payer=45001 or Payer=45002 or Payer=45) and year*12+month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + " and sank_mek is null" + Environment.NewLine +
                        "                                     group by Code,pos1" + Environment.NewLine +
                        "                                     order by pos1";
                string sql2 = "select pos1,sum(NCalls)" + Environment.NewLine +
                        "                                from PlanG join MO on PlanG.moCode=MO.Code" + Environment.NewLine +
                        "                                where year*12+month between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2) + Environment.NewLine +
                        "                                group by Code,pos1" + Environment.NewLine +
                        "                                order by pos1";
                foreach (IDataRecord rec in worker.Select(sql1,
                                                           new DbParameter[] { }))
                {
                    // Sheet 2 has its own row layout: most positions sit eight rows down (pos1 3
                    // goes to row 11), while pos1 24 goes to row 49 and pos1 25 to row 62.
                    cell = rec.GetInt32(2);
                    int code=0;
                    if(cell==24)
                        code = cell + 25;
                    else if(cell==25)
                        code = cell + 37;
                    else
                        code = cell + 8;
                    // Column 5 holds the closed-case count and column 4 the planned calls from the
                    // next loop, so both loops must map pos1 to rows the same way.
                    aws.Cells[code, 5] = rec.GetInt32(1);
                }
                foreach (IDataRecord rec in worker.Select(sql2,
                                                           new DbParameter[] { }))
                {
                    // Same mapping as the closed-case loop; changing one without the other would
                    // put plan and fact on different rows.
                    cell = rec.GetInt32(0);
                    int code = 0;
                    if(cell==24)
                        code = cell + 25;
                    else if(cell==25)
                        code = cell + 37;
                    else
                        code = cell + 8;
                    aws.Cells[code, 4] = rec.GetDecimal(1);
                }

            }
            #endregion
            aexcel.Visible = true;
        }
        #endregion

        /// <summary>
        /// Exports one month's per-capita norm and both insurers' insured counts as XML. For
        /// company 45001 the file is Norm_Astra_&lt;month&gt;_&lt;year&gt;.xml and for 45002
        /// Norm_RGS_&lt;month&gt;_&lt;year&gt;.xml, the names LoadNormTF opens.
        /// </summary>
        public void UnloadNorm(int month, int year)
        {
            string Company = "";
            if (ProgramContext.Current.Company.Code == 45001)
                Company = "Astra";
            if (ProgramContext.Current.Company.Code == 45002)
                Company = "RGS";
            XDocument xDok = new XDocument();
            using (DbWorker worker = new DbWorker(this))
            {
                DbCommand cmd = worker.CreateCommand();
                
                xDok.Add(new XElement("PODUSH_NORM"));
                
                // Organisation codes in output order; the loop bound 25 is this array's last index
                // (26 codes).
                int[] mass = new int[] { 450029, 450030, 450031, 450033, 450034, 450035, 450036, 450037, 450038, 450039, 450040, 450041, 450042, 450043, 450044, 450032, 450045, 450046, 450047, 450048, 450049, 450050, 450051, 450022, 450009,450025 };
                for (int i = 0; i <= 25; i++)
                {
                    // Values are formatted into the query text, and isnull turns missing insured
                    // counts into 0, so CHISL_A and CHISL_R always carry a number.
                    cmd.CommandText = string.Format(@"select year,month,podushNorm,isnull(kolvo_Astra,0) as kolvo_Astra,isnull(kolvo_RGS,0) as kolvo_RGS,MOcode 
                                            from SpPodushNorm 
                                            where year='{0}' and month='{1}' and MOcode='{2}'", year, month,mass[i]);
                    // A code with no row for the period is left out of the file.
                    DbDataReader reader = cmd.ExecuteReader();
                    if (!reader.Read())
                    {
                        reader.Close();
                        continue;
                    }
                   
                    // Child order is fixed because LoadNormTF reads children by index: 0 YEAR, 1
                    // MONTH, 2 NORM, 3 CHISL_A, 4 CHISL_R, 5 MOCODE. LINQ to XML writes numeric
                    // values in invariant form, so a fractional norm uses a dot whatever the
                    // culture.
                    XElement m = new XElement("PODUSH",new XElement("YEAR",year),new XElement("MONTH",month),
                                                       new XElement("NORM",reader["podushNorm"]),new XElement("CHISL_A",reader["kolvo_Astra"]),
                                                       new XElement("CHISL_R",reader["kolvo_RGS"]),new XElement("MOCODE",mass[i])); 
                    // The reader is closed before cmd runs the next code's query.
                    reader.Close();
                    xDok.Root.Add(m);
                }
                // The file goes to the working directory and replaces an earlier export for the
                // same company and period.
                xDok.Save("Norm_"+Company+"_" + month + "_" + year + ".xml");
                MessageBox.Show("Выгрузка завершена");
            }

        }
        /// <summary>
        /// Writes the rows of the Sanctions table, read through the sank.Current connection, to
        /// Sanctions.xml as SANCTION elements in Id order.
        /// </summary>
        public void UnloadSanctions()
        {
            XDocument xDok = new XDocument();
            using (DbWorker worker = new DbWorker(sank.Current))
            {
                DbCommand cmd = worker.CreateCommand();
                
                xDok.Add(new XElement("SANCTIONS"));
                cmd.CommandText = string.Format(@"SELECT count(*)
                                                    FROM Sanctions");
                // res sets how many numbered rows the loop asks for.
                int res = Convert.ToInt32(cmd.ExecuteScalar());

                // The records are fetched by their place in Id order, from 1 up to the row
                // count, so gaps in the ids skip none of them.
                for (int i = 0; i < res; i++)
                {
                    cmd.CommandText = string.Format(@"SELECT Id,Kod,Code,nfpMultiplier,FineMultiplier,Description,Type,DSsank,DEsank
                                                    FROM (SELECT *, ROW_NUMBER() OVER (ORDER BY Id) rn FROM Sanctions) s
                                                    WHERE rn={0}", i + 1);
                    DbDataReader reader = cmd.ExecuteReader();
                    reader.Read();

                    // Each child takes its column's value as text, and the element names mirror
                    // the column names.
                    XElement m = new XElement("SANCTION", new XElement("Kod", reader["Kod"]), new XElement("Code", reader["Code"]),
                                                       new XElement("nfpMultiplier", reader["nfpMultiplier"]), new XElement("FineMultiplier", reader["FineMultiplier"]),
                                                       new XElement("Description", reader["Description"]),new XElement("Type", reader["Type"]),
                                                       new XElement("DSsank", reader["DSsank"]), new XElement("DEsank", reader["DEsank"]));
                    reader.Close();
                    xDok.Root.Add(m);
                }
                xDok.Save("Sanctions.xml");
                MessageBox.Show("Выгрузка завершена");
            }
        }

        /// <summary>
        /// Merges the Astra and RGS norm files for a month into SpPodushNorm, the Astra file first.
        /// For each code found in a file, the row for that file's year and month is updated or
        /// inserted. After both passes a row holds podushNorm from the RGS file, kolvo_Astra from
        /// the Astra file and kolvo_RGS from the RGS file. A missing file makes XmlDocument.Load
        /// throw; if only the RGS file is missing, the Astra pass has already been written.
        /// </summary>
        public void LoadNormTF(int month, int year)
        {                    
            XmlDocument doc = new XmlDocument();
            for (int j = 0; j <= 1; j++)
            {   
                if(j==0)
                    doc.Load("Norm_Astra_" + month + "_" + year + ".xml");
                else
                    doc.Load("Norm_RGS_" + month + "_" + year + ".xml");
                // These values are reset for each file, so a code matched only in the Astra file
                // is not carried into the RGS pass.
                int year_N=0, month_N=0, mocode=0;
                decimal norm=0;
                decimal chisl_A=0,chisl_R=0;
                int[] mass = new int[] { 450029, 450030, 450031, 450033, 450034, 450035, 450036, 450037, 450038, 450039, 450040, 450041, 450042, 450043, 450044, 450032, 450045, 450046, 450047, 450048, 450049, 450050, 450051, 450022, 450009, 450025 };
                // XML holds decimals with a dot, but Convert.ToDecimal parses with the current
                // culture; swapping the dot for the culture's separator lets "1234.56" parse under
                // a comma culture. The reverse swap is done when the norm goes back into SQL text.
                string currInfo = System.Globalization.NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
                using (DbWorker worker = new DbWorker(this))
                {
                    DbCommand cmd = worker.CreateCommand();

                    for (int i = 0; i <= 25; i++)
                    {
                        // When no node in the file matches the code, year_N, month_N, norm and the
                        // counts still hold the previous code's values; mocode does too, so such a
                        // code is skipped below.
                        foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                        {
                            foreach (XmlNode nod in node.ChildNodes)
                            {
                                // Index 5 is MOCODE, matching the order UnloadNorm writes; the
                                // counts are parsed without the separator swap, which is enough
                                // for whole numbers in any culture.
                                if (node.ChildNodes[5].InnerText == mass[i].ToString())
                                {
                                    year_N = Convert.ToInt32(node.ChildNodes[0].InnerText);
                                    month_N = Convert.ToInt32(node.ChildNodes[1].InnerText);
                                    norm = Convert.ToDecimal(node.ChildNodes[2].InnerText.Replace(".", currInfo));
                                    chisl_A = Convert.ToDecimal(node.ChildNodes[3].InnerText);
                                    chisl_R = Convert.ToDecimal(node.ChildNodes[4].InnerText);
                                    mocode = Convert.ToInt32(node.ChildNodes[5].InnerText);
                                }
                            }
                        }
                        if (mocode != mass[i])
                            continue;
                        // The row is looked up by the year and month read from the file, not by
                        // the method's month and year arguments, and those file values are also
                        // what gets written.
                        cmd.CommandText = string.Format(@"select id from SpPodushNorm where year='{0}' and month='{1}' and MOcode='{2}'", year_N, month_N, mass[i]);
                        object res = cmd.ExecuteScalar();
                        // ExecuteScalar gives null when no row matches, so the is Int32 test fails
                        // and an insert is built.
                        if (res is Int32)
                        {
                            // An update sets the norm and only the count that belongs to the file
                            // being read, keeping the other insurer's stored count.
                            if (j == 0)
                                cmd.CommandText = string.Format(@"update SpPodushNorm set podushNorm=" + norm.ToString().Replace(currInfo, ".") + ",kolvo_Astra=" + chisl_A + @" 
                                                        where year=" + year_N + " and month=" + month_N + " and MOcode=" + mocode);
                            else
                                cmd.CommandText = string.Format(@"update SpPodushNorm set podushNorm=" + norm.ToString().Replace(currInfo, ".") + ",kolvo_RGS=" + chisl_R + @" 
                                                        where year=" + year_N + " and month=" + month_N + " and MOcode=" + mocode);
                        }
                        else
                            if (j == 0)
                                cmd.CommandText = @"insert into SpPodushNorm (year,month,podushNorm,kolvo_Astra,kolvo_RGS,MOcode) values (" + year_N + "," + month_N + "," + norm.ToString().Replace(currInfo, ".") + "," + chisl_A + "," + chisl_R + "," + mocode + ")";
                            else
                                cmd.CommandText = @"insert into SpPodushNorm (year,month,podushNorm,kolvo_Astra,kolvo_RGS,MOcode) values (" + year_N + "," + month_N + "," + norm.ToString().Replace(currInfo, ".") + "," + chisl_A + "," + chisl_R + "," + mocode + ")";
                        // Each code's statement runs at once, so codes already written stay in the
                        // table if a later one fails.
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            // Shown once, after both files.
            MessageBox.Show("Загрузка завершена");
        }

        /// <summary>
        /// Builds PD_TARIF.xml with a pair of ZAP records per organisation and month, for January
        /// through the given month of the given year: one for 45001 with kolvo_Astra and one for
        /// 45002 with kolvo_RGS, both with podushNorm as TARIF and USL_OK 4. Month 3 of 2024 covers
        /// January, February and March, with February ending 2024-02-29.
        /// </summary>
        public void UnloadNormTF(int month, int year)
        {
            // Codes exported; within each month the records follow this order.
            int[] mass = new int[] { 450029, 450030, 450031, 450033, 450034, 450035, 450036, 450038, 450039, 450040, 450041, 450042, 450043, 450044, 450032, 450045, 450046, 450047, 450048, 450049, 450050, 450051, 450009, 450025 };
            using (DbWorker worker = new DbWorker(this))
            {
                DbCommand cmd = worker.CreateCommand();
                XDocument xdoc = new XDocument();
                // The header holds the packet type, version 1.0 and the creation date as
                // yyyy-MM-dd under DATA, ahead of every ZAP record.
                xdoc.Add(new XElement("PACKET", new XElement("ZGLV", "PD_TARIF"), new XElement("VERSION", "1.0"), new XElement("DATA", DateTime.Now.ToString("yyyy-MM-dd"))));

                // Months run from 1 to month, so month 0 or less leaves only the header, which is
                // still saved.
                for (int i = 1; i <= month; i++)
                {
                    string count = "";
                    // count becomes the last day of month i: 31 for months 1, 3, 5, 7, 8, 10 and
                    // 12, 30 for 4, 6, 9 and 11; February is set below.
                    switch (i)
                    {
                        case 1:
                                count = "31";                            
                            break;
                        case 3:
                            count = "31";
                            break;
                        case 5:
                            count = "31";
                            break;
                        case 7:
                            count = "31";
                            break;
                        case 8:
                            count = "31";
                            break;
                        case 10:
                            count = "31";
                            break;
                        case 12:
                            count = "31";
                            break;
                    }
                    switch (i)
                    {
                        case 4:
                            count = "30";
                            break;
                        case 6:
                            count = "30";
                            break;
                        case 9:
                            count = "30";
                            break;
                        case 11:
                            count = "30";
                            break;

                    }
                    if (i == 2)
                    {

                        // DateTime.IsLeapYear follows the Gregorian rule, so 2024 gives 29 and
                        // 2100 gives 28.
                        if (DateTime.IsLeapYear(year))
                            count = "29";
                        else
                            count = "28";
                    }
                    // The date is built by parsing a "year-month-day" string, so the day count
                    // chosen above must be valid for that month; date2 is the last day of month i
                    // and is written as DATEEND.
                    DateTime date1 = Convert.ToDateTime(year + "-" + i + "-01");
                    DateTime date2 = Convert.ToDateTime(year + "-" + i + "-" + count);
                    for (int j = 0; j < mass.Count(); j++)
                    {
                        // The norm is looked up by year and month, as every writer of SpPodushNorm
                        // stores it.
                        cmd.CommandText = string.Format(@"select year,month,podushNorm,kolvo_Astra,kolvo_RGS,MOcode 
                                            from SpPodushNorm 
                                            where year={0} and month={1} and MOcode='{2}'", year,i,mass[j]);
                        DbDataReader reader = cmd.ExecuteReader();
                        // A code with no row for the month gets no ZAP records.
                        if (!reader.Read())
                        {
                            reader.Close();
                            continue;
                        }

                        // The two records share the same row and dates and differ only in SMO and
                        // KOL_ZL; unlike UnloadNorm, this query does not turn null counts into 0.
                        xdoc.Root.Add(new XElement("ZAP", new XElement("USL_OK", 4), new XElement("SMO", 45001), new XElement("MCOD", mass[j]),
                                                    new XElement("KOL_ZL", reader["kolvo_Astra"]),new XElement("TARIF", reader["podushNorm"]),
                                                        new XElement("DATEBEG", date1.ToString("yyyy-MM-dd")), new XElement("DATEEND", date2.ToString("yyyy-MM-dd"))));
                        xdoc.Root.Add(new XElement("ZAP", new XElement("USL_OK", 4), new XElement("SMO", 45002), new XElement("MCOD", mass[j]),
                                                    new XElement("KOL_ZL", reader["kolvo_RGS"]), new XElement("TARIF", reader["podushNorm"]),
                                                        new XElement("DATEBEG", date1.ToString("yyyy-MM-dd")), new XElement("DATEEND", date2.ToString("yyyy-MM-dd"))));
                        // Closing the reader lets cmd run the next code's query.
                        reader.Close();
                    }
                }
                // Saved under a fixed name in the working directory, replacing any earlier
                // PD_TARIF.xml; no message is shown, unlike UnloadNorm.
                xdoc.Save("PD_TARIF.xml");
            }
        }

    }
}
