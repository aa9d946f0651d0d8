/*
 * Wraps one Case as a row for the registry grid, flattening its personal data, doctor and codes
 * into bindable properties and turning codes into display names through lookups on AmbDb.Current
 * and App.CurrentDb. Only the three sanction amounts and ExpId write back to the wrapped case.
 * OpenEditing shows the same Case in a modal dialog and then raises change notification for every
 * public property, so the row redraws from the case afterwards.
 */
using System;
using System.Reflection;
using System.Windows;
using Ambulance.BaseClasses;
using Ambulance.ViewModels;
using Ambulance.UI;
using System.Linq.Expressions;

namespace Ambulance.UI
{
	internal class CaseRegistryView : Notifier
	{
		Case _case;
		public Case Case { get { return _case; } }

		public CaseRegistryView(Case cs)
		{
			_case = cs;
		}

		public int HistoryNumber
		{
			get { return _case.HistoryNumber;}
		}

		public string HistoryNumberEx
		{
			get
			{
				// With no additional number only the history number is shown; otherwise one
				// character is appended whose code is ADCHAR_RU_MIN plus AdHistoryNumber, so
				// AdHistoryNumber 1 gives the character right after ADCHAR_RU_MIN.
				if (_case.AdHistoryNumber == 0)
					return _case.HistoryNumber.ToString();
				return _case.HistoryNumber.ToString() + Convert.ToChar(_case.AdHistoryNumber + CaseViewModel.ADCHAR_RU_MIN);
			}
		}

		public string WaitingPeriod
		{
			get
			{
				string a = "";
				string b = "";
				string c = "";
				
				// Formats the span from StartDate to ArrivalDate with days and hours padded to two
				// digits: 1 day 3 hours 25 minutes gives "01 дн.  03 ч.  25 мин.". ArrivalDate
				// must have a value, because .Value throws InvalidOperationException when it is
				// null.
				if ((_case.ArrivalDate.Value - _case.StartDate).TotalDays < 1)
				{
					a = "00 дн.  ";
				}
				else if (((int)(_case.ArrivalDate.Value - _case.StartDate).TotalDays).ToString().Length == 1)
				{
					a = "0" + (int)((_case.ArrivalDate.Value - _case.StartDate).TotalDays) + " дн.  ";
				}
				else
				{
					a = (int)(_case.ArrivalDate.Value - _case.StartDate).TotalDays + " дн.  ";
				}

				// Hours are the remainder after whole days, so 27.4 total hours becomes 3.
				if (((_case.ArrivalDate.Value - _case.StartDate).TotalHours % 24) < 1)
				{
					b = "00 ч.  ";
				}

				else if (((int)((_case.ArrivalDate.Value - _case.StartDate).TotalHours % 24)).ToString().Length == 1)
				{
					b = "0" + (int)((_case.ArrivalDate.Value - _case.StartDate).TotalHours % 24) + " ч.  ";
				}

				else
				{
					b = (int)((_case.ArrivalDate.Value - _case.StartDate).TotalHours % 24) + " ч.  ";
				}

				if (((_case.ArrivalDate.Value - _case.StartDate).TotalMinutes % 60) < 1)
				{
					c = "00 мин.";
				}
				else if (((_case.ArrivalDate.Value - _case.StartDate).TotalMinutes % 60).ToString().Length == 1)
				{
					c = "0" + (((_case.ArrivalDate.Value - _case.StartDate).TotalMinutes % 60)) + " мин.";
				}
				else
				{
					c = (((_case.ArrivalDate.Value - _case.StartDate).TotalMinutes % 60)) + " мин.";
				}
				
				return a + b + c;
			}
		}

		public DateTime StartDate
		{
			get { return _case.StartDate; }
		}

		public DateTime? ArrivalDate
		{
			get { return _case.ArrivalDate; }
		}

		public DateTime? EndDate
		{
			get { return _case.EndDate; }
		}

		public string DiagCode
		{
			get { return _case.DiagCode; }
		}

		public string DiagName
		{
			// A null or empty code shows "Не указан" instead of looking up the dictionary.
			get { return !string.IsNullOrEmpty(_case.DiagCode) ? AmbDb.Current.DiagsDictionary[_case.DiagCode] : "Не указан"; }
		}

		public DateTime? BirthDate
		{
			get { return _case.PersonalData.BirthDate; }
		}

		public string PolSN
		{
			get { return _case.PersonalData.PolSN; }
		}

		public string LastName
		{
			get { return _case.PersonalData.LastName; }
		}

		public string FirstName
		{
			get { return _case.PersonalData.FirstName; }
		}

		public string SecondName
		{
			get { return _case.PersonalData.SecondName; }
		}

		public int CallResultId
		{
			get { return _case.IDRMP; }
		}

		public int TmResultId
		{
			get { return _case.IDIZ; }
		}

		public string CallResult
		{
			get { return AmbDb.Current.CallResults[_case.IDRMP]; }
		}

		public string TmResult
		{
			get { return AmbDb.Current.TmResults[_case.IDIZ]; }
		}

		public string CallType
		{
			get { return AmbDb.Current.HelpTypes[_case.HType]; }
		}

		public string SMOName
		{
			// A case with no SMO code shows an empty string instead of looking up the SMO table.
			get { return _case.SMOCode == null ? "" : AmbDb.Current.SMO[_case.SMOCode.Value].ShortName; }
		}

		public string DoctorFullName
		{
			get { return _case.Doctor.FullName; }
		}

		public string DoctorSpecName
		{
			get { return AmbDb.Current.Specs[_case.Doctor.Spec]; }
		}

		public string Comment
		{
			get { return _case.Comment; }
		}

		public string ExpType
		{
			get { return App.CurrentDb.ExpTypes[_case.ExpId]; }
		}

		public decimal Sum { get { return _case.Sum; } }
		/// <summary>
		/// Sanction setters write straight into the wrapped Case and notify under the same name, so
		/// grid edits change the case object itself.
		/// </summary>
		public decimal? SANK_MEK { get { return _case.SANK_MEK; } set { _case.SANK_MEK = value; OnPropertyChanged("SANK_MEK"); } }
		public decimal? SANK_MEE { get { return _case.SANK_MEE; } set { _case.SANK_MEE = value; OnPropertyChanged("SANK_MEE"); } }
		public decimal? SANK_EKMP { get { return _case.SANK_EKMP; } set { _case.SANK_EKMP = value; OnPropertyChanged("SANK_EKMP"); } }

		/// <summary>
		/// The setter notifies ExpType rather than ExpId, so the text bound to ExpType re-reads
		/// App.CurrentDb.ExpTypes for the new id.
		/// </summary>
		public int ExpId { get { return _case.ExpId; } set { _case.ExpId = value; OnPropertyChanged("ExpType"); } }

		public string MOName
		{
			get { return AmbDb.Current.MO[_case.MOCode].ShortName; }
		}

		public int? SMOCode { get { return _case.SMOCode; } }
		public bool Male { get { return _case.PersonalData.IsMale; } }
		public string Doc { get { return _case.PersonalData.DocSN; } }

		public void OpenEditing()
		{
			// The view model is given the same Case instance this row reads from and is disposed
			// once the dialog closes.
			using (var vm = new CaseViewModel(_case))
			{
				var w = new CaseEditing();
				w.DataContext = vm;
				// Frozen cases open with the personal-data panel disabled, and the MEK button is
				// enabled only when SANK_MEK already holds a value.
				if (_case.IsFrozen)
					w.PersData.IsEnabled = false;
				w.button_mek.IsEnabled = _case.SANK_MEK==null?false:true;
				w.ShowDialog();
				UpdateBindings();
			}
		}

	   private void UpdateBindings()
	   {
			// Raises PropertyChanged once for each public property found by reflection, Case
			// included, so newly added properties refresh without being listed.
			foreach (var p in typeof(CaseRegistryView).GetProperties())
				OnPropertyChanged(p.Name);
	   }
	}
}
