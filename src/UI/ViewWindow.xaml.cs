/*
 * Window with grids for MO values and diagnoses, and a doctor grid whose handlers cast the
 * window's DataContext to DoctorsView. Double-clicking a doctor row opens it for editing. Pressing
 * Delete on a selected row asks for confirmation and then calls Remove, which either deletes the
 * doctor or marks it removed.
 */
using Ambulance.BaseClasses;
using Dapper;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ambulance.UI
{
	public partial class ViewWindow : Window
	{
		/// <summary>
		/// Db is taken from App.CurrentDb when the window is created.
		/// </summary>
		AmbDb Db = App.CurrentDb;
		
		public ViewWindow()
		{
			InitializeComponent();
			dataGrid1.ItemsSource = Db.MO.Values;
			dataGrid3.ItemsSource = App.CurrentDb.Diags;
		}

		/// <summary>
		/// SelectedItem may be null when the double click misses a row; then nothing opens.
		/// </summary>
		private void dataGrid2_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			DoctorsView dv = (DoctorsView)this.DataContext;
			DoctorView doc = (DoctorView)dataGrid2.SelectedItem;
			if (doc != null)
				dv.Edit(doc);
		}

		private void dataGrid2_KeyUp(object sender, KeyEventArgs e)
		{
			// The selection is checked before the prompt, so Delete with no row selected asks
			// nothing.
			if (e.Key == Key.Delete && dataGrid2.SelectedItem != null)
			{
				var res = MessageBox.Show("Вы действительно хотите удалить этого доктора?", "Сообщение", MessageBoxButton.YesNo, MessageBoxImage.Question);
				if (res == MessageBoxResult.Yes)
				{
					DoctorsView dv = (DoctorsView)this.DataContext;
					DoctorView doc = (DoctorView)dataGrid2.SelectedItem;
					dv.Remove(doc);
				}
			}
		}
	}
}
