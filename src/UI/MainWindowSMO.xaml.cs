/*
 * Code-behind for a WPF window whose menu handlers open dialogs, switch databases and import
 * report archives. Both ZIP import handlers read the archive with Order79Reader and stop unless
 * its target equals ProgramContext.Current.Company. They then write the report data, set the
 * matching Reports row to State 2, call CreateProcessing and aktMEK, and refresh the
 * MainWindowViewBase held in DataContext. Grid handlers forward to the selected LPUViewModelSMO
 * row, and VersBase shows the program and database versions.
 */
using Ambulance.BaseClasses;
using System;
using System.IO;
using System.Windows;
using System.Xml;
using Ambulance.BaseClasses.Interop;
using Dapper;


namespace Ambulance.UI
{
    /// <summary>
    /// Interaction logic for MainWindowSMO.xaml
    /// </summary>
    public partial class MainWindowSMO : Window
    {
        public MainWindowSMO()
        {
            // Lowers WPF binding tracing to critical messages only. It runs before
            // InitializeComponent so that it also covers the bindings created there.
            System.Diagnostics.PresentationTraceSources.DataBindingSource.Switch.Level = System.Diagnostics.SourceLevels.Critical;
            InitializeComponent();
        }

        private void DictClick(object sender, RoutedEventArgs e)
        {
            var window = new ViewWindow()
            {
                DataContext = new DoctorsView(),
            };
            window.ShowDialog();
        }

        private void OptionsClick(object sender, RoutedEventArgs e)
        {
            var window = new Settings();
            // A true dialog result ends the whole application, while cancelling leaves it running.
            // LoadNormForm and LoadPlanForm follow the same pattern.
            if (window.ShowDialog() == true)
                App.Current.Shutdown();
        }

        private void ChangeDb(object sender, RoutedEventArgs e)
        {
            var window = new ConnectionWindow(App.CurrentDb);
            if (window.ShowDialog() == true)
            {
                // The new connection string is saved under the CSTR key so it persists. The
                // DataContext must be a MainWindowViewBase, or the cast throws before the refresh.
                App.Current.config["CSTR"] = AmbDb.Current.ConnectionString;
                App.Current.config.Save();

                MainWindowViewBase vm = (MainWindowViewBase)DataContext;
                vm.Refresh();
            }
        }

        private void ChangeActsDb(object sender, RoutedEventArgs e)
        {
            var window = new ConnectionWindow(sank.Current);
            if (window.ShowDialog() == true)
            {
                // Same flow as ChangeDb, but for the sank.Current connection, stored under the
                // actsconstr key.
                App.Current.config["actsconstr"] = sank.Current.ConnectionString;
                App.Current.config.Save();

                MainWindowViewBase vm = (MainWindowViewBase)DataContext;
                vm.Refresh();
            }
        }

        private void LoadXml(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "XML Files (*.xml)|*.xml";
            if (dialog.ShowDialog() == true)
            {
                // UpdateSMO receives only the file path, and the view is not refreshed afterwards.
                App.CurrentDb.UpdateSMO(dialog.FileName);
            }
        }

        private static void AddParameter(System.Data.Common.DbCommand cmd, string name, object value)
        {
            var parameter = cmd.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(parameter);
        }

        private void MenuItem_ClickMEK(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "ZIP Files (*.zip)|*.zip";
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    Order79Reader reader = new Order79Reader(dialog.FileName, false);

                    Order79Info info = reader.Info;

                    // OMSCompany.Equals compares only Code and OrgType.
                    if (!info.Target.Equals(ProgramContext.Current.Company))
                    {
                        MessageBox.Show("Этот файл предназначен для другой организации");
                        return;
                    }
                    Report rep = reader.ReadReports();

                    using (var worker = new DbWorker(AmbDb.Current))
                    {
                        var cmd = worker.CreateCommand();
                        AddParameter(cmd, "@Month", rep.Month);
                        AddParameter(cmd, "@Year", rep.Year);
                        AddParameter(cmd, "@MOCode", rep.MOCode);
                        AddParameter(cmd, "@Payer", rep.Payer);

                        cmd.CommandText = "select state from Reports where MONTH=@Month and YEAR=@Year and MOCode=@MOCode and Payer=@Payer";
                        // If no Reports row matches, ExecuteScalar returns null and
                        // Convert.ToInt32 gives 0, so the import goes on as if the state were 0.
                        int state = Convert.ToInt32(cmd.ExecuteScalar());
                        if (state == (int)ReportState.Closed)
                        {
                            MessageBox.Show("Отчет заблокирован");
                            return;
                        }

                        cmd.CommandText = "select id from Reports where MONTH=@Month and YEAR=@Year and MOCode=@MOCode and Payer=@Payer";
                        // A missing row gives report_id 0, which is still passed to sp_del_sank.
                        var report_id = Convert.ToInt32(cmd.ExecuteScalar());
                        string day = "";
                        // Picks the last day of the report month. For February it uses 29 in leap
                        // years (2024) and 28 otherwise (2023). A month outside 1–12 leaves day
                        // empty, so the conversion below throws and the catch shows the message.
                        if (rep.Month == 1 || rep.Month == 3 || rep.Month == 5 || rep.Month == 7 || rep.Month == 8 || rep.Month == 10 || rep.Month == 12)
                        {
                            day = "31";
                        }
                        if (rep.Month == 4 || rep.Month == 6 || rep.Month == 9 || rep.Month == 11)
                        {
                            day = "30";
                        }
                        if (rep.Month == 2)
                        {
                            if (DateTime.IsLeapYear(rep.Year))
                                day = "29";
                            else
                                day = "28";
                        }
                        // Builds text such as "2023-4-30" for April 2023 and parses it with the
                        // current culture.
                        var rdate = Convert.ToDateTime(rep.Year + "-" + rep.Month + "-" + day);

                        bool adeleted;
                        // Uses a second connection, to sank.Current. sp_del_sank receives usl_ok
                        // 4, the old report id and the month-end date, and its @is_done output
                        // decides whether the reload continues.
                        using (DbWorker workersAkt = new DbWorker(sank.Current))
                        {
                            System.Data.SqlClient.SqlCommand aCommand = (System.Data.SqlClient.SqlCommand)workersAkt.CreateCommand();
                            aCommand.CommandText = "sp_del_sank";
                            aCommand.CommandType = System.Data.CommandType.StoredProcedure;
                            aCommand.Parameters.Add("@is_done", System.Data.SqlDbType.Bit).Direction = System.Data.ParameterDirection.Output;
                            aCommand.Parameters.Add("@usl_ok", System.Data.SqlDbType.Int).Value = 4;
                            aCommand.Parameters.Add("@id_report", System.Data.SqlDbType.Int).Value = report_id;
                            aCommand.Parameters.Add("@date_report", System.Data.SqlDbType.DateTime).Value = rdate;
                            aCommand.ExecuteNonQuery();
                            adeleted = Convert.ToBoolean(aCommand.Parameters["@is_done"].Value);
                        }

                        // Stopping here leaves the old Reports row untouched, because the delete
                        // comes only after this check.
                        if (!adeleted)
                        {
                            MessageBox.Show("По данному отчёту уже созданы акты");
                            return;
                        }

                        // Deletes the old row by the same four keys that are still attached to the
                        // command, before the new insert.
                        cmd.CommandText = "delete Reports where MONTH=@Month and YEAR=@Year and MOCode=@MOCode and Payer=@Payer";
                        cmd.ExecuteNonQuery();

                        AddParameter(cmd, "@Sum", rep.Sum);
                        // Number is cut to its first 15 characters, so a 20-character number keeps
                        // characters 1–15. A null Number throws and ends in the catch.
                        AddParameter(cmd, "@Number", rep.Number.Length > 15 ? rep.Number.Substring(0, 15) : rep.Number);
                        // Inserts the row with State 0 and csCount 0. SCOPE_IDENTITY returns the
                        // new Id from this same batch, which is converted to int.
                        cmd.CommandText = "insert into Reports (Month,Year,Sum,State,MOCode,Number,Payer,csCount) values (@Month,@Year,@Sum,0,@MOCode,@Number,@Payer,0); SELECT SCOPE_IDENTITY();";
                        var id = Convert.ToInt32(cmd.ExecuteScalar());

                        // The csCount recount below runs after this call and counts Cases rows
                        // whose ReportId equals the new id.
                        reader.ReadDoctors(rep.MOCode, id);

                        AddParameter(cmd, "@Id", id);
                        // csCount becomes the number of Cases rows with the new ReportId, e.g. 120
                        // such rows give 120.
                        cmd.CommandText = "update Reports set csCount=(select COUNT(1) from Cases where ReportId=@Id) where Id=@Id";
                        cmd.ExecuteNonQuery();
                        // Dapper binds the anonymous object's members to the same-named @
                        // parameters. The keys here come from info (the Source and Target codes),
                        // not from rep.
                        worker.Connection.Execute("update Reports set State=2 where MOCode=@MOCode and Month=@Month and Year=@Year and Payer=@Payer", new { MOCode = info.Source.Code, info.Month, info.Year, Payer = info.Target.Code });
                        // Receives the archive's folder. Source is cast to MO, and the cast throws
                        // if Source is any other company type.
                        AmbDb.Current.CreateProcessing(Path.GetDirectoryName(dialog.FileName), info.Year, info.Month, (MO)info.Source);
                        MessageBox.Show("Отчет загружен");
                        //выполнение процедуры для автоматического заполнения актов
                        AmbDb.Current.aktMEK(info.Month, info.Year, info.Source.Code);
                        //перерисованывание
                        MainWindowViewBase vm = (MainWindowViewBase)DataContext;
                        vm.Refresh();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure in the import, whether a parse, SQL or cast error, is reduced to
                    // its message. The statements that already ran are not undone in this handler.
                    MessageBox.Show(ex.Message);
                    return;
                }
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = "ZIP Files (*.zip)|*.zip";
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Same import as MenuItem_ClickMEK, but with true as the reader's second
                    // argument. It loads data through the LoadData procedure instead of separate
                    // SQL statements.
                    Order79Reader reader = new Order79Reader(dialog.FileName, true);

                    Order79Info info = reader.Info;

                    if (!info.Target.Equals(ProgramContext.Current.Company))
                    {
                        MessageBox.Show("Этот файл предназначен для другой организации");
                        return;
                    }

                    // Verification runs before any database write, so an exception here reaches
                    // the catch with nothing loaded.
                    AmbDb.Current.VerifyRegistry(reader);

                    using (var worker = new AmbWorker())
                    {
                        var cmd = (System.Data.SqlClient.SqlCommand)worker.CreateCommand();
                        cmd.CommandText = "LoadData";
                        cmd.CommandType = System.Data.CommandType.StoredProcedure;
                        // The procedure receives three XML documents from the archive: HFile,
                        // PFile and the doctors.xml entry. The ret output is declared, but its
                        // value is not read.
                        cmd.Parameters.Add("h", System.Data.SqlDbType.Xml).Value = new System.Data.SqlTypes.SqlXml(reader.HFile());
                        cmd.Parameters.Add("l", System.Data.SqlDbType.Xml).Value = new System.Data.SqlTypes.SqlXml(reader.PFile());
                        cmd.Parameters.Add("d", System.Data.SqlDbType.Xml).Value = new System.Data.SqlTypes.SqlXml(reader.GetStream("doctors.xml"));
                        cmd.Parameters.Add("ret", System.Data.SqlDbType.Int).Direction = System.Data.ParameterDirection.Output;
                        cmd.ExecuteNonQuery();

                        // Marks the row State 2 by the Source and Target codes, the same update
                        // the MEK import makes.
                        worker.Connection.Execute("update Reports set State=2 where MOCode=@MOCode and Month=@Month and Year=@Year and Payer=@Payer", new { MOCode = info.Source.Code, info.Month, info.Year, Payer = info.Target.Code });
                        AmbDb.Current.CreateProcessing(Path.GetDirectoryName(dialog.FileName), info.Year, info.Month, (MO)info.Source);
                        MessageBox.Show("Отчет загружен");
                        //выполнение процедуры для автоматического заполнения актов
                        AmbDb.Current.aktMEK(info.Month, info.Year, info.Source.Code);
                        //перерисованывание
                        MainWindowViewBase vm = (MainWindowViewBase)DataContext;
                        vm.Refresh();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// SelectedItem is null when no row is selected, e.g. a double click on the header; then
        /// nothing opens.
        /// </summary>
        private void dataGrid1_MouseDoubleClick_1(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            LPUViewModelSMO vm = (LPUViewModelSMO)dataGrid1.SelectedItem;
            if (vm != null)
                vm.OpenRegistry();
        }

        private void MenuItem_Click_2(object sender, RoutedEventArgs e)
        {
            // The null check skips the action when no row is selected. The next two handlers do
            // the same.
            LPUViewModelSMO vm = (LPUViewModelSMO)dataGrid1.SelectedItem;
            if (vm != null)
                vm.MakeOrder146();
        }

        private void MenuItem_Click_20(object sender, RoutedEventArgs e)
        {
            LPUViewModelSMO vm = (LPUViewModelSMO)dataGrid1.SelectedItem;
            if (vm != null)
                vm.aktMEK();
        }

        private void LoadNormForm(object sender, RoutedEventArgs e)
        {
            var window = new PodushNorm();
            if (window.ShowDialog() == true)
                App.Current.Shutdown();
        }

        private void LoadPlanForm(object sender, RoutedEventArgs e)
        {
            var window = new PlanG();
            if (window.ShowDialog() == true)
                App.Current.Shutdown();
        }

        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            LPUViewModelSMO vm = (LPUViewModelSMO)dataGrid1.SelectedItem;
            if (vm != null)
                vm.RegistrySMO();
        }

        private void VersBase(object sender, RoutedEventArgs e)
        {
            using (var worker = new DbWorker(AmbDb.Current))
            {
                int version = 0;
                string dt = "";

                var cmd = worker.CreateCommand();
                // TOP 1 with descending order returns only the highest version, so the loop runs
                // at most once. An empty updatelog leaves version at 0 and the date empty.
                cmd.CommandText = string.Format("SELECT TOP 1 version, updatetime  FROM updatelog  order by version desc");
                var readerSql = cmd.ExecuteReader();

                while (readerSql.Read())
                {
                    version = Convert.ToInt32(readerSql[0]);
                    DateTime udt = Convert.ToDateTime(readerSql[1]);
                    // The month name in "dd MMMM yyyy" comes from the current culture.
                    dt = udt.ToString("dd MMMM yyyy");
                }
                // The program version is the constant App.AppVersion and is not read from the
                // assembly.
                MessageBox.Show("Версия программы: " + App.AppVersion + "; Версия базы: " + version + " от " + dt);
            }
        }
    }
}
