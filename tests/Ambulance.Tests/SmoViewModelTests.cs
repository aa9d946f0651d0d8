using System.Linq;
using Ambulance.BaseClasses;
using Ambulance.UI;
using Xunit;

namespace Ambulance.Tests
{
    /// <summary>
    /// Rows of the insurer's and the fund's main windows. SearchAllRegistryViewModel (the criteria
    /// of the control and search windows) cannot be built here: its base holds a
    /// DataGridCollectionView, a WPF collection view.
    /// </summary>
    public class SmoViewModelTests
    {
        private static readonly MO Station = new MO { Code = 45001, ShortName = "ГБУ ССМП" };

        private static LPUViewModelTFOMS TfomsRow(params int[] states)
        {
            return new LPUViewModelTFOMS(null, Station, states.Select(s => new ReportView(new Report { MOCode = Station.Code, State = s })).ToArray());
        }

        /// <summary>J31/J04: a locked MO (State 3) still counts as accepted; one without reports is open and not accepted.</summary>
        [Fact]
        public void TfomsRowShowsLockAndAcceptanceFromReportState()
        {
            var closed = TfomsRow(3);
            Assert.True(closed.IsProcessingClosed);
            Assert.Equal("Запрещен", closed.StatusString);
            Assert.Equal("ОК", closed.OK);

            var completed = TfomsRow(2);
            Assert.False(completed.IsProcessingClosed);
            Assert.Equal("Разрешен", completed.StatusString);
            Assert.True(completed.IsFinished);

            var empty = TfomsRow();
            Assert.False(empty.IsProcessingClosed);
            Assert.Equal("Разрешен", empty.StatusString);
            Assert.Equal("", empty.OK);
            Assert.False(empty.IsFinished);
        }

        /// <summary>J04: a report not yet sent to any payer adds nothing to the fund row's per-capita and total sums.</summary>
        [Fact]
        public void TfomsRowSumsSkipReportWithoutPayer()
        {
            var row = new LPUViewModelTFOMS(null, Station, new[]
            {
                new ReportView(new Report { MOCode = Station.Code, Payer = 0, Year = 2016, Sum = 100m }),
                new ReportView(new Report { MOCode = Station.Code, Year = 2016, Sum = 40m })
            });
            Assert.Equal(0m, row.SumPN);
            Assert.Equal(100m, row.SumS);
        }

        /// <summary>J04/J42: an MO with no report of the month gets an empty SMO row, and opening its registry does nothing.</summary>
        [Fact]
        public void SmoRowOfAnMOWithoutReportIsEmpty()
        {
            var row = new LPUViewModelSMO(null, Station, null);
            Assert.Equal("", row.Number);
            Assert.Equal(0m, row.Sum);
            Assert.Equal(0, row.Count);
            row.OpenRegistry();

            var filled = new LPUViewModelSMO(null, Station, new ReportView(new Report { Number = "12", Sum = 150.5m, Count = 3 }));
            Assert.Equal("12", filled.Number);
            Assert.Equal(150.5m, filled.Sum);
            Assert.Equal(3, filled.Count);
        }
    }
}
