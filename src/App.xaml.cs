/*
 * Starts the WPF application: it fixes the culture to ru-RU, loads config.xml for the database
 * connection string, and publishes month and year lists as resources. InitFunc runs as the DoWork
 * handler of the progress window's background worker: it tests the connection, then updates and
 * loads the database. InitCompleted then either opens a main window chosen by the company's
 * organisation type, or asks for a new connection, saves it and reruns the worker. Declining a
 * dialog or closing the main window shuts the app down.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using Ambulance.BaseClasses;
using Ambulance.UI;
using System.ComponentModel;
using System.Globalization;

namespace Ambulance
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
    public partial class App : Application
    {
        public const Int32 AppVersion = 40;
        public const Int32 PriemVersion = 3;
        
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("ru-RU");
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("ru-RU");
            // Makes WPF elements format dates and numbers with the same ru-RU culture set on the
            // thread above.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
            
            // Must run before CSTR is read. The same config later supplies MCOD and actsconstr.
            config.Open("config.xml");
            AmbDb.Current.ConnectionString = config["CSTR"];

            // Maps month numbers 1 to 12 to localized names. For example, i = 0 yields key 1 with
            // MonthNames[0].
            var cmbMonths = Enumerable.Range(0,12).Select( (i) => new KeyValuePair<int,string>(i+1, DateTimeFormatInfo.CurrentInfo.MonthNames[i]) ).ToDictionary( (kvp) => kvp.Key, (kvp) => kvp.Value );
            Resources.Add("Months",cmbMonths);
            
            // Covers 2013 through the current year inclusive. In 2025 the count is 2025 - 2012 =
            // 13, giving 2013 to 2025.
            var cmbYears = Enumerable.Range(2013, DateTime.Now.Year-2012).ToList();
            Resources.Add("Years", cmbYears);

            prW = new ProgressWindow();
            prW.Worker.DoWork +=new DoWorkEventHandler(InitFunc);
            prW.Worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(InitCompleted);
            prW.Show();
        }

        ProgressWindow prW;

        /// <summary>
        /// Typed shortcut so callers get App without casting Application.Current.
        /// </summary>
        public static App Current { get { return (App)Application.Current; } }
        public static AmbDb CurrentDb { get { return AmbDb.Current; } }

        void InitFunc(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            
            worker.ReportProgress(1,"Проверка соединения ... ");
            // A null result is the success case. Anything else cancels the work, so InitCompleted
            // shows the connection dialog instead.
            if (AmbDb.Current.TestConnection() == null)
            {
                worker.ReportProgress(50, "Загрузка данных ...");
                AmbDb.Current.UpdateDb("dbupdate.xml");
                AmbDb.Current.LoadData();
                worker.ReportProgress(99, "Создание главного окна ...");
            }
            else
            {
                // Setting Cancel here makes RunWorkerCompleted report Cancelled = true.
                e.Cancel = true;
            }
        }

        void InitCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                MessageBox.Show(e.Error.Message);
                Shutdown();
            }
            else
            {
                BackgroundWorker worker = (BackgroundWorker)sender;
                
                if (!e.Cancelled)
                {
                    try
                    {
                        // Any exception opens the Settings dialog. Declining it shuts down, and
                        // accepting goes on to the window choice.
                        ProgramContext.Init(config["MCOD"]);
                    }
                    catch (Exception)
                    {
                        var sw = new Settings();
                        if (sw.ShowDialog() != true) { Shutdown(); return; }
                    }

                    Window mw = null;
                    var d = DateTime.Now;
                    switch (ProgramContext.Current.Company.OrgType)
                    {
                        case OrgTypes.MO:
                            mw = new MainWindow();
                            mw.DataContext = new MainWindowMOView(d.Month, d.Year);
                            break;
                        case OrgTypes.SMO:
                            mw = new MainWindowSMO();
                            // SMO and TFOMS open on the previous month. For example, January 2024
                            // becomes December 2023 through AddMonths.
                            d = d.AddMonths(-1);
                            mw.DataContext = new MainWindowSMOView(d.Month, d.Year);
                            sank.Current.ConnectionString = config["actsconstr"];
                            break;
                        case OrgTypes.TFOMS:
                            mw = new MainWindowTFOMS();
                            d = d.AddMonths(-1);
                            mw.DataContext = new MainWindowTFOMSView(d.Month, d.Year);
                            sank.Current.ConnectionString = config["actsconstr"];
                            break;
                    }
                    
                    prW.Close();
                    // Blocks until the main window closes, after which the application shuts down.
                    mw.ShowDialog();
                    Shutdown();
                }
                else
                {
                    if (new ConnectionWindow(AmbDb.Current).ShowDialog() == true)
                    {
                        // Retries the whole load with the connection string accepted in the
                        // dialog. That string is also written to config.xml for later starts.
                        worker.RunWorkerAsync();
                        config["CSTR"] = AmbDb.Current.ConnectionString;
                        config.Save();
                    }
                    else
                    {
                        Shutdown();
                    }
                }
            }
        }

        /// <summary>
        /// The field initializer runs before OnStartup, so config exists when Open is called.
        /// </summary>
        public ConfigFile config = new ConfigFile();
    }
}
