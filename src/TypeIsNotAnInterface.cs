/*
 * Raised when the type given to the factory is not an interface.
 */
using System;

namespace MongoDB.Emitter
{
    public class TypeIsNotAnInterface : Exception
    {
        public TypeIsNotAnInterface(Type type) : base(type.FullName + " is not an interface")
        {
        }
    }
}
