// Stands in for the MongoDB driver's DBRef (a reference to a document); MongoDB.Emitter only stores and casts it.
namespace MongoDB.Driver
{
    public class DBRef
    {
    }
}
