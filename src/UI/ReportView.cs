/*
 * Wraps one registry journal record for display: it reads payer, count, number and sums from the
 * underlying Report and saves number edits back through a DbWorker. Per-capita allowance amounts
 * come from the SpPodushNorm table by year, month and MO code, multiplied by the case counts of
 * the two insurers 45001 and 45002. SumPN and SumS obtain them by calling SpPodushNorm, which
 * fills the Astra and RGS fields. Two methods build XLS workbooks with NPOI from templates in the
 * Templates folder under the current directory, filling header rows and then one row per
 * non-removed case of the report. schet hands the invoice workbook to AmbDb.Current.Schetzip.
 */
using Ambulance.BaseClasses;
using Dapper;
using System.Data.SqlClient;
using System;
using System.Data;
using System.Linq;
using Xceed.Wpf.DataGrid;
using System.IO;
using System.Windows;
using NPOI.HSSF.UserModel;
using NPOI.HSSF.Util;
using NPOI.SS.UserModel;


namespace Ambulance.UI
{
    /// <summary>
    /// Инкапсулирует запись журнала реестров
    /// </summary>
    internal class ReportView : ReportViewBase
    {
        /// <summary>
        /// The wrapped journal record; every property reads from it, and the Number setter also
        /// writes to it.
        /// </summary>
        private Report _report;

        protected int rID;

        /// <summary>
        /// Raised at the end of OpenRegistry with this view as the argument.
        /// </summary>
        public event ReportUpdatedEventHandler ReportUpdated;

        public ReportView(Report report)
        {
            _report = report;
        }

        public int repID
        {
            get { return rID; }
            set { rID = Report.id; }
        }

        protected override string Filter
        {
            // Built from the record id, e.g. id 17 gives ReportId=17, the same condition the Excel
            // methods add to their case query.
            get { return "ReportId=" + Report.id; }
        }

        /// <summary>
        /// Короткое название плательщика
        /// </summary>
        public string PayerName
        {
            get
            {
                // A report without a payer is handled first, so the TFOMS comparisons and the SMO
                // lookup below only run for an assigned payer.
                if (!_report.Payer.HasValue) return "Невыгруженные";
                if (Payer == TFOMS.Current) return "Иногородние";
                if (Payer == TFOMS.Zero) return "Неидентифицированные";
                return App.CurrentDb.SMO[_report.Payer.Value].ShortName;
            }
        }

        /// <summary>
        /// Editing is allowed only while no payer is set; once a payer is assigned the view turns
        /// read-only.
        /// </summary>
        public bool ReadOnly { get { return _report.Payer.HasValue; } }

        /// <summary>
        /// Количество случаев в реестре
        /// </summary>
        public int Count
        {
            get { return _report.Count; }
        }

        /// <summary>
        /// Плательщик по реестру
        /// </summary>
        public OMSCompany Payer
        {
            get
            {
                // Null payer gives null for unexported reports; SumPN and SumS count them as 0.
                if (_report.Payer == null) return null;
                // Codes 0 and 45 map to the fixed TFOMS objects instead of an SMO lookup; any
                // other code is looked up in AmbDb.Current.SMO.
                if (_report.Payer == 0) return TFOMS.Zero;
                if (_report.Payer == 45) return TFOMS.Current;
                return AmbDb.Current.SMO[_report.Payer.Value];
            }
        }
        /// <summary>
        /// Номер реестра
        /// </summary>
        public string Number
        {
            get { return _report.Number; }
            set
            {
                using (var worker = new DbWorker(AmbDb.Current))
                {
                    // The in-memory record is changed before the Update call, so the new number is
                    // both shown and saved; the DbWorker is disposed after this single update.
                    _report.Number = value;
                    worker.Set<Report>().Update(_report);
                }
            }
        }
        /// <summary>
        /// Сумма реестра
        /// </summary>
        public decimal Sum
        {
            get { return _report.Sum; }
        }
        /// <summary>
        /// Сумма подушевого норматива
        /// </summary>
        private decimal Astra;
        /// <summary>
        /// Astra and RGS are filled only by SpPodushNorm; SumPN and SumS call it right before
        /// reading them, so each read queries the database again.
        /// </summary>
        private decimal RGS;
        public decimal SumPN
        {
            get
            {
                // Only codes 45001 and 45002 get a per-capita allowance; every other payer, or none,
                // yields 0.
                if (Payer == null || Payer.Code == 0) return 0;
                if (Payer.Code == 45) return 0;
                if (Payer.Code == 45001)
                {
                    SpPodushNorm();
                    return Astra;
                }
                if (Payer.Code == 45002)
                {
                    SpPodushNorm();
                    return RGS;
                }
                return 0;
            }
        }
        /// <summary>
        /// Each of these fields holds a value for one payer code; a call writes only the field
        /// matching the current code, and sumS adds all four.
        /// </summary>
        private decimal sumS;
        private decimal S0;
        private decimal S45;
        private decimal S01;
        private decimal S02;
        public decimal SumS
        {
            get
            {
                // An unexported report has no payer and adds nothing. Before 2015 the registry sum
                // is used for every payer; from 2015 the two insurers use their allowance instead.
                if (Payer == null) return 0;
                // Example: for a 2016 report with payer 45001, allowance 100 and 3 Astra cases,
                // S01 becomes 300 instead of Report.Sum; for a 2014 report it would be Report.Sum.
                if (Report.Year < 2015)
                {
                    if (Payer.Code == 0) S0 = Report.Sum;
                    if (Payer.Code == 45) S45 = Report.Sum;
                    if (Payer.Code == 45001) S01 = Report.Sum;
                    if (Payer.Code == 45002) S02 = Report.Sum;
                }
                else
                {
                    if (Payer.Code == 0) S0 = Report.Sum;
                    if (Payer.Code == 45) S45 = Report.Sum;
                    if (Payer.Code == 45001)
                    {
                        SpPodushNorm();
                        S01 = Astra;
                    }
                    if (Payer.Code == 45002)
                    {
                        SpPodushNorm();
                        S02 = RGS;
                    }
                }
                sumS = S0 + S01 + S02 + S45;
                return sumS;
            }

        }

        /// <summary>
        /// Содержит запись журнала
        /// </summary>
        public Report Report { get { return _report; } }


        /// <summary>
        /// Отображает случаи реестра в основном окне приложения
        /// </summary>
        public override void OpenRegistry()
        {
            // The base work runs first, so ReportUpdated subscribers see the registry already
            // opened.
            base.OpenRegistry();

            if (ReportUpdated != null) ReportUpdated(this);
        }

        /// <summary>
        /// Reads the allowance row for the report's year, month and MO code and sets Astra and RGS
        /// to allowance times each insurer's case count, e.g. allowance 100 with counts 3 and 5
        /// gives 300 and 500.
        /// </summary>
        public void SpPodushNorm()
        {
            SqlConnection norm = new SqlConnection(AmbDb.Current.ConnectionString);
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = norm;
            norm.Open();
            cmd.CommandText = "select podushNorm,kolvo_Astra,kolvo_RGS from SpPodushNorm where year=@year and month=@month and MOcode=@mocode";
            cmd.Parameters.AddWithValue("@year", _report.Year);
            cmd.Parameters.AddWithValue("@month", _report.Month);
            cmd.Parameters.AddWithValue("@mocode", _report.MOCode);
            decimal norma = 0;
            decimal kolvo_Astra = 0;
            decimal kolvo_RGS = 0;
            SqlDataReader myrder = cmd.ExecuteReader();
            // If several rows match, the last row read wins; with no matching row all three values
            // stay 0, so Astra and RGS become 0.
            while (myrder.Read())
            {
                norma = Convert.ToDecimal(myrder[0]);
                kolvo_Astra = Convert.ToDecimal(myrder[1]);
                kolvo_RGS = Convert.ToDecimal(myrder[2]);
            }
            myrder.Close();
            norm.Close();
            Astra = norma * kolvo_Astra;
            RGS = norma * kolvo_RGS;

        }

        /// <summary>
        /// Builds the registry workbook for the MO given by mocode, which drives both the allowance
        /// query and the MO name in the header, while SpPodushNorm uses the report's own MO code.
        /// </summary>
        public HSSFWorkbook GenerateUselessExcelRegistrySMO(int mocode)
        {

            string xlsName = "//Templates//реестрСМО.xls";
            // Payers 45001 and 45002 get the SMO template; any other payer gets the plain registry
            // template.
            if (this._report.Payer == 45001 || this._report.Payer == 45002)
            {
                xlsName = "//Templates//реестрСМО.xls";
            }
            else
            {
                xlsName = "//Templates//реестр.xls";
            }
            // The template is opened read-only from the Templates folder under the current
            // directory; the workbook is filled in memory and returned to the caller.
            var hssfwb = new HSSFWorkbook(new FileStream(Environment.CurrentDirectory + xlsName, FileMode.Open, FileAccess.Read));
            var sheet = hssfwb.GetSheetAt(0);
            sheet.GetRow(0).Cells[0].SetCellValue("Реестр пролеченных больных от " + DateTime.Now.ToShortDateString()); //Заголовок
            // The period runs from day 01 to the last day of the report month, e.g. month 2 of
            // 2016 gives 01.02.2016 and 29.02.2016.
            sheet.GetRow(1).Cells[0].SetCellValue(String.Format("за период с 01.{0:00}.{1} до {2}.{0:00}.{1}.", _report.Month, _report.Year, DateTime.DaysInMonth(_report.Year, _report.Month))); //Фильтр сроков случаев

            #region Норматив
            SqlConnection norm = new SqlConnection(AmbDb.Current.ConnectionString);
            SqlCommand cmd = new SqlCommand();
            cmd.Connection = norm;
            norm.Open();
            cmd.CommandText = "select podushNorm,kolvo_Astra,kolvo_RGS from SpPodushNorm where year=@year and month=@month and MOcode=@mocode";
            cmd.Parameters.AddWithValue("@year", _report.Year);
            cmd.Parameters.AddWithValue("@month", _report.Month);
            cmd.Parameters.AddWithValue("@mocode", mocode);
            decimal normativ = 0;
            decimal kolvo_Astra = 0;
            decimal kolvo_RGS = 0;
            SqlDataReader myrder = cmd.ExecuteReader();
            while (myrder.Read())
            {
                normativ = Convert.ToDecimal(myrder[0]);
                kolvo_Astra = Convert.ToDecimal(myrder[1]);
                kolvo_RGS = Convert.ToDecimal(myrder[2]);
            }
            myrder.Close();
            norm.Close();
            decimal Astra = kolvo_Astra * normativ;
            decimal RGS = kolvo_RGS * normativ;
            // The warning appears only when the running company is neither insurer and any of the
            // three values is 0, which includes the case where no row matched; generation
            // continues either way.
            if (ProgramContext.Current.Company.Code != 45001 && ProgramContext.Current.Company.Code != 45002)
            {
                if (normativ == 0 || kolvo_Astra == 0 || kolvo_RGS == 0)
                {
                    MessageBox.Show("Загрузите файл норматива");
                }
            }
            #endregion Норматив



            // Row indexes 3 to 5 of column index 1 get allowance, case count and their product for
            // the insurer matching the payer; other payers leave these rows as the template has
            // them.
            if (_report.Payer == 45001)
            {
                sheet.GetRow(3).Cells[1].SetCellValue(normativ.ToString()); //Норматив
                sheet.GetRow(4).Cells[1].SetCellValue(kolvo_Astra.ToString()); //кол-во случаев
                sheet.GetRow(5).Cells[1].SetCellValue(Astra.ToString()); //СУММА

                //Астра
            }
            if (_report.Payer == 45002)
            {
                sheet.GetRow(3).Cells[1].SetCellValue(normativ.ToString());//Норматив
                sheet.GetRow(4).Cells[1].SetCellValue(kolvo_RGS.ToString()); //кол-во случаев
                sheet.GetRow(5).Cells[1].SetCellValue(RGS.ToString()); //СУММА
                //РГС
            }
            sheet.GetRow(2).Cells[1].SetCellValue("по ЛПУ " + AmbDb.Current.MO[mocode].ShortName); //шапка
            // Case rows are appended after the template's last row so its fixed rows stay intact.
            int indexRow = sheet.LastRowNum + 1; //количество строк

            using (var worker = new AmbWorker())
            {
                // Only cases not marked removed that belong to this report are read, with patient
                // and doctor data loaded for the columns below.
                var CaseQuery = worker.Cases.Include<PersonalData>().Include<Doctor>()
                    .Where("IsRemoved=0 and ReportId=" + _report.id);
                foreach (var _case in CaseQuery)
                {
                    var row = sheet.CreateRow(indexRow++); //ЗАПОЛНЕНИЕ СЛУЧАЕВ
                    row.CreateCell(0).SetCellValue(_case.HistoryNumber);
                    row.CreateCell(1).SetCellValue(_case.PersonalData.PolSN);
                    row.CreateCell(2).SetCellValue(_case.PersonalData.LastName + " " + _case.PersonalData.FirstName + " " + _case.PersonalData.SecondName);
                    var sex = _case.PersonalData.IsMale ? "М" : "Ж";
                    row.CreateCell(3).SetCellValue(sex);
                    // A missing birth date leaves the cell empty instead of formatting a null
                    // value.
                    var birthdate = _case.PersonalData.BirthDate.HasValue ?
                        String.Format("{0:yyyy-MM-dd}", _case.PersonalData.BirthDate) : "";
                    row.CreateCell(4).SetCellValue(birthdate);
                    row.CreateCell(5).SetCellValue(_case.PersonalData.DocSN);
                    String vid = "";
                    // Help type codes 1, 2 and 3 get a text label; any other code leaves the
                    // column empty.
                    if (_case.HType == 1) vid = "скорая";
                    if (_case.HType == 2) vid = "неотложная";
                    if (_case.HType == 3) vid = "транспортировка";
                    row.CreateCell(6).SetCellValue(vid);
                    row.CreateCell(7).SetCellValue(_case.DiagCode);
                    row.CreateCell(8).SetCellValue(_case.Doctor.Spec);
                    row.CreateCell(9).SetCellValue(_case.Sum.ToString());
                    row.CreateCell(10).SetCellValue(String.Format("{0:yyyy-MM-dd}", _case.StartDate));
                    row.CreateCell(11).SetCellValue(_case.IDRMP);
                }
            }
            return hssfwb;
        }

        /// <summary>
        /// Same row layout as the SMO version, but it always uses the plain template, takes the MO
        /// from the running company, writes no allowance rows and puts the fixed text 2 in column 6
        /// instead of the help type.
        /// </summary>
        public HSSFWorkbook GenerateUselessExcelRegistry()
        {
            var hssfwb = new HSSFWorkbook(new FileStream(Environment.CurrentDirectory + "//Templates//реестр.xls", FileMode.Open, FileAccess.Read));
            var sheet = hssfwb.GetSheetAt(0);
            sheet.GetRow(0).Cells[0].SetCellValue("Реестр пролеченных больных от " + DateTime.Now.ToShortDateString()); //Заголовок
            sheet.GetRow(1).Cells[0].SetCellValue(String.Format("за период с 01.{0:00}.{1} до {2}.{0:00}.{1}.", _report.Month, _report.Year, DateTime.DaysInMonth(_report.Year, _report.Month))); //Фильтр сроков случаев

            int mocode = ProgramContext.Current.Company.Code;
            sheet.GetRow(2).Cells[1].SetCellValue("по ЛПУ " + AmbDb.Current.MO[mocode].ShortName); //шапка

            int indexRow = sheet.LastRowNum + 1; //количество строк

            using (var worker = new AmbWorker())
            {
                var CaseQuery = worker.Cases.Include<PersonalData>().Include<Doctor>()
                    .Where("IsRemoved=0 and ReportId=" + _report.id);
                foreach (var _case in CaseQuery)
                {
                    var row = sheet.CreateRow(indexRow++); //ЗАПОЛНЕНИЕ СЛУЧАЕВ
                    row.CreateCell(0).SetCellValue(_case.HistoryNumber);
                    row.CreateCell(1).SetCellValue(_case.PersonalData.PolSN);
                    row.CreateCell(2).SetCellValue(_case.PersonalData.LastName + " " + _case.PersonalData.FirstName + " " + _case.PersonalData.SecondName);
                    var sex = _case.PersonalData.IsMale ? "М" : "Ж";
                    row.CreateCell(3).SetCellValue(sex);
                    var birthdate = _case.PersonalData.BirthDate.HasValue ?
                        String.Format("{0:yyyy-MM-dd}", _case.PersonalData.BirthDate) : "";
                    row.CreateCell(4).SetCellValue(birthdate);
                    row.CreateCell(5).SetCellValue(_case.PersonalData.DocSN);
                    row.CreateCell(6).SetCellValue("2");
                    row.CreateCell(7).SetCellValue(_case.DiagCode);
                    row.CreateCell(8).SetCellValue(_case.Doctor.Spec);
                    row.CreateCell(9).SetCellValue(_case.Sum.ToString());
                    row.CreateCell(10).SetCellValue(String.Format("{0:yyyy-MM-dd}", _case.StartDate));
                    row.CreateCell(11).SetCellValue(_case.IDRMP);
                }

            }
            return hssfwb;
        }

        public HSSFWorkbook schet()
        {
            var hssfwb = new HSSFWorkbook(new FileStream(Environment.CurrentDirectory + "\\Templates\\счет СМП.xls", FileMode.Open, FileAccess.Read));
            // The returned workbook is the one AmbDb.Current.Schetzip builds from the invoice
            // template for the report's year, month, MO code and payer; Payer.Value throws
            // InvalidOperationException when the report has no payer.
            hssfwb = AmbDb.Current.Schetzip(Environment.CurrentDirectory + "//Templates//счет СМП.xls", _report.Year, _report.Month, _report.MOCode, _report.Payer.Value);

            return hssfwb;
        }

    }
}
