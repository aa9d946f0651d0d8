/*
 * Builds a per-month view of medical organisations and their reports, and exposes commands that
 * open report, load and control windows. Refresh reads the month's reports from the database and
 * pairs each organisation with its reports. It drops organisations that expired before the month
 * began and restores the previous selection. The command properties wrap handler methods in
 * ParameterlessCommand, and the Open methods show modal dialogs with a new
 * SearchAllRegistryViewModel.
 */
using Ambulance.BaseClasses;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Dapper;
using System.Windows.Controls;
using System.Xml.XPath;
using System.Dynamic;
using Ambulance.ViewModels;

namespace Ambulance.UI
{
    class MainWindowTFOMSView : MainWindowViewBase
    {
        /// <summary>
        /// Month and Year go to the base class, which Refresh later reads as query parameters and
        /// as the cutoff date.
        /// </summary>
        public MainWindowTFOMSView(int Month,int Year) : base(Month,Year)
        {
        }

        /// <summary>
        /// Stays null until Refresh first runs; callers and bindings see the same list object until
        /// the next Refresh replaces it.
        /// </summary>
        public IEnumerable<LPUViewModelTFOMS> lpuViews { get { return _lpuViews; } }

        /// <summary>
        /// Hides the base member with the same name, so code using the base type reads a different
        /// property; changes are announced by hand in Refresh because this auto-property raises no
        /// notification.
        /// </summary>
        public new LPUViewModelTFOMS CurrentLPUView
        {
            get;
            set;
        }

		public override void Refresh()
		{
			using (var db = new DbWorker(AmbDb.Current))
			{
                // Holds the code of the selected organisation so it can be reselected after the
                // rebuild; 0 means none.
                int prev = 0;
                if (CurrentLPUView!=null)
                    if ( (CurrentLPUView.MO.ExpireDate==null)||(!(CurrentLPUView.MO.ExpireDate<Convert.ToDateTime(Year+"-"+Month+"-01"))))
                       prev = CurrentLPUView.MO.Code;
                // Dapper takes the @Month and @Year values from this object's properties of those
                // names.
                _reports = db.Connection.Query<Report>("select Id,Month,Payer,Year,State,Number,MOCode,Sum,csCount from Reports where Month=@Month and Year=@Year", this).ToList();
                // Only reports with a positive Count get a view; they are ordered by Payer before
                // grouping, so each organisation's reports keep that order.
                _reportViews = _reports.OrderBy(r => r.Payer).Where(r => r.Count > 0).Select(r => new ReportView(r)).ToList();
                // GroupJoin keeps every organisation, even one with no matching reports, which
                // then gets an empty sequence.
                _lpuViews = AmbDb.Current.MO.Values.GroupJoin(_reportViews, m => m.Code, r => r.Report.MOCode, (mo, rv) =>
                {
                    return new LPUViewModelTFOMS(this, mo, rv);
                }).Where(w=>( (w.MO.ExpireDate==null)||(w.MO.ExpireDate>=Convert.ToDateTime(Year+"-"+Month+"-01")))).OrderBy(l=>l.MO.Pos1).ToList();
                OnPropertyChanged("lpuViews");
                // Because the remembered code passed the same expiry test as the filter, the
                // lookup expects to find it again; otherwise the first organisation by Pos1 is
                // chosen, or null if the list is empty.
                if (prev!=0)
                   CurrentLPUView = _lpuViews.First(l => l.MO.Code == prev);
                else
                   CurrentLPUView = _lpuViews.FirstOrDefault();
                OnPropertyChanged("CurrentLPUView");
            }
		}

        
        List<Report> _reports;
        List<ReportView> _reportViews;
        List<LPUViewModelTFOMS> _lpuViews;
        
        
        /// <summary>
        /// Each read of a command property builds a new command object around the same handler.
        /// </summary>
        public ICommand MakeOrder146Command
        {
            get
            {
                return new ParameterlessCommand(MakeOrder146TF);
            }
        }

        public ICommand MakeForm14TFCommand
        {
            get
            {
                return new ParameterlessCommand(MakeForm14TF);
            }
        }

        public ICommand MakeSvodCommand2014
        {
            get
            {
                return new ParameterlessCommand(MakeSvod2014);
            }
        }

        public ICommand MakeSvodCommand2015
        {
            get
            {
                return new ParameterlessCommand(MakeSvod2015);
            }
        }

        public ICommand MakeSvodCommand2015TF
        {
            get
            {
                return new ParameterlessCommand(MakeSvod2015TF);
            }
        }

        public ICommand MakeSVED_PR_GSCommand
        {
            get
            {
                return new ParameterlessCommand(MakeSVED_PR_GS);
            }
        }

        public ICommand MakeTrombCommand
        {
            get
            {
                return new ParameterlessCommand(MakeTromb);
            }
        }

        public ICommand LoadPlanCommand
        {
            get
            {
                return new ParameterlessCommand(LoadPlan);
            }
        }

        public ICommand MakePlanCommand
        {
            get
            {
                return new ParameterlessCommand(MakePlanTF);
            }
        }

        public ICommand MakeLoadNormTFCommand
        {
            get
            {
                return new ParameterlessCommand(LoadNormTF);
            }
        }

        public ICommand MakeUnloadNormTFCommand
        {
            get
            {
                return new ParameterlessCommand(UnloadNormTF);
            }
        }

        public ICommand MakeLoadSanctionsCommand
        {
            get
            {
                return new ParameterlessCommand(LoadSanctions);
            }
        }

        public ICommand MakeUnloadSanctionsCommand
        {
            get
            {
                return new ParameterlessCommand(UnloadSanctions);
            }
        }

        public ICommand MakeX3Command
        {
            get
            {
                return new ParameterlessCommand(X3);
            }
        }

        public ICommand MakeX31Command
        {
            get
            {
                return new ParameterlessCommand(X31);
            }
        }


        public ICommand OpenRegistrySearchCommand
        {
            get
            {
                return new ParameterlessCommand(OpenRegistrySearchWindow);
            }
        }

        public ICommand OpenDeathControlCommand
        {
            get
            {
                return new ParameterlessCommand(OpenDeathControlWindow);
            }
        }

        public ICommand Open24hourControlCommand
        {
            get
            {
                return new ParameterlessCommand(Open24hourControlWindow);
            }
        }

        public ICommand OpenDeath405ControlCommand
        {
            get
            {
                return new ParameterlessCommand(OpenDeath405ControlWindow);
            }
        }
        public ICommand OpenDeathFullControlCommand
        {
            get
            {
                return new ParameterlessCommand(OpenDeathFullControlWindow);
            }
        }


    /// <summary>
    /// ShowDialog blocks until the dialog closes, and each opening gets a new view model, so
    /// nothing carries over between openings.
    /// </summary>
    public void OpenRegistrySearchWindow()
        {
            var w = new SearchAllRegistry();
            w.DataContext =new SearchAllRegistryViewModel();
            w.ShowDialog();
        }

       public void OpenDeathControlWindow()
        {
            // The same window type opens here with 0 and below with 405, each with its own new
            // view model.
            var w = new DeathControl(0);
            w.DataContext =new SearchAllRegistryViewModel();
            w.ShowDialog();
        }
        public void OpenDeath405ControlWindow()
        {
            var w = new DeathControl(405);
            w.DataContext =new SearchAllRegistryViewModel();
            w.ShowDialog();
        }
        public void OpenDeathFullControlWindow()
        {
            // This dialog is given a view model built through its constructor overload that takes
            // a number.
            var w = new DeathFullControl();
            w.DataContext =new SearchAllRegistryViewModel(0);
            w.ShowDialog();
        }

    }
}
