using System;
using System.Linq;
using System.Windows;
using Ambulance.BaseClasses;
using Ambulance.ViewModels;

namespace Ambulance.UI
{
    /// <summary>
    /// Full death control: the fatal-outcome search over all registries, with the list of the
    /// deceased as its export.
    /// </summary>
    public partial class DeathFullControl : Window
    {
        public DeathFullControl(int idRmp = 0)
        {
            InitializeComponent();
            // As in DeathControl, an insurer user cannot choose another insurer.
            if (ProgramContext.Current.Company.OrgType == OrgTypes.SMO)
            {
                cmbSMO.IsEnabled = false;
                Xsmo.IsEnabled = false;
                LabelSMO.Content = ProgramContext.Current.Company.ShortName;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            SearchAllRegistryViewModel viewModel = (SearchAllRegistryViewModel)DataContext;
            if (ProgramContext.Current.Company.OrgType == OrgTypes.SMO)
                viewModel.SMOCode = ProgramContext.Current.Company.Code;
            viewModel.ApplyDC();
        }

        /// <summary>
        /// An empty date is passed as today, which ToExcelV takes as "no bound chosen".
        /// </summary>
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            SearchAllRegistryViewModel viewModel = (SearchAllRegistryViewModel)DataContext;
            viewModel.ToExcelV(dataGridControl1.Items.OfType<CaseRegistryView>(), viewModel.DateFrom ?? DateTime.Now.Date, viewModel.DateTo ?? DateTime.Now.Date);
        }

        private void button20_Click(object sender, RoutedEventArgs e)
        {
            SearchAllRegistryViewModel viewModel = (SearchAllRegistryViewModel)DataContext;
            viewModel.ToKV(dataGridControl1.SelectedItems.OfType<CaseRegistryView>());
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            SearchAllRegistryViewModel viewModel = (SearchAllRegistryViewModel)DataContext;
            viewModel.MOCompany = null;
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            SearchAllRegistryViewModel viewModel = (SearchAllRegistryViewModel)DataContext;
            viewModel.SMOCode = null;
        }

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            SearchAllRegistryViewModel viewModel = (SearchAllRegistryViewModel)DataContext;
            viewModel.CallResultId = null;
        }

        /// <summary>
        /// Opens one expertise window per selected case, for the last day of the case's start month.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            foreach (CaseRegistryView item in dataGridControl1.SelectedItems.OfType<CaseRegistryView>())
            {
                DateTime d1 = new DateTime(item.StartDate.Year, item.StartDate.Month, DateTime.DaysInMonth(item.StartDate.Year, item.StartDate.Month));
                Exp exp = new Exp(Convert.ToInt32(item.Case.ReportId), d1, item.Case.MOCode, item.Case.Id, item.Sum, item.LastName + " " + item.FirstName + " " + item.SecondName, item.SMOCode);
                exp.ShowDialog();
            }
        }
    }
}
