using MongoDB.Driver;

namespace MongoDB.Emitter
{
    /// <summary>
    /// Converts between a stored value and T with the factory's registered delegates. A T with no
    /// delegate is an IDocumentWrapper interface, stored as its Document.
    /// </summary>
    public abstract class WrapperConverter
    {
        public WrapperFactory WrapperFactory { get { return _WrapperFactory; } }
        private readonly WrapperFactory _WrapperFactory;

        protected WrapperConverter(WrapperFactory wrapperFactory)
        {
            _WrapperFactory = wrapperFactory;
        }

        protected T ConvertTo<T>(object stored)
        {
            object convertTo;
            if (_WrapperFactory.ConversionToDelegates.TryGetValue(typeof(T), out convertTo))
                return ((ConvertTo<T>)convertTo)(this, stored);

            if (null == stored) return default(T);
            return (T)_WrapperFactory.New(typeof(T), (Document)stored);
        }

        protected object ConvertFrom<T>(T value)
        {
            object convertFrom;
            if (_WrapperFactory.ConversionFromDelegates.TryGetValue(typeof(T), out convertFrom))
                return ((ConvertFrom<T>)convertFrom)(this, value);

            if (null == value) return null;
            return ((IDocumentWrapper)value).Document;
        }
    }
}
