/*
 * View models for one MO's row of the monthly report screen. Each holds the main window view,
 * which supplies Month and Year, plus the MO and its ReportView list, and its commands call
 * AmbDb.Current. The registry exports load reference data and build one doctors XML shared by all
 * their archives. They then write one zip per report view through Order79Writer into a folder
 * under the working directory. LPUViewModelTFOMS adds totals and a processing state kept in both
 * the Reports table and the in-memory reports.
 */
using System.Windows.Input;
using System.Windows;
using Ambulance.BaseClasses;
using Dapper;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using Ambulance.BaseClasses.Interop;
using System.Xml.Linq;

namespace Ambulance.UI
{
    /// <summary>
    /// Keeps the constructor values unchanged for subclasses, which must supply the Filter that
    /// OpenRegistry uses.
    /// </summary>
    abstract class LPUViewModelBase : ReportViewBase
    {
        protected IEnumerable<ReportView> ReportViewsInternal { get { return _reportViews; } }
        protected MainWindowViewBase MainWindowView { get { return _mwv; } }

        private MainWindowViewBase _mwv;
        private MO _lpu;
        private IEnumerable<ReportView> _reportViews;

        public MO MO { get { return _lpu; } }

        /// <summary>
        /// Each getter wraps the method in a new ParameterlessCommand, so bindings get a fresh
        /// command object on every read.
        /// </summary>
        public ICommand LoadNormCommand { get { return new ParameterlessCommand(LoadNorm); } }
        public ICommand LoadSanctionsCommand { get { return new ParameterlessCommand(LoadSanctions); } }
        public ICommand MakeOrder146Command { get { return new ParameterlessCommand(MakeOrder146); } }
        public ICommand MakeForm14MOCommand { get { return new ParameterlessCommand(MakeForm14MO); } }
        public ICommand MakeForm14Command { get { return new ParameterlessCommand(MakeForm14); } }
        public ICommand aktMEKzipCommand { get { return new ParameterlessCommand(aktMEKzip); } }
        public ICommand OpenReportFolderCommand { get { return new ParameterlessCommand(OpenReportFolder); } }
        public ICommand RegistryTFCommand { get { return new ParameterlessCommand(RegistryTF); } }

        public LPUViewModelBase(MainWindowViewBase mwv, MO lpu, IEnumerable<ReportView> reportViews)
        {
            _mwv = mwv;
            _lpu = lpu;

            _reportViews = reportViews;
        }
        public void OpenReportFolder()
        {
            // Explorer opens a path built from Year, the Month as two digits and the MO's
            // rep_path; month 3 becomes 03, so the month folder reads 03_ followed by the year.
            Process.Start("explorer.exe", @"\\fileserver.example\Data\mo\ОтчетЛПУ\" + _mwv.Year + "\\" + _mwv.Month.ToString("00") + "_" + _mwv.Year + @"\" + _lpu.rep_path + @"\Скорая\");
        }
        public void LoadNorm()
        {
            AmbDb.Current.LoadNorm(_mwv.Year, _mwv.Month, _lpu.Code);
        }
        public void LoadSanctions()
        {
            AmbDb.Current.LoadSanctions();
        }
        public void MakeOrder146()
        {
            AmbDb.Current.MakeOrder146TF(_mwv.Month, _mwv.Year, _lpu.Code);
        }
        public void aktMEK()
        {
            AmbDb.Current.aktMEK(_mwv.Month, _mwv.Year, _lpu.Code);
        }
        /// <summary>
        /// Writes акт.xls of the month into this organisation's folder of the registry export.
        /// </summary>
        public void aktMEKzip()
        {
            // Double quotes are not allowed in Windows paths, so they become spaces: Clinic
            // "North" gives the folder Clinic  North. The folder is relative, so its location
            // depends on the working directory.
            string path = @"Выгрузка - реестры\" + _lpu.ShortName.Replace('\"', ' ');
            if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }
            AmbDb.Current.aktMEKzip(path, _mwv.Year, _mwv.Month, _lpu);
            MessageBox.Show("Выгрузка завершена.");
        }
        public void MakeForm14()
        {
            AmbDb.Current.MakeForm14(_mwv.Month, _mwv.Year, _lpu);
        }
        

    
        public void MakeForm14MO()
        {
            // The range dialog starts with both ends at the current month, and AmbDb is called
            // only when OpenWindow returns true.
            SelectMonthRangeView d = new SelectMonthRangeView(_mwv.Month, _mwv.Year, _mwv.Month, _mwv.Year);
            if (d.OpenWindow())
            {
                AmbDb.Current.MakeForm14MO(d.SelectedMonthLow, d.SelectedYearLow, d.SelectedMonthHigh, d.SelectedYearHigh, _lpu.Code);
            }
        }

        /// <summary>
        /// Writes one archive per report view of this MO, whatever the payer, and bumps the written
        /// counter after each.
        /// </summary>
        public void RegistrySMO()
        {
            int month = _mwv.Month;
            int year = _mwv.Year;
            int mocode = _lpu.Code;
  
             // Reference data, including Doctors, is loaded for today before the doctor list is
             // read.
             AmbDb.Current.LoadData(DateTime.Now.Date, 1);
             XDocument document = new XDocument(new XDeclaration("1.0", "windows-1251", "yes"), new XElement("root"));
             // The XML with Code, Spec and FullName of this MO code's doctors is built once and
             // added to every archive in the loop.
             foreach (Doctor doc in AmbDb.Current.Doctors.Values.Where(r => r.MOCode == mocode))
             {
                 document.Root.Add(new XElement("doctor",
                     new XAttribute("Code", doc.Code),
                     new XAttribute("Spec", doc.Spec),
                     new XAttribute("FullName", doc.FullName)
                 ));
             }
             IEnumerable<ReportView> moReportViews = _reportViews.Where(r => r.Report.MOCode == mocode);
             // Each archive comment carries the count summed over all of this MO's views: views
             // with Count 10, 5 and 7 put 22 into all three archives.
             int totalamount = moReportViews.Sum(r => r.Count);

             foreach (ReportView view in _reportViews.Where(r => r.Report.MOCode == mocode))
             {
                 Order79Writer w = new Order79Writer(year, month, AmbDb.Current.MO[view.Report.MOCode], view.Payer, 0);

                 // Report payers 0 and 45 go to fixed subfolders; any other payer goes to a
                 // subfolder named after the MO's ShortName, with quotes turned into spaces.
                 string path = @"Выгрузка - реестры" + (view.Report.Payer == 0 ? @"\ТФ ОМС неидент" : view.Report.Payer == 45 ? @"\ТФ ОМС иног" : @"\" + AmbDb.Current.MO[view.Report.MOCode].ShortName.Replace('\"', ' '));
                 if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }

                 List<Case> cases;
                 using (var p = new AmbWorker())
                 {
                     // The report's cases, with PersonalData and Doctor, reach the writer while
                     // the worker is still open.
                     cases = p.Cases.Include<PersonalData>().Include<Doctor>().Where("ReportId=" + view.Report.id, null).ToList();
                     w.AddCases(cases);
                 }
                 w.SetComment(totalamount.ToString());
                 w.SetNumber(view.Number);
                 // Entry names are fixed, so every archive uses the same file names. The schet
                 // sheet is added only for payer codes 45001 and 45002.
                 w.AddEntry("реестр.xls", view.GenerateUselessExcelRegistrySMO(mocode), Order79Writer.ExcelDocumentSerializer);
                 w.AddEntry("doctors.xml", document, Order79Writer.XDocumentSerializer);
                 if (view.Payer.Code == 45001 || view.Payer.Code == 45002)
                     w.AddEntry("счет.xls", view.schet(), Order79Writer.ExcelDocumentSerializer);    
                 w.Write(System.IO.File.Create(path + "\\" + w.Info.GetMainFileName() + ".zip"));
                 
                 using (var p = new AmbWorker())
                 {
                     // The per-agent counter for the month is increased, or started at 1, only after
                     // the archive is written, so a failure during writing leaves the number
                     // unchanged for a retry.
                     p.Connection.Execute(Order79Info.CountWrittenSql, new { agent = w.Info.Target.Code, Month = w.Info.Month, Year = w.Info.Year });
                 }
             }
             MessageBox.Show("Выгрузка завершена.");
        }

        /// <summary>
        /// Works like RegistrySMO, but only for views whose Payer.Code is 45, and it runs no
        /// counter update after each archive.
        /// </summary>
        public void RegistryTF()
        {
            int month = _mwv.Month;
            int year = _mwv.Year;
            int mocode = _lpu.Code;
            AmbDb.Current.LoadData(DateTime.Now.Date, 1);
            XDocument document = new XDocument(new XDeclaration("1.0", "windows-1251", "yes"), new XElement("root"));
            foreach (Doctor doc in AmbDb.Current.Doctors.Values.Where(r => r.MOCode == mocode))
            {
                document.Root.Add(new XElement("doctor",
                    new XAttribute("Code", doc.Code),
                    new XAttribute("Spec", doc.Spec),
                    new XAttribute("FullName", doc.FullName)
                ));
            }
            // The total in each comment counts only this MO's payer 45 views.
            int totalamount = _reportViews.Where(r => r.Report.MOCode == mocode).Where(p => p.Payer.Code == 45).Sum(r => r.Count);

            foreach (ReportView view in _reportViews.Where(r => r.Report.MOCode == mocode).Where(p => p.Payer.Code == 45))
            {
                Order79Writer w = new Order79Writer(year, month, AmbDb.Current.MO[view.Report.MOCode], view.Payer, 0);

                string path = @"Выгрузка - реестры";
                // The MO subfolder is used when the report's own Payer is 45; otherwise the
                // archive goes straight into the export folder.
                if (view.Report.Payer == 45)
                {
                    path = path + @"\" + AmbDb.Current.MO[view.Report.MOCode].ShortName.Replace('\"', ' ');
                }
                if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }

                List<Case> cases;
                using (var p = new AmbWorker())
                {
                    cases = p.Cases.Include<PersonalData>().Include<Doctor>().Where("ReportId=" + view.Report.id, null).ToList();
                    w.AddCases(cases);
                }
                w.SetComment(totalamount.ToString());
                w.SetNumber(view.Number);
                w.AddEntry("реестр.xls", view.GenerateUselessExcelRegistrySMO(mocode), Order79Writer.ExcelDocumentSerializer);
                w.AddEntry("doctors.xml", document, Order79Writer.XDocumentSerializer);
                if (view.Payer.Code == 45001 || view.Payer.Code == 45002)
                    w.AddEntry("счет.xls", view.schet(), Order79Writer.ExcelDocumentSerializer);  
                w.Write(System.IO.File.Create(path + "\\" + w.Info.GetMainFileName() + ".zip"));
            }
            MessageBox.Show("Выгрузка завершена.");
        }

        
    }
    class LPUViewModelMO : LPUViewModelBase
    {
        public IEnumerable<ReportView> ReportViews { get { return ReportViewsInternal; } }
        /// <summary>
        /// Where fragment for OpenRegistry: month 3, year Y and code 7 give month(StartDate)=3 and
        /// year(StartDate)=Y and Cases.MOCode=7. It is rebuilt on each read, so it follows changes
        /// to Month and Year.
        /// </summary>
        protected override string Filter => "month(StartDate)=" + MainWindowView.Month + " and year(StartDate)=" + MainWindowView.Year + " and Cases.MOCode=" + MO.Code;
        public ICommand MakeStatFormMOCommand { get { return new ParameterlessCommand(MakeStatFormMO); } }
        public LPUViewModelMO(MainWindowViewBase mwv, MO lpu, IEnumerable<ReportView> reportViews):base(mwv, lpu, reportViews)
        {

        }
        /// <summary>
        /// The statistical form of the organisation's own database, over a month range.
        /// </summary>
        public void MakeStatFormMO()
        {
            SelectMonthRangeView d = new SelectMonthRangeView(MainWindowView.Month, MainWindowView.Year, MainWindowView.Month, MainWindowView.Year);
            if (d.OpenWindow())
            {
                AmbDb.Current.MakeStatFormMO(d.SelectedMonthLow, d.SelectedYearLow, d.SelectedMonthHigh, d.SelectedYearHigh, MO.Code);
            }
        }
    }
    /// <summary>
    /// Adds totals over the report views and a processing state shared by this MO's reports for the
    /// selected month.
    /// </summary>
    class LPUViewModelTFOMS : LPUViewModelBase
    {
        public IEnumerable<ReportView> ReportViews { get { return ReportViewsInternal; } }

        /// <summary>
        /// Read at construction from the first view, then changed only through the ReportState
        /// setter.
        /// </summary>
        private ReportState _reportState;
        public ReportState ReportState 
        { 
            get { return _reportState; } 
            set
            {
                // The new State is written first to every Reports row of this month, year and MO
                // code, then to each in-memory report, then to the cache; if the update throws,
                // neither changes.
                using (var p = new AmbWorker())
                {
                    p.Connection.Execute(@"update Reports set State=" + (int)value + " where Month=@Month and Year=@Year and MOCode=@MOCode", new { Month = MainWindowView.Month, Year = MainWindowView.Year, MOCode = MO.Code });
                }
                foreach (var r in ReportViewsInternal)
                    r.Report.State = (int)value;
                _reportState = value;
            }
        }

        protected override string Filter => "month(StartDate)=" + MainWindowView.Month + " and year(StartDate)=" + MainWindowView.Year + " and Cases.MOCode=" + MO.Code;
        public string StatusString
        {
            get
            {
                // Only the exact Closed value gives the first text; any other value, including
                // Closed combined with other flags, gives the second.
                if (_reportState == ReportState.Closed) { return "Запрещен"; }
                else { return "Разрешен"; }
            }
        }
        /// <summary>
        /// OK and IsFinished test the Completed bits, so they also hold when Completed is set
        /// together with other flags.
        /// </summary>
        public string OK { get { if ((_reportState & ReportState.Completed) != ReportState.Completed) { return ""; } else { return "ОК"; } } }
        /// <summary>
        /// The totals are recomputed from the views on every read and are 0 when there are none.
        /// </summary>
        public decimal Sum { get { return ReportViewsInternal.Sum(r => r.Report.Sum); } }
        public decimal SumPN { get { return ReportViewsInternal.Sum(r => r.SumPN); } }
        public decimal SumS { get { return ReportViewsInternal.Sum(r => r.SumS); } }
        public int Count { get { return ReportViewsInternal.Sum(r => r.Report.Count); } }
        public bool IsFinished
        {
            get { return((_reportState & ReportState.Completed) == ReportState.Completed); }
        }

        /// <summary>
        /// Checking the box sets Closed, and unchecking sets Completed rather than the earlier
        /// state; both go through ReportState, so the database and every report change too.
        /// </summary>
        public bool IsProcessingClosed
        {
            get { return _reportState == ReportState.Closed; }
            set
            {
                if (value) { ReportState = ReportState.Closed; } else { ReportState = ReportState.Completed; }

                // Only IsProcessingClosed and StatusString are notified here; OK, IsFinished and
                // ReportState are not.
                OnPropertyChanged("IsProcessingClosed");
                OnPropertyChanged("StatusString");
            }
        }
        
        public LPUViewModelTFOMS(MainWindowViewBase mwv, MO lpu, IEnumerable<ReportView> reportViews)
            : base(mwv, lpu, reportViews)
        {
            // The setter keeps every report of this MO and month at one state, so the first view's
            // report supplies it; with no views the state starts as 0.
            var g = ReportViewsInternal.FirstOrDefault();
            _reportState = (ReportState)(g != null ? g.Report.State : 0);
        }
    }
}
