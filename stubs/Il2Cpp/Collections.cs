// Stand-in for the IL2CPP copies of the generic collections (Il2CppSystem.Collections.Generic): an interop object
// holding a managed List/Dictionary.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>Copies itself for UnityEngine's Instantiate, with each value passed through a remap.</summary>
    internal interface IInstantiateCopy
    {
        /// <summary>A new collection with the same entries, each value remapped.</summary>
        object CopyWith(System.Func<object, object> remap);
    }

    /// <summary>Il2CppSystem List&lt;T&gt;: Count, indexer, Add, foreach.</summary>
    public class List<T> : Object, IEnumerable<T>, IInstantiateCopy
    {
        readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        /// <summary>An empty list.</summary>
        public List() { }

        /// <summary>Number of items.</summary>
        public int Count => _items.Count;

        /// <summary>Item at <paramref name="index"/>.</summary>
        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        /// <summary>Adds an item at the end.</summary>
        public void Add(T item) => _items.Add(item);

        /// <inheritdoc/>
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        object IInstantiateCopy.CopyWith(System.Func<object, object> remap)
        {
            var copy = new List<T>();
            foreach (var item in _items) copy.Add((T)remap(item));
            return copy;
        }
    }

    /// <summary>Il2CppSystem Dictionary&lt;TKey, TValue&gt;: indexer, TryGetValue, foreach.</summary>
    public class Dictionary<TKey, TValue> : Object, IEnumerable<KeyValuePair<TKey, TValue>>, IInstantiateCopy
    {
        readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new System.Collections.Generic.Dictionary<TKey, TValue>();

        /// <summary>An empty dictionary.</summary>
        public Dictionary() { }

        /// <summary>The value under <paramref name="key"/> (throws if missing); setting adds or replaces.</summary>
        public TValue this[TKey key]
        {
            get => _items[key];
            set => _items[key] = value;
        }

        /// <summary>The value under <paramref name="key"/>, if there is one.</summary>
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);

        /// <inheritdoc/>
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        object IInstantiateCopy.CopyWith(System.Func<object, object> remap)
        {
            var copy = new Dictionary<TKey, TValue>();
            foreach (var pair in _items) copy[pair.Key] = (TValue)remap(pair.Value);
            return copy;
        }
    }
}
