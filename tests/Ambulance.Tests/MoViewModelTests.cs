using System;
using System.Collections.Generic;
using System.Reflection;
using Ambulance.BaseClasses;
using Xunit;

namespace Ambulance.Tests
{
    /// <summary>
    /// The call card of the medical organisation (CaseViewModel, internal, so reached through
    /// reflection) on the checks that need no database; the history-number check and Error query the
    /// database and are left out. The month switch of the main window is not reachable here: every
    /// concrete period view reloads from the database on each switch.
    /// </summary>
    [Collection("AmbDb.Current")]
    public class MoViewModelTests
    {
        private static readonly Type CaseViewModelType = typeof(MO).Assembly.GetType("Ambulance.UI.CaseViewModel");
        private static readonly DOC Passport = new DOC { IDDOC = 0, DOCNAME = "Паспорт", DOCSER = @"\d{2} \d{2}", DOCNUM = @"\d{6}" };

        private static object Card(params object[] args)
        {
            return Activator.CreateInstance(CaseViewModelType, args);
        }

        private static object Get(object card, string property)
        {
            return CaseViewModelType.GetProperty(property).GetValue(card, null);
        }

        private static void Set(object card, string property, object value)
        {
            CaseViewModelType.GetProperty(property).SetValue(card, value, null);
        }

        private static string Error(object card, string property)
        {
            return (string)CaseViewModelType.GetProperty("Item").GetValue(card, new object[] { property });
        }

        private static Doctor SetUpDirectories()
        {
            var retired = new Doctor { Id = 1, Code = 10, FullName = "Петров", Spec = 25, RemoveDate = new DateTime(2020, 1, 1) };
            var doctor = new Doctor { Id = 2, Code = 11, FullName = "Иванов", Spec = 25 };
            AmbDb.Current.Doctors = new Dictionary<int, Doctor> { { 1, retired }, { 2, doctor } };
            AmbDb.Current.DocTypes = new List<DOC> { Passport };
            AmbDb.Current.CallResults = new Dictionary<int, string> { { 401, "Оказана помощь" } };
            AmbDb.Current.TmResults = new Dictionary<int, string> { { 402, "Улучшение" } };
            return doctor;
        }

        /// <summary>J05: a new card starts valid with an active doctor, and needs arrival and end times.</summary>
        [Fact]
        public void NewCardStartsValidAndRequiresArrivalAndEnd()
        {
            var doctor = SetUpDirectories();
            ProgramContext.Init(new MO { Code = 45001, ShortName = "ГБУ ССМП" });

            var card = Card();
            Assert.Equal("AddNew", Get(card, "EditMode").ToString());
            Assert.Equal(doctor.Id, Get(card, "SelectedDoctorId"));
            Assert.Equal(401, Get(card, "CallResultId"));
            Assert.Equal(402, Get(card, "TmResultId"));
            Assert.Equal(0, Get(card, "IsMale"));
            Assert.Same(Passport, Get(card, "SelectedDoc"));
            Assert.Equal(Get(card, "CallDate"), Get(card, "ArrivalDate"));
            Assert.Null(Error(card, "CallDate"));
            Assert.Null(Error(card, "ArrivalDate"));
            Assert.Null(Error(card, "EndDate"));

            Set(card, "ArrivalDate", null);
            Set(card, "EndDate", null);
            Assert.Contains("Нужно заполнить дату прибытия", Error(card, "ArrivalDate"));
            Assert.Contains("Нужно заполнить дату окончания", Error(card, "EndDate"));

            Set(card, "CallDate", DateTime.Now.AddDays(1));
            Assert.Contains("Дата вызова больше текущей даты", Error(card, "CallDate"));
        }

        /// <summary>J06: an edited card keeps its month, its times in order, and the policy, birth date and document formats.</summary>
        [Fact]
        public void EditedCardChecksMonthTimesAndPatientData()
        {
            var doctor = SetUpDirectories();
            var start = new DateTime(2024, 3, 10, 12, 0, 0);
            var card = Card(new Case
            {
                Id = 5,
                StartDate = start,
                ArrivalDate = start.AddMinutes(20),
                EndDate = start.AddMinutes(60),
                DoctId = doctor.Id,
                Doctor = doctor,
                PersonalData = new PersonalData { DocId = 0, PolSN = "AB 12345", DocSN = "12 34|567890", BirthDate = new DateTime(1980, 1, 1) }
            });
            Assert.Equal("EditExisting", Get(card, "EditMode").ToString());
            Assert.Equal("AB", Get(card, "PolSeria"));
            Assert.Equal("12345", Get(card, "PolNumber"));
            Assert.Equal("12 34", Get(card, "DocSeria"));
            Assert.Equal("567890", Get(card, "DocNumber"));
            foreach (var name in new[] { "CallDate", "ArrivalDate", "EndDate", "PolSeria", "PolNumber", "BirthDate", "DocSeria", "DocNumber" })
                Assert.Null(Error(card, name));

            Set(card, "CallDate", new DateTime(2024, 4, 1, 12, 0, 0));
            Assert.Contains("Невозможно поменять дату на другой месяц", Error(card, "CallDate"));
            Assert.Contains("Дата прибытия меньше даты вызова", Error(card, "ArrivalDate"));
            Set(card, "CallDate", start);
            Set(card, "ArrivalDate", null);
            Assert.Null(Error(card, "ArrivalDate"));
            Set(card, "ArrivalDate", start.AddMinutes(20));
            Set(card, "EndDate", start.AddMinutes(10));
            Assert.Contains("Дата окончания меньше даты прибытия", Error(card, "EndDate"));

            Set(card, "PolSeria", " abcde ");
            Set(card, "PolNumber", "123");
            Set(card, "BirthDate", new DateTime(1850, 1, 1));
            Set(card, "DocSeria", "1234");
            Assert.Equal("ABCDE", Get(card, "PolSeria"));
            Assert.Contains("Длина серии не должна превышать 4", Error(card, "PolSeria"));
            Assert.Contains("Количество знаков в номере должно быть между 5 и 16", Error(card, "PolNumber"));
            Assert.Contains("Неверная дата рождения", Error(card, "BirthDate"));
            Assert.Contains("Серия документа не соответствует шаблону", Error(card, "DocSeria"));
            Assert.Null(Error(card, "DocNumber"));
        }
    }
}
