using MongoDB.Driver;

namespace MongoDB.Emitter
{
    /// <summary>
    /// A converter that keeps the Document it shows.
    /// </summary>
    public abstract class Wrapper : WrapperConverter
    {
        protected internal readonly Document _Document;

        protected Wrapper(Document document, WrapperFactory wrapperFactory) : base(wrapperFactory)
        {
            _Document = document;
        }

        public Document Document { get { return _Document; } }
    }
}
