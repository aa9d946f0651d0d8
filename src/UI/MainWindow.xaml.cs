/*
 * Handles the main window's menu commands, and each command is mostly self-contained. Polis data
 * is bulk-copied from a DBF file into the polis table inside one transaction, with the progress
 * bar driven by copy events. Identification responses and MEK reports are read from ZIP archives,
 * which are first checked against the current company. They are then passed to stored procedures
 * or the reader. Database backup and restore run only when the server is local. Most database work
 * opens its own DbWorker and disposes it afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows;
using Ambulance.BaseClasses;
using Microsoft.Win32;
using System.Windows.Controls;
using SocialExplorer.IO.FastDBF;
using Dapper;
using System.Data.SqlClient;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using Ambulance.BaseClasses.Interop;

namespace Ambulance.UI
{
	public partial class MainWindow : Window
	{

		/// <summary>
		/// Matches the signature of DependencyObject.SetValue, so progressBar1.SetValue can be
		/// passed to Dispatcher.Invoke.
		/// </summary>
		delegate void UpdateProgressBarDelegate(DependencyProperty dp, Object value);

		public MainWindow()
		{
			InitializeComponent();
		}

		private void ChangeDbClick()
		{
		}

		private void DictClick(object sender, RoutedEventArgs e)
		{
			var v = new ViewWindow()
			{
				DataContext = new DoctorsView(),
			};
			v.ShowDialog();
		}

		private void OptionsClick(object sender, RoutedEventArgs e)
		{
			var v = new Settings();
			if (v.ShowDialog() == true)
			{
				// A true result from the settings dialog ends the application.
				App.Current.Shutdown();
			}
		}

		private void LoadXml(object sender, RoutedEventArgs e)
		{
			var d = new OpenFileDialog();
			d.Filter = "XML Files (*.xml)|*.xml";
			if (d.ShowDialog() == true)
			{
				App.CurrentDb.UpdateSMO(d.FileName);
			}
		}

		private void LoadPolis(object sender, RoutedEventArgs e)
		{
			var d = new OpenFileDialog();
			d.Filter = "DBF Files (polis.dbf)|*.dbf";
			PolisReader rdr = null;
			// The reader is opened while the dialog is still up. If PolisReader throws, Cancel
			// keeps the dialog open, so after OK rdr is a working reader.
			d.FileOk += (o ,ce) => {
				try
				{
					rdr = new PolisReader(((OpenFileDialog)o).FileName);
					ce.Cancel = false;
				}
				catch (Exception)
				{
					ce.Cancel = true;
				}
			};
			if (d.ShowDialog() == true)
			{
                using (var worker = new DbWorker(App.CurrentDb))
                {
					// Emptying and refilling run in one transaction; disposing it uncommitted rolls
					// both back.
					using (var tran = ((SqlConnection)worker.Connection).BeginTransaction())
					using (var copy = new SqlBulkCopy((SqlConnection)worker.Connection, SqlBulkCopyOptions.Default, tran))
					{
						double value = 0;
						UpdateProgressBarDelegate updProgress = progressBar1.SetValue;
						// Each notification adds one to value and sets it as the progress bar's
						// value through the dispatcher at Background priority.
						copy.SqlRowsCopied += (o , r) => Dispatcher.Invoke(updProgress, DispatcherPriority.Background, new Object[] { RangeBase.ValueProperty, ++value });
						// These map the first seven reader columns by ordinal onto the first seven
						// columns of polis.
						copy.ColumnMappings.Add(0, 0);//SN
						copy.ColumnMappings.Add(1, 1);//FAMILY
						copy.ColumnMappings.Add(2, 2);//NAME
						copy.ColumnMappings.Add(3, 3);//FATHER
						copy.ColumnMappings.Add(4, 4);    //SEX
						copy.ColumnMappings.Add(5, 5);//BIRTHDAY
						copy.ColumnMappings.Add(6, 6);//ADRES
						copy.DestinationTableName = "polis";
						copy.BatchSize = 12000;
						// The window is disabled while copying and is re-enabled after both
						// success and a shown error.
						this.IsEnabled = false;
						progressBar1.Visibility = Visibility.Visible;
						progressBar1.Value = 0;
						progressBar1.Maximum = 100;
						// This gives about 100 notifications to match Maximum 100. For example,
						// 250000 records fire every 2500 rows. With fewer than 100 records the
						// value is 0, and SqlBulkCopy sends no notifications.
						copy.NotifyAfter = rdr.RecordsCount / 100;
						try
						{
							// The table is emptied before the copy; a failed copy leaves the old polis
							// rows in place.
							worker.Connection.Execute("truncate table polis", transaction: tran);
							copy.WriteToServer(rdr);
							tran.Commit();
						}
						catch (Exception ex)
						{
							MessageBox.Show(ex.Message);
						}
						progressBar1.Visibility = Visibility.Hidden;
						this.IsEnabled = true;
					}
                }
			}
		}

		private void Onload(object sender, RoutedEventArgs e)
		{
			var d = new OpenFileDialog();
			d.Filter = "ZIP Files (*.zip)|*.zip";

			if (d.ShowDialog() == true)
			{
				var rdr = new Order79Reader(d.FileName,false);
				var info = rdr.Info;
				// A file addressed to another company is refused before any database work.
				if (!info.Target.Equals(ProgramContext.Current.Company))
				{
					MessageBox.Show("Этот файл предназначен для другой организации");
					return;
				}
                using(var worker = new DbWorker(App.CurrentDb))
                {
                    try
                    {
                        var cmd = (SqlCommand)worker.CreateCommand();
                        cmd.CommandText = "LoadIdentResponse";
                        cmd.CommandType = CommandType.StoredProcedure;
                        // The two XML documents read from the archive are the procedure's h and l
                        // parameters.
                        cmd.Parameters.Add("h", SqlDbType.Xml).Value = new System.Data.SqlTypes.SqlXml(rdr.HFile());
                        cmd.Parameters.Add("l", SqlDbType.Xml).Value = new System.Data.SqlTypes.SqlXml(rdr.PFile());
                        cmd.ExecuteNonQuery();
                    }
                    catch(Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                }
                MessageBox.Show("Ответ загружен");
            }
			// The view model is refreshed even when the file dialog was cancelled; the DataContext
			// must be a MainWindowMOView.
			var vm = (MainWindowMOView)this.DataContext;
			vm.Refresh();
		}

		private void ExportDbClick(object sender, RoutedEventArgs e)
		{
			// BACKUP and RESTORE read and write the path on the server's file system, so the
			// chosen file is only meaningful when client and server share a machine.
			if(!AmbDb.Current.IsLocal())
			{
				MessageBox.Show("Для работы этой функции программа и сервер должны находиться на одной машине");
				return;
			}
			var d = new SaveFileDialog();
			d.Filter = "Database Backup (*.bak)|*.bak";
			if (d.ShowDialog() == true)
			{
				using (var q = new DbWorker(AmbDb.Current))
				{
					// WITH FORMAT overwrites any existing backup media in the target file.
					q.Connection.Execute("backup database @db to disk=@path with format", new { db = q.Connection.Database, path = d.FileName });
				}
				MessageBox.Show("Выгрузка завершена");
			}
		}

		private void ImportDbClick(object sender, RoutedEventArgs e)
		{
			if (!AmbDb.Current.IsLocal())
			{
				MessageBox.Show("Для работы этой функции программа и сервер должны находиться на одной машине");
				return;
			}
			var d = new OpenFileDialog();
			d.Filter = "Database Backup (*.bak)|*.bak";
			if (d.ShowDialog() == true)
			{
				using (var q = new DbWorker(AmbDb.Current))
				{
					var dbname = q.Connection.Database;
					// A database cannot be restored while this connection is using it, so the
					// connection switches to master first.
					q.Connection.ChangeDatabase("master");
					q.Connection.Execute("restore database @db from disk=@path", new { db = dbname, path = d.FileName });
				}
				MessageBox.Show("База данн завершена");
			}
		}

		private void MenuItem_ClickMEK(object sender, RoutedEventArgs e)
		{
			var d = new OpenFileDialog();
			d.Filter = "ZIP Files (*.zip)|*.zip";

			if (d.ShowDialog() == true)
			{
				try
				{
					var rdr = new Order79Reader(d.FileName, false);
					var info = rdr.Info;
					if (!info.Target.Equals(ProgramContext.Current.Company))
					{
						MessageBox.Show("Этот файл предназначен для другой организации");
						return;
					}
					var report = rdr.ReadReports();
					using (var worker = new DbWorker(AmbDb.Current))
					{
						var cmd = worker.CreateCommand();
						// ExecuteScalar returns null when no report matches, and Convert.ToInt32
						// turns that into 0.
						cmd.CommandText = string.Format("select id from Reports where MONTH={0} and YEAR={1} and MOCode={2} and Payer={3}", report.Month, report.Year, report.MOCode, report.Payer);
						var id = Convert.ToInt32(cmd.ExecuteScalar());

						string day = "";
						// This picks the last day of the report month; February gives 29 in a leap
						// year and 28 otherwise.
						if (report.Month == 1 || report.Month == 3 || report.Month == 5 || report.Month == 7 || report.Month == 8 || report.Month == 10 || report.Month == 12)
							day = "31";
						if (report.Month == 4 || report.Month == 6 || report.Month == 9 || report.Month == 11)
							day = "30";
						if (report.Month == 2)
						{
							if (DateTime.IsLeapYear(report.Year)) day = "29";
							else day = "28";
						}
						// A month outside 1..12 leaves day empty, so the parse fails and the error
						// is shown by the catch below.
						var dt = Convert.ToDateTime(report.Year + "-" + report.Month + "-" + day);
						var cmd2 = (SqlCommand)worker.CreateCommand();
						cmd2.CommandText = "sp_del_sank";
						cmd2.CommandType = CommandType.StoredProcedure;
						// The procedure gets usl_ok 4, the report id and the month's last day, and
						// returns is_done as output.
						cmd2.Parameters.Add("@is_done", SqlDbType.Bit).Direction = ParameterDirection.Output;
						cmd2.Parameters.Add("@usl_ok", SqlDbType.Int).Value = 4;
						cmd2.Parameters.Add("@id_report", SqlDbType.Int).Value = id;
						cmd2.Parameters.Add("@date_report", SqlDbType.DateTime).Value = dt;
						cmd2.ExecuteNonQuery();
						var res = Convert.ToBoolean(cmd2.Parameters["@is_done"].Value);

						rdr.ReadDoctors(report.MOCode, id);
	
						MessageBox.Show("Отчет загружен");
						// Here the DataContext is cast to MainWindowViewBase.
						var vm = (MainWindowViewBase)this.DataContext;
						vm.Refresh();
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
		}
	}
}
