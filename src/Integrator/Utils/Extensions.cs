/*
 * Small string and sequence helpers that wrap framework calls as extension methods.
 */
using System.Collections.Generic;
using System.Linq;

namespace Integrator.Utils
{
    public static class StringExtensions
    {
        /// <summary>
        /// Callable on a null reference, because an extension method receives null as an ordinary
        /// argument.
        /// </summary>
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNotNullNorEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        public static string F(this string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }

    public static class EnumerableExtensions
    {
        public static bool IsEmpty<T>(this IEnumerable<T> items)
        {
            // Any stops at the first item, so at most one element is read; a null sequence throws.
            return !items.Any();
        }
    }
}
