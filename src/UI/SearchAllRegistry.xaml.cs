/*
 * Search window over all registries: the constructor preloads AmbDb data, the apply button runs
 * the search on the window's SearchAllRegistryViewModel, export buttons pass the grid's selection
 * to its RegistryViewBase, and four buttons each clear one filter by setting it to null.
 */
using Ambulance.BaseClasses;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.DataGrid;
using Ambulance.ViewModels;

namespace Ambulance.UI
{
    /// <summary>
    /// Логика взаимодействия для SearchAllRegistry.xaml
    /// </summary>
    public partial class SearchAllRegistry : Window
    {
        public SearchAllRegistry()
        {
            InitializeComponent();
            // Loading runs before the window is shown, with today's date and 0 as arguments.
            AmbDb.Current.LoadData(DateTime.Now.Date, 0);

        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var registry = (SearchAllRegistryViewModel)DataContext;
            registry.Apply();
        }
        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // This cast reads the grid's DataContext while the filter handlers read the window's,
            // so both must hold these types or the cast throws.
            var view = (RegistryViewBase)dataGridControl1.DataContext;
            view.ToExcel(dataGridControl1.SelectedItems.OfType<CaseRegistryView>(), dataGridControl1.Columns.OfType<Column>().ToList());
        }

        private void button20_Click(object sender, RoutedEventArgs e)
        {
            var view = (RegistryViewBase)dataGridControl1.DataContext;
            view.ToKV(dataGridControl1.SelectedItems.OfType<CaseRegistryView>());
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            var registry = (SearchAllRegistryViewModel)DataContext;
            registry.MOCompany = null;
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            var registry = (SearchAllRegistryViewModel)DataContext;
            registry.SMOCode = null;
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            var registry = (SearchAllRegistryViewModel)DataContext;
            registry.TmResultId = null;
        }

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            var registry = (SearchAllRegistryViewModel)DataContext;
            registry.CallResultId = null;
        }
    }
}
