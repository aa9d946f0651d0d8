using System;
using Ambulance.BaseClasses;
using Xunit;

namespace Ambulance.Tests
{
    public class DataLayerTests
    {
        [Fact]
        public void CaseQueryJoinsIncludedTablesUnderTheirOwnNames()
        {
            var query = new SqlQuery<Case>(null).Include<PersonalData>().Include<Doctor>().Where("Cases.MOCode=@mo and LastName like @name");

            Assert.Equal("select Cases.*, PersonalData.*, Doctors.* from Cases"
                + " join PersonalData on PersonalData.Id=Cases.PatientId"
                + " join Doctors on Doctors.Id=Cases.DoctId"
                + " where (Cases.MOCode=@mo and LastName like @name)", query.Sql);
        }

        [Fact]
        public void CaseTableWritesOnlyColumnsUnderTheirColumnNames()
        {
            var cases = new SqlTable<Case>(null);

            Assert.StartsWith("update Cases set HistoryNumber=@HistoryNumber, StartDate=@StartDate,", cases.UpdateSql);
            Assert.Contains(", exp=@ExpId,", cases.UpdateSql);
            Assert.EndsWith(" where Id=@Id", cases.UpdateSql);
            Assert.StartsWith("insert into Cases (HistoryNumber, StartDate,", cases.InsertSql);
            Assert.EndsWith("; select cast(scope_identity() as int)", cases.InsertSql);
            foreach (var sql in new[] { cases.UpdateSql, cases.InsertSql })
            {
                Assert.DoesNotContain("Doctor", sql);
                Assert.DoesNotContain("PersonalData", sql);
                Assert.DoesNotContain("Report,", sql);
                Assert.DoesNotContain("@Id,", sql);
            }
        }

        [Fact]
        public void IsLocalWhenDataSourceNamesThisMachine()
        {
            Assert.True(IsLocal("Data Source=.;Initial Catalog=Ambulance;Integrated Security=True"));
            Assert.True(IsLocal("Data Source=(local)\\SQLEXPRESS;Initial Catalog=Ambulance"));
            Assert.True(IsLocal("Server=localhost,1433;Database=Ambulance"));
            Assert.True(IsLocal("Data Source=127.0.0.1\\SQLEXPRESS"));
            Assert.True(IsLocal("Data Source=" + Environment.MachineName + "\\SQLEXPRESS"));
            Assert.False(IsLocal("Data Source=dbserver\\SQLEXPRESS;Initial Catalog=Ambulance"));
        }

        private static bool IsLocal(string connectionString)
        {
            return new sank { ConnectionString = connectionString }.IsLocal();
        }

        [Fact]
        public void TarifOfCaseIsTheOneWhosePeriodHoldsItsDay()
        {
            var calculator = new TarifCalculator(2016, 3, new[] {
                new Tarif { DateBeg = new DateTime(2016, 3, 16), Sum = 2000m },
                new Tarif { DateBeg = new DateTime(2016, 1, 1), DateEnd = new DateTime(2016, 3, 15), Sum = 1850.5m }
            });

            Assert.Equal(1850.5m, calculator.CalculateTarif(new Case { StartDate = new DateTime(2016, 3, 15, 23, 50, 0) }));
            Assert.Equal(2000m, calculator.CalculateTarif(new Case { StartDate = new DateTime(2016, 3, 16, 0, 10, 0) }));
            Assert.Throws<Exception>(() => calculator.CalculateTarif(new Case { StartDate = new DateTime(2015, 12, 31) }));
            Assert.Equal("Тариф на вызов СМП: 1850.50 руб. с 01.01.2016; 2000.00 руб. с 16.03.2016", calculator.ToString().Replace(',', '.'));
        }
    }
}
