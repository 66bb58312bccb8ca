/*
 * Builds a person wrapper from the factory, fills its fields, including a nested address wrapper
 * and a tag array, and prints the values read back through the wrapper. It then prints every key
 * and value of the underlying Document. Show renders nested Documents and lists recursively as
 * braced, comma-separated text, so the dump shows the stored shapes rather than the wrapper types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using MongoDB.Driver;
using MongoDB.Emitter;

namespace Example
{
    public interface IAddress : IDocumentWrapper
    {
        string City { get; set; }
    }

    public interface IPerson : IDocumentWrapper
    {
        string Name { get; set; }
        int Age { get; set; }
        DateTime Born { get; set; }
        IAddress Home { get; set; }
        ArrayWrapper<string> Tags { get; set; }
    }

    public static class Program
    {
        public static void Main()
        {
            var factory = WrapperFactory.Instance;

            var person = factory.New<IPerson>();
            person.Name = "Ann";
            person.Age = 41;
            // The UTC kind matters: the tests expect DateTime setters to refuse Local and
            // Unspecified kinds with ArgumentException.
            person.Born = new DateTime(1985, 3, 1, 0, 0, 0, DateTimeKind.Utc);
            person.Home = factory.New<IAddress>();
            person.Home.City = "Oslo";
            person.Tags = factory.NewArrayWrapper<string>(new[] { "admin", "editor" });

            Console.WriteLine(person.Name + ", " + person.Age + ", lives in " + person.Home.City + ", tags: " + string.Join(" ", person.Tags));
            foreach (DictionaryEntry entry in person.Document)
                Console.WriteLine(entry.Key + " = " + Show(entry.Value));
        }

        private static string Show(object value)
        {
            var items = new List<string>();
            if (value is Document)
                foreach (DictionaryEntry entry in (Document)value) items.Add(entry.Key + " = " + Show(entry.Value));
            else if (value is IList)
                foreach (var item in (IList)value) items.Add(Show(item));
            else
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            return "{ " + string.Join(", ", items) + " }";
        }
    }
}
