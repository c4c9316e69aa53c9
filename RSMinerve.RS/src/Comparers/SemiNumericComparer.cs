/*
 * Orders strings with whole numbers first, in numeric order, then all other strings by
 * case-insensitive ordinal comparison, so "2" precedes "10" and "10" precedes "abc". IsNumeric
 * separately tests whether a value's text converts to an Int32.
 */
using System;
using System.Collections.Generic;

namespace RSMinerve.RS.Comparers
{
    public class SemiNumericComparer : IComparer<string>
    {
        public int Compare(string s1, string s2)
        {
            if (s1 == s2)
            {
                return 0;
            }

            bool isParsable = int.TryParse(s1, out var s1ParsedToInt);
            bool isS2Parsable = int.TryParse(s2, out var s2ParsedToInt);

            // When both strings parse, they are compared by value, so "01" and "1" count as equal.
            if (isParsable && isS2Parsable)
            {
                if (s1ParsedToInt > s2ParsedToInt)
                {
                    return 1;
                }

                if (s1ParsedToInt < s2ParsedToInt)
                {
                    return -1;
                }

                if (s1ParsedToInt == s2ParsedToInt)
                {
                    return 0;
                }
            }

            // When exactly one string parses, that one sorts first.
            if (isParsable && !isS2Parsable)
            {
                return -1;
            }
            else if (!isParsable && isS2Parsable)
            {
                return 1;
            }

            // When neither string parses, case is ignored, so "Abc" and "abc" compare equal.
            return string.Compare(s1, s2, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsNumeric(object value)
        {
            if (value == null)
            {
                return false;
            }

            try
            {
                // Returns false for any text Convert.ToInt32 rejects, such as "1.5" or a number
                // beyond the Int32 range.
                Convert.ToInt32(value.ToString());
                return true;
            }
            catch
            {
                return false;
            }
        }

    }
}
