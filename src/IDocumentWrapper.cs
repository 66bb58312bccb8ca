using MongoDB.Driver;

namespace MongoDB.Emitter
{
    /// <summary>
    /// The interface that a caller's interfaces extend; WrapperFactory implements them over a Document.
    /// </summary>
    public interface IDocumentWrapper
    {
        Document Document { get; }
    }
}
