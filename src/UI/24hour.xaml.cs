/*
 * Finds pairs of cases that share a patient, a diagnosis code and an SMOCode, where the second
 * case starts more than 0 and fewer than 1440 minutes after the first, within the same calendar
 * month. Button_Click turns the window's month, year, MO and SMO selections into integers and
 * passes the same six values to Item_24.GetItems and Item_24.GetCount. Each of these opens its own
 * connection and builds the same filter fragments. The grid shows the rows and a label shows the
 * count. The rows selected in the grid can then be printed, written into an Excel call-card
 * template, or opened one at a time in an Exp dialog. Every handler casts DataContext to
 * SearchAllRegistryViewModel, and ProgramContext's company type decides whether the SMO filter can
 * be chosen at all.
 */
namespace Ambulance.UI
{
    using System;
    using System.Collections.ObjectModel;
    using System.Data.SqlClient;
    using System.Dynamic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using Ambulance.BaseClasses;
    using Ambulance.ViewModels;
    using Microsoft.Office.Interop.Excel;
    using DataGrid = Xceed.Wpf.DataGrid.DataGridControl;

    /// <summary>
    /// Interaction logic for 24hour.xaml
    /// </summary>
    public partial class _24hour
    {
        #region Constructors

        /// <summary>
        /// When the signed-in company is of type SMO, the SMO picker and its clear button are
        /// disabled and the label shows the company's own short name, because Button_Click then
        /// always filters by that company's code.
        /// </summary>
        public _24hour()
        {
            InitializeComponent();
            if (ProgramContext.Current.Company.OrgType == OrgTypes.SMO)
            {
                cmbSMO.IsEnabled = false;
                Xsmo.IsEnabled = false;
                LabelSMO.Content = ProgramContext.Current.Company.ShortName;
            }
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Builds the filters and fills the grid and the count label. A month bound is used only
        /// when both its month and its year are chosen; otherwise it stays 0, which GetItems treats
        /// as open. Convert.ToInt32 throws FormatException if the year text is not a number.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SearchAllRegistryViewModel viewModel = (SearchAllRegistryViewModel)DataContext;
            // MO 0 means no MO filter, so clearing MOCompany removes that condition from the
            // query.
            int MO = 0;
            int m1 = 0, m2 = 0, y1 = 0, y2 = 0;
            if (viewModel.MOCompany != null)
                MO = viewModel.MOCompany.Code;

            if ((comboBox1.SelectedIndex != -1) && (comboBox2.Text != ""))
            {
                // SelectedIndex is zero-based, so the first entry (index 0) becomes month 1.
                m1 = comboBox1.SelectedIndex + 1;
                y1 = Convert.ToInt32(comboBox2.Text);
            }
            if ((comboBox1_Copy.SelectedIndex != -1) && (comboBox2_Copy.Text != ""))
            {
                m2 = comboBox1_Copy.SelectedIndex + 1;
                y2 = Convert.ToInt32(comboBox2_Copy.Text);
            }
            // -1 means no payer filter. An SMO-type company always filters by its own code, and
            // the view model's SMOCode is ignored.
            int SMO = -1;
            if (ProgramContext.Current.Company.OrgType == OrgTypes.SMO)
                SMO = ProgramContext.Current.Company.Code;
            else if (viewModel.SMOCode != null)
                SMO = viewModel.SMOCode.Value;
            // Rows and count come from two separate database queries with the same arguments; the
            // label is not derived from the number of rows bound to the grid.
            dataGridControl1.ItemsSource = Item_24.GetItems(m1, y1, m2, y2, MO, SMO);
            resCount.Content = Item_24.GetCount(m1, y1, m2, y2, MO, SMO);
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // PrintVisual renders the grid control as it is laid out on screen, so only what the
            // control currently displays is printed. The window Title is the print job
            // description.
            var dialog = new System.Windows.Controls.PrintDialog();
            if (dialog.ShowDialog() == true)
                dialog.PrintVisual(dataGridControl1, Title);
        }

        private void button20_Click(object sender, RoutedEventArgs e)
        {
            To_KV();
        }

        public void To_KV()
        {
            // With no row selected, nothing is exported and Excel is not started.
            if (dataGridControl1.SelectedIndex < 0)
                return;
            // Starts a new Excel instance. Workbooks.Add with a file path creates a new workbook
            // based on that file, so the template itself is not overwritten. The path is built
            // from the process's current directory, not the executable's folder.
            Microsoft.Office.Interop.Excel.Application objExcelApp = new Microsoft.Office.Interop.Excel.Application();
            Microsoft.Office.Interop.Excel.Workbook objExcelBook = objExcelApp.Workbooks.Add(Environment.CurrentDirectory + "\\Templates\\карта вызова.xls");

            Microsoft.Office.Interop.Excel.Worksheet objExcelSheet = (Microsoft.Office.Interop.Excel.Worksheet)objExcelBook.Worksheets[1];
            // Cells indexes on a Range are relative to that range's top-left cell, so these
            // coordinates match sheet rows and columns only when the template's used area starts
            // at A1.
            Microsoft.Office.Interop.Excel.Range range = objExcelSheet.UsedRange;
            // Only the item at SelectedIndex is exported, even if several rows are selected.
            int n = dataGridControl1.SelectedIndex;
            // The cast works because Button_Click binds the grid to Item_24 rows.
            int oe = (dataGridControl1.Items[n] as Item_24).HistoryNumber;
            string aa = (dataGridControl1.Items[n] as Item_24).WaitingPeriod;
            DateTime st = (dataGridControl1.Items[n] as Item_24).StartDate;

            DateTime? arr = (dataGridControl1.Items[n] as Item_24).ArrivalDate;
            DateTime? end = (dataGridControl1.Items[n] as Item_24).EndDate;
            string dc = (dataGridControl1.Items[n] as Item_24).DiagCode;
            string dn = (dataGridControl1.Items[n] as Item_24).DiagName;
            DateTime? bd = (dataGridControl1.Items[n] as Item_24).BirthDate;
            string sn = (dataGridControl1.Items[n] as Item_24).PolSN;
            string ln = (dataGridControl1.Items[n] as Item_24).LastName;
            string fn = (dataGridControl1.Items[n] as Item_24).FirstName;
            string mn = (dataGridControl1.Items[n] as Item_24).SecondName;

            int crid = (dataGridControl1.Items[n] as Item_24).CallResultId;
            int tmid = (dataGridControl1.Items[n] as Item_24).TmResultId;

            string cr = (dataGridControl1.Items[n] as Item_24).CallResult;
            string tm = (dataGridControl1.Items[n] as Item_24).TmResult;
            string ct = (dataGridControl1.Items[n] as Item_24).CallType;

            string smo = (dataGridControl1.Items[n] as Item_24).SMOName;
            string fio = (dataGridControl1.Items[n] as Item_24).DoctorFullName;
            string a = (dataGridControl1.Items[n] as Item_24).DoctorSpecName;

            string comm = (dataGridControl1.Items[n] as Item_24).Comment;
            string ep = (dataGridControl1.Items[n] as Item_24).ExpType;

            string mo = (dataGridControl1.Items[n] as Item_24).MOName;

            int? sc = (dataGridControl1.Items[n] as Item_24).SMOCode;
            Boolean Man = (dataGridControl1.Items[n] as Item_24).Male;
            string DOCUM = (dataGridControl1.Items[n] as Item_24).Doc;

            //Заполняем excel
            range.Cells[1, 1].Value2 = mo;
            range.Cells[5, 8].Value2 = oe;
            range.Cells[6, 5].Value2 = st.ToShortDateString();

            range.Cells[10, 1].Value2 = st.ToShortDateString() + " " + st.ToShortTimeString();
            // A missing arrival or end time leaves the cell empty instead of printing a default
            // date.
            range.Cells[10, 4].Value2 = (arr == null) ? "" : arr.Value.ToShortDateString() + " " + arr.Value.ToShortTimeString();

            range.Cells[10, 7].Value2 = (end == null) ? "" : end.Value.ToShortDateString() + " " + end.Value.ToShortTimeString();
            range.Cells[13, 3].Value2 = ln;
            range.Cells[14, 3].Value2 = fn;
            range.Cells[15, 3].Value2 = mn;
            //дата рождения
            //возраст
            if (bd != null)
            {
                DateTime birthDate = bd.Value;
                // Subtracting the remainder and dividing by 365 gives the number of whole 365-day
                // spans between birth and call start. For example, 3660 days gives (3660 - 10) /
                // 365 = 10. With no birth date, both age cells stay as in the template.
                range.Cells[16, 3].Value2 = (((st - birthDate).TotalDays
                                    - ((st - birthDate).TotalDays % 365)) / 365);

                range.Cells[16, 4].Value2 =
                                            "(" + bd.Value.ToShortDateString() + ")";
            }

            // Sex is shown as a "V" mark in one of two cells rather than as text.
            if (Man == true)
                range.Cells[17, 3].Value2 = "V";
            else
                range.Cells[17, 5].Value2 = "V";

            range.Cells[18, 3].Value2 = sn;

            range.Cells[19, 2].Value2 = smo;
            range.Cells[20, 4].Value2 = DOCUM;
            range.Cells[26, 2].Value2 = dc;
            range.Cells[27, 2].Value2 = dn;
            // Only TmResultId values 401, 402 and 403 place a mark, in columns 3, 5 and 7 of row
            // 30; any other value leaves the row unmarked.
            switch (tmid)
            {
                case 401:
                    range.Cells[30, 3].Value2 = "V";
                    break;

                case 402:
                    range.Cells[30, 5].Value2 = "V";
                    break;

                case 403:
                    range.Cells[30, 7].Value2 = "V";
                    break;
            }
            range.Cells[31, 3].Value2 = cr;
            range.Cells[33, 2].Value2 = fio;
            // Excel is made visible only after every cell is filled. The workbook is left open and
            // unsaved for the user.
            objExcelApp.Visible = true;
        }

        /// <summary>
        /// Clears the MO filter, so the next search sends MO 0.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            SearchAllRegistryViewModel viewModel = (SearchAllRegistryViewModel)DataContext;
            viewModel.MOCompany = null;
        }

        /// <summary>
        /// Clears the SMO filter; this has no effect on searches made by an SMO-type company.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            SearchAllRegistryViewModel viewModel = (SearchAllRegistryViewModel)DataContext;
            viewModel.SMOCode = null;
        }

        /// <summary>
        /// Clears CallResultId in the view model; Button_Click does not pass this value to the
        /// queries.
        /// </summary>
        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            SearchAllRegistryViewModel viewModel = (SearchAllRegistryViewModel)DataContext;
            viewModel.CallResultId = null;
        }

        /// <summary>
        /// For each selected row, opens an Exp dialog with the row's report, MO, case, sum, full
        /// name and SMO code, plus the last day of the month of the row's StartDate.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            foreach (Item_24 row in dataGridControl1.SelectedItems.OfType<Item_24>())
            {
                string days = "";
                // Picks the month length from StartDate. Every month 1 to 12 matches exactly one
                // branch, so days is never left empty.
                if ((row.StartDate.Month == 1) || (row.StartDate.Month == 3) ||
                    (row.StartDate.Month == 5) || (row.StartDate.Month == 7)
                    || (row.StartDate.Month == 8) || (row.StartDate.Month == 10)
                    || (row.StartDate.Month == 12))
                {
                    days = "31";
                }
                if ((row.StartDate.Month == 4) || (row.StartDate.Month == 6) || (row.StartDate.Month == 9)
                    || (row.StartDate.Month == 11))
                {
                    days = "30";
                }
                // February depends on the year, for example 29 in a leap year and 28 otherwise.
                if (row.StartDate.Month == 2 && DateTime.IsLeapYear(row.StartDate.Year))
                {
                    days = "29";
                }
                else if (row.StartDate.Month == 2 && !DateTime.IsLeapYear(row.StartDate.Year))
                {
                    days = "28";
                }

                // Builds text such as year-2-29 and parses it, giving the last day of the month at
                // midnight.
                DateTime dd = Convert.ToDateTime(row.StartDate.Year + "-" + row.StartDate.Month + "-" + days);
                Exp b = new Exp(row.ReportId, dd, row.MOCode, row.IDCase, row.Sum,
                                                        (row.LastName + " " + row.FirstName + " " + row.SecondName), row.SMOCode);
                // ShowDialog is modal, so with several rows selected the dialogs open one after
                // another, each only after the previous one closes.
                b.ShowDialog();
            }
        }

        private void dataGridControl1_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click acts on the current selection exactly as the context-menu command
            // does.
            MenuItem_Click(sender, e);
        }

        /// <summary>
        /// One result row: the earlier case of a pair with its patient, diagnosis, doctor and
        /// lookup names, plus the later case's start time. GetCount also uses an instance only to
        /// carry its count text in res.
        /// </summary>
        private class Item_24
        {
            #region Properties

            public int IDCase { get; set; }
            public int ReportId { get; set; }
            public int HistoryNumber { get; set; }
            public string HistoryNumberEx { get; set; }
            /// <summary>
            /// Hours and minutes between the two starts, taken from the query's hh and min columns.
            /// </summary>
            public string WaitingPeriod { get; set; }
            /// <summary>
            /// Start of the earlier case (std1); the grid and the month-end calculation use this
            /// value.
            /// </summary>
            public DateTime StartDate { get; set; }
            public DateTime? ArrivalDate { get; set; }
            /// <summary>
            /// Start of the later, repeat case (std2) in the pair.
            /// </summary>
            public DateTime RepeatStartDate { get; set; }
            public DateTime? EndDate { get; set; }
            public string DiagCode { get; set; }
            public string DiagName { get; set; }
            public DateTime? BirthDate { get; set; }
            public string PolSN { get; set; }
            public string LastName { get; set; }
            public string FirstName { get; set; }
            public string SecondName { get; set; }
            public int CallResultId { get; set; }
            public int TmResultId { get; set; }
            public string CallResult { get; set; }
            public string TmResult { get; set; }
            public string CallType { get; set; }
            public string SMOName { get; set; }
            public string DoctorFullName { get; set; }
            public string DoctorSpecName { get; set; }
            public string Comment { get; set; }
            public string ExpType { get; set; }
            public decimal Sum { get; set; }
            public decimal? SANK_MEK { get; set; }
            public decimal? SANK_MEE { get; set; }
            public decimal? SANK_EKMP { get; set; }
            public int ExpId { get; set; }
            public int MOCode { get; set; }
            public string MOName { get; set; }
            public int? SMOCode { get; set; }
            public Boolean Male { get; set; }
            public string Doc { get; set; }
            public string RecordsFoundString { get; set; }
            /// <summary>
            /// Holds the count text that GetCount returns to the window's label.
            /// </summary>
            public string res { get; set; }

            #endregion Properties

            #region Methods

            /// <summary>
            /// Runs the repeat-call query and maps each row to an Item_24. Filters come in as
            /// integers: MO 0 and SMO -1 mean no filter, and month 0 means an open bound.
            /// </summary>
            public static ObservableCollection<Item_24> GetItems(int m1, int y1,
                       int m2, int y2, int MO, int SMO)
            {
                ObservableCollection<Item_24> items = new ObservableCollection<Item_24>();
                SqlConnection connect = new SqlConnection(AmbDb.Current.ConnectionString);
                SqlCommand command = new SqlCommand();
                command.Connection = connect;
                connect.Open();
                string MOQuery = "";
                string SMOQuery = "";
                string DateExpression = "";
                // Payer is compared with the SMO code, on top of the join's requirement that both
                // cases have the same SMOCode.
                if (SMO != -1)
                    SMOQuery = "and Payer=" + SMO;
                if (MO != 0)
                    MOQuery = "and c1.MOCode=" + MO + " and c2.MOCode=" + MO;

                // Months are compared as year*12+month, so December of one year (Y*12+12) and
                // January of the next (Y*12+13) are consecutive integers. A single bound gives <=
                // or >=, and two bounds give an inclusive BETWEEN.
                if ((m1 == 0) && (m2 != 0))
                    DateExpression = " and (year(c2.StartDate)*12+month(c2.StartDate)) <= " + (y2 * 12 + m2);
                if ((m1 != 0) && (m2 == 0))
                    DateExpression = " and (year(c2.StartDate)*12+month(c2.StartDate)) >=" + (y1 * 12 + m1);
                if ((m1 != 0) && (m2 != 0))
                    DateExpression = " and (year(c2.StartDate)*12+month(c2.StartDate)) between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2);

                // Self-joins Cases on patient and diagnosis code. The minute difference must be
                // positive and under 1440, so only the later case of a pair shows up as c2, and
                // identical start times are excluded. Only c2's month is tested against the range,
                // and c1 must fall in the same month. A patient with three close calls gives one
                // row per qualifying ordered pair.
                command.CommandText = string.Format(@"select c1.StartDate as std1,c2.StartDate as std2,
                                                DATEDIFF(MINUTE,c1.StartDate,c2.StartDate)/60 as hh,DATEDIFF(MINUTE,c1.StartDate,c2.StartDate)%60 as min,
                                                c1.HistoryNumber,c1.StartDate,c1.ArrivalDate,c1.EndDate,
                                                c1.Sum,c1.SANK_MEK,c1.SANK_MEE,c1.SANK_EKMP,PolSN,LastName,FirstName,SecondName,
                                                c1.DiagCode,Diags.Name,BirthDate,IsMale,c1.MOCode,c1.SMOCode,c1.IDRMP,c1.IDIZ,c1.HType,FullName,Spec,c1.ReportId,c1.Id as idcase
                                                from cases as c1 
                                                join Cases as c2 on c1.PatientId=c2.PatientId and c1.DiagCode=c2.DiagCode 
                                                join PersonalData on c1.PatientId=PersonalData.Id
                                                join Reports on c1.ReportId=Reports.Id 
                                                join Diags on Diags.Code=c1.DiagCode join Doctors on Doctors.Id=c1.DoctId
                                                where DATEDIFF(MINUTE,c1.StartDate,c2.StartDate)<1440 and DATEDIFF(MINUTE,c1.StartDate,c2.StartDate)>0
                                                and c1.SMOCode= c2.SMOCode " + SMOQuery + MOQuery + @"
                                                and (year(c1.StartDate)*12+month(c1.StartDate))=(year(c2.StartDate)*12+month(c2.StartDate))" + DateExpression + @"
                                                group by c1.StartDate,c2.StartDate,c1.SMOCode,LastName,FirstName,SecondName,BirthDate,PolSN,c1.DiagCode,
                                                c1.HistoryNumber,c1.StartDate,c1.ArrivalDate,c1.EndDate,
                                                c1.Sum,PolSN,LastName,FirstName,SecondName,
                                                c1.DiagCode,Diags.Name,BirthDate,c1.MOCode,c1.SMOCode,c1.IDRMP,c1.IDIZ,c1.HType,FullName,Spec,c1.SANK_MEK,c1.SANK_MEE,c1.SANK_EKMP,IsMale,c1.ReportId,c1.Id
                                                order by LastName,FirstName,SecondName,DiagCode,std1,std2");
                SqlDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // Nullable columns are checked for DBNull before conversion. The MO, SMO, call
                    // result, help type and specialty names are looked up by code in
                    // AmbDb.Current. Some properties, such as the sanctions, are filled here,
                    // while others stay at their defaults.
                    items.Add(new Item_24()
                    {
                        IDCase = Convert.ToInt32(reader["idcase"]),
                        ReportId = Convert.ToInt32(reader["ReportId"]),
                        HistoryNumber = Convert.ToInt32(reader["HistoryNumber"]),
                        HistoryNumberEx = reader["HistoryNumber"].ToString(),
                        StartDate = Convert.ToDateTime(reader["std1"]),
                        ArrivalDate = reader["ArrivalDate"] is DBNull ? null : (DateTime?)Convert.ToDateTime(reader["ArrivalDate"]),
                        RepeatStartDate = Convert.ToDateTime(reader["std2"]),
                        EndDate = Convert.ToDateTime(reader["EndDate"]),
                        WaitingPeriod = reader["hh"].ToString() + "ч. " + reader["min"].ToString() + "мин.",
                        Sum = Convert.ToDecimal(reader["Sum"]),
                        SANK_MEK = reader["SANK_MEK"] is DBNull ? null : (decimal?)Convert.ToDecimal(reader["SANK_MEK"]),
                        SANK_MEE = reader["SANK_MEE"] is DBNull ? null : (decimal?)Convert.ToDecimal(reader["SANK_MEE"]),
                        SANK_EKMP = reader["SANK_EKMP"] is DBNull ? null : (decimal?)Convert.ToDecimal(reader["SANK_EKMP"]),
                        PolSN = reader["PolSN"].ToString(),
                        LastName = reader["LastName"].ToString(),
                        FirstName = reader["FirstName"].ToString(),
                        SecondName = reader["SecondName"].ToString(),
                        DiagCode = reader["DiagCode"].ToString(),
                        DiagName = reader["Name"].ToString(),
                        BirthDate = reader["BirthDate"] is DBNull ? null : (DateTime?)Convert.ToDateTime(reader["BirthDate"]),
                        Male = Convert.ToBoolean(reader["IsMale"]),
                        MOCode = Convert.ToInt32(reader["MOCode"]),
                        MOName = AmbDb.Current.MO[Convert.ToInt32(reader["MOCode"])].ShortName,
                        SMOCode = Convert.ToInt32(reader["SMOCode"]),
                        SMOName = AmbDb.Current.SMO[Convert.ToInt32(reader["SMOCode"])].ShortName,
                        CallResultId = Convert.ToInt32(reader["IDRMP"]),
                        CallResult = AmbDb.Current.CallResults[Convert.ToInt32(reader["IDRMP"])],
                        TmResultId = Convert.ToInt32(reader["IDIZ"]),
                        CallType = AmbDb.Current.HelpTypes[Convert.ToInt32(reader["HType"])],
                        DoctorFullName = reader["FullName"].ToString(),
                        DoctorSpecName = AmbDb.Current.Specs[Convert.ToInt32(reader["Spec"])]
                    });
                }
                // The connection is opened and closed inside each call, so no connection is shared
                // between the two queries.
                connect.Close();
                return items;
            }

            /// <summary>
            /// Returns the label text with the number of rows from the same pairing query and
            /// filters that GetItems uses, wrapped in a subquery.
            /// </summary>
            public static string GetCount(int m1, int y1,
                       int m2, int y2, int MO, int SMO)
            {
                ObservableCollection<Item_24> items = new ObservableCollection<Item_24>();
                SqlConnection connect = new SqlConnection(AmbDb.Current.ConnectionString);
                SqlCommand command = new SqlCommand();
                command.Connection = connect;
                connect.Open();
                string MOQuery = "";
                string SMOQuery = "";
                string DateExpression = "";
                if (SMO != -1)
                    SMOQuery = "and Payer=" + SMO;
                if (MO != 0)
                    MOQuery = "and c1.MOCode=" + MO + " and c2.MOCode=" + MO;

                if ((m1 == 0) && (m2 != 0))
                    DateExpression = " and (year(c2.StartDate)*12+month(c2.StartDate)) <= " + (y2 * 12 + m2);
                if ((m1 != 0) && (m2 == 0))
                    DateExpression = " and (year(c2.StartDate)*12+month(c2.StartDate)) >=" + (y1 * 12 + m1);
                if ((m1 != 0) && (m2 != 0))
                    DateExpression = " and (year(c2.StartDate)*12+month(c2.StartDate)) between " + (y1 * 12 + m1) + " and " + (y2 * 12 + m2);

                // COUNT(*) with no GROUP BY of its own returns exactly one row, even when no pairs
                // match; the result is then 0.
                command.CommandText = string.Format(@"select COUNT(*)
                         from(select c1.StartDate as std1,c2.StartDate as std2,DATEDIFF(HOUR,c1.StartDate,c2.StartDate)as dd,
                                                c1.HistoryNumber,c1.StartDate,c1.ArrivalDate,c1.EndDate,
                                                c1.Sum,PolSN,LastName,FirstName,SecondName,
                                                c1.DiagCode,Diags.Name,BirthDate,c1.MOCode,c1.SMOCode,c1.IDRMP,c1.IDIZ,c1.HType,FullName,Spec
                                                from cases as c1 
                                                join Cases as c2 on c1.PatientId=c2.PatientId and c1.DiagCode=c2.DiagCode 
                                                join PersonalData on c1.PatientId=PersonalData.Id
                                                join Reports on c1.ReportId=Reports.Id 
                                                join Diags on Diags.Code=c1.DiagCode join Doctors on Doctors.Id=c1.DoctId
                                                where DATEDIFF(MINUTE,c1.StartDate,c2.StartDate)<1440 and DATEDIFF(MINUTE,c1.StartDate,c2.StartDate)>0
                                                and c1.SMOCode= c2.SMOCode " + SMOQuery + MOQuery + @"
                                                and (year(c1.StartDate)*12+month(c1.StartDate))=(year(c2.StartDate)*12+month(c2.StartDate))" + DateExpression + @"
                                                group by c1.StartDate,c2.StartDate,c1.SMOCode,LastName,FirstName,SecondName,BirthDate,PolSN,c1.DiagCode,
                                                c1.HistoryNumber,c1.StartDate,c1.ArrivalDate,c1.EndDate,
                                                c1.Sum,PolSN,LastName,FirstName,SecondName,
                                                c1.DiagCode,Diags.Name,BirthDate,c1.MOCode,c1.SMOCode,c1.IDRMP,c1.IDIZ,c1.HType,FullName,Spec)as rrr");
                SqlDataReader reader = command.ExecuteReader();
                while (reader.Read())
                {
                    // The loop runs once, because the outer COUNT query yields a single row.
                    items.Add(new Item_24()
                    {
                        res = "Найдено случаев: " + reader[0].ToString()
                    });
                }
                connect.Close();
                // Safe to index 0, since the single COUNT row always adds exactly one item.
                return items[0].res;
            }

            #endregion Methods
        }

        #endregion Methods
    }
}
