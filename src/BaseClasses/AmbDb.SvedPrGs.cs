/*
 * Builds monthly reports from the Cases and PersonalData tables and gives call cards their
 * numbers, all as methods of the shared AmbDb instance. SVED_PR_GS, Tromb and NumberCallCards each
 * open one DbWorker for their queries. SVED_PR_GS and NumberCallCards reuse a single command
 * throughout and size their arrays from a count query before a second query fills them, so each
 * pair of queries must return the same rows. SVED_PR_GS writes an XML file into the working
 * directory and then shows a message box. Tromb and NumberCallCards report only through a message
 * box. FillZpTemplateSample writes fixed values into an Excel workbook built from a template and
 * leaves it open.
 */
using System;
using System.Linq;
using Dapper;
using System.Data.Common;
using System.Windows;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using System.Xml.Linq;
using System.Windows.Controls;
using System.ComponentModel.DataAnnotations;
using Xceed.Wpf.DataGrid.Export;
using Excel = Microsoft.Office.Interop.Excel;

namespace Ambulance.BaseClasses
{
    public partial class AmbDb : SqlDbBase
    {

        /// <summary>
        /// Single shared instance, created when the class is first used, so callers can reach these
        /// report methods without building their own AmbDb.
        /// </summary>
        public static AmbDb Current = new AmbDb();
        
        /// <summary>
        /// Builds the SVED_PR_GS XML report for month m of year y, with one SV_PR_GS block per
        /// referring doctor and mcod_pric holding group totals and a detail record for each call.
        /// </summary>
        public void SVED_PR_GS(int m,int y)
        {
            // Running record number across the whole file; it is not reset per doctor. If the
            // first doctor has 3 cases they get 1, 2 and 3, and the next doctor's first case gets
            // 4.
            int N_ZAP = 1;
            // The same code goes into ZGLV/FILENAME, SVD/CODE and the saved file name. For y =
            // 2015 the name is "GR45" + "15" + "00" + "14" = "GR45150014".
            int CODE = 14;
            // The declaration's windows-1251 encoding is the one XDocument.Save uses when writing
            // the file. DATA holds the day the report is run, not the reported month.
            XDocument saveFile = new XDocument(
                    new XDeclaration("1.0", "windows-1251", "yes"),
            new XElement("SVED_PR_GS",
                new XElement("ZGLV",
                    new XElement("VERSION", "1.0"),
                    new XElement("DATA", DateTime.Now.ToString("yyyy-MM-dd")),
                    new XElement("FILENAME", "GR45" + y % 2000 + "00" + CODE)),
                    new XElement("SVD",
                        new XElement("CODE", CODE),
                        new XElement("YEAR", y),
                        new XElement("MONTH", m)
                    )
                    )
                );
            // Every query in this method runs through this one worker. Its Dispose runs when the
            // block ends, even if a query throws.
            using (DbWorker dbw = new DbWorker(this))
            {
                // One command object serves all the queries below, so each reader must be closed
                // before the command is run again.
                DbCommand command = dbw.CreateCommand();
                // Counts the distinct (mcod_pric, ils_doc) pairs that have qualifying cases; y
                // fills {0} and m fills {1}. The four age/sex bands together keep only patients
                // whose datediff age is 18 or more. datediff(YEAR) counts calendar-year
                // boundaries, so a birth in December 2000 and a call in January 2018 already give
                // 18.
                command.CommandText = string.Format(@"select COUNT(*)
                                from(
                                    select COUNT(*) as count,ils_doc,mcod_pric
                                    from(
                                      SELECT  datediff(YEAR,BirthDate,StartDate) w,pd.IsMale,pd.BirthDate,c.*
                                      FROM Cases c join PersonalData pd on c.PatientId=pd.Id 
                                      where YEAR(StartDate)={0} and MONTH(StartDate)={1}
                                      and (SMOCode=45001 or SMOCode=45002) and (IDRMP!=407 and IDRMP!=409 and IDRMP!=410 and IDRMP!=414 and IDRMP!=416) and ils_doc is not null) qqq
                                    where ((IsMale=0 and w>=18 and w<=54) or (IsMale=0 and w>=55) or (IsMale=1 and w>=18 and w<=59) or (IsMale=1 and w>=60))
                                    group by mcod_pric,ils_doc)as www", y, m);
                // Sizes both arrays; the grouped query that follows uses the same filter and
                // grouping, so it should return exactly this many rows.
                int COUNTB = Convert.ToInt32(command.ExecuteScalar());
                
                string[] name = new string[COUNTB];
                int[] mcod = new int[COUNTB];

                // Same grouping as the count query, now returning the pairs ordered by mcod_pric,
                // so the SV_PR_GS blocks appear in facility-code order.
                command.CommandText = string.Format(@"select COUNT(*) as count,ils_doc,mcod_pric
                                from(
                                  SELECT  datediff(YEAR,BirthDate,StartDate) w,pd.IsMale,pd.BirthDate,c.*
                                  FROM Cases c join PersonalData pd on c.PatientId=pd.Id 
                                  where YEAR(StartDate)={0} and MONTH(StartDate)={1}
                                  and (SMOCode=45001 or SMOCode=45002) and (IDRMP!=407 and IDRMP!=409 and IDRMP!=410 and IDRMP!=414 and IDRMP!=416) and ils_doc is not null) qqq 
                                where ((IsMale=0 and w>=18 and w<=54) or (IsMale=0 and w>=55) or (IsMale=1 and w>=18 and w<=59) or (IsMale=1 and w>=60))
                                group by mcod_pric,ils_doc
                                order by mcod_pric", y, m);
                // dr[1] is ils_doc and dr[2] is mcod_pric; column 0 (the group count) is not read.
                DbDataReader dr = command.ExecuteReader();
                int iB = 0;
                while (dr.Read())
                {
                    // A doctor listed under two mcod_pric values gets a block for each, and the
                    // later queries filter by both ils_doc and mcod_pric.
                    name[iB] = dr[1].ToString();
                    mcod[iB] = Convert.ToInt32(dr[2]);
                    iB++;
                }
                // Must be closed before the command is reused for the per-doctor queries.
                dr.Close();

                for (int i = 0; i < COUNTB; i++)
                {
                    // Parameters are cleared before each doctor so @ils_doc and @mcod_pric are
                    // bound only once; the same command object is reused for every following query.
                    command.Parameters.Clear();
                    DbParameter ilsDoc = command.CreateParameter();
                    ilsDoc.ParameterName = "@ils_doc";
                    ilsDoc.Value = name[i];
                    command.Parameters.Add(ilsDoc);
                    DbParameter mcodPric = command.CreateParameter();
                    mcodPric.ParameterName = "@mcod_pric";
                    mcodPric.Value = mcod[i];
                    command.Parameters.Add(mcodPric);

                    // First of four disjoint age/sex bands counted for this pair: IsMale=0 aged
                    // 18–54. The result is written as SMP_Z1, not as an M element, so follow the
                    // XML mapping at the end of the loop rather than the variable names.
                    command.CommandText = string.Format(@"select count(*)
                                                from(
                                                SELECT  datediff(YEAR,BirthDate,StartDate) w,pd.IsMale,pd.BirthDate,c.*
                                                  FROM Cases c join PersonalData pd on c.PatientId=pd.Id 
                                                  where YEAR(StartDate)={0} and MONTH(StartDate)={1}
                                                  and (SMOCode=45001 or SMOCode=45002) and (IDRMP!=407 and IDRMP!=409 and IDRMP!=410 and IDRMP!=414 and IDRMP!=416) and ils_doc=@ils_doc and mcod_pric=@mcod_pric) qqq
                                                  where (IsMale=0 and w>=18 and w<=54)", y, m);
                    // ExecuteScalar returns the single count; Convert.ToInt32 turns it into int.
                    int gospM1 = Convert.ToInt32(command.ExecuteScalar());

                    // IsMale=0 aged 55 and over; written as SMP_Z2.
                    command.CommandText = string.Format(@"select count(*)
                                                from(
                                                SELECT  datediff(YEAR,BirthDate,StartDate) w,pd.IsMale,pd.BirthDate,c.*
                                                  FROM Cases c join PersonalData pd on c.PatientId=pd.Id 
                                                  where YEAR(StartDate)={0} and MONTH(StartDate)={1}
                                                  and (SMOCode=45001 or SMOCode=45002) and (IDRMP!=407 and IDRMP!=409 and IDRMP!=410 and IDRMP!=414 and IDRMP!=416) and ils_doc=@ils_doc and mcod_pric=@mcod_pric) qqq
                                                  where (IsMale=0 and w>=55)", y, m);
                    int gospZ1 = Convert.ToInt32(command.ExecuteScalar());

                    // IsMale=1 aged 18–59; written as SMP_M1.
                    command.CommandText = string.Format(@"select count(*)
                                                from(
                                                SELECT  datediff(YEAR,BirthDate,StartDate) w,pd.IsMale,pd.BirthDate,c.*
                                                  FROM Cases c join PersonalData pd on c.PatientId=pd.Id 
                                                  where YEAR(StartDate)={0} and MONTH(StartDate)={1}
                                                  and (SMOCode=45001 or SMOCode=45002) and (IDRMP!=407 and IDRMP!=409 and IDRMP!=410 and IDRMP!=414 and IDRMP!=416) and ils_doc=@ils_doc and mcod_pric=@mcod_pric) qqq
                                                  where (IsMale=1 and w>=18 and w<=59)", y, m);
                    int gospM2 = Convert.ToInt32(command.ExecuteScalar());

                    // IsMale=1 aged 60 and over; written as SMP_M2.
                    command.CommandText = string.Format(@"select count(*)
                                                from(
                                                SELECT  datediff(YEAR,BirthDate,StartDate) w,pd.IsMale,pd.BirthDate,c.*
                                                  FROM Cases c join PersonalData pd on c.PatientId=pd.Id 
                                                  where YEAR(StartDate)={0} and MONTH(StartDate)={1}
                                                  and (SMOCode=45001 or SMOCode=45002) and (IDRMP!=407 and IDRMP!=409 and IDRMP!=410 and IDRMP!=414 and IDRMP!=416) and ils_doc=@ils_doc and mcod_pric=@mcod_pric) qqq
                                                  where (IsMale=1 and w>=60)", y, m);
                    int gospZ2 = Convert.ToInt32(command.ExecuteScalar());

                    // The same four bands again, but only for cases with IDRMP=403. These feed the
                    // GOSP elements in the same order: this one is GOSP_Z1.
                    command.CommandText = string.Format(@"select count(*)
                                                from(
                                                SELECT  datediff(YEAR,BirthDate,StartDate) w,pd.IsMale,pd.BirthDate,c.*
                                                  FROM Cases c join PersonalData pd on c.PatientId=pd.Id 
                                                  where YEAR(StartDate)={0} and MONTH(StartDate)={1}
                                                  and (SMOCode=45001 or SMOCode=45002) and (IDRMP!=407 and IDRMP!=409 and IDRMP!=410 and IDRMP!=414 and IDRMP!=416) and IDRMP=403 and ils_doc=@ils_doc and mcod_pric=@mcod_pric) qqq
                                                  where (IsMale=0 and w>=18 and w<=54)", y, m);
                    int gospMrefM1 = Convert.ToInt32(command.ExecuteScalar());

                    // IDRMP=403, IsMale=0 aged 55 and over; written as GOSP_Z2.
                    command.CommandText = string.Format(@"select count(*)
                                                from(
                                                SELECT  datediff(YEAR,BirthDate,StartDate) w,pd.IsMale,pd.BirthDate,c.*
                                                  FROM Cases c join PersonalData pd on c.PatientId=pd.Id 
                                                  where YEAR(StartDate)={0} and MONTH(StartDate)={1}
                                                  and (SMOCode=45001 or SMOCode=45002) and (IDRMP!=407 and IDRMP!=409 and IDRMP!=410 and IDRMP!=414 and IDRMP!=416) and IDRMP=403 and ils_doc=@ils_doc and mcod_pric=@mcod_pric) qqq
                                                  where (IsMale=0 and w>=55)", y, m);
                    int gospMrefZ1 = Convert.ToInt32(command.ExecuteScalar());

                    // IDRMP=403, IsMale=1 aged 18–59; written as GOSP_M1.
                    command.CommandText = string.Format(@"select count(*)
                                                from(
                                                SELECT  datediff(YEAR,BirthDate,StartDate) w,pd.IsMale,pd.BirthDate,c.*
                                                  FROM Cases c join PersonalData pd on c.PatientId=pd.Id 
                                                  where YEAR(StartDate)={0} and MONTH(StartDate)={1}
                                                  and (SMOCode=45001 or SMOCode=45002) and (IDRMP!=407 and IDRMP!=409 and IDRMP!=410 and IDRMP!=414 and IDRMP!=416) and IDRMP=403 and ils_doc=@ils_doc and mcod_pric=@mcod_pric) qqq
                                                  where (IsMale=1 and w>=18 and w<=59)", y, m);
                    int gospMrefM2 = Convert.ToInt32(command.ExecuteScalar());

                    // IDRMP=403, IsMale=1 aged 60 and over; written as GOSP_M2.
                    command.CommandText = string.Format(@"select count(*)
                                                from(
                                                SELECT  datediff(YEAR,BirthDate,StartDate) w,pd.IsMale,pd.BirthDate,c.*
                                                  FROM Cases c join PersonalData pd on c.PatientId=pd.Id 
                                                  where YEAR(StartDate)={0} and MONTH(StartDate)={1}
                                                  and (SMOCode=45001 or SMOCode=45002) and (IDRMP!=407 and IDRMP!=409 and IDRMP!=410 and IDRMP!=414 and IDRMP!=416) and IDRMP=403 and ils_doc=@ils_doc and mcod_pric=@mcod_pric) qqq
                                                  where (IsMale=1 and w>=60)", y, m);
                    int gospMrefZ2 = Convert.ToInt32(command.ExecuteScalar());

                    // The four bands do not overlap and together match the detail query's filter,
                    // so Q is that query's row count. Example: band counts 2, 1, 0 and 3 give Q =
                    // 6 arrays of 6 entries.
                    int Q = gospM1 + gospZ1 + gospM2 + gospZ2;
                    bool[] Male = new bool[Q];
                    int[] Vozrast = new int[Q];
                    int[] MO = new int[Q];
                    int[] IDCASE = new int[Q];
                    int[] RESULT = new int[Q];


                    // Detail rows for this pair. By column: 0 is age, 1 is sex, 2 is mcod_pric, 4
                    // is the case Id and 5 is IDRMP.
                    command.CommandText = string.Format(@"select w,ismale,mcod_pric,ils_doc,Id,IDRMP
                                                from(
                                                SELECT  datediff(YEAR,BirthDate,StartDate) w,pd.IsMale,pd.BirthDate,c.*
                                                  FROM Cases c join PersonalData pd on c.PatientId=pd.Id 
                                                  where YEAR(StartDate)={0} and MONTH(StartDate)={1}
                                                  and (SMOCode=45001 or SMOCode=45002) and (IDRMP!=407 and IDRMP!=409 and IDRMP!=410 and IDRMP!=414 and IDRMP!=416) and ils_doc=@ils_doc and mcod_pric=@mcod_pric) qqq
                                                where ((IsMale=0 and w>=18 and w<=54) or (IsMale=0 and w>=55) or (IsMale=1 and w>=18 and w<=59) or (IsMale=1 and w>=60))", y, m);
                    dr = command.ExecuteReader();
                    int j = 0;
                    while (dr.Read())
                    {
                        // IsMale comes back as a bit or number; Convert.ToBoolean maps nonzero to
                        // true.
                        Male[j] = Convert.ToBoolean(dr[1]);
                        Vozrast[j] = Convert.ToInt32(dr[0]);
                        MO[j] = Convert.ToInt32(dr[2]);
                        IDCASE[j] = Convert.ToInt32(dr[4]);
                        // RESULT holds the case's IDRMP code, which is written out as RSLT.
                        RESULT[j] = Convert.ToInt32(dr[5]); 
                        j++;
                    }
                    // Closed before the next pair's parameters are set and its queries are run.
                    dr.Close();
                    XElement PDRSV = new XElement("PDRSV");
                    int i2;
                    for (i2 = 0;i2<Q;i2++)
                    {
                        

                        // W is 1 when IsMale is true and 2 otherwise. USL_OK 4 and VIDPOM 2 are
                        // the same in every record. MO_SV_V is the row's mcod_pric, which equals
                        // mcod[i] because of the filter, and SNILS_V is the doctor's ils_doc.
                        XElement ZAP = new XElement("ZAP",
                            new XElement("N_ZAP", N_ZAP),
                            new XElement("PACIENT",
                                new XElement("W", Male[i2] ? 1 : 2),
                                new XElement("VZST", Vozrast[i2]),
                                new XElement("MO_SV_V", MO[i2]),
                                new XElement("SNILS_V", name[i])),
                            new XElement("SLUCH",
                                new XElement("IDCASE", IDCASE[i2]),
                                new XElement("USL_OK", 4),
                                new XElement("VIDPOM", 2),
                            new XElement("RSLT", RESULT[i2]))
                            );

                        PDRSV.Add(ZAP);

                        // Advanced per record, so numbering goes on into the next doctor's PDRSV.
                        N_ZAP++;
                    }


                    // OBSV/N_ZAP is the pair's position (i + 1), separate from the running record
                    // counter. MO_SV_V comes from the first detail row, which exists whenever the
                    // pair still has a qualifying case.
                    saveFile.Root.Add(
                        new XElement("SV_PR_GS",
                            new XElement("OBSV",
                                new XElement("N_ZAP", i + 1),
                                new XElement("MO_SV_V", MO[0]),
                                new XElement("SNILS_V", name[i]),
                                new XElement("GOSP",
                                    new XElement("GOSP_Z1", gospMrefM1),
                                    new XElement("GOSP_Z2", gospMrefZ1),
                                    new XElement("GOSP_M1", gospMrefM2),
                                    new XElement("GOSP_M2", gospMrefZ2)),
                                new XElement("SMP",
                                    new XElement("SMP_Z1", gospM1),
                                    new XElement("SMP_Z2", gospZ1),
                                    new XElement("SMP_M1", gospM2),
                                    new XElement("SMP_M2", gospZ2))),
                        PDRSV
                        ));
                }
                // Relative path, so the file lands in the process's current directory and replaces
                // any file of the same name there.
                saveFile.Save("GR45" + y % 2000 + "00" + CODE + ".xml");
                MessageBox.Show("Выгрузка завершена");
            }
        }
        /// <summary>
        /// Shows the number of cases started in month m of year y that are flagged Trombolisis=1.
        /// </summary>
        public void Tromb(int m,int y)
        {
            using (DbWorker dbw = new DbWorker(this))
            {
                DbCommand command = dbw.CreateCommand();
                command.CommandText = string.Format(@"SELECT count(*)
                                                  FROM Cases
                                                  where YEAR(StartDate)={0} and MONTH(StartDate)={1} and Trombolisis=1", y, m);
                // The count covers every case in the month, with no SMOCode or IDRMP filter.
                int COUNT = Convert.ToInt32(command.ExecuteScalar());
                // Month names for January through December, indexed by m - 1. March (m = 3) reads
                // mes[2]; an m outside 1–12 throws IndexOutOfRangeException.
                string[] mes = new string[] { "январь", "февраль", "март", "апрель", "май", "июнь", "июль", "август", "сентябрь", "октябрь", "ноябрь", "декабрь" };
                MessageBox.Show("Случаев тромболизиса за " + mes[m - 1] + " " + y + " года:  "+COUNT);
            
            }
        }


        /// <summary>
        /// Starts a new Excel instance and fills a workbook built from a template with fixed sample
        /// values.
        /// </summary>
        public void FillZpTemplateSample()
        {


            Excel.Application xlexcel;

            
            xlexcel = new Excel.Application();
            
            // Workbooks.Add with a file path creates a new, unsaved workbook based on the
            // template, so the template file itself stays unchanged. The template is looked up
            // under Templates in the current directory.
            Excel.Workbook xlWorkBook = xlexcel.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\ЗП_MMYY_KODLPU.xls");

            // Excel sheet indices start at 1.
            Excel.Worksheet xlWorkSheet = (Excel.Worksheet)xlWorkBook.Worksheets[1];
            // Cells of a range are addressed relative to the range's top-left cell, so these
            // indices line up with sheet rows and columns only when the used range begins at A1.
            Excel.Range xlRange = xlWorkSheet.UsedRange;

            
            xlRange.Cells[10, 1].Value2 = "vkhrdbvgjaervbrv'reiovbfb";


            xlRange.Cells[22, 3].Value2 = 9;
            xlRange.Cells[22, 8].Value2 = 9;

            // The second sheet gets its own fixed values; the third sheet is left as it is.
            xlWorkSheet = (Excel.Worksheet)xlWorkBook.Worksheets[2];
            xlRange = xlWorkSheet.UsedRange;

            
            xlRange.Cells[24, 3].Value2 = 999;
            xlRange.Cells[24, 8].Value2 = 999;

            

            // The fourth sheet receives the month name.
            xlWorkSheet = (Excel.Worksheet) xlWorkBook.Worksheets[4];
            xlRange = xlWorkSheet.UsedRange;

           
            //месяц
            xlRange.Cells[3, 2].Value2 = "Май";
            

            // Makes the instance visible and returns; the workbook is never saved or closed here,
            // so the user takes it over.
            xlexcel.Visible = true; 
        }


        /// <summary>
        /// Gives every call card without a moID a number built from its month, year, MOCode and a
        /// sequence within that facility and month.
        /// </summary>
        public void NumberCallCards()
        {
            using (DbWorker dbw = new DbWorker(this))
            {
                DbCommand cmdcount = dbw.CreateCommand();
                // Counts the distinct MOCode values in Reports. Only these facilities are
                // numbered, even though the cards themselves come from Cases.
                cmdcount.CommandText = string.Format(@"select count(MOCode) from(select MOCode  from Reports group by MOCode)as q");

                int mocode_count = Convert.ToInt32(cmdcount.ExecuteScalar());
                int[] mocode = new int[mocode_count];

                int o = 0;
                // Fills mocode in ascending order; the reader is closed before the command is
                // reused.
                cmdcount.CommandText = string.Format(@"SELECT MOCode  FROM Reports group by MOCode order by MOCode");
                DbDataReader dr1 = cmdcount.ExecuteReader();
                while (dr1.Read())
                {
                    mocode[o] = Convert.ToInt32(dr1[0]);
                    o++;
                }
                dr1.Close();





                for (int j = 0; j < mocode_count; j++)
                {
                    // Counts the (year, month) groups that still have unnumbered cards for this
                    // facility; the query below returns the same groups to fill the three arrays.
                    cmdcount.CommandText = string.Format(@"select count(*) from(select count(Id)c,YEAR(StartDate)y,month(StartDate)m 
	                                        from Cases 
	                                        where MOCode="+mocode[j]+@" and moID is null
	                                        group by YEAR(StartDate),month(StartDate))q");
                    int year_count = Convert.ToInt32(cmdcount.ExecuteScalar());
                    int[] count = new int[year_count];
                    int[] year = new int[year_count];
                    int[] month = new int[year_count];

                     o = 0;
                    cmdcount.CommandText = string.Format(@"select count(Id)c,YEAR(StartDate)y,month(StartDate)m 
	                                        from Cases
	                                        where MOCode="+mocode[j]+@" and moID is null
	                                        group by YEAR(StartDate),month(StartDate)");
                    // The group order does not matter, because each group is numbered on its own.
                    dr1 = cmdcount.ExecuteReader();
                    while (dr1.Read())
                    {
                        count[o] = Convert.ToInt32(dr1[0]);
                        year[o] = Convert.ToInt32(dr1[1]);
                        month[o] = Convert.ToInt32(dr1[2]);
                        o++;
                    }
                    dr1.Close();

                    // Each (year, month) group of unnumbered cards goes on from the highest number
                    // already given in that facility and month, or starts at 1.
                    for (int i = 0; i < year_count; i++)
                    {
                        
                        // The month is zero-padded to two digits, then year minus 2000, MOCode
                        // minus 450000 zero-padded to three digits, then the sequence number are
                        // concatenated as text, so the number starts at the eighth character.
                        // Example: March 2015, MOCode 450012, third card gives "03" + "15" + "012"
                        // + "3" = "03150123".
                        cmdcount.CommandText = string.Format(@"select count(Id) from Cases where MOCode=" + mocode[j] + @"and year(StartDate)=" + year[i] + @" and month(StartDate)=" + month[i] + @" and moID is null");
                        // Number of unnumbered cards in this facility and month, used to size ID.
                        int month_count = Convert.ToInt32(cmdcount.ExecuteScalar());

                        int[] ID = new int[month_count];

                         o = 0;
                        // There is no ORDER BY, so cards within a month are numbered in whatever
                        // order the server returns them.
                        cmdcount.CommandText = string.Format(@"select Id from Cases where MOCode=" + mocode[j] + @"and year(StartDate)=" + year[i] + @" and month(StartDate)=" + month[i] + @" and moID is null");
                        dr1 = cmdcount.ExecuteReader();
                        while (dr1.Read())
                        {
                            ID[o] = Convert.ToInt32(dr1[0]);
                            o++;
                        }
                        dr1.Close();
                        // Each card is updated separately, so the max() in the next update already
                        // sees the number just given. With an existing maximum sequence of 7, the
                        // next cards get 8, 9 and so on.
                        for (int k = 0; k < month_count; k++)
                        {
                            // The inner max reads the sequence from the eighth character of every
                            // moID in the same facility and month; isnull turns a month with no
                            // numbered cards into 0. The outer WHERE repeats facility, year and
                            // month alongside Id.
                            cmdcount.CommandText = string.Format(@"update Cases set moID=(
                                                        select case when len(cast(month(m.StartDate) as varchar))=1 then (cast(0 as varchar)+cast(month(m.StartDate) as varchar)) else cast(month(m.StartDate) as varchar) end 
                                                        +cast((year(m.StartDate)-2000)as varchar)
                                                        +right('00'+cast((m.MOCode-450000)as varchar),3)
                                                        +cast(1+(select isnull(max(cast(substring(n.moID,8,13) as int)),0) from Cases n
                                                            where n.MOCode=m.MOCode and year(n.StartDate)=year(m.StartDate) and month(n.StartDate)=month(m.StartDate)) as varchar)
                                                        from Cases m 
                                                        where m.Id={0})
                                                        where mocode={1} and Id={0} and year(StartDate)={2} and month(StartDate)={3}", ID[k], mocode[j], year[i], month[i]);
                            // Cards that already have a moID are never selected, so running this
                            // again numbers only new cards.
                            cmdcount.ExecuteNonQuery();
                        }
                    }
                }
                // Shown once, after every facility and month has been processed.
                MessageBox.Show("Всё :-)");
            }
        }
    }

}
