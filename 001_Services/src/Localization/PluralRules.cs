/*
 * Maps a whole number to a CLDR plural category name under a named rule. Each rule name stands for
 * languages that share one cardinal rule. CategoriesOf lists the forms each rule uses. Category
 * computes the form for one number from its absolute value and its last one and two digits. An
 * unknown rule name falls back to the split between one and other.
 */
using System;

namespace Services.Localization
{
    /// <summary>
    /// Which plural form of a sentence to use for a whole number, following the CLDR
    /// cardinal rules for the languages this app ships.
    ///
    /// Form names follow CLDR: zero, one, two, few, many, other. Arabic and Welsh
    /// are the only rules here with all six forms.
    /// </summary>
    public static class PluralRules
    {
        public const string Zero = "zero", One = "one", Two = "two", Few = "few", Many = "many", Other = "other";

        /// Every CLDR plural category, in CLDR order.
        public static readonly string[] AllCategories = { "zero", "one", "two", "few", "many", "other" };

        /// Which forms each rule uses; a rule with no distinction has other only.
        public static readonly System.Collections.Generic.IReadOnlyDictionary<string, string[]> CategoriesOf =
            new System.Collections.Generic.Dictionary<string, string[]>
            {
                ["none"] = new[] { Other },
                ["one1"] = new[] { One, Other },
                ["one01"] = new[] { One, Other },
                ["fr"] = new[] { One, Many, Other },
                ["onemillion"] = new[] { One, Many, Other },
                ["ptbr"] = new[] { One, Many, Other },
                ["eastslavic"] = new[] { One, Few, Many, Other },
                ["westslavic"] = new[] { One, Few, Other },
                ["pl"] = new[] { One, Few, Many, Other },
                ["southslavic"] = new[] { One, Few, Other },
                ["sl"] = new[] { One, Two, Few, Other },
                ["lt"] = new[] { One, Few, Other },
                ["lv"] = new[] { Zero, One, Other },
                ["ro"] = new[] { One, Few, Other },
                ["ar"] = new[] { Zero, One, Two, Few, Many, Other },
                ["he"] = new[] { One, Two, Other },
                ["ga"] = new[] { One, Two, Few, Many, Other },
                ["gd"] = new[] { One, Two, Few, Other },
                ["cy"] = new[] { Zero, One, Two, Few, Many, Other },
                ["mt"] = new[] { One, Two, Few, Many, Other },
                ["ismk"] = new[] { One, Other },
                ["fil"] = new[] { One, Other },
            };

        public static string Category(string rule, long n)
        {
            // The sign is ignored, so -1 is treated as 1, and long.MinValue makes Math.Abs throw
            // OverflowException. m10 and m100 are the last digit and the last two digits: 112
            // gives 2 and 12.
            var a = Math.Abs(n);
            var m10 = a % 10;
            var m100 = a % 100;
            switch (rule)
            {
                case "none":
                    return Other;
                case "one1":
                    return a == 1 ? One : Other;
                case "one01":
                    // 0 and 1 both take one.
                    return a <= 1 ? One : Other;
                case "ptbr":
                case "fr":
                    // 0 and 1 take one. Exact multiples of a million take many: 2000000 is many,
                    // 2000001 is other.
                    return a <= 1 ? One : a != 0 && a % 1000000 == 0 ? Many : Other;
                case "onemillion":
                    return a == 1 ? One : a != 0 && a % 1000000 == 0 ? Many : Other;
                case "eastslavic":
                    // 21 is one, 11 is many, 22 is few, 12 and 25 are many. For whole numbers this
                    // rule never returns other.
                    return m10 == 1 && m100 != 11 ? One
                        : m10 >= 2 && m10 <= 4 && !(m100 >= 12 && m100 <= 14) ? Few : Many;
                case "westslavic":
                    // Only 2, 3 and 4 themselves are few, so 22 is other.
                    return a == 1 ? One : a >= 2 && a <= 4 ? Few : Other;
                case "pl":
                    return a == 1 ? One
                        : m10 >= 2 && m10 <= 4 && !(m100 >= 12 && m100 <= 14) ? Few : Many;
                case "southslavic":
                    return m10 == 1 && m100 != 11 ? One
                        : m10 >= 2 && m10 <= 4 && !(m100 >= 12 && m100 <= 14) ? Few : Other;
                case "sl":
                    // Decided by the last two digits: 101 is one, 102 is two, 104 is few, 111 is
                    // other.
                    return m100 == 1 ? One : m100 == 2 ? Two : m100 == 3 || m100 == 4 ? Few : Other;
                case "lt":
                    return m100 >= 11 && m100 <= 19 ? Other
                        : m10 == 1 ? One : m10 >= 2 ? Few : Other;
                case "lv":
                    // Last digit 0, or a teen, gives zero: 10, 11, 13 and 20 are zero, 21 is one,
                    // 22 is other.
                    return m10 == 0 || m100 >= 11 && m100 <= 19 ? Zero
                        : m10 == 1 && m100 != 11 ? One : Other;
                case "ro":
                    return a == 1 ? One
                        : a == 0 || m100 >= 2 && m100 <= 19 ? Few : Other;
                case "ar":
                    return a == 0 ? Zero : a == 1 ? One : a == 2 ? Two
                        : m100 >= 3 && m100 <= 10 ? Few : m100 >= 11 ? Many : Other;
                case "he":
                    return a == 1 ? One : a == 2 ? Two : Other;
                case "ga":
                    return a == 1 ? One : a == 2 ? Two
                        : a >= 3 && a <= 6 ? Few : a >= 7 && a <= 10 ? Many : Other;
                case "gd":
                    return a == 1 || a == 11 ? One : a == 2 || a == 12 ? Two
                        : a >= 3 && a <= 10 || a >= 13 && a <= 19 ? Few : Other;
                case "cy":
                    return a == 0 ? Zero : a == 1 ? One : a == 2 ? Two
                        : a == 3 ? Few : a == 6 ? Many : Other;
                case "mt":
                    return a == 1 ? One : a == 2 ? Two
                        : a == 0 || m100 >= 3 && m100 <= 10 ? Few
                        : m100 >= 11 && m100 <= 19 ? Many : Other;
                case "ismk":
                    // 21 is one, 11 is other.
                    return m10 == 1 && m100 != 11 ? One : Other;
                case "fil":
                    // 1, 2 and 3 are one. Anything else is one unless its last digit is 4, 6 or 9:
                    // 5 is one, 14 is other.
                    return a == 1 || a == 2 || a == 3 || m10 != 4 && m10 != 6 && m10 != 9 ? One : Other;
                default:
                    // Any rule name not listed gets the split between one and other.
                    return a == 1 ? One : Other;
            }
        }
    }
}
