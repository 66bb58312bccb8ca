/*
 * Raised for an interface the factory cannot implement; the message starts with the type's full
 * name.
 */
using System;

namespace MongoDB.Emitter
{
    public class InvalidInterface : Exception
    {
        public InvalidInterface(string message, Type type) : base(type.FullName + ": " + message)
        {
        }
    }
}
