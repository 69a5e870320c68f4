using System;

namespace Openlab.Utils.Html
{
    /// <summary>
    /// String helpers for reading pages.
    /// </summary>
    public static class CrawlHelper
    {
        private static readonly string[] numbers = { "零", "一", "二", "三", "四", "五", "六", "七", "八", "九" };

        /// <summary>
        /// The text between the first start and the next end after it. Returns false, and leaves
        /// result as it was, when s is null or either marker is missing.
        /// </summary>
        public static bool TrySubString(string s, string start, string end, ref string result)
        {
            if (s == null)
            {
                return false;
            }
            int begin = s.IndexOf(start, StringComparison.Ordinal);
            if (begin < 0)
            {
                return false;
            }
            begin += start.Length;
            int stop = s.IndexOf(end, begin, StringComparison.Ordinal);
            if (stop < 0)
            {
                return false;
            }
            result = s.Substring(begin, stop - begin);
            return true;
        }

        public static bool ContainsString(string s, string value)
        {
            return s != null && value != null && s.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool EqualsString(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static string SubString(string s, int maxLength)
        {
            return s != null && s.Length > maxLength ? s.Substring(0, maxLength) : s;
        }

        /// <summary>
        /// The number in Chinese numerals, e.g. 0 零, 3 三, 10 十, 12 十二, 25 二十五.
        /// </summary>
        public static string CovertIntToToUpper(int number)
        {
            if (number < 0 || number >= 100)
            {
                return number.ToString();
            }
            if (number < 10)
            {
                return numbers[number];
            }
            return (number >= 20 ? numbers[number / 10] : string.Empty) + "十" + (number % 10 > 0 ? numbers[number % 10] : string.Empty);
        }
    }
}
