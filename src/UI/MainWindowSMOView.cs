/*
 * Builds the main-window list of medical organisations for the current company and selected month,
 * together with that company's reports for the same period. Refresh queries the reports, keeps
 * those with a positive count, wraps them in views and pairs each organisation with its report
 * view (or none). It then publishes the result through lpuViews, so bound controls only change
 * after Refresh runs.
 */
using Ambulance.BaseClasses;
using Dapper;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

namespace Ambulance.UI
{
    class MainWindowSMOView : MainWindowViewBase
    {
        List<Report> _reports;
        List<ReportView> _reportViews;

        List<LPUViewModelSMO> _lpuViews;

        /// <summary>
        /// Each read of a command property builds a new ParameterlessCommand around the named
        /// method.
        /// </summary>
        public ICommand MakeOrder146Command { get { return new ParameterlessCommand(MakeOrder146); } }
        public ICommand MakeForm14Command { get { return new ParameterlessCommand(MakeForm14MO); } }
        public ICommand MakePlanSMOCommand { get { return new ParameterlessCommand(MakePlanSMO); } }
        public ICommand MakePlanCommand { get { return new ParameterlessCommand(MakePlan); } }
        public ICommand MakeSvodCommand2014 { get { return new ParameterlessCommand(MakeSvod2014); } }
        public ICommand MakeSvodCommand2015 { get { return new ParameterlessCommand(MakeSvod2015SMO); } }
        public ICommand MakeLoadSanctionsCommand { get { return new ParameterlessCommand(LoadSanctions); } }
        public ICommand LoadPlanCommand { get { return new ParameterlessCommand(LoadPlan); } }

        public IEnumerable<LPUViewModelSMO> lpuViews { get { return this._lpuViews; } }

        public ICommand OpenDeathControlCommand { get { return new ParameterlessCommand(OpenDeathControlWindow); } }
        public ICommand Open24hourControlCommand { get { return new ParameterlessCommand(Open24hourControlWindow); } }
        public ICommand OpenDeath405ControlCommand { get { return new ParameterlessCommand(OpenDeath405ControlWindow); } }
        public ICommand OpenDeathFullControlCommand { get { return new ParameterlessCommand(OpenDeathFullControlWindow); } }
        public ICommand OpenSprSumControlCommand { get { return new ParameterlessCommand(OpenSprSumControlWindow); } }
        public ICommand UnloadNormCommand { get { return new ParameterlessCommand(UnloadNorm); } }

        public MainWindowSMOView(int month, int year) : base(month, year)
        {
        }

        /// <summary>
        /// Replaces all three lists on every call.
        /// </summary>
        public override void Refresh()
        {
            using (var db = new DbWorker(AmbDb.Current))
            {
                // Reports are limited to the window's Month and Year and to the current company's
                // code as payer.
                _reports = db.Connection.Query<Report>("select Id,Month,Payer,Year,State,Number,MOCode,Sum,csCount " +
                    "from Reports where Month=@Month and Year=@Year and Payer=@Payer",
                    new { Month, Year, Payer = ProgramContext.Current.Company.Code }).ToList();
                // Reports with Count of zero or less get no view, so their organisation shows
                // without a report.
                _reportViews = _reports.OrderBy(r => r.Payer).Where(r => r.Count > 0)
                    .Select(r => new ReportView(r)).ToList();

                // An organisation is kept when it has no expiry date or expires on or after the
                // first day of the selected month. For example, with Year 2015 and Month 3, an
                // expiry of 2015-03-01 is kept and 2015-02-28 is dropped. SingleOrDefault throws
                // if two report views share one organisation code.
                _lpuViews = AmbDb.Current.MO.Values.GroupJoin(_reportViews, m => m.Code, r => r.Report.MOCode, (mo,rv) => new LPUViewModelSMO(this, mo, rv.SingleOrDefault()))
                    .Where(w => w.MO.ExpireDate == null || (w.MO.ExpireDate >= Convert.ToDateTime(Year + "-" + Month + "-01")))
                    .OrderBy(l => l.MO.Pos1).ToList();


                // Tells bindings to re-read the replaced list.
                this.OnPropertyChanged("lpuViews");
            }
        }
    }
}
