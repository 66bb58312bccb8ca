/*
 * Signature of a registered delegate that turns a T into its stored value.
 */
namespace MongoDB.Emitter
{
    public delegate object ConvertFrom<T>(WrapperConverter me, T from);
}
