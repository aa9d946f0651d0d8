/*
 * Edits an existing doctor or creates a new one in a dialog. For an existing doctor,
 * DoctorEditingView works on a clone of its DoctorView, and its Code, FullName and Spec properties
 * read and write that clone's Doctor. Save rejects a code that already belongs to another doctor,
 * then inserts or updates. After an update it copies the clone back into the original DoctorView.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using Ambulance.BaseClasses;
using System.Windows.Input;
using Dapper;

namespace Ambulance.UI
{
	/// <summary>
	/// Interaction logic for DoctorEditing.xaml
	/// </summary>
	public partial class DoctorEditing : Window
	{
		public DoctorEditing()
		{
			InitializeComponent();
		}

		private void SaveBtnClick(object sender, RoutedEventArgs e)
		{
			// The cast throws unless the window's DataContext is a DoctorEditingView.
			DoctorEditingView vm = (DoctorEditingView)this.DataContext;
			vm.Save();
			// A new doctor gets its Id only when Save stored it; after a refused duplicate code the
			// window stays open. An edited doctor's window closes either way.
			if (vm.Doctor.Id != 0)
				this.DialogResult = true;
		}
	}

	internal enum EditModes { AddNew, EditExisting }


	class DoctorEditingView
	{
		DoctorView _dvOrig;
		DoctorView _dv;
		EditModes _editMode;
		BaseClasses.Doctor _doctor;

		public BaseClasses.Doctor Doctor
		{
			get
			{
				return _doctor;
			}
		}

		public int Code
		{
			get
			{
				return Doctor.Code;
			}
			set
			{
				Doctor.Code = value;
			}
		}

		public string FullName
		{
			get
			{
				return Doctor.FullName;
			}
			set
			{
				Doctor.FullName = value;
			}
		}

		public int Spec
		{
			get
			{
				return Doctor.Spec;
			}
			set
			{
				Doctor.Spec = value;
			}
		}

		public ICommand SaveCommand	{ get	{ return new ParameterlessCommand(Save); }	}

		// конструктор "обертки" для существующего в базе доктора
		public DoctorEditingView(DoctorView doctorView)
		{
			_dvOrig = doctorView;
			// Edits go to this clone, so the original DoctorView changes only through Assign after
			// a successful update.
			_dv = (DoctorView)doctorView.Clone();
			_doctor = _dv.Doctor;
			_editMode = EditModes.EditExisting;
		}

		// конструктор "обертки" для нового доктора
		public DoctorEditingView()
		{
			_doctor = new BaseClasses.Doctor();
			// The first spec key is the default; First throws if Specs is empty.
			_doctor.Spec = AmbDb.Current.Specs.First().Key;
			_doctor.MOCode = ProgramContext.Current.Company.Code;
			_editMode = EditModes.AddNew;
		}

		public void Save()
		{
            using (AmbWorker worker = new AmbWorker())
			{
                // SingleOrDefault gives 0 when no doctor has this code and throws if several do.
                int i = worker.Connection.Query<int>($"select Id from Doctors where Code={Doctor.Code}").SingleOrDefault();
				// A new doctor has Id 0, so a free code (i = 0) passes. An edited doctor with Id 7
				// that keeps its own code also passes, because i = 7 equals its Id.
				if (i == 0 || i == Doctor.Id)
				{
					if (_editMode == EditModes.AddNew)
					{
						Doctor.Id = worker.Doctors.Insert(Doctor);
					}
					else
					{
						worker.Doctors.Update(Doctor);
						_dvOrig.Assign(_dv);
					}
					MessageBox.Show("Изменения сохранены");
				}
				else
				{
					MessageBox.Show("Доктор с таким кодом уже существует");
					return;
				}
			}
		}
	}
}
