/*
 * Converts an int to Russian words by walking its three-digit groups from billions down. Each
 * group gets its hundreds, tens and units, then the group's noun in the form its last digits
 * require.
 */
using System.Text;

namespace Ambulance.BaseClasses
{
    /// <summary>
    /// Writes an amount in Russian words, capitalised and followed by a space, e.g. 2021 gives
    /// "Две тысячи двадцать один ".
    /// </summary>
    public static class RusNumber
    {
        private static readonly string[] _hundreds = { "", "сто", "двести", "триста", "четыреста", "пятьсот", "шестьсот", "семьсот", "восемьсот", "девятьсот" };
        private static readonly string[] _tens = { "", "", "двадцать", "тридцать", "сорок", "пятьдесят", "шестьдесят", "семьдесят", "восемьдесят", "девяносто" };
        private static readonly string[] _units = { "", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять",
            "десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать", "шестнадцать", "семнадцать", "восемнадцать", "девятнадцать" };
        /// <summary>
        /// Only one and two change for the feminine, so the table stops at two and larger digits
        /// use _units.
        /// </summary>
        private static readonly string[] _unitsFeminine = { "", "одна", "две" };

        /// <summary>
        /// Forms for one, two to four and five or more of each group of three digits, from the
        /// highest; thousands alone are feminine.
        /// </summary>
        private static readonly string[][] _groupNames =
        {
            new[] { "миллиард", "миллиарда", "миллиардов" },
            new[] { "миллион", "миллиона", "миллионов" },
            new[] { "тысяча", "тысячи", "тысяч" },
            null
        };

        public static string Str(int value)
        {
            if (value == 0)
            {
                return "Ноль ";
            }
            var sb = new StringBuilder();
            int divisor = 1000000000;
            foreach (var names in _groupNames)
            {
                // For 2021 the groups come out as 0, 0, 2 and 21 for the billions, millions,
                // thousands and units.
                int group = value / divisor % 1000;
                divisor /= 1000;
                if (group == 0)
                {
                    continue;
                }
                AppendWord(sb, _hundreds[group / 100]);
                int rest = group % 100;
                // Values below 20, including the teens, are taken whole from _units. For example,
                // 12 gives "двенадцать" with no tens word.
                if (rest >= 20)
                {
                    AppendWord(sb, _tens[rest / 10]);
                    rest %= 10;
                }
                // Only the thousands group is feminine: 2000 gives "две тысячи" and 1000 gives
                // "одна тысяча".
                bool feminine = names == _groupNames[2];
                AppendWord(sb, feminine && rest < 3 ? _unitsFeminine[rest] : _units[rest]);
                if (names != null)
                {
                    // The form is picked from what remains after the tens are removed. So 21 gives
                    // "тысяча", 3 gives "тысячи", and 11 to 19 stay at 10 or more, giving "тысяч".
                    AppendWord(sb, names[rest == 1 ? 0 : rest >= 2 && rest <= 4 ? 1 : 2]);
                }
            }
            // Capitalises the first letter and keeps the trailing space left by AppendWord.
            return char.ToUpper(sb[0]) + sb.ToString(1, sb.Length - 1);
        }

        private static void AppendWord(StringBuilder sb, string word)
        {
            // Empty table entries, such as the zero hundreds, are skipped so no double spaces
            // appear.
            if (word.Length != 0)
            {
                sb.Append(word).Append(' ');
            }
        }
    }
}
