/*
 * Builds a monthly report in Excel from a workbook template. It runs SQL queries over cases,
 * person lists and per-capita norms, and writes the counts and sums into fixed cells. Both methods
 * first normalize null InputDate and prNov values in Cases. They then make two passes over the
 * period (the given month alone, then months 1 up to it). For each of three payer codes they fill
 * a detail sheet and a second sheet whose queries take prNov=1 cases or prNov=0 cases without
 * SANK_MEK. Totals for payers 45001 and 45002 go to rows 6 and 7 of sheets 1 and 2.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

using Dapper;

using Ambulance;
using Microsoft.Office.Interop.Excel;

namespace Ambulance.BaseClasses
{
    public partial class AmbDb : SqlDbBase
    {
		/// <summary>
		/// Fills the 2015 template. For each pass tt and each payer index ts from 0 to 2, it writes
		/// sheet p+1 from the prNov=0 queries and sheet p+2 from the wider SANK_MEK/prNov queries,
		/// where p = 2·ts. A nonzero mocode adds an MOCode filter to every query except the opening
		/// update, and 0 leaves all MOs in.
		/// </summary>
		public void MakeOrder146_2015TF(int month,int year,int mocode=0)
        {
            //открываем EXCEL
            Microsoft.Office.Interop.Excel.Application applicationXL = new Microsoft.Office.Interop.Excel.Application();
            // Workbooks.Add with a file path creates a new, unsaved workbook based on that file,
            // so the template file is not changed. The path is built from
            // Environment.CurrentDirectory, so the process must run from a folder that holds
            // Templates.
            Workbook workBook = applicationXL.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\приказ 146 в т.ч. с МЭК.xls");
            // Reassigned before each block of writes. Every Cells assignment goes to whichever
            // sheet it last pointed at, so the order of the reassignments below decides where
            // values land.
            Microsoft.Office.Interop.Excel.Worksheet workSheet;

            // This worker is used only for the normalizing update. Each query block below opens
            // its own DbWorker.
            using (var worker = new DbWorker(this))
            {
                var cmd = worker.CreateCommand();

                //Если даты подачи нет, берём дату начала
                cmd.CommandText = String.Format(@"update Cases set InputDate=StartDate where InputDate is null
                                                update Cases set prNov=0 where prNov is null");
                // Runs both UPDATE statements as one batch against the whole Cases table, not only
                // the chosen month or MO, and the change stays in the database. It must come
                // before the queries, which filter on prNov=0 or prNov=1; a row with a null prNov
                // would match neither.
                cmd.ExecuteNonQuery();

                //для выполнении этого запроса, для вставки данных в EXCEL 
                int[] kod = { 45, 45001, 45002 };
                // call[i] is the SMOCode filter paired with kod[i] for the ЕРСЛ queries. Index 0
                // takes every SMOCode except 0, 45001 and 45002, while indexes 1 and 2 take just
                // 45001 and 45002. Both arrays are indexed by ts, so they must stay aligned.
                string[] call = {"SMOCode!=0 and SMOCode!=45001 and SMOCode!=45002", "SMOCode=45001", "SMOCode=45002"};
                //2 прогона , первый для ненОВ , второй для НОВ
                string[] comparison = { "=", "<=" };

                // Running totals for sheet 1, declared outside both loops. Names without a suffix
                // collect pass tt=0 and names ending in 1 collect pass tt=1. csSmo counts cases,
                // countPersonStraxSMo counts _Persons rows and countPersonErsl counts ЕРСЛ rows.
                // Only ts 1 and 2 add to them.
                int csSmo = 0, csSmo1 = 0, countPersonStraxSMo = 0, countPersonStraxSMo1 = 0, countPersonErsl = 0, countPersonErsl1 = 0;
                // Sums for sheet 1 columns 8 (tt=0) and 9 (tt=1). They come from SpPodushNorm
                // through cs1, not from Cases.sum.
                decimal csSum = 0, csSum1 = 0;
                // The same totals for sheet 2, fed from the queries that also take prNov=1 cases
                // and prNov=0 cases without SANK_MEK.
                int csSmo9 = 0, csSmo10 = 0, countPersonStraxPayer = 0, countPersonStraxPayer1 = 0, countPersonErslPayer = 0, countPersonErslPayer1 = 0;//переменные для подсчета итогов
                decimal csSum9 = 0, csSum10 = 0;

                // comparison[tt] decides the period. With M=3, pass 0 gives "month=3" (that month
                // only) and pass 1 gives "month<=3" (months 1 to 3 of year). Pass 0 fills columns
                // 4, 6 and 8 and pass 1 fills columns 5, 7 and 9, so neither pass overwrites the
                // other.
                for (int tt = 0; tt <= 1; tt++)//прогон
                {
                    // ts indexes kod and call, and through p it chooses the sheet pair. It
                    // restarts at 0 for each pass.
                    int ts = 0;//счетчик для смены из неновых в новые
                    // p stays equal to 2·ts, so ts 0, 1 and 2 write sheets 1–2, 3–4 and 5–6. Excel
                    // worksheet indexes start at 1.
                    int p = 0;
                    // Each iteration fills two sheets for one payer code: the detail sheet p+1 and
                    // sheet p+2, which uses the wider SANK_MEK/prNov condition.
                    while (ts < 3)// фигачим 2 листа за один
                    {
                        // Gets the case count and Cases.sum total for payer kod[ts], restricted to
                        // prNov=0, with year and month taken from the joined Reports row. Grouping
                        // by a single Payer value yields at most one row; if no case matches,
                        // nothing is written and the template cell keeps its content. Example:
                        // tt=1, M=3, mocode=7 and ts=1 give "month<=3  and Cases.mocode=7 and
                        // Payer=45001 and prNov=0".
                        string sqlComand1 = String.Format(@"select Payer,count(1) as csCount, isnull(sum(Cases.sum), 0) 
                                                from Cases join Reports on ReportId=Reports.Id
                                                 where year={0} and month{4}{1} {2} and Payer={3} and prNov=0
                                                 group by Payer", year, month, mocode != 0 ? " and Cases.mocode=" + mocode : "", kod[ts], comparison[tt]);//для смо
                        // Number of _Persons rows for the payer in the period. It feeds row 6,
                        // columns 6 and 7.
                        string sqlComand2 =
                            String.Format(@"select a.Payer,count(1) 
                                                from _Persons a 
                                                where year={0} and month{4}{1} {2} and Payer={3}
                                                group by a.Payer", year, month, mocode != 0 ? " and mocode=" + mocode : "", kod[ts], comparison[tt]);//для медостраха
                        // Counts rows of a subquery that groups Cases by MO, patient, SMOCode,
                        // personal data and calendar day of StartDate, skipping IDRMP 407, 409,
                        // 410 and 414. Each group is counted once for each MO row that shares its
                        // ShortName. Unlike sqlComand1, it filters on the year and month of
                        // StartDate and on SMOCode through call[ts], not on Reports and Payer. Its
                        // arguments are ordered differently: {0} is the MOCode filter and {3} the
                        // call filter.
                        string sqlComand4 = String.Format(@"  select  count(*)as c1                                
                                                from MO join
                                                (SELECT ShortName,COUNT(1) as kol_na_chel,cast(StartDate as date)as dayV,PatientId,SMOCode,
                                                LastName,FirstName,SecondName,BirthDate,PolSN,IsMale
                                                    FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId 
                                                    where (IDRMP!=414 and IDRMP!=407 and IDRMP!=410 and IDRMP!=409)
                                                    and year(StartDate)={1} and month(StartDate){4}{2}{0} and prNov=0
                                                    group by MOCode,ShortName,SMOCode,PatientId,LastName,FirstName,SecondName,BirthDate,PolSN,cast(StartDate as date),IsMale
                                                    ) as lo on lo.ShortName=MO.ShortName 
                                                where {3}",
                                                (mocode != 0 ? " and MOCode=" + mocode : ""),
                                                year, month, call[ts], comparison[tt]);//для ЕРСЛ
                        //---------начало подсчетов для сумм

                        string cs1 = String.Format(@"select isnull(SUM(sA), 0) sA, isnull(SUM(sR), 0) sR
                                                from
                                                (SELECT mocode,PodushNorm*kolvo_Astra as sA,kolvo_RGS*PodushNorm as sR
	                                                FROM SpPodushNorm
	                                                where year={0} and month{2}{1}{3})as qqq", year, month, comparison[tt], mocode == 0 ? "" : " and MOCode=" + mocode);
                        //---------конец подсчетов для сумм

                        ///ПОДСЧЕТ ИТОГОВ
                        string sqlComand5 = String.Format(@"select Payer,count(1) as csCount, isnull(sum(Cases.sum), 0) 
                                                from Cases join Reports on ReportId=Reports.Id
                                                 where year={0} and month{4}{1} {2} and Payer={3} and ((SANK_MEK is null and prNov=0) or prNov=1)
                                                 group by Payer", year, month, mocode != 0 ? " and Cases.mocode=" + mocode : "", kod[ts], comparison[tt]);//для смо

                        // Counts _Persons rows for the payer that have a matching case under the
                        // wider condition. The match uses full name, birth date, sex, payer,
                        // MOCode, month and year. The subquery groups by those fields, so several
                        // cases for one person do not multiply the match. The MO filter appears
                        // twice: {2} inside the subquery on Cases and {5} outside on _Persons.
                        string sqlComand6 =
                            String.Format(@"select a.Payer,count(1) 
                                                from _Persons a 
                                                join (select LastName,FirstName,SecondName,BirthDate,Payer,cases.MOCode,Month,Year,IsMale
                                                FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId join Reports on ReportId=Reports.Id
                                                where year={0} and month{4}{1} {2} and Payer={3} and ((SANK_MEK is null and prNov=0) or prNov=1)
                                                group by LastName,FirstName,SecondName,BirthDate,Payer,cases.MOCode,Month,Year,IsMale)as q 
                                                on q.LastName=a.LastName and a.FirstName=q.FirstName and a.SecondName=q.SecondName and a.BirthDate=q.BirthDate and a.Payer = q.Payer
                                                and q.MOCode=a.MOCode and q.Month=a.Month and a.Year=q.Year and a.IsMale=q.IsMale
                                                where a.year={0} and a.month{4}{1} {5} and a.Payer={3}
                                                group by a.Payer", year, month, mocode != 0 ? " and Cases.mocode=" + mocode : "", kod[ts], comparison[tt], mocode != 0 ? " and a.mocode=" + mocode : "");//для медостраха
                        // The same ЕРСЛ count as sqlComand4, but with the wider SANK_MEK/prNov
                        // condition. Its MOCode conditional is written the other way round and
                        // yields the same text.
                        string sqlComand7 = String.Format(@"  select  count(*)as c1                                
                                                from MO join
                                                (SELECT ShortName,COUNT(1) as kol_na_chel,cast(StartDate as date)as dayV,PatientId,SMOCode,
                                                LastName,FirstName,SecondName,BirthDate,PolSN,IsMale
                                                    FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId 
                                                    where (IDRMP!=414 and IDRMP!=407 and IDRMP!=410 and IDRMP!=409)
                                                    and year(StartDate)={1} and month(StartDate){4}{2}{0} and ((SANK_MEK is null and prNov=0) or prNov=1)
                                                    group by MOCode,ShortName,SMOCode,PatientId,LastName,FirstName,SecondName,BirthDate,PolSN,cast(StartDate as date),IsMale
                                                    ) as lo on lo.ShortName=MO.ShortName 
                                                where {3}",
                                                (mocode == 0 ? "" : " and MOCode=" + mocode),
                                                year, month, call[ts], comparison[tt]);//для ЕРСЛ

                        //---------начало подсчетов для сумм
                        string cs3 = String.Format(@"select isnull(SUM(sA), 0) sA, isnull(SUM(sR), 0) sR
                                                from
                                                (SELECT mocode,PodushNorm*kolvo_Astra as sA,kolvo_RGS*PodushNorm as sR
	                                                FROM SpPodushNorm
	                                                where year={0} and month{2}{1}{3})as qqq", year, month, comparison[tt], mocode == 0 ? "" : " and MOCode=" + mocode);
                        ///ПОДСЧЕТ ИТОГОВ        
                        //устанавливаем страницу для вывода новых
                        workSheet = (Microsoft.Office.Interop.Excel.Worksheet)workBook.Worksheets[p + 1];
                        //запускаем ADO.NET
                        using (var db = new DbWorker(this))
                        {
                            // Row offset. For ts=0 (payer 45), data goes to rows 20 and 21 of
                            // sheet 1, which keeps rows 6 and 7 free for the totals of ts 1 and 2
                            // written at the end of this block. For ts 1 and 2, data goes to rows
                            // 6 and 7 of sheets 3 and 5.
                            int start = 0;

                            if (ts == 0) { start = 14; }
                            // Column 1 is the case count and column 2 the Cases.sum total. Rows 6
                            // and 7 both receive the case count because they differ only in the
                            // person columns 6 and 7.
                            foreach (IDataRecord record in db.Select(sqlComand1))//для смо
                            {
                                if (tt == 0)
                                {
                                    if (ts == 0)
                                    {
                                        // Only payer 45 takes its sum from Cases.sum here. For ts
                                        // 1 and 2, columns 8 and 9 are filled later from
                                        // SpPodushNorm through cs1.
                                        workSheet.Cells[6 + start, 8] = record.GetDecimal(2);//страховые суммы
                                        workSheet.Cells[7 + start, 8] = record.GetDecimal(2);
                                    }
                                    workSheet.Cells[6 + start, 4] = record.GetInt32(1);//количество страховых случаев
                                    workSheet.Cells[7 + start, 4] = record.GetInt32(1);
                                    // Payer 45 is left out of the totals, so sheet 1 rows 6 and 7
                                    // show only payers 45001 plus 45002. Example: 120 cases for
                                    // 45001 and 80 for 45002 in month M give csSmo = 200, which
                                    // lands in Cells[6,4] and Cells[7,4].
                                    if (ts == 1 || ts == 2)
                                    {
                                        csSmo += record.GetInt32(1);//количество страховых случаев (итог нн и н)
                                    }
                                }
                                // Pass 1 repeats the same writes one column to the right (5 and 9)
                                // for the cumulative period.
                                if (tt == 1)
                                {
                                    if (ts == 0)
                                    {
                                        workSheet.Cells[6 + start, 9] = record.GetDecimal(2);//страховые суммы
                                        workSheet.Cells[7 + start, 9] = record.GetDecimal(2);
                                    }
                                    workSheet.Cells[6 + start, 5] = record.GetInt32(1);//количество страховых случаев
                                    workSheet.Cells[7 + start, 5] = record.GetInt32(1);
                                    if (ts == 1 || ts == 2)
                                    {
                                        csSmo1 += record.GetInt32(1);//количество страховых случаев (итог нн и н)
                                    }
                                }
                            }
                            // The person count goes to row 6 only. Row 7 takes the ЕРСЛ count in
                            // the same columns.
                            foreach (IDataRecord record in db.Select(sqlComand2))//для медстраха
                            {
                                if (tt == 0)
                                {
                                    workSheet.Cells[6 + start, 6] = record.GetInt32(1);//количество страховых случаев
                                    if (ts == 1 || ts == 2)
                                    {
                                        countPersonStraxSMo += record.GetInt32(1);//количество страховых случаев (итог нн и н)
                                    }
                                }
                                if (tt == 1)
                                {
                                    workSheet.Cells[6 + start, 7] = record.GetInt32(1);//количество страховых случаев
                                    if (ts == 1 || ts == 2)
                                    {
                                        countPersonStraxSMo1 += record.GetInt32(1);//количество страховых случаев (итог нн и н)
                                    }
                                }
                            }
                            // count(*) without GROUP BY always returns exactly one row, so these
                            // cells are written on every iteration, with 0 when nothing matches.
                            foreach (IDataRecord record in db.Select(sqlComand4))//для ЕРСЛ
                            {
                                if (tt == 0)
                                {
                                    workSheet.Cells[7 + start, 6] = record.GetInt32(0);//количество ЕРСЛ
                                    if (ts == 1 || ts == 2)
                                    {
                                        countPersonErsl += record.GetInt32(0);//количество ЕРСЛ
                                    }
                                }
                                if (tt == 1)
                                {
                                    workSheet.Cells[7 + start, 7] = record.GetInt32(0);//количество ЕРСЛ
                                    if (ts == 1 || ts == 2)
                                    {
                                        countPersonErsl1 += record.GetInt32(0);//количество ЕРСЛ
                                    }
                                }
                            }
                            // For ts 1 and 2, cs1 returns two sums from SpPodushNorm, sA and sR.
                            // GetDecimal(ts - 1) takes sA for ts=1 (payer 45001) and sR for ts=2
                            // (payer 45002). The aggregate has no GROUP BY and isnull turns an
                            // empty match into 0, so these cells and totals are always set.
                            if (ts != 0)//выводим не с первой страницы)
                            {
                                foreach (IDataRecord record in db.Select(cs1))//выводим суммы(нов и нн)
                                {
                                    if (tt == 0)
                                    {
                                        // Rows 6 and 7 of the current detail sheet (3 or 5) get
                                        // the same sum. The sqlComand1 loop does not write these
                                        // cells, because it writes sums only for ts=0.
                                        workSheet.Cells[6, 8] = record.GetDecimal(ts - 1);//сумма страховых случаев (итог нн и н)
                                        workSheet.Cells[7, 8] = record.GetDecimal(ts - 1);//сумма страховых случаев (итог нн и н)
                                        csSum += record.GetDecimal(ts - 1);//сумма страховых случаев (большой итог)
                                    }
                                    if (tt == 1)
                                    {
                                        workSheet.Cells[6, 9] = record.GetDecimal(ts - 1);//сумма страховых случаев (итог нн и н)
                                        workSheet.Cells[7, 9] = record.GetDecimal(ts - 1);//сумма страховых случаев (итог нн и н)
                                        csSum1 += record.GetDecimal(ts - 1);//сумма страховых случаев (большой итог)
                                    }
                                }
                            }
                            //подсчет и вывод результатов за месяц
                            workSheet = (Microsoft.Office.Interop.Excel.Worksheet)workBook.Worksheets[0 + 1];
                            // Switches to sheet 1 and rewrites its whole totals block after every
                            // payer. The cells therefore hold running totals and reach their final
                            // values after the last iteration of pass 1; until pass 1 runs,
                            // columns 5, 7 and 9 show 0.
                            workSheet.Cells[6, 4] = csSmo;
                            workSheet.Cells[6, 5] = csSmo1;
                            workSheet.Cells[6, 6] = countPersonStraxSMo;
                            workSheet.Cells[6, 7] = countPersonStraxSMo1;
                            workSheet.Cells[6, 8] = csSum;
                            workSheet.Cells[6, 9] = csSum1;
                            workSheet.Cells[7, 4] = csSmo;
                            workSheet.Cells[7, 5] = csSmo1;
                            // Row 7 differs from row 6 only in columns 6 and 7, which take the
                            // ЕРСЛ totals instead of the person totals.
                            workSheet.Cells[7, 6] = countPersonErsl;
                            workSheet.Cells[7, 7] = countPersonErsl1;
                            workSheet.Cells[7, 8] = csSum;
                            workSheet.Cells[7, 9] = csSum1;
                        }
                        //переходим на страницу итогов
                        workSheet = (Microsoft.Office.Interop.Excel.Worksheet)workBook.Worksheets[p + 1 + 1];
                        // Repeats the same sequence for sheet p+2, using sqlComand5, 6 and 7, cs3
                        // and the sheet 2 accumulators. start1 works like start, so payer 45 again
                        // lands in rows 20 and 21.
                        using (var db = new DbWorker(this))
                        {
                            ///ПОДСЧЕТ ИТОГОВ
                            int start1 = 0;
                            if (ts == 0) { start1 = 14; }
                            // Uses the same column layout as the sqlComand1 loop. The only change
                            // in the data is the condition that also takes prNov=1 cases and
                            // prNov=0 cases without SANK_MEK.
                            foreach (IDataRecord record in db.Select(sqlComand5))//для смо
                            {
                                if (tt == 0)
                                {
                                    if (ts == 0)
                                    {
                                        workSheet.Cells[6 + start1, 8] = record.GetDecimal(2);//страховые суммы
                                        workSheet.Cells[7 + start1, 8] = record.GetDecimal(2);
                                    }
                                    workSheet.Cells[6 + start1, 4] = record.GetInt32(1);//количество страховых случаев
                                    workSheet.Cells[7 + start1, 4] = record.GetInt32(1);
                                    if (ts == 1 || ts == 2)
                                    {
                                        csSmo9 += record.GetInt32(1);//количество страховых случаев (итог нн и н)
                                    }
                                }
                                if (tt == 1)
                                {
                                    if (ts == 0)
                                    {
                                        workSheet.Cells[6 + start1, 9] = record.GetDecimal(2);//страховые суммы
                                        workSheet.Cells[7 + start1, 9] = record.GetDecimal(2);
                                    }
                                    workSheet.Cells[6 + start1, 5] = record.GetInt32(1);//количество страховых случаев
                                    workSheet.Cells[7 + start1, 5] = record.GetInt32(1);
                                    if (ts == 1 || ts == 2)
                                    {
                                        csSmo10 += record.GetInt32(1);//количество страховых случаев (итог нн и н)
                                    }
                                }
                            }
                            // Person matches under the wider condition go to row 6, columns 6 and
                            // 7.
                            foreach (IDataRecord record in db.Select(sqlComand6))//для медстраха
                            {
                                if (tt == 0)
                                {
                                    workSheet.Cells[6 + start1, 6] = record.GetInt32(1);//количество страховых случаев
                                    if (ts == 1 || ts == 2)
                                    {
                                        countPersonStraxPayer += record.GetInt32(1);//количество страховых случаев (итог нн и н)
                                    }
                                }
                                if (tt == 1)
                                {
                                    workSheet.Cells[6 + start1, 7] = record.GetInt32(1);//количество страховых случаев
                                    if (ts == 1 || ts == 2)
                                    {
                                        countPersonStraxPayer1 += record.GetInt32(1);//количество страховых случаев (итог нн и н)
                                    }
                                }
                            }
                            // The ЕРСЛ count under the wider condition goes to row 7, columns 6
                            // and 7, again as a single aggregate row.
                            foreach (IDataRecord record in db.Select(sqlComand7))//для ЕРСЛ
                            {
                                if (tt == 0)
                                {
                                    workSheet.Cells[7 + start1, 6] = record.GetInt32(0);//количество ЕРСЛ
                                    if (ts == 1 || ts == 2)
                                    {
                                        countPersonErslPayer += record.GetInt32(0);//количество ЕРСЛ
                                    }
                                }
                                if (tt == 1)
                                {
                                    workSheet.Cells[7 + start1, 7] = record.GetInt32(0);//количество ЕРСЛ
                                    if (ts == 1 || ts == 2)
                                    {
                                        countPersonErslPayer1 += record.GetInt32(0);//количество ЕРСЛ
                                    }
                                }
                            }
                            // cs3 has the same text as cs1, so the sums on sheets 4 and 6 and in
                            // csSum9/csSum10 equal those on sheets 3 and 5 and in csSum/csSum1.
                            if (ts != 0)//выводим не с первой страницы)
                            {
                                foreach (IDataRecord record in db.Select(cs3))//выводим суммы(нов и нн)
                                {
                                    if (tt == 0)
                                    {
                                        workSheet.Cells[6, 8] = record.GetDecimal(ts - 1);//сумма страховых случаев (итог нн и н)
                                        workSheet.Cells[7, 8] = record.GetDecimal(ts - 1);//сумма страховых случаев (итог нн и н)
                                        csSum9 += record.GetDecimal(ts - 1);//сумма страховых случаев (большой итог)
                                    }
                                    if (tt == 1)
                                    {
                                        workSheet.Cells[6, 9] = record.GetDecimal(ts - 1);//сумма страховых случаев (итог нн и н)
                                        workSheet.Cells[7, 9] = record.GetDecimal(ts - 1);//сумма страховых случаев (итог нн и н)
                                        csSum10 += record.GetDecimal(ts - 1);//сумма страховых случаев (большой итог)
                                    }
                                }
                            }
                            //подсчет и вывод результатов за месяц
                            workSheet = (Microsoft.Office.Interop.Excel.Worksheet)workBook.Worksheets[1 + 1];
                            // Sheet 2 totals, rewritten after each payer like the sheet 1 block,
                            // and final only after pass 1 ends.
                            workSheet.Cells[6, 4] = csSmo9;
                            workSheet.Cells[6, 5] = csSmo10;
                            workSheet.Cells[6, 6] = countPersonStraxPayer;
                            workSheet.Cells[6, 7] = countPersonStraxPayer1;
                            workSheet.Cells[6, 8] = csSum9;
                            workSheet.Cells[6, 9] = csSum10;
                            workSheet.Cells[7, 4] = csSmo9;
                            workSheet.Cells[7, 5] = csSmo10;
                            workSheet.Cells[7, 6] = countPersonErslPayer;
                            workSheet.Cells[7, 7] = countPersonErslPayer1;
                            workSheet.Cells[7, 8] = csSum9;
                            workSheet.Cells[7, 9] = csSum10;
                        }
                        // Advancing ts and p together keeps the sheet pair in step with the payer
                        // code. When ts reaches 3, the next pass restarts both at 0 and reuses the
                        // same six sheets.
                        ts++;
                        p += 2;
                    }
                }
                // Excel starts hidden and is shown only after all cells are written. The method
                // neither saves the workbook nor closes Excel, so the result is left open for the
                // user.
                applicationXL.Visible = true;
            }
        }
        /// <summary>
        /// Fills the 2016 template with the same passes, payer codes and sheet pairs as
        /// MakeOrder146_2015TF. It writes only row 6, or row 20 for payer 45, and has no ЕРСЛ
        /// queries or row 7. The two person queries take year, month, payer and MOCode as SQL
        /// parameters; the other queries still embed the values with String.Format.
        /// </summary>
        public void MakeOrder146_2016TF(int month, int year, int mocode = 0)
        {
            //открываем EXCEL
            Microsoft.Office.Interop.Excel.Application applicationXL = new Microsoft.Office.Interop.Excel.Application();
            // Loads a different template file from the same Templates folder. Its layout must have
            // data cells at rows 6 and 20 and columns 4 to 9.
            Workbook workBook = applicationXL.Workbooks.Add(Environment.CurrentDirectory + @"\Templates\приказ 146 в т.ч. с МЭК 2016.xls");
            Microsoft.Office.Interop.Excel.Worksheet workSheet;

            using (var worker = new DbWorker(this))
            {
                var cmd = worker.CreateCommand();

                //Если даты подачи нет, берём дату начала
                cmd.CommandText = String.Format(@"update Cases set InputDate=StartDate where InputDate is null
                                                update Cases set prNov=0 where prNov is null");
                // The same database-wide normalization as in the 2015 method. It is needed before
                // the prNov filters below.
                cmd.ExecuteNonQuery();

                //для выполнении этого запроса, для вставки данных в EXCEL 
                int[] kod = { 45, 45001, 45002 };
                //2 прогона , первый для ненОВ , второй для НОВ
                string[] comparison = { "=", "<=" };

                // Sheet 1 totals. With no ЕРСЛ query, there are no ЕРСЛ counters.
                int csSmo = 0, csSmo1 = 0, countPersonStraxSMo = 0, countPersonStraxSMo1 = 0;
                decimal csSum = 0, csSum1 = 0;
                
                // Sheet 2 totals, filled from sqlComand5, sqlComand6 and cs3.
                int csSmo9 = 0, csSmo10 = 0, countPersonStraxPayer = 0, countPersonStraxPayer1 = 0;//переменные для подсчета итогов
                decimal csSum9 = 0, csSum10 = 0;

                // Pass 0 uses month=M and pass 1 uses month<=M, filling columns 4, 6, 8 and 5, 7,
                // 9 respectively.
                for (int tt = 0; tt <= 1; tt++)//прогон
                {
                    int ts = 0;//счетчик для смены из неновых в новые
                    int p = 0;
                    // Three payer iterations, each filling sheets p+1 and p+2.
                    while (ts < 3)// фигачим 2 листа за один
                    {
                        // Gets the case count and Cases.sum total for kod[ts] with prNov=0. Values
                        // are formatted into the text as in the 2015 method.
                        string sqlComand1 = String.Format(@"select Payer,count(1) as csCount, isnull(sum(Cases.sum), 0) 
                                                from Cases join Reports on ReportId=Reports.Id
                                                 where year={0} and month{4}{1} {2} and Payer={3} and prNov=0
                                                 group by Payer", year, month, mocode != 0 ? " and Cases.mocode=" + mocode : "", kod[ts], comparison[tt]);//для смо
                        // Only the comparison operator and the optional MOCode clause are
                        // formatted into the text; year, month and payer are bound as parameters.
                        // Example: tt=1 and mocode=7 give "year=@Year and month<=@Month  and
                        // mocode=@MOCode and Payer=@Payer".
                        string sqlComand2 = String.Format(@"select a.Payer,count(1) 
                                                from _Persons a 
                                                where year=@Year and month{0}@Month {1} and Payer=@Payer
                                                group by a.Payer", comparison[tt], mocode != 0 ? " and mocode=@MOCode" : "");//для медостраха
                        //---------начало подсчетов для сумм
                        string cs1 = String.Format(@"select isnull(SUM(sA), 0) sA, isnull(SUM(sR), 0) sR
                                                from
                                                (SELECT mocode,PodushNorm*kolvo_Astra as sA,kolvo_RGS*PodushNorm as sR
	                                                FROM SpPodushNorm
	                                                where year={0} and month{2}{1}{3})as qqq", year, month, comparison[tt], mocode == 0 ? "" : " and MOCode=" + mocode);
                        //---------конец подсчетов для сумм

                        ///ПОДСЧЕТ ИТОГОВ
                        string sqlComand5 = String.Format(@"select Payer,count(1) as csCount, isnull(sum(Cases.sum), 0) 
                                                from Cases join Reports on ReportId=Reports.Id
                                                 where year={0} and month{4}{1} {2} and Payer={3} and ((SANK_MEK is null and prNov=0) or prNov=1)
                                                 group by Payer", year, month, mocode != 0 ? " and Cases.mocode=" + mocode : "", kod[ts], comparison[tt]);//для смо
                        // The comparison is inserted twice, once for the subquery on Cases and
                        // once for the outer filter on _Persons. The MOCode clause also appears in
                        // both places, as {1} and {2}.
                        string sqlComand6 = String.Format(@"select a.Payer,count(1) 
                                                from _Persons a 
                                                join (select LastName,FirstName,SecondName,BirthDate,Payer,cases.MOCode,Month,Year,IsMale
                                                FROM Cases join MO on MO.Code=Cases.MOCode join PersonalData on PersonalData.Id=Cases.PatientId join Reports on ReportId=Reports.Id
                                                where year=@Year and month{0}@Month {1} and Payer=@Payer and ((SANK_MEK is null and prNov=0) or prNov=1)
                                                group by LastName,FirstName,SecondName,BirthDate,Payer,cases.MOCode,Month,Year,IsMale)as q 
                                                on q.LastName=a.LastName and a.FirstName=q.FirstName and a.SecondName=q.SecondName and a.BirthDate=q.BirthDate and a.Payer = q.Payer
                                                and q.MOCode=a.MOCode and q.Month=a.Month and a.Year=q.Year and a.IsMale=q.IsMale
                                                where a.year=@Year and a.month{0}@Month {2} and a.Payer=@Payer
                                                group by a.Payer", comparison[tt], mocode != 0 ? " and Cases.mocode=@MOCode" : "", mocode != 0 ? " and a.mocode=@MOCode" : "");//для медостраха
                        // A parameter belongs to one command, so each person query gets a new set.
                        Func<DbParameter[]> personParams = () => new DbParameter[] { new SqlParameter("@Year", year), new SqlParameter("@Month", month), new SqlParameter("@Payer", kod[ts]), new SqlParameter("@MOCode", mocode) };
                        
                        //---------начало подсчетов для сумм
                        string cs3 = String.Format(@"select isnull(SUM(sA), 0) sA, isnull(SUM(sR), 0) sR
                                                from
                                                (SELECT mocode,PodushNorm*kolvo_Astra as sA,kolvo_RGS*PodushNorm as sR
	                                                FROM SpPodushNorm
	                                                where year={0} and month{2}{1}{3})as qqq", year, month, comparison[tt], mocode == 0 ? "" : " and MOCode=" + mocode);
                        ///ПОДСЧЕТ ИТОГОВ        
                        //устанавливаем страницу для вывода новых
                        workSheet = (Microsoft.Office.Interop.Excel.Worksheet)workBook.Worksheets[p + 1];
                        //запускаем ADO.NET
                        using (var db = new DbWorker(this))
                        {
                            // Payer 45 writes row 20 of sheet 1, which keeps row 6 free for the
                            // totals of payers 45001 and 45002. The other payers write row 6 of
                            // sheets 3 and 5.
                            int start = 0;

                            if (ts == 0) { start = 14; }
                            // Unlike the 2015 method, only one row receives the case count and,
                            // for payer 45, the Cases.sum total.
                            foreach (IDataRecord record in db.Select(sqlComand1))//для смо
                            {
                                if (tt == 0)
                                {
                                    if (ts == 0)
                                    {
                                        workSheet.Cells[6 + start, 8] = record.GetDecimal(2);//страховые суммы
                                    }
                                    workSheet.Cells[6 + start, 4] = record.GetInt32(1);//количество страховых случаев
                                    if (ts == 1 || ts == 2)
                                    {
                                        // Only ts 1 and 2 add to the sheet 1 totals, so payer 45
                                        // stays out of row 6 of sheet 1.
                                        csSmo += record.GetInt32(1);//количество страховых случаев (итог нн и н)
                                    }
                                }
                                if (tt == 1)
                                {
                                    if (ts == 0)
                                    {
                                        workSheet.Cells[6 + start, 9] = record.GetDecimal(2);//страховые суммы
                                    }
                                    workSheet.Cells[6 + start, 5] = record.GetInt32(1);//количество страховых случаев
                                    if (ts == 1 || ts == 2)
                                    {
                                        csSmo1 += record.GetInt32(1);//количество страховых случаев (итог нн и н)
                                    }
                                }
                            }
                            // personParams() builds a new array on each call. kod[ts] is read when
                            // the lambda runs, not when it was created; both calls happen before
                            // ts++, so @Payer matches the payer in the formatted queries. @MOCode
                            // is always supplied, even when mocode is 0 and the text has no
                            // @MOCode reference.
                            foreach (IDataRecord record in db.Select(sqlComand2, personParams()))//для медстраха
                            {
                                if (tt == 0)
                                {
                                    workSheet.Cells[6 + start, 6] = record.GetInt32(1);//количество страховых случаев
                                    if (ts == 1 || ts == 2)
                                    {
                                        countPersonStraxSMo += record.GetInt32(1);//количество страховых случаев (итог нн и н)
                                    }
                                }
                                if (tt == 1)
                                {
                                    workSheet.Cells[6 + start, 7] = record.GetInt32(1);//количество страховых случаев
                                    if (ts == 1 || ts == 2)
                                    {
                                        countPersonStraxSMo1 += record.GetInt32(1);//количество страховых случаев (итог нн и н)
                                    }
                                }
                            }
                            // Column ts - 1 of cs1 picks sA for ts=1 and sR for ts=2. Only row 6
                            // receives it.
                            if (ts != 0)//выводим не с первой страницы)
                            {
                                foreach (IDataRecord record in db.Select(cs1))//выводим суммы(нов и нн)
                                {
                                    if (tt == 0)
                                    {
                                        workSheet.Cells[6, 8] = record.GetDecimal(ts - 1);//сумма страховых случаев (итог нн и н)
                                        csSum += record.GetDecimal(ts - 1);//сумма страховых случаев (большой итог)
                                    }
                                    if (tt == 1)
                                    {
                                        workSheet.Cells[6, 9] = record.GetDecimal(ts - 1);//сумма страховых случаев (итог нн и н)
                                        csSum1 += record.GetDecimal(ts - 1);//сумма страховых случаев (большой итог)
                                    }
                                }
                            }
                            //подсчет и вывод результатов за месяц
                            workSheet = (Microsoft.Office.Interop.Excel.Worksheet)workBook.Worksheets[0 + 1];
                            // Sheet 1 totals are rewritten after every payer and hold their final
                            // values once pass 1 ends.
                            workSheet.Cells[6, 4] = csSmo;
                            workSheet.Cells[6, 5] = csSmo1;
                            workSheet.Cells[6, 6] = countPersonStraxSMo;
                            workSheet.Cells[6, 7] = countPersonStraxSMo1;
                            workSheet.Cells[6, 8] = csSum;
                            workSheet.Cells[6, 9] = csSum1;
                        }
                        //переходим на страницу итогов
                        workSheet = (Microsoft.Office.Interop.Excel.Worksheet)workBook.Worksheets[p + 1 + 1];
                        // The sheet p+2 block uses sqlComand5, sqlComand6, cs3 and the sheet 2
                        // counters, with the same row offset rule.
                        using (var db = new DbWorker(this))
                        {
                            ///ПОДСЧЕТ ИТОГОВ
                            int start1 = 0;
                            if (ts == 0) { start1 = 14; }
                            // Same layout as the sqlComand1 loop, with data under the wider
                            // SANK_MEK/prNov condition.
                            foreach (IDataRecord record in db.Select(sqlComand5))//для смо
                            {
                                if (tt == 0)
                                {
                                    if (ts == 0)
                                    {
                                        workSheet.Cells[6 + start1, 8] = record.GetDecimal(2);//страховые суммы
                                    }
                                    workSheet.Cells[6 + start1, 4] = record.GetInt32(1);//количество страховых случаев
                                    if (ts == 1 || ts == 2)
                                    {
                                        csSmo9 += record.GetInt32(1);//количество страховых случаев (итог нн и н)
                                    }
                                }
                                if (tt == 1)
                                {
                                    if (ts == 0)
                                    {
                                        workSheet.Cells[6 + start1, 9] = record.GetDecimal(2);//страховые суммы
                                    }
                                    workSheet.Cells[6 + start1, 5] = record.GetInt32(1);//количество страховых случаев
                                    if (ts == 1 || ts == 2)
                                    {
                                        csSmo10 += record.GetInt32(1);//количество страховых случаев (итог нн и н)
                                    }
                                }
                            }
                            // Second call of personParams() for this payer. ts has not changed
                            // since the first call, so @Payer is the same.
                            foreach (IDataRecord record in db.Select(sqlComand6, personParams()))//для медстраха
                            {
                                if (tt == 0)
                                {
                                    workSheet.Cells[6 + start1, 6] = record.GetInt32(1);//количество страховых случаев
                                    if (ts == 1 || ts == 2)
                                    {
                                        countPersonStraxPayer += record.GetInt32(1);//количество страховых случаев (итог нн и н)
                                    }
                                }
                                if (tt == 1)
                                {
                                    workSheet.Cells[6 + start1, 7] = record.GetInt32(1);//количество страховых случаев
                                    if (ts == 1 || ts == 2)
                                    {
                                        countPersonStraxPayer1 += record.GetInt32(1);//количество страховых случаев (итог нн и н)
                                    }
                                }
                            }
                            // cs3 repeats cs1's text, so sheets 4 and 6 get the same sums as
                            // sheets 3 and 5.
                            if (ts != 0)//выводим не с первой страницы)
                            {
                                foreach (IDataRecord record in db.Select(cs3))//выводим суммы(нов и нн)
                                {
                                    if (tt == 0)
                                    {
                                        workSheet.Cells[6, 8] = record.GetDecimal(ts - 1);//сумма страховых случаев (итог нн и н)
                                        csSum9 += record.GetDecimal(ts - 1);//сумма страховых случаев (большой итог)
                                    }
                                    if (tt == 1)
                                    {
                                        workSheet.Cells[6, 9] = record.GetDecimal(ts - 1);//сумма страховых случаев (итог нн и н)
                                        csSum10 += record.GetDecimal(ts - 1);//сумма страховых случаев (большой итог)
                                    }
                                }
                            }
                            //подсчет и вывод результатов за месяц
                            workSheet = (Microsoft.Office.Interop.Excel.Worksheet)workBook.Worksheets[1 + 1];
                            // Sheet 2 totals block, rewritten after each payer.
                            workSheet.Cells[6, 4] = csSmo9;
                            workSheet.Cells[6, 5] = csSmo10;
                            workSheet.Cells[6, 6] = countPersonStraxPayer;
                            workSheet.Cells[6, 7] = countPersonStraxPayer1;
                            workSheet.Cells[6, 8] = csSum9;
                            workSheet.Cells[6, 9] = csSum10;
                        }
                        // ts++ comes after both blocks. personParams reads ts when called, so it
                        // must not be called after this point in the iteration.
                        ts++;
                        p += 2;
                    }
                }
                // Excel is shown only after all writes. The workbook is neither saved nor closed
                // here.
                applicationXL.Visible = true;
            }
        }
    }
}
