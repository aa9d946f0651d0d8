/*
 * Code-behind for a grid of CaseRegistryView rows. Two buttons open an Exp dialog for the selected
 * cases; on acceptance they write the dialog's exp value into each selected row's ExpId and adjust
 * its SANK_MEK, SANK_MEE and SANK_EKMP fields. Other buttons pass the selection to the
 * RegistryViewBase held in the grid's DataContext for the export and To/Out operations. A menu
 * item writes an exp value straight to the Cases table through Dapper. Double-clicking the grid
 * runs the per-row dialog path.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ambulance.BaseClasses;
using System.Windows.Input;
using Ambulance;
using System.Linq.Expressions;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Dapper;
using Ambulance;
using Xceed.Wpf.DataGrid;

namespace Ambulance.UI
{
    /// <summary>
    /// Логика взаимодействия для RegistryWindow.xaml
    /// </summary>
    public partial class RegistryWindow : Window
    {
        
       
        public RegistryWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Opens one Exp dialog for each selected row, in selection order. Each dialog gets that
        /// row's report id, month-end date, MO code, case id, sum, full name and SMO code.
        /// </summary>
        private void button0_Click(object sender, RoutedEventArgs e)
        {
            DateTime rdate;
            foreach (var selected in dataGridControl1.SelectedItems.OfType<CaseRegistryView>())
            {
                string day = "";
                // Chooses the last day of the case's start month. A March start gives 31, a June
                // start gives 30, and a February start gives 29 in a leap year and 28 otherwise.
                if (selected.Case.StartDate.Month == 1 || selected.Case.StartDate.Month == 3 || selected.Case.StartDate.Month == 5 || selected.Case.StartDate.Month == 7 || selected.Case.StartDate.Month == 8 || selected.Case.StartDate.Month == 10 || selected.Case.StartDate.Month == 12)
                {
                    day = "31";
                }
                if (selected.Case.StartDate.Month == 4 || selected.Case.StartDate.Month == 6 || selected.Case.StartDate.Month == 9 || selected.Case.StartDate.Month == 11)
                {
                    day = "30";
                }
                if (selected.Case.StartDate.Month == 2)
                {
                    if (DateTime.IsLeapYear(selected.Case.StartDate.Year))
                    {
                        day = "29";
                    }
                    else
                    {
                        day = "28";
                    }
                }
                // The text has no zero padding; a February start in a leap year gives the year
                // followed by "-2-29".
                rdate = System.Convert.ToDateTime(selected.Case.StartDate.Year + "-" + selected.Case.StartDate.Month + "-" + day);
                var e1 = new Exp(System.Convert.ToInt32(selected.Case.ReportId), rdate, selected.Case.MOCode, selected.Case.Id, selected.Sum, selected.LastName + " " + selected.FirstName + " " + selected.SecondName,selected.Case.SMOCode);
                var res = e1.ShowDialog();
                // ShowDialog returns false or null when the dialog is dismissed. Only true applies
                // the result.
                if (res == true)
                {
                    using (var api = new BaseClasses.AmbWorker())
                    {
                        var exp = e1.exp;
                        // The accepted result is written to every selected row, not only to the
                        // row the dialog was opened for.
                        foreach (var item in dataGridControl1.SelectedItems.OfType<CaseRegistryView>())
                        {
                            item.ExpId = exp;
                            // An exp of 0 sets all three SANK_ fields to null. Otherwise a checked
                            // MEK copies the row's Sum into SANK_MEK, a checked MEE or EKMP sets
                            // that field to 0, and an unchecked flag leaves its field unchanged.
                            if (exp == 0)
                            {
                                item.SANK_MEK = null;
                                item.SANK_MEE = null;
                                item.SANK_EKMP = null;
                            }
                            else
                            {

                                if (e1.MEK) item.SANK_MEK = item.Sum;
                                if (e1.MEE) item.SANK_MEE = 0;
                                if (e1.EKMP) item.SANK_EKMP = 0;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Opens one dialog for the whole selection and passes all selected case ids. The date and
        /// other fields come from the first case.
        /// </summary>
        private void button00_Click(object sender, RoutedEventArgs e)
        {
            DateTime rdate = new DateTime();
            // The array is sized to the selection count. An empty selection returns before any
            // dialog opens.
            int[] r = new int[dataGridControl1.SelectedItems.OfType<CaseRegistryView>().Count()];
            if (r.Length == 0) return;
            int count = 0;
            foreach (var selected in dataGridControl1.SelectedItems.OfType<CaseRegistryView>())
            {
                string day = "";
                if (selected.Case.StartDate.Month == 1 || selected.Case.StartDate.Month == 3 || selected.Case.StartDate.Month == 5 || selected.Case.StartDate.Month == 7 || selected.Case.StartDate.Month == 8 || selected.Case.StartDate.Month == 10 || selected.Case.StartDate.Month == 12)
                {
                    day = "31";
                }
                if (selected.Case.StartDate.Month == 4 || selected.Case.StartDate.Month == 6 || selected.Case.StartDate.Month == 9 || selected.Case.StartDate.Month == 11)
                {
                    day = "30";
                }
                if (selected.Case.StartDate.Month == 2)
                {
                    if (DateTime.IsLeapYear(selected.Case.StartDate.Year))
                    {
                        day = "29";
                    }
                    else
                    {
                        day = "28";
                    }
                }
                // Only the first row supplies rdate. Each row, the first included, adds its case
                // id to r in selection order.
                if (count == 0)
                    rdate = System.Convert.ToDateTime(selected.Case.StartDate.Year + "-" + selected.Case.StartDate.Month + "-" + day);
                r[count] = selected.Case.Id;
                count++;
            }
                // This is the same first row that supplied rdate. The dialog gets its report,
                // codes, id and sum, an empty name, and the full id array r.
                var caseRegistry = dataGridControl1.SelectedItems.OfType<CaseRegistryView>().ElementAt(0);
                var e1 = new Exp(System.Convert.ToInt32(caseRegistry.Case.ReportId), rdate, caseRegistry.Case.MOCode, caseRegistry.Case.Id, caseRegistry.Sum, "", caseRegistry.Case.SMOCode,r);
                var res = e1.ShowDialog();
                if (res == true)
                {
                    using (var api = new BaseClasses.AmbWorker())
                    {
                        var exp = e1.exp;
                        foreach (var item in dataGridControl1.SelectedItems.OfType<CaseRegistryView>())
                        {
                            // Applies the same per-row update as button0_Click to every selected
                            // row.
                            item.ExpId = exp;
                            if (exp == 0)
                            {
                                item.SANK_MEK = null;
                                item.SANK_MEE = null;
                                item.SANK_EKMP = null;
                            }
                            else
                            {

                                if (e1.MEK) item.SANK_MEK = item.Sum;
                                if (e1.MEE) item.SANK_MEE = 0;
                                if (e1.EKMP) item.SANK_EKMP = 0;
                            }
                        }
                    }
                }
            
        }
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // DataContext must be a RegistryViewBase, or this cast throws InvalidCastException.
            // The same holds for the export and To/Out handlers below.
            var dv = (RegistryViewBase)dataGridControl1.DataContext;
            // ToExcel receives the selected rows together with all grid columns, in their
            // collection order.
            dv.ToExcel(dataGridControl1.SelectedItems.OfType<CaseRegistryView>(), dataGridControl1.Columns.OfType<Column>().ToList());
        }

        private void button20_Click(object sender, RoutedEventArgs e)
        {
            var dv = (RegistryViewBase)dataGridControl1.DataContext;
            dv.ToKV(dataGridControl1.SelectedItems.OfType<CaseRegistryView>());
        }

        private void ToEKMP_Click(object sender, RoutedEventArgs e)
        {
            var dv = (RegistryViewBase)dataGridControl1.DataContext;
            dv.ToEKMP(dataGridControl1.SelectedItems.OfType<CaseRegistryView>());
        }

        private void OutEKMP_Click(object sender, RoutedEventArgs e)
        {
            var dv = (RegistryViewBase)dataGridControl1.DataContext;
            dv.OutEKMP(dataGridControl1.SelectedItems.OfType<CaseRegistryView>());
        }

        private void ToMEE_Click(object sender, RoutedEventArgs e)
        {
            var dv = (RegistryViewBase)dataGridControl1.DataContext;
            dv.ToMEE(dataGridControl1.SelectedItems.OfType<CaseRegistryView>());
        }

        private void OutMEE_Click(object sender, RoutedEventArgs e)
        {
            var dv = (RegistryViewBase)dataGridControl1.DataContext;
            dv.OutMEE(dataGridControl1.SelectedItems.OfType<CaseRegistryView>());
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            using (var api = new BaseClasses.AmbWorker())
            {
                var m = (MenuItem)sender;
                // The clicked item's Tag carries the exp value. Convert.ToInt32 gives 0 for a null
                // Tag and throws for non-numeric text.
                var expId = Convert.ToInt32(m.Tag);
                var sql = "update Cases set exp=@ExpId where Id=@Id";
                foreach (var item in dataGridControl1.SelectedItems.OfType<CaseRegistryView>())
                {
                    item.ExpId = expId;
                    // Dapper reads @ExpId and @Id by name from the properties of item.Case, not
                    // from item itself. One update statement runs per selected row on the same
                    // connection.
                    api.Connection.Execute(sql, item.Case);
                }
            }
        }

        private void dataGridControl1_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Reuses the per-row dialog path for the whole selection, whichever row was
            // double-clicked.
            button0_Click(sender, e);
        }
    }

}
