/*
 * Checks that RusNumber.Str spells integers in Russian words, covering zero, teens, feminine
 * thousands and millions.
 */
using Ambulance.BaseClasses;
using Xunit;

namespace Ambulance.Tests
{
    public class RusNumberTests
    {
        /// <summary>
        /// Each expected string starts with a capital letter and ends in one trailing space, and
        /// Assert.Equal compares them exactly.
        /// </summary>
        [Theory]
        [InlineData(0, "Ноль ")]
        [InlineData(1, "Один ")]
        [InlineData(12, "Двенадцать ")]
        [InlineData(1234, "Одна тысяча двести тридцать четыре ")]
        [InlineData(22002, "Двадцать две тысячи два ")]
        [InlineData(115000, "Сто пятнадцать тысяч ")]
        [InlineData(2001001, "Два миллиона одна тысяча один ")]
        [InlineData(5311000, "Пять миллионов триста одиннадцать тысяч ")]
        public void StrWritesAmountInWords(int value, string expected)
        {
            Assert.Equal(expected, RusNumber.Str(value));
        }
    }
}
