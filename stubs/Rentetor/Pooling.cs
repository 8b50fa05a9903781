// Replacement for the maker's toolkit pools: objects really go back to a pool per type and are
// handed out again; Prepare on get, ResetElement on free; freeing null or an object already in
// its pool does nothing.
using System;
using System.Collections.Generic;

namespace Rentetor.Tools
{
    public interface IPoolable
    {
        void Prepare();
        void ResetElement();
    }

    public static class StaticPooler
    {
        private static readonly Dictionary<Type, Stack<object>> _pools = new Dictionary<Type, Stack<object>>();
        private static readonly HashSet<object> _pooled = new HashSet<object>(ReferenceEqualityComparer.Instance);

        public static void Free<T>(T item) where T : class
        {
            if (item == null || !_pooled.Add(item)) return;
            (item as IPoolable)?.ResetElement();
            Type type = item.GetType();
            if (!_pools.TryGetValue(type, out Stack<object> pool))
            {
                _pools[type] = pool = new Stack<object>();
            }
            pool.Push(item);
        }

        internal static T Take<T>() where T : class, new()
        {
            T item = _pools.TryGetValue(typeof(T), out Stack<object> pool) && pool.Count > 0 ? (T)pool.Pop() : new T();
            _pooled.Remove(item);
            (item as IPoolable)?.Prepare();
            return item;
        }
    }

    public static class StaticPooler<T> where T : class, new()
    {
        public static T Get() => StaticPooler.Take<T>();
    }

    public class PoolableList<T> : IPoolable, IDisposable
    {
        public List<T> List { get; } = new List<T>();

        public static PoolableList<T> Pool() => StaticPooler<PoolableList<T>>.Get();

        public static PoolableList<T> Pool(out List<T> list)
        {
            PoolableList<T> pooled = Pool();
            list = pooled.List;
            return pooled;
        }

        public static PoolableList<T> Pool(IEnumerable<T> source)
        {
            PoolableList<T> pooled = Pool();
            pooled.List.AddRange(source);
            return pooled;
        }

        public void Prepare() => List.Clear();
        public void ResetElement() => List.Clear();
        public void Dispose() => StaticPooler.Free(this);
    }

    public class PoolableDictionary<TKey, TValue> : IPoolable, IDisposable
    {
        private readonly Dictionary<TKey, TValue> _dictionary = new Dictionary<TKey, TValue>();

        public static PoolableDictionary<TKey, TValue> Pool(out Dictionary<TKey, TValue> dictionary)
        {
            PoolableDictionary<TKey, TValue> pooled = StaticPooler<PoolableDictionary<TKey, TValue>>.Get();
            dictionary = pooled._dictionary;
            return pooled;
        }

        public void Prepare() => _dictionary.Clear();
        public void ResetElement() => _dictionary.Clear();
        public void Dispose() => StaticPooler.Free(this);
    }
}
