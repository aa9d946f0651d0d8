/*
 * Checks the two criterion builders that take a list of column, operation and value criteria. The
 * SQL builder returns a WHERE text with numbered parameters together with a parameter bag. The
 * grid builder returns one filter criterion per column and merges criteria that name the same
 * column.
 */
using System;
using System.Linq;
using Ambulance.BaseClasses;
using Xceed.Wpf.DataGrid.FilterCriteria;
using Xunit;

namespace Ambulance.Tests
{
    public class CriterionBuilderTests
    {
        /// <summary>
        /// Wraps one column, operation and value triple in the form both builders take. RValue is
        /// set through the initializer because the constructor takes only the column and the
        /// operation.
        /// </summary>
        private static ICriterion<string, OpCode, object> Criterion(string lvalue, OpCode operation, object rvalue)
        {
            return new SimpleCriterion<string, OpCode, object>(lvalue, operation) { RValue = rvalue };
        }

        [Fact]
        public void SqlBuilderJoinsCriteriaWithAndThroughParameters()
        {
            var date = new DateTime(2024, 3, 1);
            var result = new SqlCriterionBuilder(new[] {
                Criterion("LastName", OpCodes.Contains, "Иван%"),
                Criterion("StartDate", OpCodes.GreaterOrEqual, date),
                Criterion("IDRMP", OpCodes.NotEqual, 405)
            }).Make();

            // Parameters are numbered from 1 in input order, so the third criterion reads @par3,
            // and its value is looked up under the name without the @.
            Assert.Equal("LastName LIKE @par1 and StartDate >= @par2 and IDRMP <> @par3", result.Item1);
            Assert.Equal("Иван%", result.Item2.Get<object>("par1"));
            Assert.Equal(date, result.Item2.Get<object>("par2"));
            Assert.Equal(405, result.Item2.Get<object>("par3"));
        }

        [Fact]
        public void XDataGridBuilderCombinesCriteriaOnOneColumnWithAnd()
        {
            var filters = new XDataGridCriterionBuilder(new[] {
                Criterion("Sum", OpCodes.Greater, 100m),
                Criterion("LastName", OpCodes.Equal, "Иванов"),
                Criterion("Sum", OpCodes.LessOrEqual, 500m)
            }).Make();

            Assert.Equal(new[] { "LastName", "Sum" }, filters.Keys.OrderBy(k => k));
            var lastName = Assert.IsType<EqualToFilterCriterion>(filters["LastName"]);
            Assert.Equal("Иванов", lastName.Value);
            // The two criteria on Sum are merged into one filter: 500 passes the inclusive upper
            // bound, while 100 fails the strict lower bound.
            var sum = Assert.IsType<AndFilterCriterion>(filters["Sum"]);
            Assert.True(sum.IsSatisfiedBy(500m));
            Assert.False(sum.IsSatisfiedBy(100m));
        }
    }
}
