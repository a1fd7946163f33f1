/*
 * Copies an array into a new list sorted by the default comparer; the array is unchanged.
 */
using System.Collections.Generic;
using System.Linq;

namespace telriVik.SAS
{
    public static class Extensions
    {
        public static List<T> SortedList<T>(this T[] array)
        {
            var list = array.ToList();
            list.Sort();
            return list;
        }
    }

}
