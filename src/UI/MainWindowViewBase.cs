/*
 * Holds the selected month and year for the main window, steps them across year boundaries within
 * the application's Years resource, and calls the derived class's Refresh after each change. Most
 * other methods open a period dialog preset to the current month and year and, on confirmation,
 * pass the chosen month or month range to a report or load routine on AmbDb.Current. A few open
 * search windows, or call AmbDb.Current directly with no dialog.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Ambulance.BaseClasses;
using Ambulance.ViewModels;

namespace Ambulance.UI
{
	abstract class MainWindowViewBase : Notifier
	{
		private int _month;
		private int _year;

		/// <summary>
		/// Called by the constructor and after every month or year change; derived classes reload
		/// their data here.
		/// </summary>
		public abstract void Refresh();

		public int Month
		{
			get
			{
				return _month;
			}
			// Setting Month or Year directly reloads through Refresh but raises no
			// PropertyChanged, unlike IncMonth and DecMonth.
			set
			{
				_month = value;
				Refresh();
			}
		}

		public int Year
		{
			get { return _year; }
			set
			{
				_year = value;
				Refresh();
			}
		}

		public LPUViewModelBase CurrentLPUView { get; set; }

		public string Title
		{
			get { return "Скорая помощь - " + ProgramContext.Current.Company.ShortName; }
		}

		public ICommand IncMonthCommand
		{
			// Each read returns a new command object, so re-raising this property gives bindings a
			// command whose CanIncMonth is checked against the new period.
			get
			{
				return new ParameterlessCommand(IncMonth, CanIncMonth);
			}
		}

		public ICommand DecMonthCommand
		{
			get
			{
				return new ParameterlessCommand(DecMonth, CanDecMonth);
			}
		}

		/// <summary>
		/// Refresh runs here, before any derived constructor body, so an override must cope with
		/// derived fields still at their defaults.
		/// </summary>
		public MainWindowViewBase(int month, int year)
		{
			_month = month;
			_year = year;
			Refresh();
		}

		public void IncMonth()
		{
			// December rolls over to January of the next year, e.g. 12/2015 becomes 1/2016; the
			// command properties are re-raised so the buttons' enabled state follows the new
			// period.
			if (_month == 12)
			{
				_year++;
				_month = 1;
			}
			else
				_month++;
			OnPropertyChanged("Month");
			OnPropertyChanged("Year");
			OnPropertyChanged("IncMonthCommand");
			OnPropertyChanged("DecMonthCommand");
			Refresh();
		}

		bool CanIncMonth()
		{
			var years = (IEnumerable<int>)App.Current.Resources["Years"];
			// Moving forward is blocked only in December of the last entry in the Years resource,
			// which must be castable to IEnumerable<int>.
			return Month != 12 || _year != years.Last();
		}

		public void DecMonth()
		{
			if (_month == 1)
			{
				_year--;
				_month = 12;
			}
			else
				_month--;
			OnPropertyChanged("Month");
			OnPropertyChanged("Year");
			OnPropertyChanged("IncMonthCommand");
			OnPropertyChanged("DecMonthCommand");
			Refresh();
		}

		bool CanDecMonth()
		{
			var years = (IEnumerable<int>)App.Current.Resources["Years"];
			// Moving back is blocked only in January of the first entry in Years.
			return Month != 1 || _year != years.First();
		}	

		public void MakeSvod2014()
		{
			// The four-argument dialog asks for a month range with both ends preset to the current
			// month; the two-argument form used elsewhere asks for a single month. Nothing runs if
			// OpenWindow returns false.
			var w = new SelectMonthRangeView(Month, Year, Month, Year);
			if (w.OpenWindow())
				AmbDb.Current.MakeSvod(w.SelectedMonthLow, w.SelectedYearLow, w.SelectedMonthHigh, w.SelectedYearHigh);
		}

		public void MakeSvod2015()
		{
			var w = new SelectMonthRangeView(Month, Year, Month, Year);
			if (w.OpenWindow())
				AmbDb.Current.MakeSvod2015(w.SelectedMonthLow, w.SelectedYearLow, w.SelectedMonthHigh, w.SelectedYearHigh);
		}

		public void MakeSvod2015TF()
		{
			var w = new SelectMonthRangeView(Month, Year, Month, Year);
			if (w.OpenWindow())
				AmbDb.Current.MakeSvod_2015TF(w.SelectedMonthLow, w.SelectedYearLow, w.SelectedMonthHigh, w.SelectedYearHigh);
		}

		public void MakeSVED_PR_GS()
		{
			var w = new SelectMonthRangeView(Month, Year);
			if (w.OpenWindow())
				AmbDb.Current.SVED_PR_GS(w.SelectedMonth, w.SelectedYear);
		}

		public void MakeTromb()
		{
			var w = new SelectMonthRangeView(Month, Year);
			if (w.OpenWindow())
				AmbDb.Current.Tromb(w.SelectedMonth, w.SelectedYear);
		}

		public void MakeSvod2015SMO()
		{
			var w = new SelectMonthRangeView(Month, Year, Month, Year);
			if (w.OpenWindow())
				AmbDb.Current.MakeSvod2015SMO(w.SelectedMonthLow, w.SelectedYearLow, w.SelectedMonthHigh, w.SelectedYearHigh);
		}

		public void LoadPlan()
		{
			var w = new SelectMonthRangeView(Month, Year);
			if (w.OpenWindow())
				AmbDb.Current.LoadPlan(w.SelectedMonth, w.SelectedYear);
		}

		public void OpenDeathControlWindow()
		{
			// Each search window gets a fresh SearchAllRegistryViewModel and is shown modally; the
			// variants differ in the number passed to the window constructor.
			var w = new DeathControl(0);
			w.DataContext = new SearchAllRegistryViewModel();
			w.ShowDialog();
		}

		public void OpenDeath405ControlWindow()
		{
			var w = new DeathControl(405);
			w.DataContext = new SearchAllRegistryViewModel();
			w.ShowDialog();
		}

		public void OpenDeathFullControlWindow()
		{
			var w = new DeathFullControl(0);
			w.DataContext = new SearchAllRegistryViewModel(0);
			w.ShowDialog();
		}

		public void OpenSprSumControlWindow()
		{
			var w = new SprSum();
			w.DataContext = new SearchAllRegistryViewModel();
			w.ShowDialog();
		}

		public void Open24hourControlWindow()
		{
			var w = new _24hour();
			w.DataContext = new SearchAllRegistryViewModel();
			w.ShowDialog();
		}

		public void MakePlan()
		{
			var w = new SelectMonthRangeView(Month, Year, Month, Year);
			if (w.OpenWindow())
				AmbDb.Current.MakePlan(w.SelectedMonthLow, w.SelectedYearLow, w.SelectedMonthHigh, w.SelectedYearHigh);
		}

		public void MakePlanSMO()
		{
			var w = new SelectMonthRangeView(Month, Year, Month, Year);
			if (w.OpenWindow())
				AmbDb.Current.MakePlanSMO(w.SelectedMonthLow, w.SelectedYearLow, w.SelectedMonthHigh, w.SelectedYearHigh);
		}

		public void MakePlanTF()
		{
			var w = new SelectMonthRangeView(Month, Year, Month, Year);
			if (w.OpenWindow())
				AmbDb.Current.MakePlanTF(w.SelectedMonthLow, w.SelectedYearLow, w.SelectedMonthHigh, w.SelectedYearHigh);
		}

		public void UnloadNorm()
		{
			var w = new SelectMonthRangeView(Month, Year);
			if (w.OpenWindow())
				AmbDb.Current.UnloadNorm(w.SelectedMonth, w.SelectedYear);
		}

		public void LoadNormTF()
		{
			var w = new SelectMonthRangeView(Month, Year);
			if (w.OpenWindow())
				AmbDb.Current.LoadNormTF(w.SelectedMonth, w.SelectedYear);
		}

		public void UnloadNormTF()
		{
			var w = new SelectMonthRangeView(Month, Year);
			if (w.OpenWindow())
				AmbDb.Current.UnloadNormTF(w.SelectedMonth, w.SelectedYear);
		}


		public void UnloadSanctions()
		{
			// Sanction and numbering calls go straight to AmbDb.Current without a period dialog.
			AmbDb.Current.UnloadSanctions();
		}

		public void X3()
		{
			AmbDb.Current.FillZpTemplateSample();
		}

		public void X31()
		{
			AmbDb.Current.NumberCallCards();
		}


		public void LoadSanctions()
		{
			AmbDb.Current.LoadSanctions();
		}

		public void MakeOrder146()
		{
			var w = new SelectMonthRangeView(Month, Year);
			if (w.OpenWindow())
				AmbDb.Current.MakeOrder146(w.SelectedMonth, w.SelectedYear, 0);
		}

		public void MakeOrder146TF()
		{
			var w = new SelectMonthRangeView(Month, Year);
			if (w.OpenWindow())
				AmbDb.Current.MakeOrder146TF(w.SelectedMonth, w.SelectedYear, 0);
		}

		public void MakeForm14TF()
		{
			var w = new SelectMonthRangeView(Month, Year, Month, Year);
			if (w.OpenWindow())
				AmbDb.Current.MakeStatFormTF(w.SelectedMonthLow, w.SelectedYearLow, w.SelectedMonthHigh, w.SelectedYearHigh, 0);
		}

		public void MakeForm14MO()
		{
			var w = new SelectMonthRangeView(Month, Year, Month, Year);
			if (w.OpenWindow())
				AmbDb.Current.MakeStatFormTF(w.SelectedMonthLow, w.SelectedYearLow, w.SelectedMonthHigh, w.SelectedYearHigh, 0);
		}

		public void Test()
		{
			// Builds an Order79Writer for the current period, passing the current company for both
			// company arguments.
			var w = new BaseClasses.Interop.Order79Writer(Year, Month, ProgramContext.Current.Company, ProgramContext.Current.Company, 0);
			
			List<Case> caseList;
			using (var wr = new AmbWorker())
			{
				// ToList runs inside the using block, so every case, with its personal data and
				// doctor loaded eagerly, is fetched before the worker is disposed.
				caseList = wr.Cases.
					Include<PersonalData>().
					Include<Doctor>().
					ToList();
			};
			w.AddCases(caseList);
		}
	}
}
