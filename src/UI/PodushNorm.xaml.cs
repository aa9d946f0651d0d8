/*
 * Edits a per-organisation norm and count for a chosen month and year, backed by the SpPodushNorm
 * table. The month and year boxes pick the period, the grid is loaded from ItemPN.GetItems, and
 * the save button inserts or updates one table row per grid row, then reloads the grid.
 */
using Ambulance.BaseClasses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Data.SqlClient;
using Ambulance.UI;
using Dapper;

namespace Ambulance.UI
{
    /// <summary>
    /// Логика взаимодействия для PodushNorm.xaml
    /// </summary>
    public partial class PodushNorm : Window
    {
        public PodushNorm()
        {
            InitializeComponent();
            // Selects the previous month as a zero-based index: January gives (1 + 10) % 12 = 11,
            // December; March gives 1, February.
            this.comboBox1.SelectedIndex = (DateTime.Now.Month + 12 - 2) % 12;
            // Lists years from 2015 through the current year: for current year Y the range holds Y
            // - 2014 values.
            IEnumerable<int> y = Enumerable.Range(2015, DateTime.Now.Year-2014);
            foreach (int b in y)
            {
                comboBox2.Items.Add(b);
            }
            comboBox2.SelectedValue = DateTime.Now.Year;
            this.Loaded += PodushNorm_Loaded;
        }

        void PodushNorm_Loaded(object sender, RoutedEventArgs e)
        {
            // Month is the zero-based combo index plus one, so the month list must run January
            // first.
            dgMain.ItemsSource = ItemPN.GetItems(Convert.ToInt32(comboBox2.SelectedValue), comboBox1.SelectedIndex + 1);
        }

        private void dgMain_SelectedCellsChanged_1(object sender, SelectedCellsChangedEventArgs e)
        {
            if (e.AddedCells.Count == 0) return;
            DataGridCellInfo dataGridCellInfo = e.AddedCells[0];
            // Selecting a cell in the third or fourth column opens it for editing at once, without
            // a second click.
            if (dataGridCellInfo.Column == dgMain.Columns[2] || dataGridCellInfo.Column == dgMain.Columns[3])
                dgMain.BeginEdit();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

            string Kolvo_ = "";
            string Kolvo_Other = "";
            // The company code decides which of the two headcount columns receives the entered
            // value; the other column is zero in a new row and kept in an existing one.
            if (ProgramContext.Current.Company.Code == 45001) { Kolvo_ = "kolvo_Astra"; Kolvo_Other = "kolvo_RGS"; };
            if (ProgramContext.Current.Company.Code == 45002) { Kolvo_Other = "kolvo_Astra"; Kolvo_ = "kolvo_RGS"; };
            // One connection and command serve every row; parameters are cleared each pass because
            // the command is reused.
            SqlConnection Connection = new SqlConnection(AmbDb.Current.ConnectionString);
            SqlCommand cmdAdd = new SqlCommand();
            cmdAdd.Connection = Connection;
            Connection.Open();
            // Every organisation row is saved; the grid's empty new-row placeholder is no ItemPN
            // and is not counted.
            int rows = dgMain.Items.OfType<ItemPN>().Count();
            for (int i = 0; i < rows; i++)
            {
                int mo = ((ItemPN)dgMain.Items[i]).moCode;
                decimal norma = ((ItemPN)dgMain.Items[i]).norm;
                decimal kol = ((ItemPN)dgMain.Items[i]).kol;
                cmdAdd.Parameters.Clear();
                // The year is read from the box's text here, while loading uses its selected
                // value.
                cmdAdd.Parameters.AddWithValue("@year", Convert.ToInt32(this.comboBox2.Text));
                cmdAdd.Parameters.AddWithValue("@month", this.comboBox1.SelectedIndex + 1);
                cmdAdd.Parameters.AddWithValue("@mo", mo);
                cmdAdd.Parameters.AddWithValue("@norm", norma);
                cmdAdd.Parameters.AddWithValue("@kol", kol);
                // Finds an existing row for the period and organisation; ExecuteScalar returns
                // null when none matches, which leads to the insert.
                cmdAdd.CommandText = "select id\r\n                                                from SpPodushNorm \r\n                                                where year=@year  and month=@month and mocode=@mo";
                object k = cmdAdd.ExecuteScalar();
                if (k is int)
                {
                    cmdAdd.CommandText = @"update SpPodushNorm set podushNorm=@norm," + Kolvo_ + @"=@kol 
                            where year=@year  and month=@month and MOcode=@mo";
                }
                else
                    cmdAdd.CommandText = @"insert into SpPodushNorm (" + "year,month,podushNorm," + Kolvo_ + "," + Kolvo_Other + @",MOcode) 
                            values (@year,@month,@norm,@kol,0,@mo)";
                cmdAdd.ExecuteNonQuery();
            }
            Connection.Close();
            // Reloads so the grid shows what is now stored.
            this.PodushNorm_Loaded(sender, e);
        }

        private void comboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.PodushNorm_Loaded(sender, e);
        }
    }
}
