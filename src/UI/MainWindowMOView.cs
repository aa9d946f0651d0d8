/*
 * Loads the company's reports for one month and year and exports them as zip archives. Refresh
 * reads the Reports rows for that period and company code, keeps those with a non-zero Count
 * sorted by payer, wraps each in a ReportView and rebuilds LPUView from that list. Ident exports
 * the single report that has no payer for identification, then freezes its cases. Registry runs
 * only when no such report remains and every report has a number. It then writes one archive per
 * report into a folder chosen by payer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Ambulance.BaseClasses;
using Ambulance.BaseClasses.Interop;

using System.Xml.Linq;
using Dapper;

namespace Ambulance.UI
{
    class MainWindowMOView : MainWindowViewBase
    {
        /// <summary>
        /// Raw rows from the last Refresh; _reportViews is built from this list and replaced on
        /// every Refresh.
        /// </summary>
        private List<Report> _reports;
        private List<ReportView> _reportViews;
        private LPUViewModelMO _lpuView;

        public LPUViewModelMO LPUView
        {
            get { return _lpuView; }
        }

        public IEnumerable<ReportView> Records
        {
            get
            {
                return _reportViews;
            }
        }

        /// <summary>
        /// Each get returns a new DelegateCommand bound to the matching method, so no command
        /// instance is shared.
        /// </summary>
        public ICommand IdentCommand
        {
            get { return new DelegateCommand(Ident); }
        }
        
        public ICommand RegistryCommand
        {
            get { return new DelegateCommand(Registry); }
        }

        public ICommand NewCaseCommand
        {
            get { return new DelegateCommand(NewCase); }
        }

        public MainWindowMOView(int month, int year)
            : base(month, year)
        {
        }

        public override void Refresh()
        {
            using (var wrk = new DbWorker(AmbDb.Current))
            {
                // The subquery counts only cases with IsRemoved=0 for each report and returns that
                // count as csCount.
                _reports = wrk.Connection.Query<Report>("select Id,Month,Payer,Year,Number,MOCode,Sum,State,InteropCount,(select count(1) from Cases where IsRemoved=0 and ReportId=Reports.Id) as csCount from Reports where Month=@Month and Year=@Year and MOCode=@MOCode", new { Month, Year, MOCode = ProgramContext.Current.Company.Code }).ToList();
                // Reports with Count 0 are dropped, so Ident and Registry never see empty reports.
                _reportViews = _reports.OrderBy(r => r.Payer).Where(r => r.Count > 0).Select(r =>
                {
                    var t = new ReportView(r);
                    // Any ReportView update reloads everything, which replaces this list and
                    // LPUView with new objects.
                    t.ReportUpdated += o => Refresh();
                    return t;
                    })
                    .ToList();

                _lpuView = new LPUViewModelMO(this, (MO)ProgramContext.Current.Company, _reportViews);
            }
            // Only LPUView is announced, so bindings to Records do not refresh from this
            // notification.
            OnPropertyChanged("LPUView");
        }

        public void NewCase(object parameter)
        {
            // A case cannot be created without at least one doctor in the database.
            if (App.CurrentDb.Doctors.Count == 0)
            {
                MessageBox.Show("Не введено ни одного доктора!");
                return;
            }

            var w = new CaseEditing { DataContext = new CaseViewModel() };
            w.ShowDialog();
            // Reloads after the dialog closes whatever its result, so saved cases show up in the
            // counts.
            Refresh();
        }

        public void Ident(object parameter)
        {
            // The report without a payer is the one whose cases are not yet identified; when none
            // exists the method does nothing.
            var rv = _reportViews.SingleOrDefault(r => r.Payer == null);
            if (rv != null)
            {
                var order = new Order79Writer(Year, Month, ProgramContext.Current.Company, TFOMS.Current, 0);

                // The path is relative, so the folder is created under the process's current
                // directory.
                const String base_dir = "Выгрузка - идентификация";
                if (!Directory.Exists(base_dir))
                    Directory.CreateDirectory(base_dir);

                using (var wrk = new AmbWorker())
                {
                    List<Case> cases = wrk.Cases.Include<PersonalData>().Include<Doctor>().Where("ReportId=@id", new { id = rv.Report.id }).ToList();
                    order.AddCases(cases);
                }
                order.Write(File.Create(base_dir + "\\" + order.Info.GetMainFileName() + ".zip"));

                using (var wrk = new AmbWorker())
                {
                    var query = Order79Info.CountWrittenSql;
                    // Records one more written archive for this target, month and year through
                    // Order79Info.CountWrittenSql.
                    wrk.Connection.Execute(query, new { agent = order.Info.Target.Code, order.Info.Month, order.Info.Year });

                    // Cases are frozen only after the archive has been written and counted.
                    query = "update Cases set IsFrozen=1 where ReportId=@id";
                    wrk.Connection.Execute(query, new { id = rv.Report.id });
                }

                MessageBox.Show("Выгрузка завершена.");
            }
        }

        public void Registry(object parameter)
        {
            // Identification must come first: a report with no payer has no target, so it cannot
            // go into a registry.
            if (_reportViews.Exists(r => r.Payer == null))
            {
                MessageBox.Show("За этот отчетный период у вас есть записи, которые ни разу не выгружались на идентифицацию. Отправьте их на идентификацию или удалите.",
                    "Выгрузка реестров", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_reportViews.Exists(r => String.IsNullOrEmpty(r.Number)))
            {
                MessageBox.Show("Не заполнены номера счетов",
                    "Выгрузка реестров", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Built once and added to every archive; the declaration gives the XML a windows-1251
            // encoding.
            var doctors_dump = new XDocument(new XDeclaration("1.0", "windows-1251", "yes"), new XElement("root"));
            // Called once for the period, before any report's cases are loaded.
            AmbDb.Current.CalcTarif(Year, Month);
            foreach (var d in AmbDb.Current.Doctors.Values)
                doctors_dump.Root.Add(new XElement("doctor",
                    new XAttribute("Code", d.Code),
                    new XAttribute("Spec", d.Spec),
                    new XAttribute("FullName", d.FullName)));

            foreach (var view in _reportViews)
            {
                var order = new Order79Writer(Year, Month, ProgramContext.Current.Company, view.Payer, 0);
                
                String base_dir = "Выгрузка - реестры";
                // Payers 0 and 45 get fixed subfolders. Any other payer uses its ShortName with
                // double quotes replaced by spaces, so a name "A" becomes the folder  A .
                switch (view.Report.Payer)
                {
                    case 0:
                        base_dir += "\\ТФ ОМС неидент";
                        break;
                    case 45:
                        base_dir += "\\ТФ ОМС иног";
                        break;
                    default:
                        base_dir += "\\" + view.Payer.ShortName.Replace('"', ' ');
                        break;
                }

                if (!Directory.Exists(base_dir))
                    Directory.CreateDirectory(base_dir);

                using (var wrk = new AmbWorker())
                {
                    List<Case> cases = wrk.Cases.Include<PersonalData>().Include<Doctor>().Where("ReportId=@id", new { id = view.Report.id }).ToList();
                    order.AddCases(cases);
                }
                // The archive comment holds the report's case count, for example "12".
                order.SetComment((view.Count).ToString());
                order.SetNumber(view.Number);
                order.AddEntry("реестр.xls", view.GenerateUselessExcelRegistrySMO(ProgramContext.Current.Company.Code), Order79Writer.ExcelDocumentSerializer);
                order.AddEntry("doctors.xml", doctors_dump, Order79Writer.XDocumentSerializer);

                // The invoice sheet is added only for payer codes 45001 and 45002.
                if (view.Payer.Code == 45001 || view.Payer.Code == 45002)
                    order.AddEntry("счет.xls", view.schet(), Order79Writer.ExcelDocumentSerializer);

                order.Write(File.Create(base_dir + "\\" + order.Info.GetMainFileName() + ".zip"));

                using (var wrk = new AmbWorker())
                {
                    // Each written archive increments the counter for its own target.
                    wrk.Connection.Execute(Order79Info.CountWrittenSql, new { agent = order.Info.Target.Code, order.Info.Month, order.Info.Year });
                }
            }

            MessageBox.Show("Выгрузка завершена.");
        }
    }
}
