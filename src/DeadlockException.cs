using System;

namespace MongoDB.Emitter
{
    /// <summary>
    /// Thrown when a type's generation lock is not had within WrapperFactory.TypeLockTimeout.
    /// </summary>
    public class DeadlockException : Exception
    {
        public DeadlockException(Type type) : base("Timed out waiting to generate a class for " + type.FullName)
        {
        }
    }
}
