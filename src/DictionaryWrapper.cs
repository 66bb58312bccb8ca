/*
 * Presents a Document as a string-keyed collection of T values. Keys pass through unchanged, while
 * values go through ConvertFrom when written and ConvertTo<T> when read. Every member delegates
 * straight to the Document from the Wrapper base. Enumeration wraps the Document's non-generic
 * enumerator and builds KeyValuePairs from the DictionaryEntry items it returns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MongoDB.Driver;

namespace MongoDB.Emitter
{
    public class DictionaryWrapper<T> : Wrapper, IEnumerable<KeyValuePair<string, T>>
    {
        internal DictionaryWrapper(Document document, WrapperFactory wrapperFactory) : base(document, wrapperFactory)
        {
        }

        public void Add(string key, T value) { Document.Add(key, ConvertFrom(value)); }

        public bool ContainsKey(string key) { return Document.Contains(key); }

        public IEnumerable<string> Keys
        {
            get
            {
                // The foreach casts each key to string, so a key of any other type throws
                // InvalidCastException here.
                foreach (string key in Document.Keys)
                    yield return key;
            }
        }

        public void Remove(string key) { Document.Remove(key); }

        public IEnumerable<T> Values
        {
            get
            {
                // Values are converted lazily, one at a time, as the sequence is iterated.
                foreach (var value in Document.Values)
                    yield return ConvertTo<T>(value);
            }
        }

        public T this[string key]
        {
            get { return ConvertTo<T>(Document[key]); }
            set { Document[key] = ConvertFrom(value); }
        }

        public void Add(KeyValuePair<string, T> item) { Add(item.Key, item.Value); }

        public void Clear()
        {
            // Keys is a lazy view over Document.Keys, so the keys are copied first and Remove does
            // not change the collection being iterated.
            foreach (var key in new List<string>(Keys))
                Remove(key);
        }

        public int Count { get { return Document.Count; } }

        public bool IsReadOnly { get { return false; } }

        public IEnumerator<KeyValuePair<string, T>> GetEnumerator()
        {
            return new Enumerator(Document.GetEnumerator(), this);
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        private class Enumerator : IEnumerator<KeyValuePair<string, T>>
        {
            private IEnumerator Wrapped;
            private DictionaryWrapper<T> DictionaryWrapper;

            public Enumerator(IEnumerator wrapped, DictionaryWrapper<T> dictionaryWrapper)
            {
                Wrapped = wrapped;
                DictionaryWrapper = dictionaryWrapper;
            }

            public KeyValuePair<string, T> Current
            {
                get
                {
                    // Each item from the Document enumerator is cast to DictionaryEntry; any other
                    // item type throws here. The key is turned into a string with ToString.
                    var current = (DictionaryEntry)Wrapped.Current;
                    return new KeyValuePair<string, T>(current.Key.ToString(), DictionaryWrapper.ConvertTo<T>(current.Value));
                }
            }

            /// <summary>
            /// A non-generic IEnumerator need not be disposable, so Dispose is called only when it
            /// is.
            /// </summary>
            public void Dispose() { if (Wrapped is IDisposable) ((IDisposable)Wrapped).Dispose(); }

            object IEnumerator.Current { get { return Current; } }

            public bool MoveNext() { return Wrapped.MoveNext(); }

            public void Reset() { Wrapped.Reset(); }
        }
    }
}
