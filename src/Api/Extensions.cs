/*
 * String, stream, date and collection helpers used across the API. The BuildIn overloads turn
 * value lists into SQL IN-clause text, and the HasItems overloads give null-safe emptiness checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Correio.Api
{
    public static class Extensions
    {
        /// <summary>
        /// A null source makes IndexOf yield a null int?, and null &gt;= 0 is false, so the result
        /// is false. A null toCheck throws.
        /// </summary>
        public static bool Contains(this string source, string toCheck, StringComparison comp)
        {
            return source?.IndexOf(toCheck, comp) >= 0;
        }

        public static byte[] ToByteArrayNew(this System.IO.Stream stream)
        {
            if (stream is System.IO.MemoryStream)
            {
                // If your stream is a memory stream, you can get its underlying data directly
                return ((System.IO.MemoryStream)stream).ToArray();
            }
            else
            {
                using (var ms = new System.IO.MemoryStream())
                {
                    // Rewinds first so the whole stream is copied; a non-seekable stream throws
                    // here.
                    stream.Position = 0;
                    stream.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }


        internal static bool IsInteger(this string Value)
        {
            return int.TryParse(Value, out int retValue);
        }

        internal static bool HasAcceptableDate(this DateTime Value)
        {
            // Rejects MinValue and MaxValue, which is what unset or sentinel date fields hold.
            return (Value != DateTime.MinValue && Value != DateTime.MaxValue && Value.Year != 0 && Value.Month != 0 & Value.Day != 0);
        }

        /// <summary>
        /// Quotes each value and doubles embedded apostrophes; ["a", "o'b"] becomes "('a',
        /// 'o''b')". A null or empty list gives "('')", and a null element becomes ''. Substring(2)
        /// drops the leading ", ".
        /// </summary>
        internal static string BuildIn(this IEnumerable<string> values)
        {
            if (!values.HasItems())
            {
                return "('')";
            }

            string result = "";
            foreach (string value in values)
            {
                result += ", '" + value?.Replace("'", "''") + "'";
            }

            return "(" + result.Substring(2) + ")";
        }

        /// <summary>
        /// [3, 7] becomes "(3, 7)"; a null or empty list gives "(-1)".
        /// </summary>
        internal static string BuildIn(this IEnumerable<int> values)
        {
            if (!values.HasItems())
            {
                return "(-1)";
            }

            string result = "";
            foreach (int value in values)
            {
                result += ", " + value;
            }

            return "(" + result.Substring(2) + ")";
        }

        public static bool HasItems<T>(this IEnumerable<T> ienumerable)
        {
            return ienumerable != null && ienumerable.Any();
        }

        public static bool HasItems<T>(this IEnumerable<T> ienumerable, Func<T, bool> condition)
        {
            return ienumerable != null && ienumerable.Any(condition);
        }

        /// <summary>
        /// For List arguments the compiler picks these overloads over the IEnumerable ones; both
        /// treat null as having no items.
        /// </summary>
        public static bool HasItems<T>(this List<T> list)
        {
            return list != null && list.Any();
        }

        public static bool HasItems<T>(this List<T> list, Func<T, bool> condition)
        {
            return list != null && list.Any(condition);
        }
    }
}
