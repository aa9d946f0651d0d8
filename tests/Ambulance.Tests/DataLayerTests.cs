/*
 * Pins down four things: the SQL that the generic query and table helpers generate for cases, the
 * check that a connection string points at this machine, the choice of tariff by day, and the norm
 * export to PD_TARIF.xml. The export test swaps in a database whose connection and command are
 * in-memory fakes. Every reader call on that command returns the same six-column table, and the
 * table holds a row only when the command text names MOcode '450029'.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Ambulance.BaseClasses;
using Xunit;

namespace Ambulance.Tests
{
    public class DataLayerTests
    {
        [Fact]
        public void CaseQueryJoinsIncludedTablesUnderTheirOwnNames()
        {
            // The query is never run here and only its Sql is read, so a null connection is
            // enough. Each Include adds a join from the included table's Id to the matching key on
            // Cases, and the Where text is wrapped in parentheses.
            var query = new SqlQuery<Case>(null).Include<PersonalData>().Include<Doctor>().Where("Cases.MOCode=@mo and LastName like @name");

            Assert.Equal("select Cases.*, PersonalData.*, Doctors.* from Cases"
                + " join PersonalData on PersonalData.Id=Cases.PatientId"
                + " join Doctors on Doctors.Id=Cases.DoctId"
                + " where (Cases.MOCode=@mo and LastName like @name)", query.Sql);
        }

        [Fact]
        public void CaseTableWritesOnlyColumnsUnderTheirColumnNames()
        {
            // Only the generated statement texts are checked. The navigation properties Doctor,
            // PersonalData and Report must not show up as columns, and Id may appear only as the
            // key in the where clause.
            var cases = new SqlTable<Case>(null);

            Assert.StartsWith("update Cases set HistoryNumber=@HistoryNumber, StartDate=@StartDate,", cases.UpdateSql);
            // ExpId is written to the column exp, so the column name, not the property name,
            // stands left of the equals sign.
            Assert.Contains(", exp=@ExpId,", cases.UpdateSql);
            Assert.EndsWith(" where Id=@Id", cases.UpdateSql);
            Assert.StartsWith("insert into Cases (HistoryNumber, StartDate,", cases.InsertSql);
            // The insert reads back the new key in the same batch through scope_identity.
            Assert.EndsWith("; select cast(scope_identity() as int)", cases.InsertSql);
            foreach (var sql in new[] { cases.UpdateSql, cases.InsertSql })
            {
                Assert.DoesNotContain("Doctor", sql);
                Assert.DoesNotContain("PersonalData", sql);
                Assert.DoesNotContain("Report,", sql);
                // Finding "@Id," would mean Id was being set or inserted as an ordinary column.
                Assert.DoesNotContain("@Id,", sql);
            }
        }

        [Fact]
        public void IsLocalWhenDataSourceNamesThisMachine()
        {
            // The cases covered are a dot, (local), localhost with a port, the loopback address
            // and the machine's own name. An instance name after a backslash or a port after a
            // comma does not stop these from counting as local.
            Assert.True(IsLocal("Data Source=.;Initial Catalog=Ambulance;Integrated Security=True"));
            Assert.True(IsLocal("Data Source=(local)\\SQLEXPRESS;Initial Catalog=Ambulance"));
            Assert.True(IsLocal("Server=localhost,1433;Database=Ambulance"));
            Assert.True(IsLocal("Data Source=127.0.0.1\\SQLEXPRESS"));
            Assert.True(IsLocal("Data Source=" + Environment.MachineName + "\\SQLEXPRESS"));
            Assert.False(IsLocal("Data Source=dbserver\\SQLEXPRESS;Initial Catalog=Ambulance"));
        }

        /// <summary>
        /// Only the connection string and IsLocal of sank are used here.
        /// </summary>
        private static bool IsLocal(string connectionString)
        {
            return new sank { ConnectionString = connectionString }.IsLocal();
        }

        [Fact]
        public void TarifOfCaseIsTheOneWhosePeriodHoldsItsDay()
        {
            // The tariffs are passed newest first and the newer one has no end date, so the
            // calculator has to match by period, not by list position.
            var calculator = new TarifCalculator(2016, 3, new[] {
                new Tarif { DateBeg = new DateTime(2016, 3, 16), Sum = 2000m },
                new Tarif { DateBeg = new DateTime(2016, 1, 1), DateEnd = new DateTime(2016, 3, 15), Sum = 1850.5m }
            });

            // 23:50 on the last day of the first period still gets that period's tariff, so the
            // end date covers its whole day. Ten minutes past midnight on the next day gets the
            // open-ended tariff.
            Assert.Equal(1850.5m, calculator.CalculateTarif(new Case { StartDate = new DateTime(2016, 3, 15, 23, 50, 0) }));
            Assert.Equal(2000m, calculator.CalculateTarif(new Case { StartDate = new DateTime(2016, 3, 16, 0, 10, 0) }));
            // A day before the earliest period throws, and Assert.Throws requires the exact base
            // Exception type.
            Assert.Throws<Exception>(() => calculator.CalculateTarif(new Case { StartDate = new DateTime(2015, 12, 31) }));
            // Replace turns a comma decimal separator into a point, so the text compares the same
            // under any culture. The expected text lists the tariffs in start-date order, even
            // though they were passed newest first.
            Assert.Equal("Тариф на вызов СМП: 1850.50 руб. с 01.01.2016; 2000.00 руб. с 16.03.2016", calculator.ToString().Replace(',', '.'));
        }

        /// <summary>UnloadNormTF: a code with no norm row for the month gets no ZAP, and the codes that have one are still written.</summary>
        [Fact]
        public void NormUnloadSkipsCodeWithoutNormRow()
        {
            // The export writes PD_TARIF.xml into the working directory; it is read and then
            // deleted straight away.
            new NormDb().UnloadNormTF(1, 2016);
            var zaps = XDocument.Load("PD_TARIF.xml").Root.Elements("ZAP").ToList();
            File.Delete("PD_TARIF.xml");

            // The single norm row yields two ZAP elements, for SMO 45001 and 45002 in that order,
            // both under MCOD 450029.
            Assert.Equal(new[] { "45001", "45002" }, zaps.Select(z => (string)z.Element("SMO")));
            Assert.All(zaps, z => Assert.Equal("450029", (string)z.Element("MCOD")));
        }

        /// <summary>A database that holds the norm row of 450029 alone.</summary>
        private class NormDb : AmbDb
        {
            /// <summary>
            /// Only the connection factory is replaced, so UnloadNormTF runs its own queries
            /// against NormConnection.
            /// </summary>
            public override DbConnection CreateConnection() => new NormConnection();
        }

        private class NormConnection : DbConnection
        {
            public override string ConnectionString { get; set; }
            public override string Database => "";
            public override string DataSource => "";
            public override string ServerVersion => "";
            /// <summary>
            /// State always reports Open, and Open and Close do nothing, so the code under test can
            /// open or skip opening freely.
            /// </summary>
            public override ConnectionState State => ConnectionState.Open;
            public override void Open() { }
            public override void Close() { }
            public override void ChangeDatabase(string databaseName) { }
            protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new NotSupportedException();
            protected override DbCommand CreateDbCommand() => new NormCommand();
        }

        private class NormCommand : DbCommand
        {
            public override string CommandText { get; set; }
            public override int CommandTimeout { get; set; }
            public override CommandType CommandType { get; set; }
            public override bool DesignTimeVisible { get; set; }
            public override UpdateRowSource UpdatedRowSource { get; set; }
            protected override DbConnection DbConnection { get; set; }
            /// <summary>
            /// Parameters, transactions, scalar and non-query calls all throw
            /// NotSupportedException, so any use of them by the export fails the test.
            /// </summary>
            protected override DbParameterCollection DbParameterCollection => throw new NotSupportedException();
            protected override DbTransaction DbTransaction { get; set; }
            public override void Cancel() { }
            public override int ExecuteNonQuery() => throw new NotSupportedException();
            public override object ExecuteScalar() => throw new NotSupportedException();
            public override void Prepare() { }
            protected override DbParameter CreateDbParameter() => throw new NotSupportedException();

            protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
            {
                // Columns added without a type hold strings, which is why every value in the row
                // is given as text.
                var table = new DataTable();
                foreach (var column in new[] { "year", "month", "podushNorm", "kolvo_Astra", "kolvo_RGS", "MOcode" })
                    table.Columns.Add(column);
                // The filter is recognised by a substring of the command text, so the query must
                // embed the MO code as this exact literal; any other code gets an empty reader.
                if (CommandText.Contains("MOcode='450029'"))
                    table.Rows.Add("2016", "1", "512.40", "1000", "900", "450029");
                return table.CreateDataReader();
            }
        }
    }
}
