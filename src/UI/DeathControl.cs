/*
 * Loads emergency-call cases from SQL Server for a chosen waiting band, month period, MO code,
 * payer and call-result code, shows them in a grid with a count, and exports them to Excel.
 * Button_Click and ToExcel_ read the window's controls and the SearchAllRegistryViewModel
 * DataContext into the same set of arguments, then pass them to Item_.GetItems and Item_.GetCount.
 * Those two methods build one identical WHERE clause, so the count matches the number of grid
 * rows. ID_RMP is set once in the constructor and goes into every query. To_KV copies the selected
 * row into a call-card Excel template, and MenuItem_Click opens an Exp dialog for each selected
 * row.
 */
#pragma warning disable 1591

namespace Ambulance.UI {
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Ink;
    using System.Windows.Markup;
    using System.Windows.Media.Animation;
    using Ambulance.BaseClasses;
    
    
    public partial class DeathControl : System.Windows.Window, System.Windows.Markup.IComponentConnector {
        
        /// <summary>
        /// Serves both as the grid row type and as the query layer. Its static methods build the
        /// filtered SQL and return either the rows or their count. Text fields such as MOName,
        /// SMOName, CallResult, CallType and DoctorSpecName are looked up in AmbDb.Current by code
        /// while each row is read.
        /// </summary>
        private class Item_
        {
          public int IDCase { get; set; }
          public int ReportId { get; set; }
          public int HistoryNumber { get; set; }
          /// <summary>
          /// Holds the same HistoryNumber column as text.
          /// </summary>
          public string HistoryNumberEx { get; set; }
          /// <summary>
          /// Built from the query's day, hour and min columns as a single display string.
          /// </summary>
          public string WaitingPeriod { get; set; }
          public DateTime StartDate { get; set; }
          public DateTime? ArrivalDate { get; set; }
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
          /// <summary>
          /// The sanction amounts are nullable because GetItems maps DBNull to null for these three
          /// columns.
          /// </summary>
          public decimal? SANK_MEK { get; set; }
          public decimal? SANK_MEE { get; set; }
          public decimal? SANK_EKMP { get; set; }
          public int ExpId { get; set; }
          public int MOCode { get; set; }
          public string MOName { get; set; }
          public int? SMOCode { get; set; }
          public bool Male { get; set; }
          public string Doc { get; set; }
          public string RecordsFoundString { get; set; }
          /// <summary>
          /// Only GetCount sets this; it carries the single COUNT(*) value back to the caller.
          /// </summary>
          public int res { get; set; }

          /// <summary>
          /// m1/y1 and m2/y2 are the start and end month and year, and a month of 0 leaves that end
          /// open. minS and minE bound the arrival delay in minutes, and minE 0 means there is no
          /// upper bound. MO 0 and SMO -1 mean no filter on that field. chBox widens the IDRMP
          /// filter, while id_rmp 405 forces IDRMP=405. Rows come back ordered by MOCode and then
          /// by waiting time.
          /// </summary>
          public static ObservableCollection<Item_> GetItems(int m1,int y1,int m2, int y2,int minS, int minE,int MO,int SMO,bool chBox,int id_rmp)
          {
            ObservableCollection<Item_> _items = new ObservableCollection<Item_>();
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(AmbDb.Current.ConnectionString);
            System.Data.SqlClient.SqlCommand comm = new System.Data.SqlClient.SqlCommand();
           
            comm.Connection = conn;
            conn.Open();
            // Datf ends up holding the MO clause and Datt the period clause. Each starts with "
            // and" because it is appended after the time condition, which is always present.
            string Datf=""; 
            string Datt="";
            string SMOstr = "";
            string ll = "";
            string time = "";
            // The payer and MO values are passed as parameters rather than spliced into the SQL
            // text, so only fixed clause text is concatenated.
            if (SMO != -1) { SMOstr = " and Payer=@smo"; comm.Parameters.AddWithValue("@smo", SMO); }
            if ((MO) != 0) { Datf = " and Cases.MOCode=@mo"; comm.Parameters.AddWithValue("@mo", MO); }
            // An id_rmp of 405 takes precedence, and chBox is then ignored. Otherwise a checked
            // box limits results to IDRMP 405, 406 or 411, and an unchecked box adds no IDRMP
            // filter.
            if (id_rmp==405)
              ll = " and IDRMP=405";
            else if(chBox==true)
              ll = " and (IDRMP=405 or IDRMP=406 or IDRMP=411)";
            // Months are compared as year*12+month so that a range can cross a year boundary.
            // Month 12 of year y gives y*12+12 and month 1 of the next year gives y*12+13. With
            // both months 0 no period clause is added at all.
            if (m1 == 0 && m2 != 0)
            {
                Datt = " and (year(StartDate)*12+month(StartDate)) <= @periodEnd";
            }
            if (m1 != 0 && m2 == 0)
            {
                Datt = " and (year(StartDate)*12+month(StartDate)) >= @periodStart";
            }
            if (m1 != 0 && m2 != 0)
            {
                Datt = " and (year(StartDate)*12+month(StartDate)) between @periodStart and @periodEnd";
            }
            // Both period parameters are added unconditionally. When a clause does not reference
            // one of them, for example @periodEnd=0 when m2 is 0, it simply stays unused.
            comm.Parameters.AddWithValue("@periodStart", (y1 * 12) + m1);
            comm.Parameters.AddWithValue("@periodEnd", (y2 * 12) + m2);
            comm.Parameters.AddWithValue("@minS", minS);
            comm.Parameters.AddWithValue("@minE", minE);

            // The band is inclusive at both ends. minS 0 with minE 20 keeps delays from 0 to 20
            // minutes, and minS 120 with minE 0 keeps every delay of 120 minutes or more.
            if (minE==0)
            {
                time = "DATEDIFF(MINUTE,StartDate,ArrivalDate)>=@minS";
            }
            else
            {
                time = "DATEDIFF(MINUTE,StartDate,ArrivalDate)>=@minS and DATEDIFF(MINUTE,StartDate,ArrivalDate)<=@minE";
            }

            // string.Format receives no arguments here, but a literal brace added to this SQL
            // would still have to be doubled or the call throws FormatException. The day/hour/min
            // columns split the minute difference: 1565 minutes gives 1565/60/24 = 1 day, 26%24 =
            // 2 hours and 1565%60 = 5 minutes.
            comm.CommandText = string.Format(
         @"select HistoryNumber,StartDate,ArrivalDate,EndDate,
                         (datediff(MINUTE,StartDate,ArrivalDate)/60/24)as day,
                         (datediff(MINUTE,StartDate,ArrivalDate)/60%24)as hour,
                         (datediff(MINUTE,StartDate,ArrivalDate)%60)as min,
                         Cases.Sum,SANK_MEK,SANK_MEE,SANK_EKMP,PolSN,LastName,FirstName,SecondName,
                         DiagCode,Diags.Name,BirthDate,IsMale,cases.MOCode,SMOCode,IDRMP,IDIZ,HType,FullName,Spec,ReportId,cases.Id as idcase
                         from Cases join Reports on Cases.ReportId=Reports.Id join PersonalData on PersonalData.Id=Cases.PatientId
                                    join Diags on Diags.Code=Cases.DiagCode join Doctors on Doctors.Id=Cases.DoctId
                         where " + time + ll + Datf + SMOstr + Datt+ @"
                         order by MOCode,day,hour,min");

            // Each reader row becomes one Item_. ArrivalDate and EndDate go through
            // Convert.ToDateTime, while BirthDate and the sanctions are checked for DBNull first.
            System.Data.SqlClient.SqlDataReader r = comm.ExecuteReader();
            while (r.Read())
            {
                _items.Add(new Item_
                {
                   IDCase=Convert.ToInt32(r["idcase"]),
                   ReportId=Convert.ToInt32(r["ReportId"]),
                   HistoryNumber = Convert.ToInt32(r["HistoryNumber"]),
                   HistoryNumberEx=r["HistoryNumber"].ToString(),
                   StartDate = Convert.ToDateTime(r["StartDate"]),
                   ArrivalDate = Convert.ToDateTime(r["ArrivalDate"]),
                   EndDate = Convert.ToDateTime(r["EndDate"]),
                   WaitingPeriod = r["day"].ToString() + "дн. " + r["hour"].ToString() + "ч. " + r["min"].ToString() + "мин.",
                   Sum = Convert.ToDecimal(r["Sum"]),
                   SANK_MEK = (r["SANK_MEK"] is DBNull) ? null : (decimal?)Convert.ToDecimal(r["SANK_MEK"]),
                   SANK_MEE = (r["SANK_MEE"] is DBNull) ? null : (decimal?)Convert.ToDecimal(r["SANK_MEE"]),
                   SANK_EKMP = (r["SANK_EKMP"] is DBNull) ? null : (decimal?)Convert.ToDecimal(r["SANK_EKMP"]),
                   PolSN = r["PolSN"].ToString(),
                   LastName = r["LastName"].ToString(),
                   FirstName = r["FirstName"].ToString(),
                   SecondName = r["SecondName"].ToString(),
                   DiagCode = r["DiagCode"].ToString(),
                   DiagName = r["Name"].ToString(),
                   BirthDate = (r["BirthDate"] is DBNull) ? null : (DateTime?)Convert.ToDateTime(r["BirthDate"]),
                   Male = Convert.ToBoolean(r["IsMale"]),
                   MOCode = Convert.ToInt32(r["MOCode"]),
                   MOName = AmbDb.Current.MO[Convert.ToInt32(r["MOCode"])].ShortName,
                   SMOCode = Convert.ToInt32(r["SMOCode"]),
                   SMOName = AmbDb.Current.SMO[Convert.ToInt32(r["SMOCode"])].ShortName,
                   CallResultId = Convert.ToInt32(r["IDRMP"]),
                   CallResult = AmbDb.Current.CallResults[Convert.ToInt32(r["IDRMP"])],
                   TmResultId = Convert.ToInt32(r["IDIZ"]),
                   CallType = AmbDb.Current.HelpTypes[Convert.ToInt32(r["HType"])],
                   DoctorFullName = r["FullName"].ToString(),
                   DoctorSpecName = AmbDb.Current.Specs[Convert.ToInt32(r["Spec"])]
                });
            }
            // The connection is closed only after the reader loop has consumed every row.
            conn.Close();
            return _items;
          }
          /// <summary>
          /// Builds exactly the same joins and WHERE clause as GetItems and wraps them in COUNT(*).
          /// Any filter change must be made in both methods, or the count label will disagree with
          /// the grid.
          /// </summary>
          public static int GetCount(int m1, int y1, int m2, int y2, int minS, int minE, int MO, int SMO, bool chBox, int id_rmp)
          {
            // This collection only holds the single row carrying the count.
            ObservableCollection<Item_> _items = new ObservableCollection<Item_>();
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(AmbDb.Current.ConnectionString);
            System.Data.SqlClient.SqlCommand comm = new System.Data.SqlClient.SqlCommand();
            comm.Connection = conn;
            conn.Open();
            string Datf = "";
            string Datt = "";
            string SMOstr = "";
            string ll = "";
            string time = "";
            if (SMO != -1) { SMOstr = " and Payer=@smo"; comm.Parameters.AddWithValue("@smo", SMO); }
            if ((MO) != 0) { Datf = " and Cases.MOCode=@mo"; comm.Parameters.AddWithValue("@mo", MO); }
            if (id_rmp == 405)
              ll = " and IDRMP=405";
            else if (chBox == true)
              ll = " and (IDRMP=405 or IDRMP=406 or IDRMP=411)";
            if (m1 == 0 && m2 != 0)
            {
              Datt = " and (year(StartDate)*12+month(StartDate)) <= @periodEnd";
            }
            if (m1 != 0 && m2 == 0)
            {
              Datt = " and (year(StartDate)*12+month(StartDate)) >= @periodStart";
            }
            if (m1 != 0 && m2 != 0)
            {
              Datt = " and (year(StartDate)*12+month(StartDate)) between @periodStart and @periodEnd";
            }
            comm.Parameters.AddWithValue("@periodStart", (y1 * 12) + m1);
            comm.Parameters.AddWithValue("@periodEnd", (y2 * 12) + m2);
            comm.Parameters.AddWithValue("@minS", minS);
            comm.Parameters.AddWithValue("@minE", minE);

            if (minE == 0)
            {
              time = "DATEDIFF(MINUTE,StartDate,ArrivalDate)>=@minS";
            }
            else
            {
              time = "DATEDIFF(MINUTE,StartDate,ArrivalDate)>=@minS and DATEDIFF(MINUTE,StartDate,ArrivalDate)<=@minE";
            }

            // SQL Server requires an alias on a derived table, hence "as rrr". Counting over the
            // subquery gives the number of rows GetItems would return for the same arguments.
            comm.CommandText = string.Format(
         @"select COUNT(*)
                         from(select HistoryNumber,StartDate,ArrivalDate,EndDate,
                         (datediff(MINUTE,StartDate,ArrivalDate)/60/24)as day,
                         (datediff(MINUTE,StartDate,ArrivalDate)/60%24)as hour,
                         (datediff(MINUTE,StartDate,ArrivalDate)%60)as min,
                         Cases.Sum,SANK_MEK,SANK_MEE,SANK_EKMP,PolSN,LastName,FirstName,SecondName,
                         DiagCode,Diags.Name,BirthDate,cases.MOCode,SMOCode,IDRMP,IDIZ,HType,FullName,Spec
                         from Cases join Reports on Cases.ReportId=Reports.Id join PersonalData on PersonalData.Id=Cases.PatientId
                                    join Diags on Diags.Code=Cases.DiagCode join Doctors on Doctors.Id=Cases.DoctId
                         where " + time + ll + Datf + SMOstr + Datt + @"
                         )as rrr");

            System.Data.SqlClient.SqlDataReader r = comm.ExecuteReader();
            while (r.Read())
            {
              _items.Add(new Item_
              {
                res = Convert.ToInt32(r[0])
              });
            }
            conn.Close();
            // COUNT(*) without GROUP BY always yields exactly one row, so index 0 exists.
            return _items[0].res;
          }

        }

         /// <summary>
         /// Passed into every GetItems and GetCount call as id_rmp. The value 405 also switches the
         /// window's captions and hides the checkbox.
         /// </summary>
         public int ID_RMP;
        public DeathControl(int id_rmp)
        {
          
          InitializeComponent();
          // Users of an SMO-type organization cannot pick a payer. The label shows their own
          // company, and the click handlers force SMO to that company's code.
          if (Ambulance.BaseClasses.ProgramContext.Current.Company.OrgType == Ambulance.BaseClasses.OrgTypes.SMO)
          {
            cmbSMO.IsEnabled = false;
            Xsmo.IsEnabled = false;
            LabelSMO.Content = Ambulance.BaseClasses.ProgramContext.Current.Company.ShortName;
          }
          ID_RMP = id_rmp;
          // Range is given a count of the current year minus 2012, so both year lists run from
          // 2013 through the current year inclusive.
          var dates = Enumerable.Range(2013, DateTime.Now.Year - 2012);
          foreach(int date in dates)
          {
              comboBox2.Items.Add(date);
              comboBox2_Copy.Items.Add(date);
          }
          // In 405 mode the checkbox is collapsed because GetItems ignores chBox when id_rmp is
          // 405.
          if (ID_RMP == 405)
          {
            chB.Content = "Смерть в присутствии бригады СМП";
            this.Title = "Умершие в присутствии бригады СМП";
            RV.Visibility = System.Windows.Visibility.Collapsed;
            chB.Visibility = System.Windows.Visibility.Collapsed;
          }
          else
          {
            chB.Content = "с летальным исходом";
            this.Title = "Контроль сроков ожидания СМП ";
          }
        }

        /// <summary>
        /// Turns the control values into query arguments, then runs two queries: one for the grid
        /// rows and one for the count label.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
          Ambulance.ViewModels.SearchAllRegistryViewModel viewModel = (Ambulance.ViewModels.SearchAllRegistryViewModel)this.DataContext;
          int minS = 0;
          int minE = 0;
          // cmbWP index to minute band: 0 gives 0–20, 1 gives 21–30, 2 gives 31–40, 3 gives 41–60,
          // 4 gives 60 or more, and 5 gives 120 or more. Index -1, set by Button_Click_3, leaves
          // both values 0, which keeps every delay of 0 minutes or more.
          if (cmbWP.SelectedIndex==0)
          {
            minE = 20;
          }
          if (cmbWP.SelectedIndex == 1)
          {
            minS = 21;
            minE = 30;
          }
          if (cmbWP.SelectedIndex == 2)
          {
            minS = 31;
            minE = 40;
          }
          if (cmbWP.SelectedIndex == 3)
          {
            minS = 41;
            minE = 60;
          }
          if (cmbWP.SelectedIndex == 4)
          {
            minS = 60;
          }
          if (cmbWP.SelectedIndex == 5)
          {
            minS = 120;
          }
          int m2 = 0;
          int m1 = 0;
          int y2 = 0;
          int y1 = 0;
          
          int MO = 0;
          bool chBox=chB.IsChecked.Value;
          if (viewModel.MOCompany != null)
          {
            MO = viewModel.MOCompany.Code; 
          }
          // A bound applies only when both the month and the year are chosen. Month index 0
          // becomes month 1. If either is missing, m stays 0 and that end of the period is open.
          if (comboBox1.SelectedIndex!=-1 && comboBox2.Text!="")
          {
            m1 = comboBox1.SelectedIndex + 1;
            y1 = Convert.ToInt32(comboBox2.Text);
          }
          if (comboBox1_Copy.SelectedIndex != -1 && comboBox2_Copy.Text != "")
          {
            m2 = comboBox1_Copy.SelectedIndex + 1;
            y2 = Convert.ToInt32(comboBox2_Copy.Text);
          }
          // -1 means no payer filter. An SMO-type organization always filters on its own code,
          // regardless of the view model.
          int SMO=-1;
          if (Ambulance.BaseClasses.ProgramContext.Current.Company.OrgType == Ambulance.BaseClasses.OrgTypes.SMO)
          {
            SMO = Ambulance.BaseClasses.ProgramContext.Current.Company.Code;
          }
          else
          {
            if (viewModel.SMOCode != null) { SMO = (int)viewModel.SMOCode; }
          }
          
          // Each click replaces ItemsSource with a freshly loaded collection.
          dataGridControl1.ItemsSource = Item_.GetItems(m1, y1, m2, y2, minS, minE, MO, SMO, chBox, ID_RMP);
          resCount.Content = "Найдено случаев: " + Item_.GetCount(m1, y1, m2, y2, minS, minE, MO, SMO, chBox, ID_RMP);
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {

          // OfType keeps only Xceed Column instances, in the grid's collection order, and that
          // order becomes the Excel column order.
          ToExcel_(dataGridControl1.Columns.OfType<Xceed.Wpf.DataGrid.Column>().ToList()); 
        }

        /// <summary>
        /// Opens a new visible Excel workbook and rebuilds the query arguments the same way
        /// Button_Click does. It fills a string array with a header row from the column titles and
        /// one row per case, then writes the whole array to the sheet in one assignment.
        /// </summary>
        public void ToExcel_(IList<Xceed.Wpf.DataGrid.Column> columns)
        {
          Microsoft.Office.Interop.Excel.Application application = new Microsoft.Office.Interop.Excel.Application();
          Microsoft.Office.Interop.Excel.Workbook workbook = application.Workbooks.Add(System.Reflection.Missing.Value);
          Microsoft.Office.Interop.Excel.Worksheet firstWorksheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Worksheets.get_Item(1);
          application.Visible = true;

          Ambulance.ViewModels.SearchAllRegistryViewModel viewModel = (Ambulance.ViewModels.SearchAllRegistryViewModel)this.DataContext;
          int minS = 0;
          int minE = 0;
          if (cmbWP.SelectedIndex == 0)
          {
            minE = 20;
          }
          if (cmbWP.SelectedIndex == 1)
          {
            minS = 21;
            minE = 30;
          }
          if (cmbWP.SelectedIndex == 2)
          {
            minS = 31;
            minE = 40;
          }
          if (cmbWP.SelectedIndex == 3)
          {
            minS = 41;
            minE = 60;
          }
          if (cmbWP.SelectedIndex == 4)
          {
            minS = 60;
          }
          if (cmbWP.SelectedIndex == 5)
          {
            minS = 120;
          }

          int MO = 0;
          int m2 = 0;
          int m1 = 0;
          int y2 = 0;
          int y1 = 0;
          bool chBox = chB.IsChecked.Value;
          if (viewModel.MOCompany != null)
          {
            MO = viewModel.MOCompany.Code;
          }
          if (comboBox1.SelectedIndex != -1 && comboBox2.Text != "")
          {
            m1 = comboBox1.SelectedIndex + 1;
            y1 = Convert.ToInt32(comboBox2.Text);
          }
          if (comboBox1_Copy.SelectedIndex != -1 && comboBox2_Copy.Text != "")
          {
            m2 = comboBox1_Copy.SelectedIndex + 1;
            y2 = Convert.ToInt32(comboBox2_Copy.Text);
          }
          int SMO = -1;
          if (Ambulance.BaseClasses.ProgramContext.Current.Company.OrgType == Ambulance.BaseClasses.OrgTypes.SMO)
          {
            SMO = Ambulance.BaseClasses.ProgramContext.Current.Company.Code;
          }
          else
          {
            if (viewModel.SMOCode != null) { SMO = (int)viewModel.SMOCode; }
          }
          // count sizes both the target range and the array, with one extra row for the header.
          int count = Item_.GetCount(m1, y1, m2, y2, minS, minE, MO, SMO, chBox, ID_RMP);
          dataGridControl1.ItemsSource = Item_.GetItems(m1, y1, m2, y2, minS, minE, MO, SMO, chBox, ID_RMP);

          // With 5 columns and 12 cases the range is A1 to E13, because GetExcelColumnName(5) is
          // "E" and count+1 is 13.
          Microsoft.Office.Interop.Excel.Range range = firstWorksheet.get_Range("A1", GetExcelColumnName(columns.Count) + (count+1)); 
          // The array has the same shape as the range, which lets a single Value2 assignment fill
          // every cell.
          string[,] sDataArray = new string[count+1, columns.Count];

          for (int i = 0; i < columns.Count; i++)
          {
            // Filterable columns supply HeaderText as the header. Other columns use Title
            // converted with ToString.
            if (columns[i] is Xceed.Wpf.DataGrid.FilterExtension.FilterableColumn)
              sDataArray[0, i] = ((Xceed.Wpf.DataGrid.FilterExtension.FilterableColumn)columns[i]).HeaderText;
            else
              sDataArray[0, i] = columns[i].Title.ToString();
          }

          // Row 0 of the array is the header, so data starts at index 1.
          int ind = 1;

            foreach (Item_ it in Item_.GetItems(m1, y1, m2, y2, minS, minE, MO, SMO, chBox, ID_RMP))
            {
                for (int i = 0; i < columns.Count; i++)
                {
                    // Each column's FieldName must name a public property of Item_, because the
                    // value is read by reflection. A null value leaves that cell empty.
                    Object tt = it.GetType().GetProperty(columns[i].FieldName).GetValue(it, null);
                    if (tt != null)
                    {
                        // For foreign-key columns the raw value is looked up in the column's
                        // ItemsSource, treated as an IDictionary, so the sheet shows the mapped
                        // value rather than the stored key.
                        if (columns[i].ForeignKeyConfiguration != null)
                        {
                            var items = (System.Collections.IDictionary)columns[i].ForeignKeyConfiguration.ItemsSource;
                            tt = items[tt];
                        }
                        sDataArray[ind, i] = tt.ToString();
                    }
                }
                ind++;
            }

          // The whole array is written to the sheet in one call.
          range.Value2 = sDataArray;

        }

        /// <summary>
        /// Does nothing when no row is selected. Otherwise it opens a workbook based on the
        /// call-card template, writes the selected case into fixed cells, and only then shows
        /// Excel.
        /// </summary>
        public void To_KV()
        {
          if (dataGridControl1.SelectedIndex < 0)
            return;
          Microsoft.Office.Interop.Excel.Application application = new Microsoft.Office.Interop.Excel.Application();
          // Passing a path to Workbooks.Add creates a new workbook from that template. The path is
          // resolved against the current working directory.
          Microsoft.Office.Interop.Excel.Workbook workbook = application.Workbooks.Add(Environment.CurrentDirectory + "\\Templates\\карта вызова.xls");
          Microsoft.Office.Interop.Excel.Worksheet firstWorksheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Worksheets.get_Item(1);
          Microsoft.Office.Interop.Excel.Range range;
          // Cells on UsedRange are indexed from the used range's top-left corner. The row and
          // column numbers below therefore match sheet coordinates only when the template's used
          // range starts at A1.
          range = firstWorksheet.UsedRange;

          int ind = dataGridControl1.SelectedIndex;
          int HistoryNumber = ((Item_)dataGridControl1.Items[ind]).HistoryNumber;
          DateTime StartDate = ((Item_)dataGridControl1.Items[ind]).StartDate;
          DateTime? ArrivalDate = ((Item_)dataGridControl1.Items[ind]).ArrivalDate;
          DateTime? EndDate = ((Item_)dataGridControl1.Items[ind]).EndDate;
          string DiagCode = ((Item_)dataGridControl1.Items[ind]).DiagCode;
          string DiagName = ((Item_)dataGridControl1.Items[ind]).DiagName;
          DateTime? BirthDate = ((Item_)dataGridControl1.Items[ind]).BirthDate;
          string PolSN = ((Item_)dataGridControl1.Items[ind]).PolSN;
          string LastName = ((Item_)dataGridControl1.Items[ind]).LastName;
          string FirstName = ((Item_)dataGridControl1.Items[ind]).FirstName;
          string SecondName = ((Item_)dataGridControl1.Items[ind]).SecondName;
          int TmResultId = ((Item_)dataGridControl1.Items[ind]).TmResultId;
          string CallResultName = ((Item_)dataGridControl1.Items[ind]).CallResult;
          string SMOName = ((Item_)dataGridControl1.Items[ind]).SMOName;
          string DoctorFullName = ((Item_)dataGridControl1.Items[ind]).DoctorFullName;
          string MOName = ((Item_)dataGridControl1.Items[ind]).MOName;
          bool SEX = ((Item_)dataGridControl1.Items[ind]).Male;
          string FIOdoc = ((Item_)dataGridControl1.Items[ind]).Doc;

          range.Cells[1, 1].Value2 = MOName;
          range.Cells[5, 8].Value2 = HistoryNumber;
          range.Cells[6, 5].Value2 = StartDate.ToShortDateString();
          range.Cells[10, 1].Value2 = StartDate.ToShortDateString() + " " + StartDate.ToShortTimeString();
          range.Cells[10, 4].Value2 = (ArrivalDate == null) ? "" : ArrivalDate.Value.ToShortDateString() + " " + ArrivalDate.Value.ToShortTimeString();
          range.Cells[10, 7].Value2 = (EndDate == null) ? "" : EndDate.Value.ToShortDateString() + " " + EndDate.Value.ToShortTimeString();
          range.Cells[13, 3].Value2 = LastName;
          range.Cells[14, 3].Value2 = FirstName;
          range.Cells[15, 3].Value2 = SecondName;
          // Age is counted in whole 365-day years: 7400 days leaves a remainder of 7400%365 = 100,
          // and (7400-100)/365 = 20. Leap days are not counted.
          if (BirthDate != null)
          {
            double days = (StartDate - (DateTime)BirthDate).TotalDays;
            range.Cells[16, 3].Value2 = (days - days % 365) / 365;
            range.Cells[16, 4].Value2 = "(" + ((DateTime)BirthDate).ToShortDateString() + ")";
          }
          // Sex is marked with a "V" in one of two cells on row 17.
          if (SEX == true){range.Cells[17, 3].Value2 = "V";}
          else{range.Cells[17, 5].Value2 = "V";}
          range.Cells[18, 3].Value2 = PolSN;
          range.Cells[19, 2].Value2 = SMOName;
          range.Cells[20, 4].Value2 = FIOdoc;
          range.Cells[26, 2].Value2 = DiagCode;
          range.Cells[27, 2].Value2 = DiagName;
          // Only TmResultId values 401, 402 and 403 tick a cell on row 30. Any other value ticks
          // nothing.
          switch (TmResultId)
          {
            case 401:
              range.Cells[30,3].Value2 = "V";
              break;
            case 402:
              range.Cells[30, 5].Value2 = "V";
              break;
            case 403:
              range.Cells[30, 7].Value2 = "V";
              break;
          }

    
          range.Cells[31, 3].Value2 = CallResultName;



          range.Cells[33, 2].Value2 = DoctorFullName;

          // Excel is made visible only after all cells have been written.
          application.Visible=true;
        }

        ///<summary>
        ///Convert column number to Excel ("A", "B", "AA", "AB") representation
        ///</summary>
        private static string GetExcelColumnName(int columnNumber) 
        {
          // Works as base 26 with no zero digit: subtracting 1 maps 1 to 26 onto 'A' to 'Z'. For
          // 28, the modulo is 27%26 = 1, giving 'B', and the dividend becomes 27/26 = 1. The next
          // step gives modulo 0, 'A', so the result is "AB". A value of 0 or less returns an empty
          // string.
          int dividend = columnNumber; 
          string columnName = String.Empty; 
          while (dividend > 0) 
          { 
            int modulo = (dividend - 1) % 26; 
            columnName = Convert.ToChar(65 + modulo).ToString() + columnName; 
            dividend = ((dividend - modulo) / 26); 
          } 
          return columnName; 
        } 

        /// <summary>
        /// Clears the MO filter, so the next query uses MO 0 and includes every MO.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Ambulance.ViewModels.SearchAllRegistryViewModel viewModel = (Ambulance.ViewModels.SearchAllRegistryViewModel)this.DataContext;
            viewModel.MOCompany=null;
        }

        /// <summary>
        /// Clears the payer selection, so the next query uses SMO -1 unless the organization is
        /// SMO-type.
        /// </summary>
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            Ambulance.ViewModels.SearchAllRegistryViewModel viewModel = (Ambulance.ViewModels.SearchAllRegistryViewModel)this.DataContext;
            viewModel.SMOCode=null;
        }

        private void button20_Click(object sender, RoutedEventArgs e)
        {
          To_KV();
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
          // Index -1 makes both click handlers use minS 0 and minE 0, so no waiting band applies.
          cmbWP.SelectedIndex = -1;
        }

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            Ambulance.ViewModels.SearchAllRegistryViewModel viewModel = (Ambulance.ViewModels.SearchAllRegistryViewModel)this.DataContext;
            // Resets CallResultId on the view model to null.
            viewModel.CallResultId = null;
        }

      /// <summary>
      /// Opens one modal Exp dialog per selected row, one after another. Each dialog gets the
      /// case's report, the last day of its start month, its MO code, case id, sum, full name and
      /// SMO code.
      /// </summary>
      private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
        foreach (Item_ item in dataGridControl1.SelectedItems.OfType<Item_>())
        { 
            string Chisl = "";
            // Picks the last day of the case's start month: 31 or 30 by month, and for February 29
            // in a leap year and 28 otherwise.
            if (item.StartDate.Month == 1 || item.StartDate.Month == 3 || item.StartDate.Month == 5 || item.StartDate.Month == 7 || item.StartDate.Month == 8 || item.StartDate.Month == 10 || item.StartDate.Month == 12)
            { Chisl = "31"; }
            if (item.StartDate.Month == 4 || item.StartDate.Month == 6 || item.StartDate.Month == 9 || item.StartDate.Month == 11)
            { Chisl = "30"; }
            if (item.StartDate.Month == 2)
            { if (DateTime.IsLeapYear(item.StartDate.Year))Chisl = "29";else Chisl = "28"; }
            // The day is joined with the year and month into a text date and converted with
            // Convert.ToDateTime. d1 is midnight on that last day.
            DateTime d1 = Convert.ToDateTime(item.StartDate.Year + "-" + item.StartDate.Month + "-" + Chisl);
            Exp exp = new Exp(item.ReportId, d1, item.MOCode, item.IDCase, item.Sum, item.LastName + " " + item.FirstName + " " + item.SecondName, item.SMOCode);
            exp.ShowDialog();
        }
        }
    }
}

#pragma warning restore 1591
