// Replacement for the maker's toolkit (root namespace): the asset base class and the null-safe
// object and list extensions the AI code calls.
using System.Collections.Generic;
using Rentetor.Tools;

namespace Rentetor
{
    public class RentetorScriptableObject : UnityEngine.ScriptableObject
    {
    }

    public static class GameObjectExtension
    {
        public static bool IsNull(this UnityEngine.Object obj) => ReferenceEquals(obj, null);
        public static bool IsNotNull(this UnityEngine.Object obj) => !IsNull(obj);
    }

    public static class ListExtension
    {
        public static T SafeGet<T>(this List<T> list, int index)
        {
            return list != null && index >= 0 && index < list.Count ? list[index] : default;
        }

        public static PoolableList<T> Pool<T>(this List<T> source) => PoolableList<T>.Pool(source);

        public static PoolableList<T> Pool<T>(this List<T> source, out List<T> copy)
        {
            PoolableList<T> pooled = PoolableList<T>.Pool(source);
            copy = pooled.List;
            return pooled;
        }
    }
}
