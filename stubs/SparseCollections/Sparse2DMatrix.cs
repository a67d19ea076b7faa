// Stand-in for the SparseCollections library (Bill Hallahan's sparse matrices): a two-key sparse matrix
// over a Dictionary keyed by ComparableTuple2. A missing entry reads as the default value; storing
// the default value removes the entry.
using System;
using System.Collections.Generic;

namespace SparseCollections
{
    public class ComparableTuple2<TItem0, TItem1> : IComparable<ComparableTuple2<TItem0, TItem1>>, IEquatable<ComparableTuple2<TItem0, TItem1>>
        where TItem0 : IComparable<TItem0>
        where TItem1 : IComparable<TItem1>
    {
        public TItem0 Item0 { get; private set; }
        public TItem1 Item1 { get; private set; }

        public ComparableTuple2(TItem0 item0, TItem1 item1)
        {
            Item0 = item0;
            Item1 = item1;
        }

        public int CompareTo(ComparableTuple2<TItem0, TItem1> other)
        {
            if (other == null) return 1;
            int c = Item0.CompareTo(other.Item0);
            return c != 0 ? c : Item1.CompareTo(other.Item1);
        }

        public bool Equals(ComparableTuple2<TItem0, TItem1> other)
        {
            return other != null
                && EqualityComparer<TItem0>.Default.Equals(Item0, other.Item0)
                && EqualityComparer<TItem1>.Default.Equals(Item1, other.Item1);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ComparableTuple2<TItem0, TItem1>);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Item0, Item1);
        }

        public override string ToString()
        {
            return "(" + Item0 + ", " + Item1 + ")";
        }
    }

    public class Sparse2DMatrix<TKey0, TKey1, TValue>
        where TKey0 : IComparable<TKey0>
        where TKey1 : IComparable<TKey1>
    {
        readonly Dictionary<ComparableTuple2<TKey0, TKey1>, TValue> m_dictionary = new Dictionary<ComparableTuple2<TKey0, TKey1>, TValue>();
        readonly TValue m_defaultValue;

        public Sparse2DMatrix()
            : this(default(TValue))
        {
        }

        public Sparse2DMatrix(TValue defaultValue)
        {
            m_defaultValue = defaultValue;
        }

        public TValue this[TKey0 key0, TKey1 key1]
        {
            get
            {
                TValue value;
                return m_dictionary.TryGetValue(new ComparableTuple2<TKey0, TKey1>(key0, key1), out value) ? value : m_defaultValue;
            }
            set
            {
                var key = new ComparableTuple2<TKey0, TKey1>(key0, key1);
                if (EqualityComparer<TValue>.Default.Equals(value, m_defaultValue))
                {
                    m_dictionary.Remove(key);
                }
                else
                {
                    m_dictionary[key] = value;
                }
            }
        }

        public int Count
        {
            get { return m_dictionary.Count; }
        }

        public Dictionary<ComparableTuple2<TKey0, TKey1>, TValue>.KeyCollection Keys
        {
            get { return m_dictionary.Keys; }
        }

        public Dictionary<ComparableTuple2<TKey0, TKey1>, TValue>.ValueCollection Values
        {
            get { return m_dictionary.Values; }
        }

        public bool ContainsKey(TKey0 key0, TKey1 key1)
        {
            return m_dictionary.ContainsKey(new ComparableTuple2<TKey0, TKey1>(key0, key1));
        }

        public bool TryGetValue(TKey0 key0, TKey1 key1, out TValue value)
        {
            return m_dictionary.TryGetValue(new ComparableTuple2<TKey0, TKey1>(key0, key1), out value);
        }

        public void RemoveEntry(TKey0 key0, TKey1 key1)
        {
            m_dictionary.Remove(new ComparableTuple2<TKey0, TKey1>(key0, key1));
        }

        public void Clear()
        {
            m_dictionary.Clear();
        }
    }
}
