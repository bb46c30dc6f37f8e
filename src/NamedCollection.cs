/*
 * Stores items under unique string names in a dictionary and offers lookup, enumeration, add and
 * remove; subclasses implement FromArray to refill from an array, while ToArray flattens the
 * values back out.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Calvirio.Api
{
    public abstract class NamedCollection<T>
    {
        Dictionary<string, T> nameIndex = new Dictionary<string, T>();

        protected NamedCollection()
        {
        }

        #region Unstandard Interface
        [XmlIgnore]
        public T this[string name] { get { return nameIndex[name]; } }
        [XmlIgnore]
        public IEnumerable<string> Names { get { foreach (string name in nameIndex.Keys) yield return name; yield break; } }
        [XmlIgnore]
        public IEnumerable<T> Values { get { foreach (T t in nameIndex.Values) yield return t; yield break; } }
        [XmlIgnore]
        public int Count { get { return nameIndex.Count; } }
        #endregion

        #region Methods
        public void Add(string name, T item)
        {
            // A duplicate name throws ArgumentException and a null name throws
            // ArgumentNullException.
            nameIndex.Add(name, item);
        }
        public bool Remove(string name, T item)
        {
            return nameIndex.Remove(name);
        }
        public bool ContainsName(string name)
        {
            return nameIndex.ContainsKey(name);
        }
        public bool TryGetValue(string name, out T t)
        {
            return nameIndex.TryGetValue(name, out t);
        }
        public void Clear()
        {
            nameIndex.Clear();
        }
        public abstract void FromArray(T[] values);
        public T[] ToArray()
        {
            // With no items the result stays null rather than an empty array.
            T[] values = null;
            if (Count > 0)
            {
                int i = 0;
                values = new T[Count];
                foreach (T t in Values) values[i++] = t;
            }
            return values;
        }
        #endregion
    }
}
