/*
 * Dialog that edits a DbBase connection string through a SqlConnectionStringBuilder. The
 * constructor fills the fields from the current string. The connect button writes the fields back,
 * assigns the result to the DbBase and closes only when TestConnection returns null; otherwise it
 * shows the returned error text. Choosing Windows authentication collapses the login grid, and
 * while that grid is hidden the builder keeps its previous user and password.
 */
using Ambulance.BaseClasses;
using Dapper;
using System.Data.SqlClient;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Ambulance.UI
{
	public partial class ConnectionWindow : Window
	{
		private SqlConnectionStringBuilder builder;
		private DbBase Db;

		public ConnectionWindow(DbBase db)
		{
			Db = db;
			builder = new SqlConnectionStringBuilder(db.ConnectionString);
			InitializeComponent();
			this.DataContext = builder;
			textBox1.Text = builder.DataSource;
			textBox4.Text = builder.UserID;
			textBox5.Text = builder.Password;
			if (builder.IntegratedSecurity)
				rbWnd.IsChecked = true;
			else
				rbSql.IsChecked = true;
		}


		private void button1_Click(object sender, RoutedEventArgs e)
		{
			builder.IntegratedSecurity = rbWnd.IsChecked.Value;
			builder.DataSource = textBox1.Text;
			if (grid1.Visibility == System.Windows.Visibility.Visible)
			{
				builder.UserID = textBox4.Text;
				builder.Password = textBox5.Text;
			}
			// The DbBase keeps the new string even when the test that follows fails.
			Db.ConnectionString = builder.ConnectionString;
			var err = Db.TestConnection();
			if (err == null)
			{
				this.DialogResult = true;
				this.Close();
			}
			else
				MessageBox.Show(err, "Ошибка подключения", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		private void button2_Click(object sender, RoutedEventArgs e)
		{
			var dlg = new OpenFileDialog();
			dlg.Filter = "Microsoft Database Files (*.mdf)|*.mdf";
			if (dlg.ShowDialog() == true)
			{
				textBox3.Text = dlg.FileName;
			}
		}

		private void rbSql_Checked(object sender, RoutedEventArgs e)
		{
			if (rbSql.IsChecked == true)
				grid1.Visibility = System.Windows.Visibility.Visible;
		}

		private void rbWnd_Checked(object sender, RoutedEventArgs e)
		{
			// Only the radio button that is now checked acts, so each handler changes the grid's
			// visibility just once per switch.
			if (rbWnd.IsChecked == true)
				grid1.Visibility = System.Windows.Visibility.Collapsed;
		}
	}
}
