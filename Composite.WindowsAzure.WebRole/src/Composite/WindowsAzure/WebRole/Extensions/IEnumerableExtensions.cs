/*
 * Evaluate returns the sequence unchanged if it already is an IReadOnlyList<T>; otherwise it
 * enumerates it once into a new List<T>.
 */
namespace Composite.WindowsAzure.WebRole.Extensions
{
    using System.Collections.Generic;

    internal static class IEnumerableExtensions
    {
        public static IReadOnlyList<T> Evaluate<T>(this IEnumerable<T> enumerable)
        {
            if (enumerable is IReadOnlyList<T>)
            {
                return enumerable as IReadOnlyList<T>;
            }
                return new List<T>(enumerable);
        }
    }
}
