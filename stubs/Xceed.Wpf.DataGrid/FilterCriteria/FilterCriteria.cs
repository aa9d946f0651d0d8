// Stands in for Xceed's DataGrid for WPF: the filter criteria an item property filters its view by.
using System;
using System.Collections;
using System.Globalization;

namespace Xceed.Wpf.DataGrid.FilterCriteria
{
    /// <summary>
    /// A test on one property value of an item; items whose value fails it are hidden.
    /// </summary>
    public abstract class FilterCriterion
    {
        public abstract bool IsSatisfiedBy(object value);
    }

    /// <summary>
    /// Compares the property value with <see cref="Value"/>, converted to the property value's type.
    /// </summary>
    public abstract class RelationalFilterCriterion : FilterCriterion
    {
        public object Value { get; set; }

        /// <summary>
        /// Sign of value against Value; null when either is null or they can't be compared.
        /// </summary>
        protected int? Compare(object value)
        {
            if (value == null || Value == null)
                return null;
            object other = Value;
            if (other.GetType() != value.GetType())
            {
                try
                {
                    if (value is Enum)
                        other = Enum.ToObject(value.GetType(), other);
                    else
                        other = Convert.ChangeType(other, value.GetType(), CultureInfo.CurrentCulture);
                }
                catch (Exception)
                {
                    return null;
                }
            }
            try
            {
                return Math.Sign(Comparer.Default.Compare(value, other));
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        protected string ValueText
        {
            get { return Value == null ? null : Convert.ToString(Value, CultureInfo.CurrentCulture); }
        }
    }

    public class EqualToFilterCriterion : RelationalFilterCriterion
    {
        public override bool IsSatisfiedBy(object value)
        {
            if (value == null || Value == null)
                return value == null && Value == null;
            return Compare(value) == 0;
        }
    }

    public class GreaterThanFilterCriterion : RelationalFilterCriterion
    {
        public override bool IsSatisfiedBy(object value)
        {
            return Compare(value) > 0;
        }
    }

    public class GreaterThanOrEqualToFilterCriterion : RelationalFilterCriterion
    {
        public override bool IsSatisfiedBy(object value)
        {
            return Compare(value) >= 0;
        }
    }

    public class LessThanFilterCriterion : RelationalFilterCriterion
    {
        public override bool IsSatisfiedBy(object value)
        {
            return Compare(value) < 0;
        }
    }

    public class LessThanOrEqualToFilterCriterion : RelationalFilterCriterion
    {
        public override bool IsSatisfiedBy(object value)
        {
            return Compare(value) <= 0;
        }
    }

    /// <summary>
    /// Text match, ignoring case, of the value's text against Value's text.
    /// </summary>
    public class ContainsFilterCriterion : RelationalFilterCriterion
    {
        public override bool IsSatisfiedBy(object value)
        {
            if (value == null || ValueText == null)
                return false;
            return Convert.ToString(value, CultureInfo.CurrentCulture).IndexOf(ValueText, StringComparison.CurrentCultureIgnoreCase) >= 0;
        }
    }

    public class StartsWithFilterCriterion : RelationalFilterCriterion
    {
        public override bool IsSatisfiedBy(object value)
        {
            if (value == null || ValueText == null)
                return false;
            return Convert.ToString(value, CultureInfo.CurrentCulture).StartsWith(ValueText, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    public class EndsWithFilterCriterion : RelationalFilterCriterion
    {
        public override bool IsSatisfiedBy(object value)
        {
            if (value == null || ValueText == null)
                return false;
            return Convert.ToString(value, CultureInfo.CurrentCulture).EndsWith(ValueText, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    /// <summary>
    /// Satisfied when both criteria are.
    /// </summary>
    public class AndFilterCriterion : FilterCriterion
    {
        private readonly FilterCriterion _first;
        private readonly FilterCriterion _second;

        public AndFilterCriterion(FilterCriterion first, FilterCriterion second)
        {
            _first = first;
            _second = second;
        }

        public override bool IsSatisfiedBy(object value)
        {
            return _first.IsSatisfiedBy(value) && _second.IsSatisfiedBy(value);
        }
    }
}
