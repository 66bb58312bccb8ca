/*
 * Picks the interface type to wrap a Document as, given the requested type.
 */
using System;
using MongoDB.Driver;

namespace MongoDB.Emitter
{
    public delegate Type Decider(Type interfaceType, Document document);
}
