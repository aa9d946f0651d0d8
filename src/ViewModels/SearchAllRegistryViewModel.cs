/*
 * Drives the search form over the whole case registry by keeping one named SQL criterion per
 * search field. Each property setter stores its value and copies it into the matching criterion's
 * RValue. For the fatal-outcome and insurer fields, the setter also rewrites the criterion's left
 * side and operator and switches on a companion criterion. Apply collects every criterion with a
 * non-null value into a SqlCriterionBuilder and filters cases with the resulting text. It then
 * replaces Items with the loaded rows. Both constructors set up the same criteria and insurer list
 * before any setter can run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ambulance.BaseClasses;
using Ambulance.UI;
using System.Windows.Input;
using Xceed.Wpf.DataGrid;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Data;

namespace Ambulance.ViewModels
{
    /// <summary>
    /// SetFilters is overridden as empty because filtering here comes only from the criterion
    /// table, not from base-class filters.
    /// </summary>
    class SearchAllRegistryViewModel : RegistryViewBase
    {
        Dictionary<string, SimpleCriterion<string, OpCode, object>> _criterions;
        /// <summary>
        /// The Death argument is never read. This overload differs from the parameterless one only
        /// in starting with the fatal-outcome filter switched on through DeathF.
        /// </summary>
        public SearchAllRegistryViewModel(int Death)
        {

            // Keys are the view-model field names; values pair a SQL-side expression with an
            // operator. A criterion stays inactive while its RValue is null, which is every
            // criterion until a setter assigns one.
            _criterions = new Dictionary<string, SimpleCriterion<string, OpCode, object>>();
           
            _criterions.Add("HistoryNumber", new SimpleCriterion<string, OpCode, object>("Cases.HistoryNumber", OpCodes.Equal));
            _criterions.Add("MOCode", new SimpleCriterion<string, OpCode, object>("Cases.MOCode", OpCodes.Equal));
            _criterions.Add("SMOCode", new SimpleCriterion<string, OpCode, object>("Cases.SMOCode", OpCodes.Equal));
            // SMOCode2 and Death2 are companions that only the SMOCode and Death setters activate,
            // by setting their RValue to 0. This adds a "greater than zero" test on the same
            // column.
            _criterions.Add("SMOCode2", new SimpleCriterion<string, OpCode, object>("SMOCode", OpCodes.Greater));
            _criterions.Add("Death", new SimpleCriterion<string, OpCode, object>("Cases.IDRMP", OpCodes.Greater));
            _criterions.Add("Death2", new SimpleCriterion<string, OpCode, object>("IDRMP", OpCodes.Greater));
            _criterions.Add("PolSN", new SimpleCriterion<string, OpCode, object>("PolSN", OpCodes.Contains));
            _criterions.Add("LastName", new SimpleCriterion<string, OpCode, object>("LastName", OpCodes.Contains));
            _criterions.Add("FirstName", new SimpleCriterion<string, OpCode, object>("FirstName", OpCodes.Contains));
            _criterions.Add("SecondName", new SimpleCriterion<string, OpCode, object>("SecondName", OpCodes.Contains));
            _criterions.Add("BirthDate", new SimpleCriterion<string, OpCode, object>("BirthDate", OpCodes.Equal));
            _criterions.Add("TmResultId", new SimpleCriterion<string, OpCode, object>("IDIZ", OpCodes.Equal));
            _criterions.Add("CallResultId", new SimpleCriterion<string, OpCode, object>("IDRMP", OpCodes.Equal));
            _criterions.Add("DoctorId", new SimpleCriterion<string, OpCode, object>("DoctId", OpCodes.Equal));
            // DateFrom compares the full StartDate, while DateTo below compares only the date
            // part.
            _criterions.Add("DateFrom", new SimpleCriterion<string, OpCode, object>("StartDate", OpCodes.GreaterOrEqual));
            _criterions.Add("DateTo", new SimpleCriterion<string, OpCode, object>("cast(StartDate as date)", OpCodes.LessOrEqual));
            // Runs after the table is filled, since the Death setter looks up the Death and Death2
            // entries and would fail on a missing key.
            DeathF();


            // The insurer list offers only the local insurers, then two extra entries keyed by the
            // TFOMS current and zero codes. The current code is handled specially by the SMOCode
            // setter.
            _smos = AmbDb.Current.SMO.Values
                        .Where(s => SMO.IsLocalCode(s.Code))
                        .Select(s => Tuple.Create(s.Code, s.ShortName))
                        .ToList();
            _smos.Add(Tuple.Create(TFOMS.Current.Code, "Иногородние"));
            _smos.Add(Tuple.Create(TFOMS.Zero.Code, "Неидентфицированные"));

            // Starts with an empty view so bindings to Items and RecordsFoundString work before
            // the first search.
            Items = new DataGridCollectionView(Enumerable.Empty<CaseRegistryView>(), typeof(CaseRegistryView),false,false);

        }
        public SearchAllRegistryViewModel()
        {

            _criterions = new Dictionary<string, SimpleCriterion<string, OpCode, object>>();
           
            _criterions.Add("HistoryNumber", new SimpleCriterion<string, OpCode, object>("Cases.HistoryNumber", OpCodes.Equal));
            _criterions.Add("MOCode", new SimpleCriterion<string, OpCode, object>("Cases.MOCode", OpCodes.Equal));
            _criterions.Add("SMOCode", new SimpleCriterion<string, OpCode, object>("Cases.SMOCode", OpCodes.Equal));
            _criterions.Add("SMOCode2", new SimpleCriterion<string, OpCode, object>("SMOCode", OpCodes.Greater));
            _criterions.Add("Death", new SimpleCriterion<string, OpCode, object>("Cases.IDRMP", OpCodes.Greater));
            _criterions.Add("Death2", new SimpleCriterion<string, OpCode, object>("IDRMP", OpCodes.Greater));
            _criterions.Add("PolSN", new SimpleCriterion<string, OpCode, object>("PolSN", OpCodes.Contains));
            _criterions.Add("LastName", new SimpleCriterion<string, OpCode, object>("LastName", OpCodes.Contains));
            _criterions.Add("FirstName", new SimpleCriterion<string, OpCode, object>("FirstName", OpCodes.Contains));
            _criterions.Add("SecondName", new SimpleCriterion<string, OpCode, object>("SecondName", OpCodes.Contains));
            _criterions.Add("BirthDate", new SimpleCriterion<string, OpCode, object>("BirthDate", OpCodes.Equal));
            _criterions.Add("TmResultId", new SimpleCriterion<string, OpCode, object>("IDIZ", OpCodes.Equal));
            _criterions.Add("CallResultId", new SimpleCriterion<string, OpCode, object>("IDRMP", OpCodes.Equal));
            _criterions.Add("DoctorId", new SimpleCriterion<string, OpCode, object>("DoctId", OpCodes.Equal));
            _criterions.Add("DateFrom", new SimpleCriterion<string, OpCode, object>("StartDate", OpCodes.GreaterOrEqual));
            // As above, the cast keeps cases later than midnight on the DateTo day.
            _criterions.Add("DateTo", new SimpleCriterion<string, OpCode, object>("cast(StartDate as date)", OpCodes.LessOrEqual));
          
            _smos = AmbDb.Current.SMO.Values
                        .Where(s => SMO.IsLocalCode(s.Code))
                        .Select(s => Tuple.Create(s.Code, s.ShortName))
                        .ToList();
            _smos.Add(Tuple.Create(TFOMS.Current.Code, "Иногородние"));
            _smos.Add(Tuple.Create(TFOMS.Zero.Code, "Неидентфицированные"));

            Items = new DataGridCollectionView(Enumerable.Empty<CaseRegistryView>(), typeof(CaseRegistryView),false,false);

        }
        protected override void SetFilters()
        {
        }

        int? _historyNumber;
        public int? HistoryNumber
        {
            get { return _historyNumber; }
            set
            {
                _historyNumber = value;
                // Assigning null clears the criterion, so it is left out of the next Apply.
                _criterions["HistoryNumber"].RValue = value;
            }
        }
        Ambulance.BaseClasses.MO _mo;
        private DateTime? _birthDate;

        public DateTime? BirthDate
        {
            get { return _birthDate; }
            set { _birthDate = value; _criterions["BirthDate"].RValue = value; }
        }
        private bool _death;

        /// <summary>
        /// Switching on replaces the plain Death test with an expression on IDRMP; switching off
        /// restores a column comparison.
        /// </summary>
        public bool Death
        {
            get { return _death; }
            set
            {
                _death = value;
                var cl = _criterions["Death"];
                if (value)
                { 
                    // Instead of a column, the left side is a predicate that ends in IDRMP, so the
                    // NotEqual-0 comparison written after it applies to that trailing IDRMP.
                    // Together with Death2 (IDRMP > 0), only cases whose IDRMP is one of the three
                    // listed codes remain.
                    cl.LValue = "(IDRMP=405 or IDRMP=406 or IDRMP=411) and IDRMP";
                    cl.Operation = OpCodes.NotEqual;
                    cl.RValue = 0;
                    _criterions["Death2"].RValue = 0;                
                }
                else
                {
                    cl.LValue = "Death";
                    cl.Operation = OpCodes.Equal;
                    // The value here is false, not null, so the criterion stays active as an
                    // equality test of the Death column against false.
                    cl.RValue = value;
                    _criterions["Death2"].RValue = null;
                }
              
                OnPropertyChanged("Death");
            }
        }

        public void DeathF()
        { Death = true; }


        private string _polSN;
        private string _polSeria;
        private string _polNumber;
        private string _lastName;
        private string _firstName;
        private string _secondName;
        public string PolSeria
        {
            get { return _polSeria; }
            set
            {
                _polSeria = value;
                // Series and number are joined by one space; for example, series "AB" and a null
                // number give "AB ". When both parts are empty the result is a single space, and
                // the incoming value is used instead, so clearing a field to null removes the
                // criterion.
                _polSN = _polSeria + " " + _polNumber;
                _criterions["PolSN"].RValue = _polSN == " " ? value : _polSN;
            }
        }
        public string PolNumber
        {
            get { return _polNumber; }
            set
            {
                _polNumber = value;
                _polSN = _polSeria + " " + _polNumber;
                _criterions["PolSN"].RValue = _polSN == " " ? value : _polSN;
            }
        }
        public string PolSN
        {
            get { return _polSN; }
            set
            {
                // The assigned value is ignored; the text is rebuilt from PolSeria and PolNumber.
                _polSN = _polSeria + " " + _polNumber;
                _criterions["PolSN"].RValue = _polSeria + " " + _polNumber;
            }
        }

        public string LastName
        {
            get { return _lastName; }
            set
            {
                _lastName = value;
                _criterions["LastName"].RValue = value;
            }
        }

        public string FirstName
        {
            get { return _firstName; }
            set
            {
                _firstName = value;
                _criterions["FirstName"].RValue = value;
            }
        }

        public string SecondName
        {
            get { return _secondName; }
            set
            {
                _secondName = value;
                _criterions["SecondName"].RValue = value;
            }
        }

        #region RecordsFoundString
        /// <summary>
        /// Reads Items.Count at call time, so it is only refreshed on screen when Apply raises a
        /// change for this property.
        /// </summary>
        public string RecordsFoundString { get { return "Найдено записей: " + Items.Count; } }
        #endregion //RecordsFoundString

        #region SMOCodes

        /// <summary>
        /// Each pair is an insurer code and a display name, filled in the constructors.
        /// </summary>
        IList<Tuple<int, string>> _smos;
        public IEnumerable<Tuple<int, string>> SMOs
        {
            get
            {
                return _smos;
            }
        }
        public IEnumerable<MO> MOs
        {
            get
            {
                return AmbDb.Current.MO.Values;
            }
        }

        #endregion //SMOCodes
         private DateTime? _dateFrom;
         public DateTime? DateFrom
        {
            get { return _dateFrom; }
            set 
            {
                _dateFrom = value;
              
                
               _criterions["DateFrom"].RValue=value;
               }
            
        }
              private DateTime? _dateTo;
        public DateTime? DateTo
        {
            get { return _dateTo; }
            set
            {
                _dateTo = value;
                
                _criterions["DateTo"].RValue = value;
                
            }
        }
        
        Doctor _doctor;
        public Doctor Doctor
        {
            get { return _doctor; }
        }
        public Ambulance.BaseClasses.MO MOCompany
        {
            get { return _mo; }
            set
            {
                _mo = value;
                if (value != null)
                    _criterions["MOCode"].RValue = value.Code;
                else
                    _criterions["MOCode"].RValue = null;
                OnPropertyChanged("MOCompany");
            }
        }

        int? _smocode;
        public int? SMOCode
        {
            get { return _smocode; }
            set
            {
                _smocode = value;
                var cl = _criterions["SMOCode"];
                // Choosing the current TFOMS code selects insurers from other regions, by
                // comparing the thousands part of SMOCode with that code. If the code were 45, an
                // SMOCode of 45012 gives 45 and is excluded, while 77003 gives 77 and matches.
                if (value == TFOMS.Current.Code && value.HasValue)
                {
                    cl.LValue = "cast(SMOCode/1000 as int)";
                    cl.Operation = OpCodes.NotEqual;
                    cl.RValue = TFOMS.Current.Code;
                    // Activates SMOCode > 0 so that zero insurer codes are not counted as
                    // other-region ones.
                    _criterions["SMOCode2"].RValue = 0;
                }
                else
                {
                    // Any other value, null included, is an ordinary equality test. A null clears
                    // it and also switches off the companion test.
                    cl.LValue = "SMOCode";
                    cl.Operation = OpCodes.Equal;
                    cl.RValue = value;
                    _criterions["SMOCode2"].RValue = null;
                }
                OnPropertyChanged("SMOCode");
            }
        }



        #region CallResult

        int? _tmResultId;
        public int? TmResultId
        {
            get { return _tmResultId; }
            set
            {
                _tmResultId = value;
                _criterions["TmResultId"].RValue = value;
                OnPropertyChanged("TmResultId");
            }
        }

        int? _callResultId;
        public int? CallResultId
        {
            get { return _callResultId; }
            set
            {
                _callResultId = value;
                _criterions["CallResultId"].RValue = value;
                OnPropertyChanged("CallResultId");

            }
        }
        string _callResultsId;
        public string CallResultsID
        {
            get { return _callResultsId; }
            set
            {
                _callResultsId = value;
                // Writes the string into the same criterion as CallResultId, so whichever of the
                // two properties was set last decides the filter.
                _criterions["CallResultId"].RValue = value;
                OnPropertyChanged("CallResultId");

            }
        }


        #endregion

        #region ChooseDoctor
        public ICommand ChooseDoctorCommand
        {
            get { return new ParameterlessCommand(ChooseDoctor); }
        }
        /// <summary>
        /// Doctors can only be picked within the selected medical organisation. Without one, a
        /// message is shown and nothing changes.
        /// </summary>
        public void ChooseDoctor()
        {
            if (_mo == null)
            {
                MessageBox.Show("Сначала нужно выбрать ЛПУ");
                return;
            }
            var doctWnd = new SelectDoctorWindow(_mo.Code);
            var d = doctWnd.ShowDialog();
            // ShowDialog returns a nullable bool; only an explicit true means a doctor was chosen,
            // so cancelling keeps the previous doctor and criterion.
            if (d.HasValue && d.Value)
            {
                _doctor = doctWnd.SelectedDoctor;
                // The criterion filters on the doctor's Id, not the object.
                _criterions["DoctorId"].RValue = _doctor.Id;
                OnPropertyChanged("Doctor");
            }
        }
        #endregion

        #region Apply
        public void Apply()
        {
            // Only criteria with a value reach the builder. An all-empty form makes Make return
            // empty text, which the check below treats as no filter.
            var bld = new SqlCriterionBuilder(_criterions.Values.Where(c => c.RValue != null));

            // Item1 is the WHERE text and Item2 its arguments, and both are passed straight to
            // Where.
            var tpl = bld.Make();
            
            using (var wrk = new AmbWorker())
            {
                var q = wrk.Cases.Include<PersonalData>().Include<Doctor>();
                if (!string.IsNullOrEmpty(tpl.Item1)) q = q.Where(tpl.Item1, tpl.Item2);
              
                // ToList runs the query inside the using block, before the worker is disposed. The
                // rows are projected into CaseRegistryView and wrapped in a new view that replaces
                // the previous results.
                Items = new DataGridCollectionView(q.Select(c => new CaseRegistryView(c)).ToList(), typeof(CaseRegistryView),false,false);
            }

            // Items was replaced, so the count text is refreshed explicitly.
            OnPropertyChanged("RecordsFoundString");
        }
        #endregion
        #region Apply
        /// <summary>
        /// Performs the same criterion collection, query and replacement of Items as Apply.
        /// </summary>
        public void ApplyDC()
        {
            var bld = new SqlCriterionBuilder(_criterions.Values.Where(c => c.RValue != null));

            var tpl = bld.Make();
            using (var wrk = new AmbWorker())
            {
               
                var q = wrk.Cases.Include<PersonalData>().Include<Doctor>();
                if (!string.IsNullOrEmpty(tpl.Item1)) q = q.Where(tpl.Item1, tpl.Item2);
                
                Items = new DataGridCollectionView(q.Select(c => new CaseRegistryView(c)).ToList(), typeof(CaseRegistryView), false, false);
            }

            OnPropertyChanged("RecordsFoundString");
        }
        #endregion
    }
}
