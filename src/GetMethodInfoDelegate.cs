/*
 * Returns a MethodInfo chosen for the given type.
 */
using System;
using System.Reflection;

namespace MongoDB.Emitter
{
    public delegate MethodInfo GetMethodInfoDelegate(Type type);
}
