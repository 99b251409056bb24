// Stand-in for the host framework's support types (Syrofen.Support.Support): id collections, id
// keyed hashtables, pairs, points, the field interfaces, text lookup and progress event args.
// It does plainly what the project's code asks of them, nothing more.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Syrofen.Support.Support
{
    /// <summary>A list of element ids.</summary>
    public class HmIDCollection : IHmIDDelayedCollection, IEnumerable<int>
    {
        private readonly List<int> m_ids;

        public HmIDCollection()
        {
            m_ids = new List<int>();
        }

        public HmIDCollection(int capacity)
        {
            m_ids = new List<int>(capacity);
        }

        public HmIDCollection(HmIDCollection source)
        {
            m_ids = new List<int>(source.m_ids);
        }

        public int Count
        {
            get { return m_ids.Count; }
        }

        public int this[int index]
        {
            get { return m_ids[index]; }
        }

        public void Add(int id)
        {
            m_ids.Add(id);
        }

        public void AddRange(HmIDCollection ids)
        {
            m_ids.AddRange(ids.m_ids);
        }

        public bool Contains(int id)
        {
            return m_ids.Contains(id);
        }

        public void Remove(int id)
        {
            m_ids.Remove(id);
        }

        public IHmIDCollectionEnumerator GetEnumerator()
        {
            return new Enumerator(m_ids);
        }

        IEnumerator<int> IEnumerable<int>.GetEnumerator()
        {
            return m_ids.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_ids.GetEnumerator();
        }

        public void Dispose()
        {
        }

        public interface IHmIDCollectionEnumerator
        {
            bool MoveNext();

            int Current { get; }
        }

        private sealed class Enumerator : IHmIDCollectionEnumerator
        {
            private readonly List<int> m_ids;
            private int m_position = -1;

            public Enumerator(List<int> ids)
            {
                m_ids = ids;
            }

            public bool MoveNext()
            {
                return ++m_position < m_ids.Count;
            }

            public int Current
            {
                get { return m_ids[m_position]; }
            }
        }
    }

    /// <summary>An id collection that the host fills on demand and the caller disposes.</summary>
    public interface IHmIDDelayedCollection : IDisposable
    {
        int Count { get; }

        int this[int index] { get; }

        bool Contains(int id);

        void Remove(int id);
    }

    public interface IHmIDToDoubleDictionary : IDictionary
    {
        double this[int id] { get; set; }
    }

    public interface IHmIDToObjectDictionary : IDictionary
    {
    }

    /// <summary>Element id to double map; a missing id reads as NaN.</summary>
    public class HmIDToDoubleHashtable : Hashtable, IHmIDToDoubleDictionary
    {
        public HmIDToDoubleHashtable(int capacity)
            : base(capacity)
        {
        }

        public double this[int id]
        {
            get
            {
                object value = base[id];
                return value == null ? double.NaN : (double)value;
            }
            set { base[id] = value; }
        }
    }

    public class HmIDToObjectHashtable : Hashtable, IHmIDToObjectDictionary
    {
        public HmIDToObjectHashtable(int capacity)
            : base(capacity)
        {
        }
    }

    public interface IField
    {
        object GetValue(int id);

        IDictionary GetValues(HmIDCollection ids);
    }

    public interface IEditField : IField
    {
    }

    /// <summary>Two ints with value equality, so a pair can key a hashtable.</summary>
    public class Pair
    {
        private readonly int m_first;
        private readonly int m_second;

        public Pair(int first, int second)
        {
            m_first = first;
            m_second = second;
        }

        public override bool Equals(object obj)
        {
            Pair other = obj as Pair;
            return other != null && other.m_first == m_first && other.m_second == m_second;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(m_first, m_second);
        }
    }

    public class GenericPair<TFirst, TSecond>
    {
        public GenericPair(TFirst first, TSecond second)
        {
            First = first;
            Second = second;
        }

        public TFirst First { get; private set; }

        public TSecond Second { get; private set; }
    }

    public class GeometryPoint
    {
        public GeometryPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; private set; }

        public double Y { get; private set; }
    }

    /// <summary>Text lookup; the stand-in has no texts and returns the key asked for.</summary>
    public class TextManager
    {
        private static readonly TextManager s_current = new TextManager();

        public static TextManager Current
        {
            get { return s_current; }
        }

        public string this[string key]
        {
            get { return key; }
        }
    }

    public enum TreeNodeType
    {
        SegmentationV8i_ScenarioLink_Node = 66
    }

    public class PercentProgressCancelEventArgs : EventArgs
    {
        public PercentProgressCancelEventArgs(int percentProgress)
        {
            PercentProgress = percentProgress;
        }

        public int PercentProgress { get; private set; }

        public bool Cancel { get; set; }
    }
}
