using System.Collections.Generic;

namespace Veldevik.Common
{
    /// <summary>
    /// Represents a list kept in sorted order that supports binary search.
    /// </summary>
    /// <typeparam name="T">The type of the items.</typeparam>
    public class SortList<T> : List<T>
    {
        /// <summary>
        /// Searches the sorted list for the first item that compares equal to the key.
        /// </summary>
        /// <param name="key">The key to look for.</param>
        /// <param name="index">The index of the first matching item, or the index where the key
        /// would be inserted when no item matches.</param>
        /// <param name="comparer">Compares an item (first argument) with the key.</param>
        /// <returns><c>true</c> if an item matches the key; otherwise, <c>false</c>.</returns>
        public bool FindFirst(T key, out int index, IComparer<T> comparer)
        {
            int low = 0;
            int high = Count - 1;
            bool result = false;

            while (low <= high)
            {
                int mid = low + ((high - low) / 2);
                int cmp = comparer.Compare(this[mid], key);
                if (cmp < 0)
                    low = mid + 1;
                else
                {
                    // Keep searching to the left so the first matching item is found.
                    if (cmp == 0)
                        result = true;
                    high = mid - 1;
                }
            }

            index = low;
            return result;
        }
    }
}
