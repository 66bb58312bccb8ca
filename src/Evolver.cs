/*
 * Rewrites a Document in place for the interface it is wrapped as.
 */
using System;
using MongoDB.Driver;

namespace MongoDB.Emitter
{
    public delegate void Evolver(Type interfaceType, Document document);
}
