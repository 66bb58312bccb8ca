using System;
using System.Collections;
using System.Collections.Generic;
using MongoDB.Driver;

namespace MongoDB.Emitter
{
    public abstract class DocumentWrapper : Wrapper, IDocumentWrapper
    {
        protected DocumentWrapper(Document document, WrapperFactory wrapperFactory) : base(document, wrapperFactory)
        {
        }
        /// <summary>
        /// True adds the key with a null value only when it is absent, so an existing value is
        /// never overwritten. False removes the key if present.
        /// </summary>
        protected void SetContains(bool contains, string propertyName)
        {
            if (!contains && _Document.Contains(propertyName))
                _Document.Remove(propertyName);
            else if (contains && !_Document.Contains(propertyName))
                _Document[propertyName] = null;
        }

        protected ArrayWrapper<T> GetArrayWrapper<T>(string propertyName, ArrayWrapper<T> currentArrayWrapper)
        {
            var propertyValue = _Document[propertyName];

            // If the property value is null, return null
            if (null == propertyValue) return null;

            // If we are already pointing to the appropriate array we just return it
            if (!object.ReferenceEquals(null, currentArrayWrapper))
                if (currentArrayWrapper.MongoArray == propertyValue) return currentArrayWrapper;

            // If we haven't create enum for this property or we need to refresh it then retrieve the collection and add it to our ArrayWrapper<T>.
            if (!(propertyValue is IEnumerable)) throw new InvalidCastException("Can not convert " + propertyName + " to an ArrayWrapper");

            // A stored list is shown as it is, so every wrapper over this document shares it.
            if (propertyValue is List<object>) return new ArrayWrapper<T>(WrapperFactory, (List<object>)propertyValue);

            IEnumerable values;

            // A Document used as an array holds its elements under index-number keys. The keys are
            // parsed and sorted so that keys "2", "0", "1" yield elements in order 0, 1, 2. A
            // non-numeric key makes Convert.ToInt32 throw. Keys that parse to the same number keep
            // only the last value.
            if (propertyValue is Document)
            {
                // Needs to be sorted
                var orderedItems = new SortedDictionary<int, object>();
                foreach (DictionaryEntry item in (Document)propertyValue) orderedItems[Convert.ToInt32(item.Key)] = item.Value;
                values = orderedItems.Values;
            }
            else
                values = (IEnumerable)propertyValue;

            currentArrayWrapper = new ArrayWrapper<T>(WrapperFactory);
            var items = currentArrayWrapper.MongoArray;
            foreach (var item in values) items.Add(item);

            // Cache our array value so we can tell if it changes
            _Document[propertyName] = items;

            return currentArrayWrapper;
        }

        protected TDocumentWrapper GetDocumentWrapper<TDocumentWrapper>(string propertyName, TDocumentWrapper currentDocumentWrapper) where TDocumentWrapper: class, IDocumentWrapper
        {
            var document = _Document[propertyName];

            // If the property value is null, return null
            if (null == document) return null;

            // If we are already pointing to the appropriate document we just return it
            if (!object.ReferenceEquals(null, currentDocumentWrapper))
                if ((currentDocumentWrapper as DocumentWrapper)._Document == document) return currentDocumentWrapper;

            if (!(document is Document)) throw new InvalidCastException("Can not convert " + propertyName + " to a DocumentWrapper");

            return WrapperFactory.New<TDocumentWrapper>((Document)document);
        }

        protected DictionaryWrapper<T> GetDictionaryWrapper<T>(string propertyName, DictionaryWrapper<T> currentDictionaryWrapper)
        {
            var document = _Document[propertyName];

            // If the property value is null, return null
            if (null == document) return null;

            // If we are already pointing to the appropriate document we just return it
            if (!object.ReferenceEquals(null, currentDictionaryWrapper))
                if (currentDictionaryWrapper._Document == document) return currentDictionaryWrapper;

            if (!(document is Document)) throw new InvalidCastException("Can not convert " + propertyName + " to a DocumentWrapper");

            return new DictionaryWrapper<T>((Document)document, WrapperFactory);
        }

        /// <summary>
        /// Equality and hash follow the wrapped Document, so two wrappers over one document match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is DocumentWrapper)
                return _Document.Equals(((DocumentWrapper)obj)._Document);

            return base.Equals(obj);
        }

        public override int GetHashCode() { return _Document.GetHashCode(); }

        public override string ToString() { return _Document.ToString(); }

        public static bool operator ==(DocumentWrapper left, DocumentWrapper right) { return null == (object)left || null == (object)right ? (object)left == (object)right : left._Document == right._Document; }
        public static bool operator !=(DocumentWrapper left, DocumentWrapper right) { return !(left == right); }
    }
}
