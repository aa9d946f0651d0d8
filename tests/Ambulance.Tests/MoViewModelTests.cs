using System;
using System.Collections.Generic;
using Ambulance.BaseClasses;
using Ambulance.UI;
using Xunit;

namespace Ambulance.Tests
{
    /// <summary>
    /// The call card of the medical organisation on the checks that need no database; the
    /// history-number check and Error query the database and are left out. The month switch of the
    /// main window runs on a period view whose Refresh loads nothing. The registry row's waiting
    /// text and the change-tracked list need no database either.
    /// </summary>
    [Collection("AmbDb.Current")]
    public class MoViewModelTests
    {
        private static readonly DOC Passport = new DOC { IDDOC = 0, DOCNAME = "Паспорт", DOCSER = @"\d{2} \d{2}", DOCNUM = @"\d{6}" };

        private class PeriodView : MainWindowViewBase
        {
            public int Refreshes;

            public PeriodView(int month, int year) : base(month, year) { }

            public override void Refresh()
            {
                Refreshes++;
            }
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

        /// <summary>J04: the month switch rolls December over to January of the next year and back, reloading once per step and announcing both arrows anew.</summary>
        [Fact]
        public void MonthSwitchCrossesYearBoundary()
        {
            var view = new PeriodView(12, 2014);
            var changed = new List<string>();
            view.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            view.IncMonthCommand.Execute(null);
            Assert.Contains("IncMonthCommand", changed);
            Assert.Contains("DecMonthCommand", changed);
            Assert.Equal(1, view.Month);
            Assert.Equal(2015, view.Year);
            view.DecMonthCommand.Execute(null);
            Assert.Equal(12, view.Month);
            Assert.Equal(2014, view.Year);
            Assert.Equal(3, view.Refreshes);
        }

        /// <summary>J05: a new card starts valid with an active doctor, and needs arrival and end times.</summary>
        [Fact]
        public void NewCardStartsValidAndRequiresArrivalAndEnd()
        {
            var doctor = SetUpDirectories();
            ProgramContext.Init(new MO { Code = 45001, ShortName = "ГБУ ССМП" });

            var card = new CaseViewModel();
            Assert.Equal(EditModes.AddNew, card.EditMode);
            Assert.Equal(doctor.Id, card.SelectedDoctorId);
            Assert.Equal(401, card.CallResultId);
            Assert.Equal(402, card.TmResultId);
            Assert.Equal(0, card.IsMale);
            Assert.Same(Passport, card.SelectedDoc);
            Assert.Equal(card.CallDate, card.ArrivalDate);
            Assert.Null(card["CallDate"]);
            Assert.Null(card["ArrivalDate"]);
            Assert.Null(card["EndDate"]);

            card.ArrivalDate = null;
            card.EndDate = null;
            Assert.Contains("Нужно заполнить дату прибытия", card["ArrivalDate"]);
            Assert.Contains("Нужно заполнить дату окончания", card["EndDate"]);

            card.CallDate = DateTime.Now.AddDays(1);
            Assert.Contains("Дата вызова больше текущей даты", card["CallDate"]);
        }

        /// <summary>J06/J08: an edited card keeps its month, its times in order, and the policy, birth date and document formats, and takes a patient without a patronymic.</summary>
        [Fact]
        public void EditedCardChecksMonthTimesAndPatientData()
        {
            var doctor = SetUpDirectories();
            var start = new DateTime(2024, 3, 10, 12, 0, 0);
            var card = new CaseViewModel(new Case
            {
                Id = 5,
                StartDate = start,
                ArrivalDate = start.AddMinutes(20),
                EndDate = start.AddMinutes(60),
                DoctId = doctor.Id,
                Doctor = doctor,
                PersonalData = new PersonalData { DocId = 0, PolSN = "AB 12345", DocSN = "12 34|567890", BirthDate = new DateTime(1980, 1, 1) }
            });
            Assert.Equal(EditModes.EditExisting, card.EditMode);
            Assert.Equal("AB", card.PolSeria);
            Assert.Equal("12345", card.PolNumber);
            Assert.Equal("12 34", card.DocSeria);
            Assert.Equal("567890", card.DocNumber);
            foreach (var name in new[] { "CallDate", "ArrivalDate", "EndDate", "PolSeria", "PolNumber", "BirthDate", "DocSeria", "DocNumber" })
                Assert.Null(card[name]);

            card.CallDate = new DateTime(2024, 4, 1, 12, 0, 0);
            Assert.Contains("Невозможно поменять дату на другой месяц", card["CallDate"]);
            Assert.Contains("Дата прибытия меньше даты вызова", card["ArrivalDate"]);
            card.CallDate = start;
            card.ArrivalDate = null;
            Assert.Null(card["ArrivalDate"]);
            card.ArrivalDate = start.AddMinutes(20);
            card.EndDate = start.AddMinutes(10);
            Assert.Contains("Дата окончания меньше даты прибытия", card["EndDate"]);

            card.PolSeria = " abcde ";
            card.PolNumber = "123";
            card.BirthDate = new DateTime(1850, 1, 1);
            card.DocSeria = "1234";
            Assert.Equal("ABCDE", card.PolSeria);
            Assert.Contains("Длина серии не должна превышать 4", card["PolSeria"]);
            Assert.Contains("Количество знаков в номере должно быть между 5 и 16", card["PolNumber"]);
            Assert.Contains("Неверная дата рождения", card["BirthDate"]);
            Assert.Contains("Серия документа не соответствует шаблону", card["DocSeria"]);
            Assert.Null(card["DocNumber"]);

            // A register person without a patronymic (FindInPolis fills the card from it).
            card.SecondName = null;
            Assert.Null(card.SecondName);
        }

        /// <summary>J42: the registry row's waiting text counts whole hours of the wait, also past xx:30 and across midnight.</summary>
        [Fact]
        public void RegistryRowWaitingPeriodCountsWholeHours()
        {
            var start = new DateTime(2024, 3, 10, 10, 50, 0);
            Assert.Equal("00 дн.  01 ч.  35 мин.", new CaseRegistryView(new Case { StartDate = start, ArrivalDate = start.AddMinutes(95) }).WaitingPeriod);
            start = new DateTime(2024, 3, 10, 23, 50, 0);
            Assert.Equal("00 дн.  01 ч.  35 мин.", new CaseRegistryView(new Case { StartDate = start, ArrivalDate = start.AddMinutes(95) }).WaitingPeriod);
        }

        /// <summary>A change-tracked list keeps a new item added when it is moved, and records the committed items that Clear removes.</summary>
        [Fact]
        public void ChangeTrackedListKeepsMovedAdditionAndRecordsClear()
        {
            var kept = new CaseRegistryView(new Case());
            var added = new CaseRegistryView(new Case());
            var list = new ChangeTrackedCollection<CaseRegistryView>(new[] { kept });
            list.Add(added);
            list.Move(1, 0);
            Assert.Equal(new[] { added }, list.AddedItems);

            list.CommitChanges();
            list.Clear();
            Assert.Empty(list.AddedItems);
            Assert.Equal(2, list.RemovedItems.Count);
        }

        /// <summary>J06: a policy stored without a space and a document without "|" open as numbers with no series.</summary>
        [Fact]
        public void EditedCardTakesValueWithoutSeparatorAsNumber()
        {
            var doctor = SetUpDirectories();
            var card = new CaseViewModel(new Case
            {
                StartDate = new DateTime(2024, 3, 10, 12, 0, 0),
                DoctId = doctor.Id,
                Doctor = doctor,
                PersonalData = new PersonalData { DocId = 0, PolSN = "4598765432101234", DocSN = "567890" }
            });
            Assert.Equal(new[] { null, "4598765432101234", null, "567890" }, new[] { card.PolSeria, card.PolNumber, card.DocSeria, card.DocNumber });
        }
    }
}
