/*
 * Window over an Xceed grid of CaseRegistryView rows, acting on the selected rows. Buttons hand
 * the selection to the grid's RegistryView for Excel or KV export, double-click opens a case for
 * editing, Delete removes cases after confirmation, a menu writes an expert code to each selected
 * case, and right-click or SelectMEK opens an Exp dialog per case dated to the end of its start
 * month.
 */
using Ambulance.BaseClasses;
using Dapper;
using System;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NPOI.HSSF.UserModel;
using Xceed.Wpf.DataGrid;

namespace Ambulance.UI
{
    /// <summary>
    /// Логика взаимодействия для RegistryWindowMO.xaml
    /// </summary>
    public partial class RegistryWindowMO : Window
    {
        public RegistryWindowMO()
        {
            InitializeComponent();
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // The grid's own DataContext is used here, whereas the Delete handler reads the
            // window's DataContext as RegistryViewMO.
            var view = (RegistryView)dataGridControl1.DataContext;
            view.ToExcel(dataGridControl1.SelectedItems.OfType<CaseRegistryView>(), dataGridControl1.Columns.OfType<Column>().ToList());
        }

        private void button20_Click(object sender, RoutedEventArgs e)
        {
            var view = (RegistryView)dataGridControl1.DataContext;
            view.ToKV(dataGridControl1.SelectedItems.OfType<CaseRegistryView>());
        }

        private void dataGridControl1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The as-cast skips the double-click when no row or a non-case item is selected.
            var item = dataGridControl1.SelectedItem as CaseRegistryView;
            if (item != null)
                item.OpenEditing();
        }

        private void dataGridControl1_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                // Deletion happens only on a Yes answer; the key is checked on KeyUp, after it is
                // released.
                MessageBoxResult result = MessageBox.Show("Вы действительно хотите удалить эти случаи?", "Сообщение", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    var registry = (RegistryViewMO)DataContext;
                    registry.RemoveItems(dataGridControl1.SelectedItems.OfType<CaseRegistryView>());
                }
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            using (var worker = new AmbWorker())
            {
                MenuItem item = (MenuItem)sender;
                // The menu item's Tag carries the code, converted to int; a Tag that is not
                // numeric throws here.
                int expId = Convert.ToInt32(item.Tag);
                string sql = "update Cases set exp=@ExpId where Id=@Id";
                foreach (CaseRegistryView itemReg in dataGridControl1.SelectedItems.OfType<CaseRegistryView>())
                {
                    itemReg.ExpId = expId;
                    // Dapper binds @ExpId and @Id from properties of the case's Case object, one
                    // update per selected row, all over the single worker connection disposed
                    // after the loop.
                    worker.Connection.Execute(sql, itemReg.Case);
                }
            }
        }

        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            var view = (RegistryView)dataGridControl1.DataContext;
            view.ToKV(dataGridControl1.SelectedItems.OfType<CaseRegistryView>());
        }

        private void dataGridControl1_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            DateTime dateExp;
            foreach (CaseRegistryView cRegBase in dataGridControl1.SelectedItems.OfType<CaseRegistryView>())
            {
                var lastDayOfMonth = "";              
                // Last day of the start month: months with 31 days, then 30, then February by leap
                // year; a February start in a leap year gives 29.
                if (cRegBase.Case.StartDate.Month == 1 || cRegBase.Case.StartDate.Month == 12 || cRegBase.Case.StartDate.Month == 3 || cRegBase.Case.StartDate.Month == 5 || cRegBase.Case.StartDate.Month == 7 || cRegBase.Case.StartDate.Month == 8 || cRegBase.Case.StartDate.Month == 10)
                    lastDayOfMonth = "31";
                if (cRegBase.Case.StartDate.Month == 4 || cRegBase.Case.StartDate.Month == 6 || cRegBase.Case.StartDate.Month == 9 || cRegBase.Case.StartDate.Month == 11)
                    lastDayOfMonth = "30";
                if (cRegBase.Case.StartDate.Month == 2)
                {
                    if (DateTime.IsLeapYear(cRegBase.Case.StartDate.Year))
                        lastDayOfMonth = "29";
                    else
                        lastDayOfMonth = "28";
                }
                // The year-month-day text is parsed with Convert.ToDateTime under the current
                // culture.
                dateExp = Convert.ToDateTime(cRegBase.Case.StartDate.Year + "-" + cRegBase.Case.StartDate.Month + "-" + lastDayOfMonth);
                Exp window = new Exp(Convert.ToInt32(cRegBase.Case.ReportId), dateExp, cRegBase.Case.MOCode, cRegBase.Case.Id, cRegBase.Sum, cRegBase.LastName + " " + cRegBase.FirstName + " " + cRegBase.SecondName, cRegBase.Case.SMOCode);
                // Each dialog is modal, so with several rows selected the dialogs open one after
                // another.
                window.ShowDialog();
            }
        }
        /// <summary>
        /// Repeats the right-button handler step for step, from another event.
        /// </summary>
        private void SelectMEK(object sender, RoutedEventArgs e)
        {
            DateTime dateExp;
            foreach (CaseRegistryView cRegBase in dataGridControl1.SelectedItems.OfType<CaseRegistryView>())
            {
                var lastDayOfMonth = "";
                if (cRegBase.Case.StartDate.Month == 1 || cRegBase.Case.StartDate.Month == 12 || cRegBase.Case.StartDate.Month == 3 || cRegBase.Case.StartDate.Month == 5 || cRegBase.Case.StartDate.Month == 7 || cRegBase.Case.StartDate.Month == 8 || cRegBase.Case.StartDate.Month == 10)
                    lastDayOfMonth = "31";
                if (cRegBase.Case.StartDate.Month == 4 || cRegBase.Case.StartDate.Month == 6 || cRegBase.Case.StartDate.Month == 9 || cRegBase.Case.StartDate.Month == 11)
                    lastDayOfMonth = "30";
                if (cRegBase.Case.StartDate.Month == 2)
                {
                    if (DateTime.IsLeapYear(cRegBase.Case.StartDate.Year))
                        lastDayOfMonth = "29";
                    else
                        lastDayOfMonth = "28";
                }
                dateExp = Convert.ToDateTime(cRegBase.Case.StartDate.Year + "-" + cRegBase.Case.StartDate.Month + "-" + lastDayOfMonth);
                // Each Exp dialog receives report id, end-of-month date, organisation code, case
                // id, sum, the full name joined from three name parts, and SMO code.
                Exp window = new Exp(Convert.ToInt32(cRegBase.Case.ReportId), dateExp, cRegBase.Case.MOCode, cRegBase.Case.Id, cRegBase.Sum, cRegBase.LastName + " " + cRegBase.FirstName + " " + cRegBase.SecondName, cRegBase.Case.SMOCode);
                window.ShowDialog();
            }
        }
    }
}
