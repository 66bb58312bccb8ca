// Stands in for the MongoDB driver's Oid (an object id); MongoDB.Emitter only stores and casts it.
namespace MongoDB.Driver
{
    public class Oid
    {
    }
}
