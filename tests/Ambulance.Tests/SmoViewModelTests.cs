using System;
using System.Reflection;
using Ambulance.BaseClasses;
using Xunit;

namespace Ambulance.Tests
{
    /// <summary>
    /// Rows of the insurer's and the fund's main windows. The row classes are internal, so they are
    /// reached through reflection. SearchAllRegistryViewModel (the criteria of the control and search
    /// windows) cannot be built here: its base holds a DataGridCollectionView, a WPF collection view.
    /// </summary>
    public class SmoViewModelTests
    {
        private static readonly MO Station = new MO { Code = 45001, ShortName = "ГБУ ССМП" };
        private static readonly Type ReportViewType = typeof(MO).Assembly.GetType("Ambulance.UI.ReportView");

        private static object Create(string typeName, params object[] args)
        {
            return Activator.CreateInstance(typeof(MO).Assembly.GetType("Ambulance.UI." + typeName),
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
        }

        private static object Get(object row, string property)
        {
            return row.GetType().GetProperty(property).GetValue(row, null);
        }

        private static object TfomsRow(params int[] states)
        {
            var reportViews = Array.CreateInstance(ReportViewType, states.Length);
            for (int i = 0; i < states.Length; i++)
                reportViews.SetValue(Create("ReportView", new Report { MOCode = Station.Code, State = states[i] }), i);
            return Create("LPUViewModelTFOMS", null, Station, reportViews);
        }

        /// <summary>J31/J04: a locked MO (State 3) still counts as accepted; one without reports is open and not accepted.</summary>
        [Fact]
        public void TfomsRowShowsLockAndAcceptanceFromReportState()
        {
            var closed = TfomsRow(3);
            Assert.Equal(true, Get(closed, "IsProcessingClosed"));
            Assert.Equal("Запрещен", Get(closed, "StatusString"));
            Assert.Equal("ОК", Get(closed, "OK"));

            var completed = TfomsRow(2);
            Assert.Equal(false, Get(completed, "IsProcessingClosed"));
            Assert.Equal("Разрешен", Get(completed, "StatusString"));
            Assert.Equal(true, Get(completed, "IsFinished"));

            var empty = TfomsRow();
            Assert.Equal(false, Get(empty, "IsProcessingClosed"));
            Assert.Equal("Разрешен", Get(empty, "StatusString"));
            Assert.Equal("", Get(empty, "OK"));
            Assert.Equal(false, Get(empty, "IsFinished"));
        }

        /// <summary>J04/J42: an MO with no report of the month gets an empty SMO row, and opening its registry does nothing.</summary>
        [Fact]
        public void SmoRowOfAnMOWithoutReportIsEmpty()
        {
            var row = Create("LPUViewModelSMO", null, Station, null);
            Assert.Equal("", Get(row, "Number"));
            Assert.Equal(0m, Get(row, "Sum"));
            Assert.Equal(0, Get(row, "Count"));
            row.GetType().GetMethod("OpenRegistry").Invoke(row, null);

            var filled = Create("LPUViewModelSMO", null, Station, Create("ReportView", new Report { Number = "12", Sum = 150.5m, Count = 3 }));
            Assert.Equal("12", Get(filled, "Number"));
            Assert.Equal(150.5m, Get(filled, "Sum"));
            Assert.Equal(3, Get(filled, "Count"));
        }
    }
}
