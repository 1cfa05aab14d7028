// Stand-in for the maker's framework: string helpers.
using System;
using System.Collections;
using System.Collections.Specialized;

namespace Alnedex
{
    public static class SmString
    {
        /// <summary>
        /// Reads "name=value" lines that start with prefix; the name keeps the prefix. Lines
        /// without the separator are skipped.
        /// </summary>
        public static NameValueCollection AnalyzeNameValue(string[] lines, string separator, string prefix)
        {
            NameValueCollection result = new NameValueCollection();
            foreach (string line in lines)
            {
                if (line == null || !line.StartsWith(prefix)) continue;
                int at = line.IndexOf(separator, StringComparison.Ordinal);
                if (at <= 0) continue;
                result[line.Substring(0, at).Trim()] = line.Substring(at + separator.Length).Trim();
            }
            return result;
        }

        /// <summary>"true", "1", "yes" and "on" (any case) are true; anything else is false.</summary>
        public static bool StringToBool(string value)
        {
            if (value == null) return false;
            switch (value.Trim().ToLowerInvariant())
            {
                case "true": case "1": case "yes": case "on": return true;
                default: return false;
            }
        }

        public static string FixNullString(object value)
        {
            return value == null ? "" : value.ToString();
        }

        public static bool FindFormStringArray(string[] array, string value)
        {
            return array != null && Array.IndexOf(array, value) >= 0;
        }

        public static bool FindFormStringArray(ArrayList array, string value)
        {
            return array != null && array.Contains(value);
        }
    }
}
