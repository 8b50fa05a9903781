// Replacement for the maker's toolkit serializable containers and load-time attribute.
using System;
using System.Collections.Generic;

namespace Rentetor.Tools
{
    [Serializable]
    public class Pair<TKey, TValue>
    {
    }

    [Serializable]
    public class SerializedDictionary<TKey, TValue, TPair>
    {
        private readonly Dictionary<TKey, TValue> _dictionary = new Dictionary<TKey, TValue>();

        public bool TryGetValue(TKey key, out TValue value) => _dictionary.TryGetValue(key, out value);

        public TValue this[TKey key]
        {
            set => _dictionary[key] = value;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class SafeInitializeOnLoadAttribute : Attribute
    {
    }
}

namespace Rentetor.Tools.FSM
{
    // Imported by the flow post-processor without use; a namespace exists in another assembly
    // only through a type.
    internal static class NamespaceMarker
    {
    }
}
