// Stands in for the MongoDB driver's Document: an ordered record of string keys to values.
using System.Collections.Specialized;

namespace MongoDB.Driver
{
    /// <summary>
    /// Keys keep the order they were added in; reading an absent key gives null, and enumeration
    /// yields DictionaryEntry.
    /// </summary>
    public class Document : OrderedDictionary
    {
    }
}
