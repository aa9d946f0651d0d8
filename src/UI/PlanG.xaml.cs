/*
 * Shows and saves a monthly plan per medical organisation. ItemPG.GetItems lists every MO with
 * pos1 >= 0 in pos1 order, joined to its PlanG row for the chosen year and month. The window's
 * month and year combos choose which plan is loaded into the grid. Selecting a cell in the third
 * or fourth column opens it for editing. The button writes each grid row back as an update or an
 * insert and then reloads.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Data.SqlClient;
using System.Globalization;
using Ambulance.BaseClasses;

namespace Ambulance.UI
{
    /// <summary>
    /// One grid row: an MO's short name and code, with its plan values for the loaded month.
    /// </summary>
    class ItemPG
    {
        public string mo { get; set; }
        public int moCode { get; set; }
        public decimal ncalls { get; set; }  // Норматив посещений в месяц
        public decimal summ { get; set; }     // Сумма

        public static ObservableCollection<ItemPG> GetItems(int year,int month)
        {
            ObservableCollection<ItemPG> rv = new ObservableCollection<ItemPG>();
            using (SqlConnection conn = new SqlConnection(AmbDb.Current.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                
                conn.Open();
                // The left join keeps MOs that have no PlanG row, and isnull shows them with 0
                // calls and 0 sum.
                cmd.CommandText = string.Format(@"select ShortName,Code,isnull(NCalls,0),isnull(summ,0)
                                              from MO
                                              left join(select year,month,NCalls,summ,MOcode 
                                              from PlanG 
                                              where year={0} and month={1}) as plang on plang.MOcode=MO.Code
                                              where pos1>=0
                                              order by pos1",year,month);
                SqlDataReader rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    rv.Add(new ItemPG()
                    {
                        mo = rdr[0].ToString(),
                        moCode = Convert.ToInt32(rdr[1]),
                        ncalls = Convert.ToDecimal(rdr[2]),
                        summ = Convert.ToDecimal(rdr[3]),
                    });
                }
                conn.Close();
            }
            return rv;
        }

    }

    //Логика взаимодействия для PlanG.xaml

    public partial class PlanG : Window
    {
        public PlanG()
        {
            InitializeComponent();
            // This selects the previous month as a 0-based index. January gives (1+12-2)%12 = 11,
            // December, and May gives 3, April. Readers add 1 to get the month number.
            comboBox1.SelectedIndex = (DateTime.Now.Month + 12 - 2) % 12;
            // These are the years 2014 through the current year; the count is Year-2013, so every
            // year in that range is included.
            var years = Enumerable.Range(2014, DateTime.Now.Year - 2013);
            foreach (int i in years)
            {
                comboBox2.Items.Add(i);
            }
            comboBox2.SelectedValue = DateTime.Now.Year;

            // Data is loaded when the window has loaded, after both combos are set.
            this.Loaded += PlanG_Loaded;
        }

        private void PlanG_Loaded(object sender, RoutedEventArgs e)
        {
            // Assigning a fresh collection discards any unsaved edits in the grid.
            dgMain.ItemsSource = ItemPG.GetItems(Convert.ToInt32(comboBox2.SelectedValue), comboBox1.SelectedIndex + 1);



        }

        private void dgMain_SelectedCellsChanged_1(object sender, SelectedCellsChangedEventArgs e)
        {
            // AddedCells is empty when cells are only deselected.
            if (e.AddedCells.Count == 0) return;
            var addedCell = e.AddedCells[0];
            // Selecting a cell in the third or fourth column starts editing at once, without a
            // second click.
            if (addedCell.Column == dgMain.Columns[2]||addedCell.Column== dgMain.Columns[3])
                dgMain.BeginEdit();

        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Decimals are formatted with the current culture and then have its separator replaced
            // by '.', so 12,5 under a comma culture becomes the SQL literal 12.5.
            string d = NumberFormatInfo.CurrentInfo.NumberDecimalSeparator;
            using (SqlConnection conn = new SqlConnection(AmbDb.Current.ConnectionString))
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;

                conn.Open();
                // Saves every row of the grid.
                for (int i = 0; i < dgMain.Items.Count; i++)
                {
                    int mocode = ((ItemPG)dgMain.Items[i]).moCode;
                    decimal q = ((ItemPG)dgMain.Items[i]).ncalls;
                    decimal w = ((ItemPG)dgMain.Items[i]).summ;
                    cmd.CommandText = string.Format(@"select id
                                                from PlanG
                                                where year={0}  and month={1} and mocode={2}", Convert.ToInt32(comboBox2.Text), comboBox1.SelectedIndex + 1, mocode);
                    object plang = cmd.ExecuteScalar();
                    // ExecuteScalar returns null when the month has no row for this MO, which
                    // leads to the insert; a boxed int id leads to the update.
                    if (plang is Int32)
                    {
                        cmd.CommandText = string.Format(@"update PlanG set summ={0},ncalls={1} 
                            where year={2}  and month={3} and MOcode={4}", w.ToString().Replace(d, "."), q.ToString().Replace(d, "."), Convert.ToInt32(comboBox2.Text), comboBox1.SelectedIndex + 1, mocode);
                    } else
                    {
                        cmd.CommandText = @"insert into Plang (MOcode,NCalls,Summ,month,year) 
                            values (" + mocode + "," + q.ToString().Replace(d, ".") + "," + w.ToString().Replace(d, ".") + "," + (comboBox1.SelectedIndex + 1) + "," + Convert.ToInt32(comboBox2.Text) + ")";
                    }
                    cmd.ExecuteNonQuery();
                }
                conn.Close();
            }
            // Reloading shows the values as stored.
            PlanG_Loaded(sender, e);
        }

        private void comboBox1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A month change reloads the grid for the new month.
            PlanG_Loaded(sender, e);
        }
    }
}
