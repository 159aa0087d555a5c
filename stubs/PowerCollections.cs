// Stand-in for Wintellect's Power Collections library (Algorithms, OrderedDictionary, Pair,
// ReadOnlyDictionaryBase), which is not served here. It is not that library: it has only the
// members the Chainer calls, written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Wintellect.PowerCollections
{
    public static class Algorithms
    {
        public static T[] ToArray<T>(IEnumerable<T> collection)
        {
            if (collection == null) throw new ArgumentNullException(nameof(collection));
            return new List<T>(collection).ToArray();
        }

        /// <summary>
        /// A read-only view of the dictionary, without copying: later changes show through.
        /// </summary>
        public static IDictionary<TKey, TValue> ReadOnly<TKey, TValue>(IDictionary<TKey, TValue> dictionary)
        {
            if (dictionary == null) return null;
            return new ReadOnlyDictionaryView<TKey, TValue>(dictionary);
        }

        /// <summary>
        /// A read-only view of the list, without copying: later changes show through.
        /// </summary>
        public static IList<T> ReadOnly<T>(IList<T> list)
        {
            if (list == null) return null;
            return new ReadOnlyCollection<T>(list);
        }

        sealed class ReadOnlyDictionaryView<TKey, TValue> : ReadOnlyDictionaryBase<TKey, TValue>
        {
            readonly IDictionary<TKey, TValue> wrapped;

            public ReadOnlyDictionaryView(IDictionary<TKey, TValue> dictionary)
            {
                wrapped = dictionary;
            }

            public override bool TryGetValue(TKey key, out TValue value)
            {
                return wrapped.TryGetValue(key, out value);
            }

            public override int Count => wrapped.Count;

            public override IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
            {
                return wrapped.GetEnumerator();
            }
        }
    }

    /// <summary>
    /// Two values held together.
    /// </summary>
    public struct Pair<TFirst, TSecond>
    {
        public TFirst First;
        public TSecond Second;

        /// <summary>
        /// Power Collections' Pair also has a constructor that takes the two values, plus its own
        /// equality, comparison and ToString; this stub has only this constructor and default
        /// struct equality.
        /// </summary>
        public Pair(KeyValuePair<TFirst, TSecond> keyAndValue)
        {
            First = keyAndValue.Key;
            Second = keyAndValue.Value;
        }
    }

    /// <summary>
    /// Base of a read-only dictionary. A subclass supplies TryGetValue, Count and GetEnumerator;
    /// the rest of IDictionary is built on them, and every change throws NotSupportedException.
    /// </summary>
    public abstract class ReadOnlyDictionaryBase<TKey, TValue> : IDictionary<TKey, TValue>
    {
        protected ReadOnlyDictionaryBase()
        { }

        public abstract bool TryGetValue(TKey key, out TValue value);

        public abstract int Count { get; }

        public abstract IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator();

        public TValue this[TKey key]
        {
            get
            {
                TValue value;
                if (!TryGetValue(key, out value))
                {
                    throw new KeyNotFoundException("The key \"" + key + "\" was not found in the dictionary.");
                }
                return value;
            }
            set { throw ReadOnlyError(); }
        }

        public ICollection<TKey> Keys
        {
            get
            {
                List<TKey> keys = new List<TKey>(Count);
                foreach (KeyValuePair<TKey, TValue> pair in this) keys.Add(pair.Key);
                return keys.AsReadOnly();
            }
        }

        public ICollection<TValue> Values
        {
            get
            {
                List<TValue> values = new List<TValue>(Count);
                foreach (KeyValuePair<TKey, TValue> pair in this) values.Add(pair.Value);
                return values.AsReadOnly();
            }
        }

        public bool IsReadOnly => true;

        public bool ContainsKey(TKey key)
        {
            TValue value;
            return TryGetValue(key, out value);
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            TValue value;
            return TryGetValue(item.Key, out value) && EqualityComparer<TValue>.Default.Equals(value, item.Value);
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            if (arrayIndex < 0 || arrayIndex > array.Length) throw new ArgumentOutOfRangeException(nameof(arrayIndex));
            if (array.Length - arrayIndex < Count) throw new ArgumentException("The array is too small.", nameof(array));
            foreach (KeyValuePair<TKey, TValue> pair in this) array[arrayIndex++] = pair;
        }

        public void Add(TKey key, TValue value) { throw ReadOnlyError(); }
        public void Add(KeyValuePair<TKey, TValue> item) { throw ReadOnlyError(); }
        public bool Remove(TKey key) { throw ReadOnlyError(); }
        public bool Remove(KeyValuePair<TKey, TValue> item) { throw ReadOnlyError(); }
        public void Clear() { throw ReadOnlyError(); }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        static NotSupportedException ReadOnlyError()
        {
            return new NotSupportedException("The dictionary is read-only.");
        }
    }

    /// <summary>
    /// A dictionary that enumerates in the order keys were first added. Storing a value under a
    /// key already present replaces the value and keeps the key's place.
    /// </summary>
    public class OrderedDictionary<TKey, TValue> : IDictionary<TKey, TValue>
    {
        /// <summary>
        /// Power Collections' OrderedDictionary keeps its keys sorted by an IComparer and
        /// enumerates in sorted order. This stub takes an equality comparer and enumerates in
        /// insertion order, so code that relies on sorted order behaves differently here.
        /// </summary>
        readonly Dictionary<TKey, int> positions;
        readonly List<KeyValuePair<TKey, TValue>> items = new List<KeyValuePair<TKey, TValue>>();

        /// <summary>Keys are the same when the comparer says so; the first one stored is kept.</summary>
        public OrderedDictionary(IEqualityComparer<TKey> comparer)
        {
            positions = new Dictionary<TKey, int>(comparer);
        }

        public void AddMany(IEnumerable<KeyValuePair<TKey, TValue>> keysAndValues)
        {
            if (keysAndValues == null) throw new ArgumentNullException(nameof(keysAndValues));
            foreach (KeyValuePair<TKey, TValue> pair in keysAndValues)
            {
                this[pair.Key] = pair.Value;
            }
        }

        public TValue this[TKey key]
        {
            get
            {
                int position;
                if (!positions.TryGetValue(key, out position))
                {
                    throw new KeyNotFoundException("The key \"" + key + "\" was not found in the dictionary.");
                }
                return items[position].Value;
            }
            set
            {
                int position;
                if (positions.TryGetValue(key, out position))
                {
                    items[position] = new KeyValuePair<TKey, TValue>(items[position].Key, value);
                }
                else
                {
                    positions.Add(key, items.Count);
                    items.Add(new KeyValuePair<TKey, TValue>(key, value));
                }
            }
        }

        public int Count => items.Count;

        public bool IsReadOnly => false;

        public ICollection<TKey> Keys => items.ConvertAll(pair => pair.Key).AsReadOnly();

        public ICollection<TValue> Values => items.ConvertAll(pair => pair.Value).AsReadOnly();

        /// <summary>
        /// Adds a new key; a key already present is an ArgumentException, as with Dictionary.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            if (positions.ContainsKey(key))
            {
                throw new ArgumentException("An item with the key \"" + key + "\" has already been added.", nameof(key));
            }
            this[key] = value;
        }

        public void Add(KeyValuePair<TKey, TValue> item)
        {
            Add(item.Key, item.Value);
        }

        public bool ContainsKey(TKey key)
        {
            return positions.ContainsKey(key);
        }

        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            int position;
            return positions.TryGetValue(item.Key, out position)
                && EqualityComparer<TValue>.Default.Equals(items[position].Value, item.Value);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            int position;
            if (positions.TryGetValue(key, out position))
            {
                value = items[position].Value;
                return true;
            }
            value = default(TValue);
            return false;
        }

        public bool Remove(TKey key)
        {
            int position;
            if (!positions.TryGetValue(key, out position)) return false;
            items.RemoveAt(position);
            positions.Remove(key);
            // Keys after the removed one move up a place.
            for (int index = position; index < items.Count; index++)
            {
                positions[items[index].Key] = index;
            }
            return true;
        }

        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            return Contains(item) && Remove(item.Key);
        }

        public void Clear()
        {
            items.Clear();
            positions.Clear();
        }

        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            items.CopyTo(array, arrayIndex);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
