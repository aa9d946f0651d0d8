/*
 * View model for the doctor list. The constructor loads all doctors once through an AmbWorker.
 * Doctors hides removed entries unless ShowRemoved is set. Every edit, add or remove is followed
 * by a Doctors notification so that bound lists re-read the filtered sequence. Each read of a
 * command property builds a new command object.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Ambulance.BaseClasses;
using Dapper;

namespace Ambulance.UI
{
	class DoctorsView : Notifier
	{
		private List<DoctorView> _doctors;
		private bool _showRemoved;

		public IEnumerable<DoctorView> Doctors
		{
			get
			{
				if (!_showRemoved)
					return _doctors.Where(d => !d.IsRemoved);
				return _doctors;
			}
		}

		public System.Windows.Input.ICommand SaveCommand
		{
			get { return new DelegateCommand(Save); }
		}

		public System.Windows.Input.ICommand AddCommand
		{
			get { return new ParameterlessCommand(Add); }
		}

		public System.Windows.Input.ICommand RemoveCommand
		{
			get { return new TypedCommand<DoctorView>(Remove); }
		}

		public bool ShowRemoved
		{
			get { return _showRemoved; }
			set
			{
				_showRemoved = value;
				OnPropertyChanged("Doctors");
			}
		}

		public DoctorsView()
		{
			using (var work = new AmbWorker())
				_doctors = work.Doctors.Select(d => new DoctorView(d)).ToList();
		}

		public void Edit(DoctorView doctorView)
		{
			// The list is refreshed whatever the dialog returns, because the editing view works on
			// this DoctorView.
			var dwnd = new DoctorEditing() { DataContext = new DoctorEditingView(doctorView) };
			dwnd.ShowDialog();
			OnPropertyChanged("Doctors");
		}

		public void Remove(DoctorView doctorView)
		{
			using (var work = new AmbWorker())
			{
				var doctor = doctorView.Doctor;
				if (!doctorView.IsRemoved)
				{
					// A doctor referenced by any case is only marked removed and updated, so those
					// cases keep their DoctId. A doctor with no cases is deleted from the database
					// and from the list.
					if (work.Cases.Where("DoctId=" + doctor.Id, null).Any())
					{
						doctorView.IsRemoved = true;
						work.Doctors.Update(doctor);
					}
					else
					{
						work.Doctors.Remove(doctor);
						_doctors.Remove(doctorView);
					}
				}
				else
				{
					// Removing a doctor that is already removed restores it by clearing
					// RemoveDate.
					doctorView.IsRemoved = false;
					work.Doctors.Update(doctor);
				}
				OnPropertyChanged("Doctors");
			}
		}

		public void Add()
		{
			var dwnd = new DoctorEditing();
			var editDocView = new DoctorEditingView();
			dwnd.DataContext = editDocView;
			// A new doctor is added only when the dialog is confirmed. The list entry wraps the
			// Doctor held by the editing view.
			if (dwnd.ShowDialog() == true)
			{
				_doctors.Add(new DoctorView(editDocView.Doctor));
				OnPropertyChanged("Doctors");
			}
		}

		public void Save(object parameter)
		{
		}
	}
}
