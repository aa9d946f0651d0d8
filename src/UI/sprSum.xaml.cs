/*
 * Code-behind for a registry search window. Its filter buttons act on the window's
 * SearchAllRegistryViewModel. Its export buttons act on the RegistryViewBase bound to the grid,
 * passing the grid's columns and either its selected or all CaseRegistryView rows.
 */
using System;
using Ambulance.BaseClasses;
using Ambulance.ViewModels;
using Microsoft.Win32;
using System.Linq;
using System.Windows;
using Xceed.Wpf.DataGrid.Views;
using System.Windows.Controls;
using Xceed.Wpf.DataGrid;

namespace Ambulance.UI
{
    public partial class SprSum : Window
    {
        public SprSum()
        {
            InitializeComponent();
            // Reference data for today is loaded once when the window is built, before any search
            // runs.
            AmbDb.Current.LoadData(DateTime.Now.Date, 0);
            
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var regvm = (SearchAllRegistryViewModel)DataContext;
            regvm.Apply();
        }
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            SearchAllRegistryViewModel regvm = (SearchAllRegistryViewModel)DataContext;
            // This button and the next only clear MOCompany or SMOCode on the model; nothing is
            // searched until Apply.
            regvm.MOCompany = null;
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            SearchAllRegistryViewModel regvm = (SearchAllRegistryViewModel)DataContext;
            regvm.SMOCode = null;
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            RegistryViewBase regvm = (RegistryViewBase)dataGridControl1.DataContext;
            // OfType keeps only CaseRegistryView rows and skips other selected items; the columns
            // are passed so the export follows the grid's column list.
            regvm.ToExcel(dataGridControl1.SelectedItems.OfType<CaseRegistryView>(), dataGridControl1.Columns.OfType<Column>().ToList());
        }

        private void button20_Click(object sender, RoutedEventArgs e)
        {
            RegistryViewBase regvm = (RegistryViewBase)dataGridControl1.DataContext;
            regvm.ToKV(dataGridControl1.SelectedItems.OfType<CaseRegistryView>());
        }

        private void button200_Click(object sender, RoutedEventArgs e)
        {
            RegistryViewBase regvm = (RegistryViewBase)dataGridControl1.DataContext;
            // An unset date picker yields DateTime.MinValue, since Convert.ToDateTime returns it
            // for a null SelectedDate. This handler sends the selected rows, and the next one
            // sends all grid items.
            regvm.ToSprSum(dataGridControl1.SelectedItems.OfType<CaseRegistryView>(), dataGridControl1.Columns.OfType<Column>().ToList(), Convert.ToDateTime( ds.SelectedDate ), Convert.ToDateTime(de.SelectedDate));
        }

        private void button201_Click(object sender, RoutedEventArgs e)
        {
            RegistryViewBase regvm = (RegistryViewBase)dataGridControl1.DataContext;
            regvm.ToSprSum(dataGridControl1.Items.OfType<CaseRegistryView>(), dataGridControl1.Columns.OfType<Column>().ToList(), Convert.ToDateTime(ds.SelectedDate), Convert.ToDateTime(de.SelectedDate));
        }
    }
}
