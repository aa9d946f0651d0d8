/*
 * Wraps a Doctor for data binding. Each setter writes through to the wrapped Doctor and raises
 * PropertyChanged for that property. IsRemoved is derived from RemoveDate, and SpecName looks up
 * the specialty code in AmbDb.Current.Specs. Clone copies the Doctor into a new object so that the
 * copy can be edited on its own, and Assign copies the editable values back through the setters so
 * that notifications fire.
 */
using Ambulance.BaseClasses;
using System;

namespace Ambulance.UI
{
	class DoctorView : Notifier, ICloneable
	{
		private Doctor _doctor;
		
		public DoctorView(Doctor doctor)
		{
			_doctor = doctor;
		}

		public Doctor Doctor { get { return _doctor; } }

		public int Code
		{
			get { return _doctor.Code; }
			set
			{
				_doctor.Code = value;
				OnPropertyChanged("Code");
			}
		}


		public string FullName
		{
			get { return _doctor.FullName; }
			set
			{
				_doctor.FullName = value;
				OnPropertyChanged("FullName");
			}
		}

		public int Spec
		{
			get { return _doctor.Spec; }
			set
			{
				_doctor.Spec = value;
				OnPropertyChanged("Spec");
			}
		}

		public string SpecName
		{
			get { return AmbDb.Current.Specs[_doctor.Spec]; }
		}

		public DateTime? RemoveDate
		{
			get { return _doctor.RemoveDate; }
			set
			{
				_doctor.RemoveDate = value;
				OnPropertyChanged("RemoveDate");
			}
		}

		public bool IsRemoved
		{
			get { return _doctor.RemoveDate.HasValue; }
			set
			{
				// Marking a doctor removed stamps the current time. Both RemoveDate and IsRemoved
				// are raised because either one can be bound.
				if(value)
					_doctor.RemoveDate = DateTime.Now;
				else
					_doctor.RemoveDate = null;
				OnPropertyChanged("RemoveDate");
				OnPropertyChanged("IsRemoved");
			}
		}

		public object Clone()
		{
			// The copy also carries Id and MOCode, which Assign does not write back.
			var d = new Doctor()
				{
					Id = _doctor.Id,
					Code = _doctor.Code,
					MOCode = _doctor.MOCode,
					FullName = _doctor.FullName, 
					Spec = _doctor.Spec, 
					RemoveDate = _doctor.RemoveDate
				};
			return new DoctorView(d);
		}
		public void Assign(DoctorView dv)
		{
			this.Code = dv.Code;
			this.FullName = dv.FullName;
			this.Spec = dv.Spec;
			this.RemoveDate = dv.RemoveDate;
		}
	}
}
