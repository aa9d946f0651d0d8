/*
 * A WPF view model for entering a new ambulance call case or editing an existing one. It also
 * validates the case, looks up the patient in the polis table and writes the result back. Screen
 * properties read and write a Case instance directly, except the policy and document series and
 * number, which live in separate fields until a save joins them. CommitChanges keeps a snapshot of
 * the Case's simple property values; the indexer uses it to keep an edited call date in its
 * original month, and RevertChanges restores from it. Save and SaveMEK validate, attach the case
 * to a monthly report and then insert or update it through AmbWorker.
 */
using System;
using System.Linq;
using System.Windows.Input;
using Ambulance.BaseClasses;
using System.Collections.Generic;
using System.Reflection;
using System.Data.Common;
using System.Windows;
using Dapper;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Text;
using System.ComponentModel;
using Ambulance.Staff;

namespace Ambulance.UI
{
    /// <summary>
    /// Implements IDataErrorInfo so bound controls show the indexer's messages; Dispose holds no
    /// resources.
    /// </summary>
    class CaseViewModel : Notifier, IDataErrorInfo, IDisposable
    {
        /// <summary>
        /// Birth dates earlier than this are rejected by the BirthDate validation.
        /// </summary>
        static readonly DateTime BIRTHDATE_TRESHOLD = new DateTime(1890, 1, 1); 

        /// <summary>
        /// The history-number suffix letter is stored as an offset from this character. The
        /// Cyrillic range U+0430–U+044F and the Latin range a–z both map to offsets from 0, but the
        /// getter always shows the Cyrillic letter.
        /// </summary>
        internal const char ADCHAR_RU_MIN = '\u0430';
        const char ADCHAR_RU_MAX = '\u044F';
        const char ADCHAR_EN_MIN = 'a';
        const char ADCHAR_EN_MAX = 'z';

        /// <summary>
        /// Holds property name → value pairs from the last CommitChanges, covering only Case
        /// properties of value type or string; PersonalData is not included.
        /// </summary>
        Dictionary<string, object> _originalValues;
        EditModes _editMode;
        /// <summary>
        /// Set by every patient-field setter; when true, Save stores a fresh PersonalData record
        /// and reassigns the case to a report even in edit mode.
        /// </summary>
        bool _patientDataModified;
        /// <summary>
        /// The policy and document parts are kept apart from _case so they can be edited and
        /// validated one by one; Save joins them into PolSN and DocSN.
        /// </summary>
        string _PolSeria;
        string _PolNumber;
        string _DocSeria;
        string _DocNumber;

        /// <summary>
        /// Each read returns a new DelegateCommand wrapping Save.
        /// </summary>
        public ICommand SaveCommand
        {
            get
            {
                return new DelegateCommand(Save);
            }
        }

        public ICommand FindInPolisCommand
        {
            get
            {
                return new DelegateCommand(FindInPolis);
            }
        }

        public EditModes EditMode
        {
            get { return _editMode; }
        }

        Case _case;
        /// <summary>
        /// Puts the view model into add mode with a freshly defaulted case and only doctors that
        /// have no RemoveDate.
        /// </summary>
        public CaseViewModel()
        {
            NewCase();
            _editMode = EditModes.AddNew;
            _patientDataModified = false;
            _doctors = AmbDb.Current.Doctors.Values.Where(d => d.RemoveDate == null).ToList();
            // A snapshot must exist before the indexer or RevertChanges reads _originalValues.
            CommitChanges();
        }

        /// <summary>
        /// Конструктор для режима редактирования
        /// </summary>
        public CaseViewModel(Case cs)
        {
            // Edit mode works on the caller's Case instance itself, so changes are visible to
            // whoever holds it even before a save.
            _case = cs; 
            _editMode = EditModes.EditExisting;
            _patientDataModified = false;
            // An indexer lookup, so a DocId that is not a key of DocTypes makes construction fail.
            _selectedDoc = AmbDb.Current.DocTypes[_case.PersonalData.DocId];
            _doctors = AmbDb.Current.Doctors.Values.Where(d => d.RemoveDate == null).ToList();
            // A doctor who has since been removed is added back so the case's own doctor can still
            // be shown and selected.
            if (cs.Doctor.RemoveDate != null)
            {
                _doctors.Add(cs.Doctor);
            }
            if (_case.PersonalData.DocSN!=null)
            {
                // DocSN holds "series|number" (a value without "|" is a number with no series),
                // and an empty part becomes null so the pattern checks in the indexer treat it as
                // not entered.
                var DocNumbers = _case.PersonalData.DocSN.Contains("|") ? _case.PersonalData.DocSN.Split('|') : new[] { "", _case.PersonalData.DocSN };
                _DocSeria =  ((DocNumbers[0] != "") ? DocNumbers[0] : null);
                _DocNumber = ((DocNumbers[1] != "") ? DocNumbers[1] : null);
            }
            if (_case.PersonalData.PolSN != null)
            {
                // PolSN holds "series number", so a stored single space gives a null series and an
                // empty number, and a value without a space a null series.
                var PolNumbers = _case.PersonalData.PolSN.Contains(" ") ? _case.PersonalData.PolSN.Split(' ') : new[] { "", _case.PersonalData.PolSN };
                _PolSeria = ((PolNumbers[0] != "") ? PolNumbers[0] : null);
                _PolNumber = PolNumbers[1];
            }
            CommitChanges();
        }


        /// <summary>
        /// Replaces _case with defaults: the first call result and first TM result keys, the first
        /// doctor without a RemoveDate, and an empty male patient. First throws if any of these
        /// collections has no such entry.
        /// </summary>
        public void NewCase()
        {
            var d = DateTime.Now;
            // Seconds and milliseconds are dropped, e.g. 14:37:52.8 becomes 14:37:00, and the same
            // value is used for the call, arrival and end dates.
            var dt = new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0);
            _case = new Case
            {
                IDRMP = (short)AmbDb.Current.CallResults.First().Key,
                IDIZ = (short)AmbDb.Current.TmResults.First().Key,
                StartDate = dt,
                ArrivalDate = dt,
                EndDate = dt,
                HType = 1,
                Doctor = AmbDb.Current.Doctors.Values.First(p => p.RemoveDate == null),
                PersonalData = new PersonalData
                {
                    LastName = string.Empty,
                    FirstName = string.Empty,
                    SecondName = string.Empty,
                    IsMale = true
                },
                MOCode = ProgramContext.Current.Company.Code
            };
            _case.DoctId = _case.Doctor.Id;
            // Uses the default DocId of the new PersonalData to pick the initial document type.
            _selectedDoc = AmbDb.Current.DocTypes[_case.PersonalData.DocId];
            _PolSeria = null;
            _PolNumber = null;
            _DocSeria = null;
            _DocNumber = null;
        }

        /// <summary>
        /// Raises PropertyChanged for every public property of this class, so all bindings and
        /// validations re-read after NewCase swaps in a new case.
        /// </summary>
        void UpdateBindings()
        {
            var props = typeof(CaseViewModel).GetProperties();
            foreach (var p in props)
            {
                OnPropertyChanged(p.Name);
            }
        }

        /// <summary>
        /// Delegates the duplicate check to HistoryNumberUniquityChecker on the whole case.
        /// </summary>
        bool CheckHistoryNumberUniquity(Case obj)
        {
            var checker = new Ambulance.Staff.HistoryNumberUniquityChecker(obj);
            return checker.Check();
        }

        /// <summary>
        /// Returns one line per failed rule for the named property, or for every rule when the name
        /// is null or empty, as Error does. It returns null when nothing fails, which WPF reads as
        /// valid.
        /// </summary>
        public string this[string propertyName]
        {
            get
            {
                var builder = new StringBuilder();
                if (string.IsNullOrEmpty(propertyName) || propertyName == "HistoryNumber")
                {
                    if (!CheckHistoryNumberUniquity(_case))
                    {
                        builder.AppendLine("Такой номер истории сегодня уже существует");
                    }
                }
                if (string.IsNullOrEmpty(propertyName) || propertyName == "CallDate")
                {
                    if (_case.StartDate > DateTime.Now)
                    {
                        builder.AppendLine("Дата вызова больше текущей даты");
                    }
                    
                    // This check needs _originalValues, which both constructors fill through
                    // CommitChanges; after a save the snapshot is refreshed, so the saved date
                    // becomes the new reference month.
                    if (EditMode==EditModes.EditExisting)
                    {
                        var startDate = _case.StartDate;
                        // The month and year taken from the snapshot keep an edited record inside
                        // its filed monthly report.
                        if (startDate.Month != ((DateTime)_originalValues["StartDate"]).Month || startDate.Year != ((DateTime)_originalValues["StartDate"]).Year)
                        {
                            builder.AppendLine("Невозможно поменять дату на другой месяц");
                        }
                    }
                }

                if (string.IsNullOrEmpty(propertyName) || propertyName == "ArrivalDate")
                {
                    // A missing arrival date is only an error when adding; an existing case may
                    // keep it empty.
                    if (!_case.ArrivalDate.HasValue)
                    {
                        if (EditMode==EditModes.AddNew)
                        {
                            builder.AppendLine("Нужно заполнить дату прибытия");
                        }
                    }
                    else
                    {
                        if (_case.ArrivalDate < _case.StartDate)
                        {
                            builder.AppendLine("Дата прибытия меньше даты вызова");
                        }
                    }
                }
                if (string.IsNullOrEmpty(propertyName) || propertyName == "EndDate")
                {
                    if (!_case.EndDate.HasValue)
                    {
                        if (EditMode==EditModes.AddNew)
                        {
                            builder.AppendLine("Нужно заполнить дату окончания");
                        }
                    }
                    else
                    {
                        // If ArrivalDate is null, the lifted comparison is false, so no error is
                        // reported.
                        if (_case.EndDate < _case.ArrivalDate)
                        {
                            builder.AppendLine("Дата окончания меньше даты прибытия");
                        }
                    }
                }
                if (string.IsNullOrEmpty(propertyName) || propertyName == "PolSeria")
                {
                    // Series is optional; only a value longer than four characters fails.
                    if (!string.IsNullOrEmpty(_PolSeria) && 
                        _PolSeria.Length > 4)
                    {
                        builder.AppendLine("Длина серии не должна превышать 4");
                    }
                }
                if (string.IsNullOrEmpty(propertyName) || propertyName == "PolNumber")
                {
                    // An empty number passes; for example, "1234" fails and "12345" passes.
                    if (!string.IsNullOrEmpty(_PolNumber))
                    {
                        if (_PolNumber.Length > 16 || _PolNumber.Length<5)
                        {
                            builder.AppendLine("Количество знаков в номере должно быть между 5 и 16");
                        }
                    }
                }
                if (string.IsNullOrEmpty(propertyName) || propertyName == "BirthDate")
                {
                    // A null birth date makes both lifted comparisons false, so it is not reported
                    // here; Save checks it only when a policy number is entered.
                    if (_case.PersonalData.BirthDate > DateTime.Now || _case.PersonalData.BirthDate < BIRTHDATE_TRESHOLD)
                    {
                        builder.AppendLine("Неверная дата рождения");
                    }
                }
                if (string.IsNullOrEmpty(propertyName) || propertyName == "DocSeria")
                {
                    // Both document checks run only once either part is entered. A missing part is
                    // matched as an empty string, so the type's pattern must accept empty for a
                    // number-only document.
                    if (_DocSeria!= null || _DocNumber!=null)
                    {
                        // DOCSER from the selected document type is anchored with ^ and $, so the
                        // whole series must match.
                        if (!Regex.IsMatch(_DocSeria ?? string.Empty, "^" + SelectedDoc.DOCSER + "$"))
                        {
                            builder.AppendLine("Серия документа не соответствует шаблону");
                        }
                    }
                }
                if (string.IsNullOrEmpty(propertyName) || propertyName == "DocNumber")
                {
                    if (_DocSeria != null || _DocNumber != null)
                    {
                        if (!Regex.IsMatch(_DocNumber ?? string.Empty, "^" + SelectedDoc.DOCNUM + "$"))
                        {
                            builder.AppendLine("Номер документа не соответствует шаблону");
                        }
                    }
                }

                // An empty builder returns null, which IDataErrorInfo treats as no error.
                if (builder.Length==0)
                {
                    return null;
                }
                else
                {
                    return builder.ToString();
                }
            }
        }

        public string Error
        {
            get { return this[null]; }
        }

        DOC _selectedDoc;
        

        /// <summary>
        /// Setting the document type also writes its IDDOC into the patient data. It raises
        /// DocSeria and DocNumber so their pattern checks rerun against the new type.
        /// </summary>
        public DOC SelectedDoc
        {
            get
            {
                return _selectedDoc;
            }
            set
            {
                _selectedDoc = value;
                _case.PersonalData.DocId = value.IDDOC;
                OnPropertyChanged("SelectedDoc");
                OnPropertyChanged("DocSeria");
                OnPropertyChanged("DocNumber");
            }
        }

        public IEnumerable<DOC> DocumentTypes
        {
            get
            {
                return App.CurrentDb.DocTypes;
            }
        }

        List<Doctor> _doctors;
        /// <summary>
        /// Stores the id and the matching Doctor object; the dictionary lookup throws for an
        /// unknown id.
        /// </summary>
        public int SelectedDoctorId
        {
            get
            {
                return _case.DoctId;
            }
            set
            {
                _case.DoctId = value;
                _case.Doctor = AmbDb.Current.Doctors[value];
                // The thrombolysis control's visibility depends on the new doctor's Spec.
                OnPropertyChanged("IsTrombolisisAllowed");
            }
        }

        public IEnumerable<Doctor> Doctors
        {
            get { return _doctors; }
        }

        /// <summary>
        /// Combines the numeric history number with an optional letter suffix: HistoryNumber 123
        /// with AdHistoryNumber 1 reads as "123б", and AdHistoryNumber 0 as "123".
        /// </summary>
        public string HistoryNumber
        {
            get
            {
                if (_case.AdHistoryNumber == 0)
                {
                    return _case.HistoryNumber.ToString();
                }
                else
                {
                    return _case.HistoryNumber.ToString() + Convert.ToChar(_case.AdHistoryNumber + ADCHAR_RU_MIN);
                }
            }
            set
            {
                // An empty or null value sets HistoryNumber to 0 and leaves AdHistoryNumber as it
                // was.
                int ihn = 0;
                if (!string.IsNullOrEmpty(value))
                {
                    int iadhn = 0;
                    char lastch = value.Last();
                    if (Char.IsNumber(lastch))
                    {
                        // With a digit last, the whole text must parse as an integer, otherwise
                        // Convert throws FormatException; the suffix offset stays 0.
                        ihn = Convert.ToInt32(value);
                    }
                    else
                    {
                        if (lastch >= ADCHAR_RU_MIN && lastch <= ADCHAR_RU_MAX)
                        {
                            // For example, "123б" gives offset 1 ('б' − 'а') and number 123;
                            // "123b" also gives offset 1.
                            iadhn = lastch - ADCHAR_RU_MIN;
                        }
                        else if (lastch >= ADCHAR_EN_MIN && lastch <= ADCHAR_EN_MAX)
                        {
                            iadhn = lastch - ADCHAR_EN_MIN;
                        }
                        else
                        {
                            // Any other last character is rejected. The exception leaves the case
                            // unchanged because nothing has been written yet.
                            throw new Exception("Номер карты содержит недопустимые символы");
                        }
                        ihn = Convert.ToInt32(value.Substring(0, value.Length - 1));
                    }
                    // A trailing 'а' or 'a' gives offset 0, so "123a" is stored the same as "123"
                    // and reads back without a letter.
                    _case.AdHistoryNumber = (byte)iadhn;
                }
                _case.HistoryNumber = ihn;
                OnPropertyChanged("HistoryNumber");
            }
        }

        public string DiagCode
        {
            get
            {
                return _case.DiagCode;
            }
            set
            {
                _case.DiagCode = value;
                OnPropertyChanged("DiagCode");
            }
        }

        public DateTime CallDate
        {
            get
            {
                return _case.StartDate;
            }
            // The call date feeds the HistoryNumber and ArrivalDate validations, so those are
            // re-raised to refresh their errors.
            set
            {
                _case.StartDate = value;
                OnPropertyChanged("CallDate");
                OnPropertyChanged("HistoryNumber");
                OnPropertyChanged("ArrivalDate");
            }
        }

        public DateTime? ArrivalDate
        {
            get
            {
                return _case.ArrivalDate;
            }
            set
            {
                // EndDate is re-raised because its validation compares against the arrival date.
                _case.ArrivalDate = value;
                OnPropertyChanged("ArrivalDate");
                OnPropertyChanged("EndDate");
            }
        }

        public DateTime? EndDate
        {
            get
            {
                return _case.EndDate;
            }
            set
            {
                _case.EndDate = value;
                OnPropertyChanged("EndDate");
            }
        }

        public int CallResultId
        {
            get
            {
                return _case.IDRMP;
            }
            set
            {
                _case.IDRMP = (short)value;
                OnPropertyChanged("CallResultId");
            }
        }

        public int TmResultId
        {
            get
            {
                return _case.IDIZ;
            }
            set
            {
                _case.IDIZ = (short)value;
                OnPropertyChanged("TmResultId");
            }
        }

        public byte HelpTypeId
        {
            get
            {
                return _case.HType;
            }
            set
            {
                _case.HType = value;
                OnPropertyChanged("HelpTypeId");
            }
        }

        public int BrigId
        {
            get
            {
                return _case.BrigId;
            }
            set
            {
                _case.BrigId = value;
                OnPropertyChanged("BrigId");
            }
        }

        public bool Tromb
        {
            get
            {
                return _case.Trombolisis;
            }
            set
            {
                _case.Trombolisis = value;
                OnPropertyChanged("Tromb");
            }
        }

        /// <summary>
        /// Read-only here; SaveMEK reads and clears the same sanction value on the case.
        /// </summary>
        public decimal? SankMEK
        {
            get
            {
                return _case.SANK_MEK;
            }
        }

        public string PolSeria
        {
            get
            {
                return _PolSeria;
            }
            set
            {
                if (value!=null)
                {
                    // Series is stored trimmed and upper-cased, so " ab " becomes "AB".
                    value = value.Trim().ToUpper(); 
                }
                _PolSeria = value;
                _patientDataModified = true;
                OnPropertyChanged("PolSeria");
            }
        }

        public string PolNumber
        {
            get
            {
                return _PolNumber;
            }
            set
            {
                if (value != null)
                {
                    value = value.Trim();
                }
                _PolNumber = value;
                _patientDataModified = true;
                OnPropertyChanged("PolNumber");
            }
        }

        public string LastName
        {
            get
            {
                return _case.PersonalData.LastName;
            }
            set
            {
                // Trim on a null value throws, so the view must pass a string.
                _case.PersonalData.LastName = value.Trim();
                _patientDataModified = true;
                OnPropertyChanged("LastName");
            }
        }

        public string FirstName
        {
            get
            {
                return _case.PersonalData.FirstName;
            }
            set
            {
                _case.PersonalData.FirstName = value.Trim();
                _patientDataModified = true;
                OnPropertyChanged("FirstName");
            }
        }

        public string SecondName
        {
            get
            {
                return _case.PersonalData.SecondName;
            }
            set
            {
                _case.PersonalData.SecondName = (value != null) ? value.Trim() : null;
                _patientDataModified = true;
                OnPropertyChanged("SecondName");
            }
        }

        public DateTime? BirthDate
        {
            get
            {
                return _case.PersonalData.BirthDate;
            }
            set
            {
                _case.PersonalData.BirthDate = value;
                _patientDataModified = true;
                OnPropertyChanged("BirthDate");
            }
        }

        /// <summary>
        /// Inverted mapping for a two-choice control: 0 means male and 1 means female.
        /// </summary>
        public int IsMale
        {
            get
            {
                if (!_case.PersonalData.IsMale)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                // Any value other than 1 is stored as male.
                _case.PersonalData.IsMale = !(value == 1);
                _patientDataModified = true;
                OnPropertyChanged("IsMale");
            }
        }

        public string DocSeria
        {
            get
            {
                return _DocSeria;
            }
            set
            { 
                // Series is upper-cased but not trimmed; the number is stored as entered.
                _DocSeria = (value!=null)?value.ToUpper():null;
                _patientDataModified = true;
                OnPropertyChanged("DocSeria");
            }
        }

        public string DocNumber
        {
            get
            {
                return _DocNumber;
            }
            set
            {
                _DocNumber = value;
                _patientDataModified = true;
                OnPropertyChanged("DocNumber");
            }
        }

        public Visibility IsTrombolisisAllowed
        {
            get
            {
                // The listed Spec codes of the case's doctor decide visibility; Hidden keeps the
                // control's layout space.
                if (_case.Doctor.Spec == 112205
                    || _case.Doctor.Spec == 1103
                    ||_case.Doctor.Spec==25)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Hidden;
                }
            }
        }


        /// <summary>
        ///Заполняет данные для персоны и не изменяет тип, номер документа. 
        /// </summary>
        void FillPersonalData(PolisRecord pol)
        {
            // Expects SN as "series number"; an SN without a space makes N[1] throw. Fields are
            // set through the public setters, so they mark the patient modified and notify the
            // view.
            var N = pol.SN.Split(' ');
            PolSeria = N[0];
            PolNumber = N[1];
            LastName = pol.FAMILY;
            FirstName = pol.NAME;
            SecondName = pol.FATHER;
            // The polis record's "М" maps to 0 (male); any other value maps to female.
            IsMale = (pol.SEX == "М" ? 0 : 1);
            DateTime csDate;
            // If BIRTHDAY does not parse, the current birth date is kept.
            if (DateTime.TryParse(pol.BIRTHDAY, out csDate))
            {
                BirthDate = csDate;
            }
        }

        /// <summary>
        /// Searches by the exact policy when a number is entered, otherwise by name. One match
        /// fills the form, several open a picker dialog, and none changes nothing.
        /// </summary>
        public void FindInPolis(object parameter)
        {
            string query = @"select SN,FAMILY,NAME,FATHER,SEX,BIRTHDAY,ADRES from polis ";
            using (var db = new DbWorker(AmbDb.Current))
            {
                PolisRecord record;
                IEnumerable<PolisRecord> records;
                if (!string.IsNullOrEmpty(_PolNumber))
                {
                    query += "where SN=@SN";
                    // With no series the key becomes " " + number, e.g. " 12345", matching how
                    // Save writes PolSN. SingleOrDefault throws if more than one row shares that
                    // SN.
                    record = db.Connection.Query<PolisRecord>(query, new { SN = PolSeria + " " + PolNumber }, null, true, null, null).SingleOrDefault();
                    if (record!=null)
                    {
                        FillPersonalData(record);
                    }
                }
                else
                {
                    // Last and first name are always required filters. Patronymic and birthday are
                    // added only when entered, while the parameter object always carries all four
                    // values.
                    query += "where FAMILY=@Family and NAME=@Name";
                    if (!string.IsNullOrEmpty(SecondName))
                    {
                        query += " and FATHER=@Father";
                    }
                    if (BirthDate != null)
                    {
                        query += " and BIRTHDAY=@Birthday";
                    }

                    var queryParams = new
                    {
                        Family = LastName,
                        Name = FirstName,
                        Father = SecondName,
                        Birthday = BirthDate != null ? BirthDate.Value.ToShortDateString() : null
                    };
                    records = db.Connection.Query<PolisRecord>(query, queryParams, null, true, null, null);
                    var count = records.Count();
                    // Count runs over the buffered result, so the sequence is not queried again.
                    if (count > 1)
                    {
                        var window = new polisWindow();
                        window.dataGrid1.ItemsSource = records;
                        var windowResult = window.ShowDialog();
                        if (windowResult == true)
                        {
                            // The dialog's selected row is filled only when the dialog returns
                            // true.
                            FillPersonalData((PolisRecord)window.dataGrid1.SelectedItem);
                        }
                    }

                    else if (count == 1)
                    {
                        FillPersonalData(records.First());
                    }
                }
            }
        }

        /// <summary>
        /// Validates first; each failed check shows a message and returns before anything is
        /// written. Then it assigns a report, builds the stored policy and document strings, and
        /// inserts or updates through AmbWorker. Any exception ends as a message box.
        /// </summary>
        public void Save(object parameter)
        {
            try //global exception handler
            {
                // An ordinary save files the case under its call date and clears prNov; SaveMEK
                // sets both differently.
                _case.InputDate = _case.StartDate;
                _case.prNov = false;
                // A policy number requires a birth date and the first and last names.
                if (!string.IsNullOrEmpty(PolNumber))
                {
                    if (BirthDate == null || string.IsNullOrEmpty(LastName)
                        || string.IsNullOrEmpty(FirstName))
                    {
                        MessageBox.Show("Если введен полис, то нужно ввести дату рождения и ФИО");
                        return;
                    }
                }
                if (DiagCode == null)
                {
                    MessageBox.Show("Не задан диагноз");
                    return;
                }
                // The diagnosis code must be a key of the loaded diagnosis dictionary.
                if (DiagCode!=null && !AmbDb.Current.DiagsDictionary.ContainsKey(_case.DiagCode))
                {
                    MessageBox.Show("Такого диагноза не существует");
                    return;
                }
                // Runs every indexer rule at once through this[null].
                var error = Error;
                if (error!=null)
                {
                    MessageBox.Show(error);
                    return;
                }

                // In edit mode with untouched patient data, the case keeps its existing report.
                if (_patientDataModified || EditMode==EditModes.AddNew)
                {
                    using (var db = new DbWorker(AmbDb.Current))
                    {
                        // Looks up the open report for the call month with no payer.
                        // SingleOrDefault gives 0 when none exists and throws if several match.
                        var repId = db.Connection.Query<int>("select id from Reports where month=@Month and year=@Year and payer is null",
                            new { Month = _case.StartDate.Month, Year = _case.StartDate.Year }).SingleOrDefault();
                        if (repId == 0)
                        {
                            // Creates the report for that month and reads back its new identity in
                            // the same batch.
                            repId = db.Connection.Query<int>("insert Reports (Month,Year,MOCode) values (@Month, @Year, @MOCode) select cast(scope_identity() as int)",
                                new { Month = _case.StartDate.Month, Year = _case.StartDate.Year, MOCode = ProgramContext.Current.Company.Code }).Single();
                        }
                        _case.ReportId = repId; 
                        _case.SMOCode = null;
                    }
                  }
                // An absent policy number is stored as a single space, which the edit constructor
                // reads back as a null series and an empty number.
                _case.PersonalData.PolSN = PolNumber != null ? PolSeria + ' ' + PolNumber : " ";
                // The document is stored as series and number joined by "|", which the edit
                // constructor splits; the "|" alone is written when no document was entered.
                _case.PersonalData.DocSN = (DocSeria == null && DocNumber == null) ? "|" : DocSeria + '|' + DocNumber;
                if (_case.PersonalData.DocSN == null)
                {
                    _case.PersonalData.DocId = 0;
                }
                if (_case.SMOCode == 0 && _case.SMOCode!=null)
                {
                    _case.SMOCode = null;
                }


                using (var aw = new AmbWorker())
                {
                    if (_patientDataModified || EditMode==EditModes.AddNew)
                    {
                        // Stores the patient data and takes the returned id, so the case points to
                        // the current patient version.
                        _case.PatientId = aw.PersonalData.AddPersonalData(_case.PersonalData);
                    }
                    if (EditMode==EditModes.AddNew)
                    {
                        _case.Id = aw.Cases.Insert(_case);
                    }
                    else
                    {
                        aw.Cases.Update(_case);
                    }
                    // Refreshes the snapshot so the next month check and RevertChanges use the
                    // saved values.
                    CommitChanges();
                }
                MessageBox.Show("Изменения успешно сохранены!");
                // After adding, the form resets to a new default case for the next entry; edit
                // mode keeps the saved case on screen.
                if (EditMode==EditModes.AddNew)
                {
                    NewCase();
                    UpdateBindings();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Adds a named parameter, sending null as DBNull.Value.
        /// </summary>
        static void AddParameter(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        /// <summary>
        /// Re-submits a case after a sanction check. It checks that the re-submission is one month
        /// on, that the case was not already re-submitted, and the usual rules. It then files the
        /// case under the current month, and a sanctioned case is inserted as a new row.
        /// </summary>
        public void SaveMEK(object parameter)
        {
            try
            {
                // Only months are compared: an input month of 3 with the current month 4 gives
                // true.
                var nextMonth = (DateTime.Now.Month - _case.InputDate.Month == 1);

                // Covers the year boundary: a December input with a current January month counts
                // as the next month.
                if ((DateTime.Now.Month == 1) && (_case.InputDate.Month == 12))
                {
                    nextMonth = true;
                }

                if (!nextMonth)
                {
                    MessageBox.Show("Прошло больше месяца со времени проведения МЭК, вы не можете предъявить случай в следующем реестре");
                }
                else
                {
                    using (var c = new AmbWorker())
                    {
                        var command = c.CreateCommand();
                        // Looks for a row equal to this case in every listed field but with an
                        // input month different from its call month, meaning it was already
                        // re-submitted.
                        command.CommandText = @"SELECT id
                                                        FROM Cases
                                                        where
                                                        HistoryNumber=@HistoryNumber and 
                                                        StartDate=@StartDate and 
                                                        DiagCode=@DiagCode and 
                                                        IDRMP=@IDRMP and 
                                                        IDIZ=@IDIZ and 
                                                        PatientId=@PatientId and 
                                                        DoctId=@DoctId and 
                                                        Trombolisis=@Trombolisis and 
                                                        HType=@HType and 
                                                        MOCode=@MOCode and 
                                                        ArrivalDate=@ArrivalDate and 
                                                        EndDate=@EndDate and 
                                                        month(InputDate)!=month(@StartDate) and
                                                        AdHistoryNumber=@AdHistoryNumber and 
                                                        Sum=@Sum";
                        AddParameter(command, "@HistoryNumber", _case.HistoryNumber);
                        AddParameter(command, "@StartDate", _case.StartDate);
                        AddParameter(command, "@DiagCode", _case.DiagCode);
                        AddParameter(command, "@IDRMP", _case.IDRMP);
                        AddParameter(command, "@IDIZ", _case.IDIZ);
                        AddParameter(command, "@PatientId", _case.PatientId);
                        AddParameter(command, "@DoctId", _case.DoctId);
                        AddParameter(command, "@Trombolisis", Convert.ToInt32(_case.Trombolisis));
                        AddParameter(command, "@HType", _case.HType);
                        AddParameter(command, "@MOCode", _case.MOCode);
                        AddParameter(command, "@ArrivalDate", _case.ArrivalDate);
                        AddParameter(command, "@EndDate", _case.EndDate);
                        AddParameter(command, "@AdHistoryNumber", _case.AdHistoryNumber);
                        AddParameter(command, "@Sum", _case.Sum);
                        // ExecuteScalar returns null when no row matches; Convert.ToInt32 turns
                        // that into 0.
                        var resubmittedId = Convert.ToInt32(command.ExecuteScalar());
                        if (resubmittedId != 0)
                        {
                            MessageBox.Show("Случай уже предъявлен в следующем реестре");
                            return;
                        }

                    }
                    // Same validation sequence as in Save, run only after the duplicate lookup.
                    if (!string.IsNullOrEmpty(PolNumber))
                    {
                        if (BirthDate == null || string.IsNullOrEmpty(LastName)
                            || string.IsNullOrEmpty(FirstName))
                        {
                            MessageBox.Show("Если введен полис, то нужно ввести дату рождения и ФИО");
                            return;
                        }
                    }
                    if (DiagCode == null)
                    {
                        MessageBox.Show("Не задан диагноз");
                        return;
                    }
                    if (DiagCode!=null && !AmbDb.Current.DiagsDictionary.ContainsKey(_case.DiagCode))
                    {
                        MessageBox.Show("Такого диагноза не существует");
                        return;
                    }
                    var error = Error;
                    if (error!=null)
                    {
                        MessageBox.Show(error);
                        return;
                    }

                    // The case now belongs to the current month's register rather than the month
                    // of its call date.
                    _case.InputDate = DateTime.Now;
                    _case.IsFrozen = false;

                    // prNov becomes true only when a positive sanction exists and prNov was false;
                    // in every other case it is reset to false.
                    if (_case.SANK_MEK > 0 && _case.SANK_MEK != null && !_case.prNov)
                    {
                        _case.prNov = true;
                    }
                    else
                    {
                        _case.prNov = false;
                    }

                    // A sanctioned re-submission always gets the current month's report and has
                    // its SMO code and sanction cleared.
                    if (_patientDataModified || EditMode==EditModes.AddNew || _case.prNov)
                    {
                        using (var db = new DbWorker(AmbDb.Current))
                        {
                            var repId = db.Connection.Query<int>("select id from Reports where month=@Month and year=@Year and payer is null",
                                new { Month = _case.InputDate.Month, Year = _case.InputDate.Year }).SingleOrDefault();
                            if (repId == 0)
                            {
                                repId = db.Connection.Query<int>("insert Reports (Month,Year,MOCode) values (@Month, @Year, @MOCode) select cast(scope_identity() as int)",
                                    new { Month = _case.InputDate.Month, Year = _case.InputDate.Year, MOCode = ProgramContext.Current.Company.Code }).Single();
                            }
                            _case.ReportId = repId;
                            _case.SMOCode = null;
                            _case.SANK_MEK = null;
                        }
                    }
                    _case.PersonalData.PolSN = PolNumber != null ? PolSeria + ' ' + PolNumber : " ";
                    _case.PersonalData.DocSN = (DocSeria == null && DocNumber == null) ? "|" : DocSeria + '|' + DocNumber;
                    if (_case.PersonalData.DocSN == null)
                    {
                        _case.PersonalData.DocId = 0;
                    }
                    if (_case.SMOCode == 0 && _case.SMOCode!=null)
                    {
                        _case.SMOCode = null;
                    }


                    using (var aw = new AmbWorker())
                    {
                        if (_patientDataModified || EditMode==EditModes.AddNew)
                        {
                            _case.PatientId = aw.PersonalData.AddPersonalData(_case.PersonalData);
                        }
                        // A sanctioned case is inserted as a new row and _case.Id takes the new
                        // id; otherwise the add/edit rule from Save applies.
                        if (_case.prNov)
                        {
                            _case.Id = aw.Cases.Insert(_case);
                        }
                        else if (EditMode == EditModes.AddNew)
                        {
                            _case.Id = aw.Cases.Insert(_case);
                        }
                        else
                        {
                            aw.Cases.Update(_case);
                        }
                        CommitChanges();
                    }
                    MessageBox.Show("Изменения успешно сохранены!");
                    if (EditMode==EditModes.AddNew)
                    {
                        NewCase();
                        UpdateBindings();
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }

        }

        /// <summary>
        /// Writes the snapshot back onto _case by reflection. It covers only value-type and string
        /// properties, not PersonalData or the separate policy and document fields, and raises no
        /// change notifications.
        /// </summary>
        public void RevertChanges()
        {
            // The property list must match the one in CommitChanges, or a name would be missing
            // from _originalValues.
            var fields = typeof(Case).GetProperties().Where(p => p.PropertyType.IsValueType || p.PropertyType == typeof(string) || p.PropertyType == typeof(DateTime)).ToArray();
            for (int i = 0; i < fields.Length; i++)
            {
                fields[i].SetValue(_case, _originalValues[fields[i].Name], null);
            }
        }

        /// <summary>
        /// Snapshots _case's value-type and string properties by name; the constructors and both
        /// save methods call it.
        /// </summary>
        public void CommitChanges()
        {
            var fields = typeof(Case).GetProperties().Where(p => p.PropertyType.IsValueType || p.PropertyType == typeof(string) || p.PropertyType == typeof(DateTime)).ToArray();
            // A new dictionary replaces the old one, so nothing from an earlier snapshot remains.
            _originalValues = new Dictionary<string, object>(fields.Length);
            for (int i = 0; i < fields.Length; i++)
            {
                _originalValues[fields[i].Name] = fields[i].GetValue(_case, null);
            }
        }

        public void Dispose()
        {
        }
    }
}
