/*
 * Signature of a registered delegate that turns a stored value into T.
 */
namespace MongoDB.Emitter
{
    public delegate T ConvertTo<T>(WrapperConverter me, object to);
}
