/*
 * Adds an IsNullOrEmpty check to lists; NotNullWhen lets the compiler treat the list as non-null
 * after a false result.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server
{
    public static class EnumerableExtensions
    {
        public static bool IsNullOrEmpty<T>(
            [NotNullWhen(returnValue: false)] this IList<T>? collection)
        {
            return collection is null || collection.Count is 0;
        }
    }
}
