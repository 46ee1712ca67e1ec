/*
 * Counts the elements of any sequence as a uint, enumerating all of it through LINQ's Count.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyreTro.Os.App
{
    public static class Extensions
    {
        public static uint ElementCount<T>(this IEnumerable<T> aEnumerable)
        {
            return (uint)aEnumerable.Count();
        }
    }
}
