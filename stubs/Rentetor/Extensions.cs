// Replacement for the maker's toolkit extension methods. Randomness goes through
// UnityEngine.Random so a seed makes runs repeatable; ranges include both bounds.
using System.Collections.Generic;
using UnityEngine;

namespace Rentetor.Tools
{
    public static class Extensions
    {
        public static bool IsNullOrEmpty(this string value) => string.IsNullOrEmpty(value);

        public static bool IsNullOrEmpty<T>(this ICollection<T> collection) => collection == null || collection.Count == 0;

        public static bool HasElementNotNull<T>(this IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                if (item != null) return true;
            }
            return false;
        }

        public static void AddNotNullNoDuplicate<T>(this List<T> list, T item)
        {
            if (item != null && !list.Contains(item)) list.Add(item);
        }

        public static void AddRangeNotNullNoDuplicate<T>(this List<T> list, IEnumerable<T> items)
        {
            foreach (T item in items) list.AddNotNullNoDuplicate(item);
        }

        public static bool ContainsAny<T>(this List<T> list, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                if (list.Contains(item)) return true;
            }
            return false;
        }

        public static bool Contains<T>(this List<T> list, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                if (!list.Contains(item)) return false;
            }
            return true;
        }

        public static T Random<T>(this List<T> list)
        {
            return list.IsNullOrEmpty() ? default : list[UnityEngine.Random.Range(0, list.Count)];
        }

        public static T Last<T>(this List<T> list) => list[list.Count - 1];

        public static void FillRandoms<T>(this List<T> source, int count, List<T> toFill)
        {
            List<T> left = new List<T>(source);
            for (int i = 0; i < count && left.Count > 0; i++)
            {
                int index = UnityEngine.Random.Range(0, left.Count);
                toFill.Add(left[index]);
                left.RemoveAt(index);
            }
        }

        public static void FreeAndClear<T>(this List<T> list) where T : class
        {
            foreach (T item in list) StaticPooler.Free(item);
            list.Clear();
        }

        public static void FreeValuesAndClear<TKey, TValue>(this Dictionary<TKey, TValue> dictionary) where TValue : class
        {
            foreach (TValue value in dictionary.Values) StaticPooler.Free(value);
            dictionary.Clear();
        }

        public static bool InRange(this int value, int min, int max) => value >= min && value <= max;

        public static bool IsInRange(this Vector2Int range, int value) => value >= range.x && value <= range.y;

        public static Vector2Int SetX(this Vector2Int v, int x) => new Vector2Int(x, v.y);

        public static int RandomRange(this Vector2Int range, bool maxInclusive)
        {
            return UnityEngine.Random.Range(range.x, maxInclusive ? range.y + 1 : range.y);
        }

        public static float RandomRange(this Vector2 range) => UnityEngine.Random.Range(range.x, range.y);

        /// <summary>
        /// Marks the asset dirty for the editor's save; there is no editor here.
        /// </summary>
        public static void RentetorSetDirty(this Object obj)
        {
        }
    }
}
