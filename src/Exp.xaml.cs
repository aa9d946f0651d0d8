/*
 * Loads, adds and deletes sanction rows (the sank table) for one case or, through the second
 * constructor, for a batch of case ids, and keeps the case's SANK_MEK, SANK_MEE, SANK_EKMP and exp
 * columns in Cases in step with them. The constructors store the report and case keys, derive SMO
 * and S_IST from the passed SMO and the current company code, and fill the grid through
 * CaseExp.GetItems. The three radio handlers set S_TIP and prepare the amount boxes, the sanction
 * list and the parameter-group list. Button_Click then calls SetSank once per case: it runs
 * sp_set_sank, marks the SANK_ column chosen by S_TIP and recomputes exp from which of the three
 * columns are non-null. The right-click handler reverses this for one row and runs sp_recalc_sum,
 * and most UI and query branches depend on whether the company code is 45001, 45002 or 45.
 */
using Ambulance.BaseClasses;
using Dapper;
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;

namespace Ambulance
{
    public partial class Exp : Window
    {
        /// <summary>
        /// The case amount given to the constructor; the MEK option shows it in SumSank, and
        /// SetSank writes it into SANK_MEK.
        /// </summary>
        public decimal S_SUM { get; set; }
        public decimal S_PENALTY { get; set; }
        /// <summary>
        /// Set to 1 for company codes 45001 and 45002 and to 2 for code 45; for any other code it
        /// keeps its default of 0. SetSank passes it to sp_set_sank and uses it in its count of
        /// existing rows.
        /// </summary>
        public short S_IST;
        public int ID_REPORT;
        public int MCOD;
        public int IDCASE;
        public int USL_OK;
        public int S_TIP;
        public int SMO;
        public string COMMENT { get; set; }
        public DateTime DATE_REPORT;
        /// <summary>
        /// Status code built from MEK, MEE and EKMP and written to Cases.exp by both SetSank and
        /// the delete handler.
        /// </summary>
        public int exp;
        /// <summary>
        /// True when the matching Cases column is non-null; a column holding 0 still counts as set,
        /// which is how SANK_MEE=0 and SANK_EKMP=0 from SetSank still mark the case.
        /// </summary>
        public Boolean MEK;
        public Boolean MEE;
        public Boolean EKMP;
        /// <summary>
        /// Null when the single-case constructor is used; when set, Button_Click calls SetSank for
        /// every id in it instead of for IDCASE.
        /// </summary>
        public int[] IDcases;
        public int HistoryNumber { get; set; }

        /// <summary>
        /// InitializeComponent has to run first, because every later step reads or writes controls
        /// it creates.
        /// </summary>
        public Exp(int id_report, DateTime date_report, int mcod, int idcase, decimal s_sum, string FIO, int? smo)
        {
            InitializeComponent();
            this.ID_REPORT = id_report;
            this.DATE_REPORT = date_report;
            this.MCOD = mcod;
            this.IDCASE = idcase;
            this.S_SUM = s_sum;
            this.S_PENALTY = 0;
            this.USL_OK = 4;
            // Only 45001 and 45002 pass through unchanged; any other value, null included, becomes
            // 45. For example, smo = 45003 gives SMO = 45, and smo = null also gives 45.
            this.SMO = ((smo == 45001) ? 45001 : (smo == 45002 ? 45002 : 45));
            if ((ProgramContext.Current.Company.Code == 45001) || ProgramContext.Current.Company.Code == 45002)
            {
                this.S_IST = 1;
            }
			if (ProgramContext.Current.Company.Code == 45)
            {
                this.S_IST = 2;
            }
            // The trailing spaces are appended to the FIO text as given.
            tb_FIO.Text = FIO + "   ";
            comboBox1.Visibility = Visibility.Visible;
            comboBox1.ItemsSource = AmbDb.Current.Sanction.Values;
            comboBox2.ItemsSource = ParamGroup.GetItems();
            // Shows the case's existing sanctions, filtered by the report date as described in
            // CaseExp.GetItems.
            this.dataGridControl1.ItemsSource = CaseExp.GetItems(this.IDCASE, this.DATE_REPORT);

            // Setting this runs rb_mek_Checked if it is attached to the Checked event, which sets
            // S_TIP to 1 and fills SumSank from S_SUM. So MEK is the starting mode.
            rb_mek.IsChecked = true;
            // For other company codes the sanction button, grid column index 8, the sanction list
            // and the comment box are switched off. These codes also take the early return in each
            // radio handler.
            if (ProgramContext.Current.Company.Code != 45001&& ProgramContext.Current.Company.Code != 45002&& ProgramContext.Current.Company.Code != 45)
            {
                button_sank.Visibility = Visibility.Hidden;
                // ElementAt(8) picks the column by position, so reordering the grid's columns
                // changes which one is hidden.
                dataGridControl1.Columns.ElementAt(8).Visibility = Visibility.Hidden;
                comboBox1.IsEnabled = false;
                Comment.IsEnabled = false;
            }
        }

        /// <summary>
        /// Batch constructor: the same setup as the single-case one, followed by storing the case
        /// ids that Button_Click will loop over.
        /// </summary>
        public Exp(int id_report, DateTime date_report, int mcod, int idcase, decimal s_sum, string FIO, int? smo, int[] idcases)
        {
            InitializeComponent();
            this.ID_REPORT = id_report;
            this.DATE_REPORT = date_report;
            this.MCOD = mcod;
            this.IDCASE = idcase;
            this.S_SUM = s_sum;
            this.S_PENALTY = 0;
            this.USL_OK = 4;
            this.SMO = ((smo == 45001) ? 45001 : (smo == 45002 ? 45002 : 45));
            if ((ProgramContext.Current.Company.Code == 45001) || ProgramContext.Current.Company.Code == 45002)
            {
                this.S_IST = 1;
            }
            if (ProgramContext.Current.Company.Code == 45)
            {
                this.S_IST = 2;
            }
            tb_FIO.Text = FIO + "   ";
            comboBox1.Visibility = Visibility.Visible;
            comboBox1.ItemsSource = AmbDb.Current.Sanction.Values;
            comboBox2.ItemsSource = ParamGroup.GetItems();
            this.dataGridControl1.ItemsSource = CaseExp.GetItems(this.IDCASE, this.DATE_REPORT);

            rb_mek.IsChecked = true;
            if (ProgramContext.Current.Company.Code != 45001 && ProgramContext.Current.Company.Code != 45002 && ProgramContext.Current.Company.Code != 45)
            {
                button_sank.Visibility = Visibility.Hidden;
                dataGridControl1.Columns.ElementAt(8).Visibility = Visibility.Hidden;
                comboBox1.IsEnabled = false;
                Comment.IsEnabled = false;
            }


            // Disabling the MEK option after it has been checked keeps S_TIP at 1 until MEE or
            // EKMP is chosen. button_sank stays disabled until one of those handlers re-enables
            // it, and they do so only for the three company codes.
            this.IDcases = idcases;
            rb_mek.IsEnabled = false;
            button_sank.IsEnabled = false;
        }

        /// <summary>
        /// Applies the sanction to every case in IDcases, or to IDCASE when IDcases is null, and
        /// then closes the dialog with DialogResult true.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            {
                if (IDcases != null)
                {
                    for (int i = 0; i < IDcases.Count(); i++)
                    {
                        // The parameter group is read once for each case from comboBox2; with
                        // nothing selected, 0 is passed. For example, a batch of three ids with
                        // group 5 selected gives three SetSank calls, each with PARAM_GROUP 5.
                        SetSank(IDcases[i], comboBox2.SelectedValue == null ? 0 : Convert.ToInt32(comboBox2.SelectedValue));
                    }
                }
                else
                {
                    SetSank(IDCASE, comboBox2.SelectedValue == null ? 0 : Convert.ToInt32(comboBox2.SelectedValue));
                }

                // This is reached even when SetSank returned early on a missing sanction code, so
                // the dialog closes in that case too.
                DialogResult = true;
            }
        }

        /// <summary>
        /// MEK mode: the penalty box becomes read-only and the amount boxes show the case sum and
        /// the current penalty. The sanction code list is enabled and the parameter-group list is
        /// disabled.
        /// </summary>
        private void rb_mek_Checked(object sender, RoutedEventArgs e)
        {
            S_TIP = 1;
            SumPen.IsReadOnly = true;
            // The "00.00" format pads to two integer digits and rounds to two decimals. For
            // example, 5 shows as "05.00" and 123.456 as "123.46". SetSank later parses this text
            // back with the current culture.
            SumSank.Text = S_SUM.ToString("00.00");
            SumPen.Text = S_PENALTY.ToString("00.00");
            button_sank.Content = "Добавить санкцию";
            comboBox1.IsEnabled = true;
            comboBox2.IsEnabled = false;
            // For company codes other than the three, the sanction list is not reloaded, so it
            // keeps the Sanction values loaded earlier.
            if (ProgramContext.Current.Company.Code != 45001 && ProgramContext.Current.Company.Code != 45002 && ProgramContext.Current.Company.Code != 45)
            {
                return;
            }
            // The MEK sanction list is loaded for the report date, while MEE and EKMP load theirs
            // for today's date.
            AmbDb.Current.LoadData(DATE_REPORT, S_TIP);
            comboBox1.ItemsSource = AmbDb.Current.Sanction.Values;
        }

        private void rb_mee_Checked(object sender, RoutedEventArgs e)
        {
            S_TIP = 2;
            SumSank.IsReadOnly = true;
            SumPen.IsReadOnly = true;
            SumSank.Text = (Convert.ToDecimal(0)).ToString("00.00");
            SumPen.Text = Convert.ToDecimal(0).ToString("00.00");
            // Other company codes return here, so comboBox2, comboBox1 and button_sank keep
            // whatever state they already had.
            if (ProgramContext.Current.Company.Code != 45001 && ProgramContext.Current.Company.Code != 45002 && ProgramContext.Current.Company.Code != 45)
            {
                return;

            }
            AmbDb.Current.LoadData(DateTime.Now.Date, S_TIP);
            comboBox1.ItemsSource = AmbDb.Current.Sanction.Values;
            comboBox1.IsEnabled = false;
            comboBox2.IsEnabled = true;
            // The button is enabled here, which is the only way it becomes usable again after the
            // batch constructor has disabled it.
            button_sank.Content = "Отметить для экспертизы";
            button_sank.IsEnabled = true;
        }

        /// <summary>
        /// EKMP mode behaves exactly like MEE mode except that S_TIP becomes 3, which leads SetSank
        /// to mark SANK_EKMP.
        /// </summary>
        private void rb_ekmp_Checked(object sender, RoutedEventArgs e)
        {
            S_TIP = 3;
            SumSank.IsReadOnly = true;
            SumPen.IsReadOnly = true;
            SumSank.Text = (Convert.ToDecimal(0)).ToString("00.00");
            SumPen.Text = Convert.ToDecimal(0).ToString("00.00");
            if (ProgramContext.Current.Company.Code != 45001 && ProgramContext.Current.Company.Code != 45002 && ProgramContext.Current.Company.Code != 45)
            {
                return;
            }
            AmbDb.Current.LoadData(DateTime.Now.Date, S_TIP);
            comboBox1.ItemsSource = AmbDb.Current.Sanction.Values;
            comboBox1.IsEnabled = false;
            comboBox2.IsEnabled = true;
            button_sank.Content = "Отметить для экспертизы";
            button_sank.IsEnabled = true;

        }

        /// <summary>
        /// Deletes one sanction row from the sank database and then brings the case's Cases row
        /// back in line: it clears the SANK_ columns, recalculates sums and recomputes exp.
        /// Whatever the user answers, the grid is reloaded and the dialog closes.
        /// </summary>
        private void dataGridControl1_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            int sCode = 0;
            // With several rows, or none, a row must be selected; otherwise this acts as a No.
            if ((ProgramContext.Current.Company.Code == 45001 || ProgramContext.Current.Company.Code == 45002 || ProgramContext.Current.Company.Code == 45) && (dataGridControl1.Items.Count == 1 || dataGridControl1.SelectedIndex >= 0))
            {
                if ((MessageBox.Show("Вы действительно хотите удалить выбранную санкцию?", this.Title, MessageBoxButton.YesNo)) == MessageBoxResult.Yes)
                {
                    // Two connections are used: conn reaches the database that holds Cases, and
                    // connection reaches the one that holds sank. The commands below must use
                    // whichever one owns the table they touch.
                    using (DbWorker conn = new DbWorker(AmbDb.Current))
                    using (DbWorker connection = new DbWorker(sank.Current))
                    {
                        var cmd = connection.CreateCommand();
                        var sqlCmd = conn.CreateCommand();
                        // With exactly one row, that row is deleted whether or not it is selected;
                        // otherwise the selected index picks the row.
                        if (dataGridControl1.Items.Count == 1)
                        {
                            sCode = ((Exp.CaseExp)dataGridControl1.Items[0]).S_CODE;
                        }
                        else
                        {
                            sCode = ((Exp.CaseExp)dataGridControl1.Items[dataGridControl1.SelectedIndex]).S_CODE;
                        }

                        // Only rows that are not linked to an act (ID_AKT null) with USL_OK 4 are
                        // removed. A row already tied to an act stays, and the checks below still
                        // count it.
                        cmd.CommandText = string.Format(@"delete sank where S_CODE={0} and ID_AKT is null and USL_OK=4", sCode);
                        cmd.ExecuteNonQuery();
                        // Each level's case column is set to NULL only when that level has no sank
                        // rows left for this case, whichever option is checked.
                        cmd.CommandText = string.Format(@"select count(*) from sank where IDCASE={0} and USL_OK=4 and S_TIP=1", IDCASE);
                        int remaining = Convert.ToInt32(cmd.ExecuteScalar());
                        if (remaining == 0)
                        {
                            sqlCmd = conn.CreateCommand();
                            sqlCmd.CommandText = string.Format(@"update Cases set SANK_MEK=NULL
                                                   where ID={0}", IDCASE);
                            sqlCmd.ExecuteNonQuery();
                        }
                        cmd.CommandText = string.Format(@"select count(*) from sank where IDCASE={0} and USL_OK=4 and S_TIP=2", IDCASE);
                        remaining = Convert.ToInt32(cmd.ExecuteScalar());
                        if (remaining == 0)
                        {
                            sqlCmd = conn.CreateCommand();
                            sqlCmd.CommandText = string.Format(@"update Cases set SANK_MEE=NULL
                                                   where ID={0}", IDCASE);
                            sqlCmd.ExecuteNonQuery();
                        }
                        cmd.CommandText = string.Format(@"select count(*) from sank where IDCASE={0} and USL_OK=4 and S_TIP=3", IDCASE);
                        remaining = Convert.ToInt32(cmd.ExecuteScalar());
                        if (remaining == 0)
                        {
                            sqlCmd = conn.CreateCommand();
                            sqlCmd.CommandText = string.Format(@"update Cases set SANK_EKMP=NULL
                                                   where ID={0}", IDCASE);
                            sqlCmd.ExecuteNonQuery();
                        }

                        // The cast means connection.CreateCommand must return a SqlCommand. The
                        // procedure runs after the SANK_ columns have been cleared.
                        var sqlcmd = (SqlCommand)connection.CreateCommand();
                        sqlcmd.CommandText = "sp_recalc_sum";
                        sqlcmd.CommandType = System.Data.CommandType.StoredProcedure;
                        sqlcmd.Parameters.Add("@usl_ok", SqlDbType.Int).Value = USL_OK;
                        sqlcmd.Parameters.Add("@id_report", SqlDbType.Int).Value = ID_REPORT;
                        sqlcmd.Parameters.Add("@date_report", SqlDbType.DateTime).Value = DATE_REPORT;
                        sqlcmd.Parameters.Add("@idcase", SqlDbType.Int).Value = IDCASE;
                        sqlcmd.Parameters.Add("@s_sum", SqlDbType.Decimal).Value = S_SUM;
                        sqlcmd.ExecuteNonQuery();
                        // The flags and exp are reset before reading, so if no Cases row matches
                        // IDCASE they all stay false and exp is written as 0.
                        exp = 0;
                        MEK = false;
                        MEE = false;
                        EKMP = false;

                        // sqlCmd now holds the last command created above, which is on conn; the
                        // read and the exp update therefore go to the Cases database.
                        sqlCmd.CommandText = string.Format(@"select SANK_MEK,SANK_MEE,SANK_EKMP
                                                    from Cases
                                                    where ID={0}", IDCASE);
                        var cmdResult = sqlCmd.ExecuteReader();
                        while (cmdResult.Read())
                        {
                            MEK = cmdResult[0] == DBNull.Value ? false : true;
                            MEE = cmdResult[1] == DBNull.Value ? false : true;
                            EKMP = cmdResult[2] == DBNull.Value ? false : true;
                        }
                        cmdResult.Close();
                        // Status codes from the three flags: MEK only = 4, MEE only = 1, EKMP only
                        // = 2, MEK+MEE = 5, MEE+EKMP = 3, MEK+EKMP = 6, all three = 7, none = 0.
                        if (MEK == true)
                        {
                            // Each later block can overwrite exp, but for every combination of
                            // flags they agree. For example, MEK and EKMP set without MEE gives 6
                            // here and 6 again in the EKMP block.
                            if (MEE == false && EKMP == false)
                            {
                                exp = 4;
                            }
                            else if (MEE == true && EKMP == false)
                            {
                                exp = 5;
                            }
                            else if (MEE == false)
                            {
                                if (EKMP == true) { exp = 6; }
                            }
                            else { exp = 7; }
                        }

                        if (MEE == true)
                        {
                            if (MEK == false && EKMP == false)
                            {
                                exp = 1;
                            }
                            else if (MEK == true && EKMP == false)
                            {
                                exp = 5;
                            }
                            else if (MEK == false)
                            {
                                if (EKMP == true) { exp = 3; }
                            }
                        }
                        if (EKMP == true)
                        {
                            if (MEE == false && MEK == false)
                            {
                                exp = 2;
                            }
                            else if (MEE == true && MEK == false)
                            {
                                exp = 3;
                            }
                            else if (MEE == false)
                            {
                                if (MEK == true) { exp = 6; }
                            }
                        }
                        // None of the three blocks runs when all flags are false, so this case is
                        // set explicitly.
                        if (MEK == false && MEE == false && EKMP == false)
                        {
                            exp = 0;
                        }
                        // exp is an int and IDCASE comes from the constructor, so both go into the
                        // SQL text as plain numbers.
                        sqlCmd.CommandText = string.Format(@"update Cases set exp={0}
                                                   where ID={1}", exp, IDCASE);
                        sqlCmd.ExecuteNonQuery();
                    }
                }
            }
            // This sits outside the confirmation branch, so the grid is reloaded and the dialog
            // closes even when the user answers No or no row qualified.
            this.dataGridControl1.ItemsSource = CaseExp.GetItems(this.IDCASE, this.DATE_REPORT);
            this.DialogResult = true;
        }
        /// <summary>
        /// Copies each case's Payer, found by joining Cases to Reports, into the SMO column of its
        /// USL_OK 4 sank rows. The sank connection reaches the Cases and Reports tables in the
        /// other database through three-part names.
        /// </summary>
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            using (DbWorker conn = new DbWorker(AmbDb.Current))
            using (DbWorker connection = new DbWorker(sank.Current))
            {
                var cmd = connection.CreateCommand();
                cmd.CommandText = string.Format(@"select count(*) from sank where usl_ok=4");
                int cou = Convert.ToInt32(cmd.ExecuteScalar());
                // The array is sized from the count taken just before, and the following read
                // fills it one id per sank row. A case with several sank rows therefore appears
                // several times and is updated once for each row, with the same result every time.
                int[] id = new int[cou];
                cmd.CommandText = string.Format(@"select idcase from sank where usl_ok=4");
                var cmdResult = cmd.ExecuteReader();
                int i = 0;
                while (cmdResult.Read())
                {
                    id[i] = Convert.ToInt32(cmdResult[0]);
                    i++;
                }
                cmdResult.Close();
                for (int p = 0; p < cou; p++)
                {
                    cmd.CommandText = string.Format(@"update sank 
                                                    set SMO=(select Payer 
                                                            from " + conn.Connection.Database + ".dbo.Cases c join " + conn.Connection.Database + @".dbo.Reports r on c.ReportId=r.Id 
                                                            where c.Id={0}) 
                                                    where usl_ok=4 and IDCASE={0}", id[p]);
                    cmd.ExecuteNonQuery();
                }
            }

        }

        /// <summary>
        /// The IDCASE parameter hides the field of the same name, so in a batch every step, the
        /// grid reload included, uses the id passed in. The method inserts one sanction through
        /// sp_set_sank, marks the SANK_ column chosen by S_TIP, and recomputes exp.
        /// </summary>
        public void SetSank(int IDCASE, int PARAM_GROUP)
        {
            NumberFormatInfo format = NumberFormatInfo.CurrentInfo;
            // The current culture's decimal separator is kept so that S_SUM can be written into
            // SQL text with a dot below.
            string ds = format.NumberDecimalSeparator;
            // A sanction code is required only in MEK mode. In a batch, this message appears once
            // for every case.
            if (comboBox1.SelectedValue == null && S_TIP == 1)
            {
                MessageBox.Show("Не выбран код санкции!!!");
                return;
            }

            using (DbWorker conn = new DbWorker(AmbDb.Current))
            using (DbWorker connection = new DbWorker(sank.Current))
            {

                var cmd = connection.CreateCommand();
                // Counts the case's rows that already have the same S_TIP, S_IST and USL_OK, to
                // decide what amount to send.
                cmd.CommandText = string.Format(@"select count(*)
                                                    from sank
                                                    where IDCASE={0} and S_TIP={1} and S_IST={2} and USL_OK={3}", IDCASE, S_TIP, S_IST, USL_OK);
                int existing = Convert.ToInt32(cmd.ExecuteScalar());
                decimal ss;
                // When such a row already exists, @s_sum is 0, so the case sum is charged only
                // once. For example, a second MEK sanction on a case with SumSank "05.00" sends
                // @s_sum 0, while @sumv still gets 5.00.
                if (existing > 0)
                {
                    ss = 0;

                }
                else
                {
                    // Convert.ToDecimal parses with the current culture, which matches the "00.00"
                    // text the radio handlers wrote.
                    ss = Convert.ToDecimal(SumSank.Text);

                }
                var sqlcmd = (SqlCommand)connection.CreateCommand();
                sqlcmd.CommandText = "sp_set_sank";
                sqlcmd.CommandType = System.Data.CommandType.StoredProcedure;
                sqlcmd.Parameters.Add("@usl_ok", SqlDbType.Int).Value = USL_OK;
                sqlcmd.Parameters.Add("@id_report", SqlDbType.Int).Value = ID_REPORT;
                sqlcmd.Parameters.Add("@date_report", SqlDbType.DateTime).Value = DATE_REPORT;
                sqlcmd.Parameters.Add("@mcod", SqlDbType.Int).Value = MCOD;
                sqlcmd.Parameters.Add("@smo", SqlDbType.Int).Value = SMO;
                sqlcmd.Parameters.Add("@idcase", SqlDbType.Int).Value = IDCASE;
                sqlcmd.Parameters.Add("@s_sum", SqlDbType.Decimal).Value = ss;
                sqlcmd.Parameters.Add("@s_penalty", SqlDbType.Decimal).Value = Convert.ToDecimal(SumPen.Text);
                sqlcmd.Parameters.Add("@s_tip", SqlDbType.Int).Value = S_TIP;
                // With no sanction code selected (MEE or EKMP mode), @s_osn is sent as 0.
                sqlcmd.Parameters.Add("@s_osn", SqlDbType.SmallInt).Value = comboBox1.SelectedValue == null ? 0 : Convert.ToInt16(comboBox1.SelectedValue);
                sqlcmd.Parameters.Add("@s_com", SqlDbType.VarChar).Value = Comment.Text;
                sqlcmd.Parameters.Add("@s_ist", SqlDbType.TinyInt).Value = S_IST;
                // New rows are never tied to an act, so they remain deletable by the right-click
                // handler until an act is assigned elsewhere.
                sqlcmd.Parameters.Add("@id_akt", SqlDbType.Int).Value = DBNull.Value;
                // @sumv always carries the displayed amount, even when @s_sum was set to 0 above.
                sqlcmd.Parameters.Add("@sumv", SqlDbType.Decimal).Value = Convert.ToDecimal(SumSank.Text);
                sqlcmd.Parameters.Add("@param_group", SqlDbType.Int).Value = PARAM_GROUP;
                sqlcmd.ExecuteNonQuery();
                var sqlCmd = conn.CreateCommand();
                if (S_TIP == 1)
                {
                    // The decimal is formatted with the current culture and then the separator is
                    // swapped for a dot so the SQL literal parses. For example, in a culture that
                    // uses a comma, 1234,50 becomes 1234.50.
                    sqlCmd.CommandText = string.Format(@"update Cases set SANK_MEK={0}
                                                   where ID={1}", S_SUM.ToString().Replace(ds, "."), IDCASE);
                }
                // MEE and EKMP store 0, which is still non-null and so raises the matching flag
                // when the row is read back.
                if (S_TIP == 2)
                {
                    sqlCmd.CommandText = string.Format(@"update Cases set SANK_MEE={0}
                                                   where ID={1}", 0, IDCASE);
                }
                if (S_TIP == 3)
                {
                    sqlCmd.CommandText = string.Format(@"update Cases set SANK_EKMP={0}
                                                   where ID={1}", 0, IDCASE);
                }


                // This executes whatever text the matching branch set; only S_TIP 1, 2 and 3 set
                // one.
                sqlCmd.ExecuteNonQuery();

                // Unlike the delete handler, the flags are not reset before this read. If no Cases
                // row matches, the values left by the previous call are kept.
                sqlCmd.CommandText = string.Format(@"select SANK_MEK,SANK_MEE,SANK_EKMP
                                                    from Cases
                                                    where ID={0}", IDCASE);
                var cmdResult = sqlCmd.ExecuteReader();
                while (cmdResult.Read())
                {
                    MEK = cmdResult[0] == DBNull.Value ? false : true;
                    MEE = cmdResult[1] == DBNull.Value ? false : true;
                    EKMP = cmdResult[2] == DBNull.Value ? false : true;
                }
                cmdResult.Close();
                // This uses the same status mapping as the delete handler.
                if (MEK == true)
                {
                    // This follows the same mapping as the delete handler. For example, SANK_MEK
                    // set and SANK_EKMP set with SANK_MEE null gives 6, and all three set gives 7.
                    if (MEE == false && EKMP == false)
                    {
                        exp = 4;
                    }
                    else if (MEE == true && EKMP == false)
                    {
                        exp = 5;
                    }
                    else if (MEE == false && EKMP == true)
                    {
                        exp = 6;
                    }
                    else
                    {
                        exp = 7;
                    }
                }

                if (MEE == true)
                {
                    if (MEK == false && EKMP == false)
                    {
                        exp = 1;
                    }
                    else if (MEK == true && EKMP == false)
                    {
                        exp = 5;
                    }
                    else if (MEK == false && EKMP == true)
                    {
                        exp = 3;
                    }
                }
                if (EKMP == true)
                {
                    if (MEE == false && MEK == false)
                    {
                        exp = 2;
                    }
                    else if (MEE == true && MEK == false)
                    {
                        exp = 3;
                    }
                    else if (MEE == false && MEK == true)
                    {
                        exp = 6;
                    }
                }
                // When all three flags are false, none of the blocks above sets exp, so the value
                // left from an earlier call (0 at first) is written.
                sqlCmd.CommandText = string.Format(@"update Cases set exp={0}
                                                   where ID={1}", exp, IDCASE);
                sqlCmd.ExecuteNonQuery();
                // The grid is refilled for the case just processed, so after a batch it shows the
                // sanctions of the last id.
                dataGridControl1.ItemsSource = CaseExp.GetItems(IDCASE, this.DATE_REPORT);

            }

        }

        /// <summary>
        /// One grid row: a sank row joined with its case, patient, diagnosis, doctor and sanction
        /// text. GetItems fills only part of the properties, and the rest keep their defaults.
        /// </summary>
        private class CaseExp
        {

            public int HistoryNumber { get; set; }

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

            public decimal SANK_MEK { get; set; }

            public decimal SANK_MEE { get; set; }

            public decimal SANK_EKMP { get; set; }

            public int ExpId { get; set; }

            public string MOName { get; set; }

            public int? SMOCode { get; set; }

            public int Payer { get; set; }

            public bool Male { get; set; }

            public string Doc { get; set; }

            public decimal S_SUM { get; set; }

            public int S_TIP { get; set; }

            public string S_TIP_str { get; set; }

            public string ct { get; set; }

            public string S_COM { get; set; }

            public string ID_AKT { get; set; }

            public decimal S_PENALTY { get; set; }

            public int S_IST { get; set; }

            public int S_CODE { get; set; }
            public int pg { get; set; }
            public string PG { get; set; }
            /// <summary>
            /// Joins the three name parts with single spaces. A missing SecondName read from the
            /// database becomes an empty string, which leaves a trailing space, for example "Ivanov
            /// Ivan ".
            /// </summary>
            public string FIO
            {
                get
                {
                    return LastName + " " + FirstName + " " + SecondName;
                }
            }
            /// <summary>
            /// Number and name of the parameter group, for example pg 3 with PG "X" gives "3 X".
            /// For other company codes this is "0 ", because GetItems stores 0 and an empty name.
            /// </summary>
            public string ParamGroup
            {
                get
                {
                    return pg.ToString() + " " + PG;
                }
            }
            /// <summary>
            /// Opens its own connection to the AmbDb database, runs one query chosen by company
            /// code, and builds a row for every sank row of the case whose sanction period covers
            /// the given date.
            /// </summary>
            public static ObservableCollection<CaseExp> GetItems(int IDCASE, DateTime date)
            {
                NumberFormatInfo format = NumberFormatInfo.CurrentInfo;
                string ds = format.NumberDecimalSeparator;
                var res = new ObservableCollection<CaseExp>();
                var conn = new SqlConnection(AmbDb.Current.ConnectionString);
                var cmd = new SqlCommand();
                cmd.Connection = conn;
                conn.Open();
                string wheerdate = "";
                // For a 2015 date the sanction's end date (DEsank) must be present and on or after
                // the date. For other years a null DEsank counts as open-ended. For example, a
                // sanction starting 2016-01-01 with DEsank null matches 2016-03-01, but a 2015
                // date never matches a row with a null DEsank.
                if (date.Year == 2015)
                {
                    wheerdate = " and DSsank<=@date and DEsank>=@date";
                }
                else
                {
                    wheerdate = " and DSsank<=@date and (DEsank>=@date or DEsank is null)";
                }
                // Only the date part is compared, so a report time of day does not shift the
                // window.
                cmd.Parameters.Add("@date", SqlDbType.DateTime).Value = date.Date;
                // Other company codes get a plain join with no parameter group or act details; the
                // three codes take the extended query below.
                if (ProgramContext.Current.Company.Code != 45001 && ProgramContext.Current.Company.Code != 45002 && ProgramContext.Current.Company.Code != 45)
                {
                    cmd.CommandText = string.Format(@"select c1.Id,HistoryNumber,StartDate,DiagCode,Diags.Name,IDRMP,IDIZ,PatientId,DoctId,HType,ReportId,
                                                    SMOCode,c1.MOCode,ArrivalDate,EndDate,IsRemoved,c1.Sum,PolSN,LastName,FirstName,SecondName,BirthDate,
                                                    AdHistoryNumber,FullName,Spec,S_SUM,S_TIP,Sanctions.Code+' '+Sanctions.Description ct,S_COM,ID_AKT,S_PENALTY,S_IST,S_CODE,Payer
                                                    from Cases c1
                                                    join Reports r on c1.ReportId=r.Id
                                                    join PersonalData on c1.PatientId=PersonalData.Id
                                                    join Diags on Diags.Code=c1.DiagCode join Doctors on Doctors.Id=c1.DoctId
                                                    join sank s1 on s1.IDCASE=c1.Id
                                                    join Sanctions on s1.S_OSN=Sanctions.Kod
                                                    where c1.Id={0}{1}", IDCASE, wheerdate);
                }
                else
                {
                    // The three-code query reads sank, ParamGroups and Acts from MyDb. The inner
                    // join to ParamGroups drops any sank row whose PARAM_GROUP has no match. The
                    // group name is aliased fpg, so FullName keeps returning the doctor's name.
                    cmd.CommandText = string.Format(@"select q1.*,isnull(a1.ActNumber,'') an,isnull(a1.DateStarts,'') ds,PARAM_GROUP pg,fpg
                                                    from(select c1.Id,HistoryNumber,StartDate,DiagCode,Diags.Name,IDRMP,IDIZ,PatientId,DoctId,HType,ReportId,
                                                    SMOCode,c1.MOCode,ArrivalDate,EndDate,IsRemoved,c1.Sum,PolSN,LastName,FirstName,SecondName,BirthDate,
                                                    AdHistoryNumber,Doctors.FullName,Spec,S_SUM,S_TIP,Sanctions.Code+' '+Sanctions.Description ct,S_COM,ID_AKT,S_PENALTY,S_IST,S_CODE,Payer,s1.PARAM_GROUP,pg.FullName fpg
                                                    from Cases c1
                                                    join Reports r on c1.ReportId=r.Id
                                                    join PersonalData on c1.PatientId=PersonalData.Id
                                                    join Diags on Diags.Code=c1.DiagCode 
                                                    join Doctors on Doctors.Id=c1.DoctId
                                                    join MyDb.dbo.sank s1 on s1.IDCASE=c1.Id
                                                    join Sanctions on s1.S_OSN=Sanctions.Kod
                                                    join MyDb.dbo.ParamGroups pg on pg.ID=s1.PARAM_GROUP
                                                    where c1.Id={0}{1}
                                                    )as q1
                                                    left join MyDb.dbo.Acts a1 on a1.Id=q1.ID_AKT",
                                                     IDCASE, wheerdate);
                }
                var cmdResult = cmd.ExecuteReader();
                while (cmdResult.Read())
                {
                    string PaG;
                    int PaGNumber;
                    // Only the extended query returns the pg and fpg columns, so other company
                    // codes use 0 and an empty name instead of reading them.
                    if (ProgramContext.Current.Company.Code != 45001 && ProgramContext.Current.Company.Code != 45002 && ProgramContext.Current.Company.Code != 45)
                    {
                        PaG = "";
                        PaGNumber = 0;
                    }
                    else
                    {
                        PaG = cmdResult["fpg"].ToString();
                        PaGNumber = Convert.ToInt32(cmdResult["pg"]);

                    }
                    // ID_AKT shows "акт не создан" when no act is set. When one is set, it shows
                    // the act number and start date for the three codes and "акт создан" for other
                    // codes. S_TIP_str maps 1 and 2 and treats every other value as EKMP.
                    res.Add(new CaseExp
                    {
                        HistoryNumber = Convert.ToInt32(cmdResult["HistoryNumber"]),
                        StartDate = Convert.ToDateTime(cmdResult["StartDate"]),
                        Sum = Convert.ToDecimal(cmdResult["Sum"]),
                        S_SUM = Convert.ToDecimal(cmdResult["S_SUM"]),
                        S_TIP = Convert.ToInt32(cmdResult["S_TIP"]),
                        ct = cmdResult["ct"].ToString(),
                        S_COM = cmdResult["S_COM"].ToString(),
                        ID_AKT = cmdResult["ID_AKT"] is DBNull ? "акт не создан" : ProgramContext.Current.Company.Code == 45001 || ProgramContext.Current.Company.Code == 45002 || ProgramContext.Current.Company.Code == 45 ? cmdResult["an"].ToString() + " от " + Convert.ToDateTime(cmdResult["ds"]).ToShortDateString() : "акт создан",
                        S_PENALTY = Convert.ToDecimal(cmdResult["S_PENALTY"]),
                        S_IST = Convert.ToInt32(cmdResult["S_IST"]),
                        PolSN = cmdResult["PolSN"].ToString(),
                        LastName = cmdResult["LastName"].ToString(),
                        FirstName = cmdResult["FirstName"].ToString(),
                        SecondName = cmdResult["SecondName"].ToString(),
                        DiagCode = cmdResult["DiagCode"].ToString(),
                        DiagName = cmdResult["Name"].ToString(),
                        BirthDate = cmdResult["BirthDate"] is DBNull ? (DateTime?)null : Convert.ToDateTime(cmdResult["BirthDate"]),
                        MOName = AmbDb.Current.MO[Convert.ToInt32(cmdResult["MOCode"])].ShortName,
                        Payer = Convert.ToInt32(cmdResult["Payer"]),
                        CallResult = AmbDb.Current.CallResults[Convert.ToInt32(cmdResult["IDRMP"])],
                        TmResultId = Convert.ToInt32(cmdResult["IDIZ"]),
                        CallType = AmbDb.Current.HelpTypes[Convert.ToInt32(cmdResult["HType"])],
                        DoctorFullName = cmdResult["FullName"].ToString(),
                        DoctorSpecName = AmbDb.Current.Specs[Convert.ToInt32(cmdResult["Spec"])],
                        S_CODE = Convert.ToInt32(cmdResult["S_CODE"]),
                        S_TIP_str = Convert.ToInt32(cmdResult["S_TIP"]) == 1 ? "МЭК" : Convert.ToInt32(cmdResult["S_TIP"]) == 2 ? "МЭЭ" : "ЭКМП",
                        pg = PaGNumber,
                        PG = PaG

                    });

                }
                // Disposing the reader is left to the connection close here.
                conn.Close();
                return res;
            }
        }
        /// <summary>
        /// A parameter group (id and full name) used as the item source of comboBox2, whose
        /// selected value Button_Click passes to SetSank as PARAM_GROUP.
        /// </summary>
        public class ParamGroup
        {
            public int Id { get; set; }

            public string FullName { get; set; }
            /// <summary>
            /// Display text with the id and name separated by four spaces, for example "7    Name".
            /// </summary>
            public string idfn
            {
                get
                {
                    return Id.ToString() + "    " + FullName;
                }
            }

            /// <summary>
            /// Reads every row of MyDb.dbo.ParamGroups, but only for the three company codes. For
            /// any other code the result is empty.
            /// </summary>
            public static ObservableCollection<ParamGroup> GetItems()
            {
                var res = new ObservableCollection<ParamGroup>();
                var conn = new SqlConnection(AmbDb.Current.ConnectionString);
                var cmd = new SqlCommand();
                cmd.Connection = conn;
                conn.Open();
                if (ProgramContext.Current.Company.Code == 45001 || ProgramContext.Current.Company.Code == 45002 || ProgramContext.Current.Company.Code == 45)
                {
                    cmd.CommandText = string.Format(@"select ID,FullName
                                                        from MyDb.dbo.ParamGroups");
                }

                // A new SqlCommand has empty CommandText, so when no query was set this skips the
                // reader and returns the empty collection after closing the connection.
                if (!string.IsNullOrEmpty(cmd.CommandText))
                {
                    var cmdResult = cmd.ExecuteReader();
                    while (cmdResult.Read())
                    {
                        res.Add(new ParamGroup
                        {
                            Id = Convert.ToInt32(cmdResult["ID"]),
                            FullName = cmdResult["FullName"].ToString()
                        });
                    }
                }

                conn.Close();
                return res;
            }
        }

    }
}
