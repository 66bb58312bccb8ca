/*
 * Presents a stored List<object> as a typed IList<T>. Each value passes through ConvertFrom when
 * written and through ConvertTo<T> when read, and nothing converted is cached, so every read
 * converts again. A nested enumerator wraps the list's own enumerator and converts each element as
 * Current is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace MongoDB.Emitter
{
    public class ArrayWrapper<T> : WrapperConverter, IList<T>
    {
        public List<object> MongoArray { get { return _MongoArray; } }
        private readonly List<object> _MongoArray = new List<object>();

        internal ArrayWrapper(WrapperFactory wrapperFactory) : base(wrapperFactory) { }
        /// <summary>
        /// The given list is kept as is, so edits through this wrapper show in every other holder
        /// of the same list.
        /// </summary>
        internal ArrayWrapper(WrapperFactory wrapperFactory, List<object> mongoArray) : base(wrapperFactory) { _MongoArray = mongoArray; }

        /// <summary>
        /// Two wrappers are equal only when they share the same backing list; null equals only
        /// null. The object casts stop this operator from calling itself.
        /// </summary>
        public static bool operator ==(ArrayWrapper<T> left, ArrayWrapper<T> right) { return null == (object)left || null == (object)right ? (object)left == (object)right : left._MongoArray == right._MongoArray; }
        public static bool operator !=(ArrayWrapper<T> left, ArrayWrapper<T> right) { return !(left == right); }

        public override bool Equals(object obj)
        {
            // List<object> does not override Equals, so this is the same reference test as the ==
            // operator.
            if (obj is ArrayWrapper<T>)
                return _MongoArray.Equals(((ArrayWrapper<T>)obj)._MongoArray);

            return base.Equals(obj);
        }

        public override int GetHashCode() { return _MongoArray.GetHashCode(); }

        public override string ToString() { return _MongoArray.ToString(); }

        /// <summary>
        /// IndexOf, Contains and Remove look for the converted item using the stored objects' own
        /// equality.
        /// </summary>
        public int IndexOf(T item) { return _MongoArray.IndexOf(ConvertFrom(item)); }
        public void Insert(int index, T item) { _MongoArray.Insert(index, ConvertFrom(item)); }
        public void RemoveAt(int index) { _MongoArray.RemoveAt(index); }

        public T this[int index]
        {
            get { return ConvertTo<T>(_MongoArray[index]); }
            set { _MongoArray[index] = ConvertFrom(value); }
        }

        public void Add(T item) { _MongoArray.Add(ConvertFrom(item)); }
        public void AddRange(IEnumerable<T> items) { foreach (var item in items) Add(item); }
        public void Clear() { _MongoArray.Clear(); }
        public bool Contains(T item) { return _MongoArray.Contains(ConvertFrom(item)); }

        public void CopyTo(T[] array, int arrayIndex)
        {
            // Copying stops at whichever ends first, the list or the array: with 5 items, an array
            // of length 4 and arrayIndex 2, only items 0 and 1 are copied.
            for (var i = 0; i < _MongoArray.Count && arrayIndex + i < array.Length; i++)
                array[arrayIndex + i] = ConvertTo<T>(_MongoArray[i]);
        }

        public int Count { get { return _MongoArray.Count; } }

        public bool IsReadOnly { get { return false; } }

        public bool Remove(T item) { return _MongoArray.Remove(ConvertFrom(item)); }

        public IEnumerator<T> GetEnumerator() { return new Enumerator(_MongoArray.GetEnumerator(), this); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        private class Enumerator : IEnumerator<T>
        {
            private IEnumerator<object> Wrapped;
            private ArrayWrapper<T> ArrayWrapper;

            public Enumerator(IEnumerator<object> wrapped, ArrayWrapper<T> arrayWrapper)
            {
                Wrapped = wrapped;
                ArrayWrapper = arrayWrapper;
            }

            /// <summary>
            /// Each read of Current converts the stored element again.
            /// </summary>
            public T Current { get { return ArrayWrapper.ConvertTo<T>(Wrapped.Current); } }

            public void Dispose() { Wrapped.Dispose(); }

            object IEnumerator.Current { get { return Current; } }

            public bool MoveNext() { return Wrapped.MoveNext(); }

            public void Reset() { Wrapped.Reset(); }
        }
    }
}
