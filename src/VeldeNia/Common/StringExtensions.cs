/*
 * Two string helpers: one upper-cases only the first character of a string, and one returns the
 * English ordinal suffix (st, nd, rd, th) for a number, or an empty string below 1.
 */
using System;

namespace VeldeNia.Common {
    public static class StringExtensions {
        public static string CapitaliseFirstChar(this string sentence) {
            if (string.IsNullOrEmpty(sentence)) {
                return sentence;
            }
            if (sentence.Length == 1) {
                return sentence.ToUpper();
            }
            return System.Char.ToUpper(sentence[0]) + sentence.Substring(1);
        }

        public static string OridinalIndicatorFor(int number) {
            if (number < 1) {
                return string.Empty;
            }

            // Only the last two digits matter, so 112 becomes 12 and gets th.
            number %= 100;

            if (number >= 11 && number <= 13)
            {
                return "th";
            }

            switch (number % 10) {
                case 1:
                    return "st";
                case 2:
                    return "nd";
                case 3:
                    return "rd";
                default:
                    return "th";
            }

        }
    }
}
