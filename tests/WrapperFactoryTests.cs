/*
 * xUnit tests pin down how the wrapper factory maps interface properties onto Document keys. Each
 * property reads and writes the key of its own name, either through registered conversion
 * delegates or by wrapping nested Documents. The interfaces at the top are fixtures; some are
 * valid and some are built to be refused. Most tests use the shared Factory. Tests that register
 * delegates, deciders, evolvers or a timeout build a separate factory, and
 * SeparateFactoriesKeepTheirOwnConversionsAndTypes checks that such registrations stay per
 * factory. Several tests write keys into the Document by hand to drive the read path with stored
 * shapes that the setters would not produce.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MongoDB.Driver;
using Xunit;

namespace MongoDB.Emitter.Tests
{
    /// <summary>
    /// This is the base address fixture; ICapital extends it so that a decider can swap in the
    /// wider interface.
    /// </summary>
    public interface IAddress : IDocumentWrapper
    {
        string City { get; set; }
    }

    /// <summary>
    /// Adds Country so that a Document carrying that key can be read through the wider interface.
    /// </summary>
    public interface ICapital : IAddress
    {
        string Country { get; set; }
    }

    /// <summary>
    /// Covers one property per supported stored type, with nullable forms for the value types. A
    /// property named Document here would hide IDocumentWrapper.Document, so the Document-typed
    /// property is called Document2.
    /// </summary>
    public interface IAllTypes : IDocumentWrapper
    {
        long Long { get; set; }
        int Int { get; set; }
        double Double { get; set; }
        bool Bool { get; set; }
        DateTime DateTime { get; set; }
        TimeSpan TimeSpan { get; set; }
        string String { get; set; }
        Binary Binary { get; set; }
        byte[] Bytes { get; set; }
        Guid Guid { get; set; }
        Document Document2 { get; set; }
        Oid Oid { get; set; }
        DBRef DBRef { get; set; }
        object Object { get; set; }
        long? NullableLong { get; set; }
        int? NullableInt { get; set; }
        double? NullableDouble { get; set; }
        bool? NullableBool { get; set; }
        DateTime? NullableDateTime { get; set; }
        TimeSpan? NullableTimeSpan { get; set; }
        Guid? NullableGuid { get; set; }
    }

    /// <summary>
    /// Name_IsPresent is not stored as a key of its own. It reports and controls whether the Name
    /// key exists, as PresenceFlagsAddAndRemoveTheKey shows.
    /// </summary>
    public interface IPerson : IDocumentWrapper
    {
        string Name { get; set; }
        bool Name_IsPresent { get; set; }
        IAddress Home { get; set; }
        ArrayWrapper<int> Numbers { get; set; }
        ArrayWrapper<IAddress> Addresses { get; set; }
        DictionaryWrapper<int> Scores { get; set; }
    }

    /// <summary>
    /// Uri has no built-in conversion, so this interface is valid only on a factory that registers
    /// delegates for Uri.
    /// </summary>
    public interface ILink : IDocumentWrapper
    {
        Uri Target { get; set; }
        int Count { get; set; }
    }

    /// <summary>
    /// Refused because it declares a method as well as properties.
    /// </summary>
    public interface IWithMethod : IDocumentWrapper
    {
        int Value { get; set; }
        void Act();
    }

    /// <summary>
    /// Refused because its property has no setter.
    /// </summary>
    public interface IWithoutSetter : IDocumentWrapper
    {
        int Value { get; }
    }

    /// <summary>
    /// Refused because List&lt;int&gt; is not an accepted property type; ArrayWrapper&lt;int&gt; in
    /// IPerson is the accepted list form.
    /// </summary>
    public interface IWithUnsupported : IDocumentWrapper
    {
        List<int> Values { get; set; }
    }

    /// <summary>
    /// Only the lock test uses this interface. That test locks typeof(ILocked) itself, which blocks
    /// the factory from generating this type.
    /// </summary>
    public interface ILocked : IDocumentWrapper
    {
        int Value { get; set; }
    }

    /// <summary>
    /// A class rather than an interface, used to trigger TypeIsNotAnInterface.
    /// </summary>
    public class NotAnInterface : IDocumentWrapper
    {
        public Document Document { get { return null; } }
    }

    public class WrapperFactoryTests
    {
        /// <summary>
        /// The shared factory. Tests that change registrations build their own factory, so this one
        /// keeps only its defaults.
        /// </summary>
        private static readonly WrapperFactory Factory = WrapperFactory.Instance;

        [Fact]
        public void TypedPropertiesConvertToAndFromTheDocument()
        {
            var document = new Document();
            // The wrapper writes into this very Document, so the asserts below can read the stored
            // forms straight from it.
            var wrapper = Factory.New<IAllTypes>(document);
            var date = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var guid = Guid.NewGuid();
            var oid = new Oid();

            // This value is above int's range, so it checks that Long keeps all 64 bits.
            wrapper.Long = 5000000000L;
            wrapper.Int = 7;
            wrapper.Double = 1.5;
            wrapper.Bool = true;
            wrapper.DateTime = date;
            wrapper.TimeSpan = TimeSpan.FromSeconds(1.5);
            wrapper.String = "text";
            wrapper.Bytes = new byte[] { 1, 2 };
            wrapper.Guid = guid;
            wrapper.Oid = oid;
            wrapper.NullableInt = 3;
            wrapper.NullableTimeSpan = TimeSpan.FromMilliseconds(2);

            Assert.Same(document, wrapper.Document);
            Assert.Equal(7, document["Int"]);
            // A TimeSpan is stored as its total milliseconds in a double: 1.5 s becomes 1500.0,
            // and the 2 ms below becomes 2.0.
            Assert.Equal(1500.0, document["TimeSpan"]);
            // A byte[] is stored wrapped in a Binary, and reading the property unwraps it again.
            Assert.Equal(new byte[] { 1, 2 }, ((Binary)document["Bytes"]).Bytes);
            Assert.Equal(5000000000L, wrapper.Long);
            Assert.Equal(1.5, wrapper.Double);
            Assert.True(wrapper.Bool);
            Assert.Equal(date, wrapper.DateTime);
            Assert.Equal(TimeSpan.FromSeconds(1.5), wrapper.TimeSpan);
            Assert.Equal("text", wrapper.String);
            Assert.Equal(new byte[] { 1, 2 }, wrapper.Bytes);
            Assert.Equal(guid, wrapper.Guid);
            // Same rather than Equal: the Oid instance is stored and returned as is.
            Assert.Same(oid, wrapper.Oid);
            Assert.Equal(3, wrapper.NullableInt);
            Assert.Equal(2.0, document["NullableTimeSpan"]);

            // A stored int read through a string property comes back as "12", so reads convert the
            // value rather than cast it.
            document["String"] = 12;
            Assert.Equal("12", wrapper.String);
        }

        [Fact]
        public void AbsentKeysReadDefaultsAndNullableFormsReadNull()
        {
            // No Document is passed, so every key starts out absent.
            var wrapper = Factory.New<IAllTypes>();

            Assert.Equal(0L, wrapper.Long);
            Assert.Equal(0, wrapper.Int);
            Assert.Equal(0.0, wrapper.Double);
            Assert.False(wrapper.Bool);
            // Absent value-type keys give defaults: DateTime.MinValue, TimeSpan.Zero, zero and
            // false.
            Assert.Equal(DateTime.MinValue, wrapper.DateTime);
            Assert.Equal(TimeSpan.Zero, wrapper.TimeSpan);
            Assert.Null(wrapper.String);
            Assert.Null(wrapper.Binary);
            Assert.Null(wrapper.Bytes);
            Assert.Null(wrapper.Document2);
            Assert.Null(wrapper.DBRef);
            Assert.Null(wrapper.Object);
            Assert.Null(wrapper.NullableLong);
            Assert.Null(wrapper.NullableDouble);
            Assert.Null(wrapper.NullableBool);
            Assert.Null(wrapper.NullableDateTime);
            Assert.Null(wrapper.NullableTimeSpan);
            Assert.Null(wrapper.NullableGuid);
            // Wrapping a null Document gives null rather than a wrapper. The cast selects the
            // overload that takes a single Document.
            Assert.Null(Factory.New<IAllTypes>((Document)null));
        }

        [Fact]
        public void NonUtcDateTimesAreRefused()
        {
            var wrapper = Factory.New<IAllTypes>();

            // A Local DateTime throws ArgumentException. So does an Unspecified one passed through
            // the nullable setter.
            Assert.Throws<ArgumentException>(() => wrapper.DateTime = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Local));
            Assert.Throws<ArgumentException>(() => wrapper.NullableDateTime = new DateTime(2020, 1, 1));
            // Null is accepted and still writes the key. The refused writes above left no DateTime
            // key behind.
            wrapper.NullableDateTime = null;
            Assert.True(wrapper.Document.Contains("NullableDateTime"));
            Assert.False(wrapper.Document.Contains("DateTime"));
        }

        [Fact]
        public void PresenceFlagsAddAndRemoveTheKey()
        {
            var person = Factory.New<IPerson>();

            // Presence means the key exists, not that its value is non-null: setting the flag to
            // true adds Name with a null value.
            Assert.False(person.Name_IsPresent);
            person.Name_IsPresent = true;
            Assert.True(person.Document.Contains("Name"));
            Assert.Null(person.Document["Name"]);

            person.Name = "Ann";
            // Setting the flag to true on a key that is already present keeps its value.
            person.Name_IsPresent = true;
            Assert.Equal("Ann", person.Name);

            // Setting the flag to false removes the key outright.
            person.Name_IsPresent = false;
            Assert.False(person.Document.Contains("Name"));
        }

        [Fact]
        public void NestedDocumentsAreWrapped()
        {
            var person = Factory.New<IPerson>();
            // An absent nested key reads as null rather than as an empty wrapper.
            Assert.Null(person.Home);

            var home = Factory.New<IAddress>();
            home.City = "Oslo";
            person.Home = home;
            // Assigning a wrapper stores its own Document rather than a copy, so later edits
            // through home show in person.
            Assert.Same(home.Document, person.Document["Home"]);

            var stored = new Document();
            stored["City"] = "Rome";
            // A Document put in by hand is wrapped when read. A second read is expected to return
            // the very same wrapper instance.
            person.Document["Home"] = stored;
            var read = person.Home;
            Assert.Equal("Rome", read.City);
            Assert.Same(read, person.Home);

            person.Document["Home"] = "not a document";
            // A value that is not a Document fails the cast to Document with InvalidCastException.
            Assert.Throws<InvalidCastException>(() => person.Home);
        }

        [Fact]
        public void ArraysConvertTheirElements()
        {
            var person = Factory.New<IPerson>();
            Assert.Null(person.Numbers);

            // An array wrapper is stored as a List<object> of converted elements, and Add through
            // the property writes into that list.
            person.Numbers = Factory.NewArrayWrapper<int>(new[] { 1, 2 });
            person.Numbers.Add(3);
            Assert.Equal(new object[] { 1, 2, 3 }, (List<object>)person.Document["Numbers"]);

            var address = Factory.New<IAddress>();
            address.City = "Oslo";
            person.Addresses = Factory.NewArrayWrapper<IAddress>();
            person.Addresses.Add(address);
            // Wrapper elements are stored as their Documents. Indexing re-wraps them, and IndexOf
            // still finds address at 0.
            Assert.Same(address.Document, ((List<object>)person.Document["Addresses"])[0]);
            Assert.Equal("Oslo", person.Addresses[0].City);
            Assert.Equal(0, person.Addresses.IndexOf(address));

            // An array may also be stored as a Document keyed by indices. Reading orders the
            // elements by numeric key, so keys 2, 0, 1 give 10, 20, 30, and the key is then
            // rewritten as a List<object>.
            var asDocument = new Document();
            asDocument["2"] = 30;
            asDocument["0"] = 10;
            asDocument["1"] = 20;
            person.Document["Numbers"] = asDocument;
            Assert.Equal(new[] { 10, 20, 30 }, person.Numbers.ToArray());
            Assert.IsType<List<object>>(person.Document["Numbers"]);
        }

        [Fact]
        public void ArrayRulesAndErrors()
        {
            var person = Factory.New<IPerson>();

            var badKeys = new Document();
            badKeys["zero"] = 1;
            person.Document["Numbers"] = badKeys;
            // An index key that is not a number gives FormatException.
            Assert.Throws<FormatException>(() => person.Numbers);

            person.Document["Numbers"] = 5;
            // A scalar is neither a list nor a Document, so reading it gives InvalidCastException.
            Assert.Throws<InvalidCastException>(() => person.Numbers);

            var target = new int[4];
            // CopyTo copies only what fits. Starting at index 2 of a length-4 target, 1 and 2 land
            // and 3, 4, 5 are dropped without an exception.
            Factory.NewArrayWrapper<int>(new[] { 1, 2, 3, 4, 5 }).CopyTo(target, 2);
            Assert.Equal(new[] { 0, 0, 1, 2 }, target);
        }

        [Fact]
        public void DictionariesReadAndWriteThroughTheSubDocument()
        {
            var person = Factory.New<IPerson>();
            Assert.Null(person.Scores);

            // A dictionary wrapper reads and writes the sub-Document itself. Writing b through
            // scores shows up in sub, and keys and values follow insertion order.
            var sub = new Document();
            sub["a"] = 1;
            person.Document["Scores"] = sub;
            var scores = person.Scores;
            Assert.Equal(1, scores["a"]);
            scores["b"] = 2;
            Assert.Equal(2, sub["b"]);
            Assert.Equal(new[] { "a", "b" }, scores.Keys.ToArray());
            Assert.Equal(new[] { 1, 2 }, scores.Values.ToArray());
            // Last yields the most recently added pair, b = 2.
            Assert.Equal(new KeyValuePair<string, int>("b", 2), scores.Last());

            var replacement = Factory.NewDictionaryWrapper<int>();
            replacement.Add("c", 3);
            // Assigning a dictionary wrapper stores its Document by reference.
            person.Scores = replacement;
            Assert.Same(replacement.Document, person.Document["Scores"]);
            // NewDictionaryWrapper over an existing Document sees that Document's keys.
            Assert.True(Factory.NewDictionaryWrapper<int>(sub).ContainsKey("a"));

            // scores still wraps sub after the replacement, so Clear empties sub and not the new
            // Scores Document.
            scores.Clear();
            Assert.Empty(sub);
        }

        [Fact]
        public void SequencesWrapEachDocumentWhenEnumerated()
        {
            var first = new Document();
            first["City"] = "Oslo";
            var documents = new List<Document> { first };
            // The sequence is not copied. The Document added after wrapping still appears, because
            // each Document is wrapped as it is enumerated.
            var addresses = Factory.New<IAddress>(documents);
            var second = new Document();
            second["City"] = "Rome";
            documents.Add(second);

            Assert.Equal(new[] { "Oslo", "Rome" }, addresses.Select(a => a.City).ToArray());
        }

        [Fact]
        public void DecidersPickTheInterfaceAndEvolversRewriteTheDocument()
        {
            // A separate factory keeps the decider and evolver away from the shared Factory.
            var factory = WrapperFactory.GenerateWrapperFactory___WARNING___Only_Call_This_If_You_Know_What_Youre_Doing();
            // Returns ICapital when Country is present and the requested type otherwise.
            factory.Deciders[typeof(IAddress)] = (type, document) => document.Contains("Country") ? typeof(ICapital) : type;
            // The evolver is keyed by ICapital, yet the request was for IAddress. City reading
            // Oslo therefore shows it runs for the type the decider picked.
            factory.Evolvers[typeof(ICapital)] = (type, document) => document["City"] = document["OldCity"];

            var capital = new Document();
            capital["Country"] = "Norway";
            capital["OldCity"] = "Oslo";
            var wrapped = factory.New<IAddress>(capital);
            Assert.IsAssignableFrom<ICapital>(wrapped);
            Assert.Equal("Oslo", wrapped.City);
            Assert.Equal("Norway", ((ICapital)wrapped).Country);

            // An empty Document has no Country, so the decider keeps IAddress.
            Assert.False(factory.New<IAddress>() is ICapital);
        }

        [Fact]
        public void ConversionDelegatesAddAndReplacePropertyTypes()
        {
            var factory = WrapperFactory.GenerateWrapperFactory___WARNING___Only_Call_This_If_You_Know_What_Youre_Doing();
            // The read delegate maps null to null because an absent key reads as null.
            factory.RegisterConversionDelegates<Uri>((me, to) => null == to ? null : new Uri((string)to), (me, from) => from.ToString());
            // Registering int replaces the built-in conversion: Count is stored as the string "4"
            // and parsed back to 4.
            factory.RegisterConversionDelegates<int>((me, to) => int.Parse((string)to), (me, from) => from.ToString());

            var link = factory.New<ILink>();
            link.Target = new Uri("http://localhost/a");
            link.Count = 4;
            Assert.Equal("http://localhost/a", link.Document["Target"]);
            Assert.Equal("4", link.Document["Count"]);
            Assert.Equal(new Uri("http://localhost/a"), link.Target);
            Assert.Equal(4, link.Count);
        }

        [Fact]
        public void SeparateFactoriesKeepTheirOwnConversionsAndTypes()
        {
            var factory = WrapperFactory.GenerateWrapperFactory___WARNING___Only_Call_This_If_You_Know_What_Youre_Doing();
            // Even delegates that return null make Uri an accepted property type, but only on this
            // factory.
            factory.RegisterConversionDelegates<Uri>((me, to) => null, (me, from) => null);

            Assert.NotNull(factory.New<ILink>());
            // The shared Factory still refuses ILink, so conversion registrations stay per
            // factory.
            Assert.Throws<InvalidInterface>(() => Factory.New<ILink>());
            // Each factory generates its own class for the same interface.
            Assert.NotEqual(Factory.New<IAddress>().GetType(), factory.New<IAddress>().GetType());
        }

        [Fact]
        public void InvalidTypesAreRefused()
        {
            // Each of these fixtures breaks one rule: a method, a missing setter, an unsupported
            // type, or a class passed where an interface is expected.
            Assert.Throws<InvalidInterface>(() => Factory.New<IWithMethod>());
            Assert.Throws<InvalidInterface>(() => Factory.New<IWithoutSetter>());
            Assert.Throws<InvalidInterface>(() => Factory.New<IWithUnsupported>());
            Assert.Throws<TypeIsNotAnInterface>(() => Factory.New<NotAnInterface>());
        }

        [Fact]
        public void GenerationWaitsForTheTypeLockThenGivesUp()
        {
            var factory = WrapperFactory.GenerateWrapperFactory___WARNING___Only_Call_This_If_You_Know_What_Youre_Doing();
            // A short timeout keeps the expected failure quick.
            factory.TypeLockTimeout = TimeSpan.FromMilliseconds(50);
            using (var locked = new ManualResetEvent(false))
            using (var release = new ManualResetEvent(false))
            {
                // The holder thread takes the lock on typeof(ILocked) and keeps it until release
                // is set.
                var holder = new Thread(() => { lock (typeof(ILocked)) { locked.Set(); release.WaitOne(); } });
                holder.Start();
                // Waiting here ensures the lock is held before New runs; otherwise the factory
                // could take the lock first and no exception would be thrown.
                locked.WaitOne();
                // New gives up after TypeLockTimeout with DeadlockException instead of blocking.
                Assert.Throws<DeadlockException>(() => factory.New<ILocked>());
                // Releasing and joining before the last call frees the lock again.
                release.Set();
                holder.Join();
            }
            // Once the lock is free, generation succeeds; the timed-out attempt left nothing that
            // blocks it.
            Assert.NotNull(factory.New<ILocked>());
        }

        [Fact]
        public void WrappersOverOneDocumentAreEqual()
        {
            var document = new Document();
            // The cast through object reaches DocumentWrapper, whose ==, Equals and GetHashCode
            // the asserts below exercise.
            var first = (DocumentWrapper)(object)Factory.New<IAddress>(document);
            var second = (DocumentWrapper)(object)Factory.New<IAddress>(document);
            Assert.NotSame(first, second);
            // Equality follows the Document: distinct instances over one Document are equal and
            // share a hash code.
            Assert.True(first == second);
            Assert.Equal(first, second);
            Assert.Equal(first.GetHashCode(), second.GetHashCode());
            // A wrapper over a different, new Document is unequal.
            Assert.True(first != (DocumentWrapper)(object)Factory.New<IAddress>());
            // Comparing with null gives false for == and true for !=, without an exception.
            Assert.False(first == null);
            Assert.True(first != null);

            var person = Factory.New<IPerson>();
            person.Numbers = Factory.NewArrayWrapper<int>();
            // A second person over the same Document reads Numbers from the same stored list, so
            // the two array wrappers compare equal as well.
            var other = Factory.New<IPerson>(person.Document);
            Assert.True(person.Numbers == other.Numbers);
            Assert.Equal(person.Numbers, other.Numbers);
            Assert.Equal(person.Numbers.GetHashCode(), other.Numbers.GetHashCode());
            Assert.False(person.Numbers == null);
            Assert.True(person.Numbers != null);
        }
    }
}
