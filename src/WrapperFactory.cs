/*
 * Builds classes at run time that implement property-only interfaces over a MongoDB Document, and
 * hands out instances of them. New looks up the generated subclass of DocumentWrapper for an
 * interface, or emits it on first use through CreateTypeFor, then invokes its (Document,
 * WrapperFactory) constructor. Each property's getter and setter read and write the document entry
 * keyed by the property name. CreateTypeFor sends each property to one of four IL emitters:
 * presence flags, values converted through this factory's delegate tables, nested document
 * wrappers, and array or dictionary wrappers. Generated constructors are cached per factory, while
 * the closed generic helper MethodInfos are cached in static dictionaries that every factory
 * shares.
 */
namespace MongoDB.Emitter {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Reflection;
	using System.Reflection.Emit;
	using System.Threading;
	
	using MongoDB.Driver;

    /// <summary>
    /// Instance holds the shared factory, and the warning-named method is the other way to get one.
    /// Each factory owns its conversion tables, decider and evolver maps and generated-type cache.
    /// The reflection handles and closed-method caches below are static and shared.
    /// </summary>
    public class WrapperFactory {
        /// <summary>
        /// Counts constructed factories so each one gets distinct dynamic assembly and module
        /// names. It is read and incremented under a lock on typeof(WrapperFactory), so the first
        /// factory gets suffix 0 and the next gets 1.
        /// </summary>
        private static int ImplCtr;
        /// <summary>
        /// Static initializers run in textual order, so this runs the constructor while the
        /// readonly reflection fields below are still null. The constructor therefore touches only
        /// instance state, ImplCtr and ModuleBuilder, none of which depend on a later initializer.
        /// </summary>
        private static readonly WrapperFactory _Instance = new WrapperFactory();

        /// <summary>
        /// Every factory constructor reassigns this, and CreateTypeFor defines its types in
        /// whichever module was assigned most recently. It has no initializer, so static
        /// initialization does not overwrite the value set by _Instance's constructor.
        /// </summary>
        private static ModuleBuilder ModuleBuilder;

        /// <summary>
        /// The base DocumentWrapper constructor, the emitted constructor and the lookup after
        /// CreateType all use this signature. New passes the arguments in this order: document,
        /// then factory.
        /// </summary>
        private static readonly Type[] ConstructorArgTypes = new Type[] { typeof(Document), typeof(WrapperFactory) };

        /// <summary>
        /// Compared against each collected property so that CreateTypeFor emits nothing for the
        /// Document property; DocumentWrapper declares its own get_Document.
        /// </summary>
        private static readonly PropertyInfo DocumentProperty = typeof(IDocumentWrapper).GetProperty("Document");
        /// <summary>
        /// The base class's private _Document field, which the emitted IL loads directly instead of
        /// going through the Document getter.
        /// </summary>
        private static readonly FieldInfo DocumentField = typeof(DocumentWrapper).GetField("_Document", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// The generated accessors call the Document indexer and Contains with callvirt. The key is
        /// always the property name, or, for _IsPresent properties, the name without that suffix.
        /// </summary>
        private static readonly MethodInfo GetItemFromDocumentMethod = typeof(Document).GetMethod("get_Item", new Type[] { typeof(String) });
        private static readonly MethodInfo SetItemInDocumentMethod = typeof(Document).GetMethod("set_Item", new Type[] { typeof(String), typeof(Object) });
        private static readonly MethodInfo DocumentContainsMethod = typeof(Document).GetMethod("Contains", new Type[] { typeof(String) });
        /// <summary>
        /// Used to get the wrapped Document out of the assigned value when storing nested document
        /// wrappers and dictionary wrappers.
        /// </summary>
        private static readonly MethodInfo get_DocumentMethod = typeof(DocumentWrapper).GetMethod("get_Document");

        /// <summary>
        /// Instance helper that the generated _IsPresent setter calls with the bool value and the
        /// entry key.
        /// </summary>
        private static readonly MethodInfo SetContainsMethod = typeof(DocumentWrapper).GetMethod("SetContains", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Open generic ConvertTo. GetConvertToMethod closes it over a property type and caches the
        /// result in the dictionary below, so each property type is closed once for all factories.
        /// </summary>
        private static readonly MethodInfo ConvertToMethod = typeof(DocumentWrapper).GetMethod("ConvertTo", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly Dictionary<Type, MethodInfo> ConvertToMethods = new Dictionary<Type, MethodInfo>();

        /// <summary>
        /// Open generic ConvertFrom, closed and cached per property type by GetConvertFromMethod in
        /// the same way.
        /// </summary>
        private static readonly MethodInfo ConvertFromMethod = typeof(DocumentWrapper).GetMethod("ConvertFrom", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly Dictionary<Type, MethodInfo> ConvertFromMethods = new Dictionary<Type, MethodInfo>();

        /// <summary>
        /// The three wrapper helpers here follow one pattern: an open generic DocumentWrapper
        /// method plus a cache of its closed forms keyed by type argument.
        /// </summary>
        private static readonly MethodInfo GetArrayWrapperMethod = typeof(DocumentWrapper).GetMethod("GetArrayWrapper", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly Dictionary<Type, MethodInfo> GetArrayWrapperMethods = new Dictionary<Type, MethodInfo>();

        private static readonly MethodInfo GetDocumentWrapperMethod = typeof(DocumentWrapper).GetMethod("GetDocumentWrapper", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly Dictionary<Type, MethodInfo> GetDocumentWrapperMethods = new Dictionary<Type, MethodInfo>();

        private static readonly MethodInfo GetDictionaryWrapperMethod = typeof(DocumentWrapper).GetMethod("GetDictionaryWrapper", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly Dictionary<Type, MethodInfo> GetDictionaryWrapperMethods = new Dictionary<Type, MethodInfo>();

        /// <summary>
        /// Fills both conversion tables with the built-in types. In each region the first lambda
        /// turns a stored value into T, and the second turns a T into the value to store.
        /// Non-nullable readers pass the stored object straight to Convert, which gives the default
        /// (0, false, DateTime.MinValue) for a null value. Nullable readers return null for it
        /// instead.
        /// </summary>
        private void RegisterDefaultConversionDelegates() {
            #region long
            {
                RegisterConversionDelegates<long>(
                    (me, to) =>
                    {
                        // Convert.ToInt64 accepts any IConvertible. A stored Int32 5 reads as 5L,
                        // and a stored double 2.5 is rounded to even, giving 2.
                        return Convert.ToInt64(to);
                    },
                    (me, from) =>
                    {
                        return from;
                    }
                    );
            }
            #endregion

            #region long?
            {
                RegisterConversionDelegates<long?>(
                    (me, to) =>
                    {
                        // Null is checked first because Convert.ToInt64(null) would give 0,
                        // turning an absent value into a present zero.
                        if (null == to) return null;
                        else return Convert.ToInt64(to);
                    },
                    (me, from) =>
                    {
                        // An empty nullable hands null to the document's indexer setter under the
                        // property name.
                        if (!from.HasValue) return null;
                        else return from.Value;
                    }
                    );
            }
            #endregion

            #region int
            {
                RegisterConversionDelegates<int>(
                    (me, to) =>
                    {
                        // Same shape as long. Convert.ToInt32 throws OverflowException for a
                        // stored long above int.MaxValue.
                        return Convert.ToInt32(to);
                    },
                    (me, from) =>
                    {
                        return from;
                    }
                    );
            }
            #endregion

            #region int?
            {
                RegisterConversionDelegates<int?>(
                    (me, to) =>
                    {
                        if (null == to) return null;
                        else return Convert.ToInt32(to);
                    },
                    (me, from) =>
                    {
                        if (!from.HasValue) return null;
                        else return from.Value;
                    }
                    );
            }
            #endregion

            #region double
            {
                RegisterConversionDelegates<double>(
                    (me, to) =>
                    {
                        // A stored integer such as 3 reads back as 3.0.
                        return Convert.ToDouble(to);
                    },
                    (me, from) =>
                    {
                        return from;
                    }
                    );
            }
            #endregion

            #region double?
            {
                RegisterConversionDelegates<double?>(
                    (me, to) =>
                    {
                        if (null == to) return null;
                        else return Convert.ToDouble(to);
                    },
                    (me, from) =>
                    {
                        if (!from.HasValue) return null;
                        else return from.Value;
                    }
                    );
            }
            #endregion

            #region bool
            {
                RegisterConversionDelegates<bool>(
                    (me, to) =>
                    {
                        // Convert.ToBoolean also accepts numbers, so a stored 0 reads as false and
                        // any other number reads as true. Strings are parsed as True or False.
                        return Convert.ToBoolean(to);
                    },
                    (me, from) =>
                    {
                        return from;
                    }
                    );
            }
            #endregion

            #region bool?
            {
                RegisterConversionDelegates<bool?>(
                    (me, to) =>
                    {
                        if (null == to) return null;
                        else return Convert.ToBoolean(to);
                    },
                    (me, from) =>
                    {
                        if (!from.HasValue) return null;
                        else return from.Value;
                    }
                    );
            }
            #endregion

            #region DateTime
            {
                RegisterConversionDelegates<DateTime>(
                    (me, to) =>
                    {
                        // Reading neither checks nor changes Kind; only the writer enforces UTC.
                        return Convert.ToDateTime(to);
                    },
                    (me, from) =>
                    {
                        // Writing a Local or Unspecified value throws ArgumentException before
                        // anything reaches the document.
                        if (DateTimeKind.Utc != from.Kind) throw new ArgumentException("Mongo DateTimes must always be UTC, use .ToUniversalTime() to convert");
                        return from;
                    }
                    );
            }
            #endregion

            #region DateTime?
            {
                RegisterConversionDelegates<DateTime?>(
                    (me, to) =>
                    {
                        if (null == to) return null;
                        else return Convert.ToDateTime(to);
                    },
                    (me, from) =>
                    {
                        if (!from.HasValue) return null;
                        // The nullable writer lets null through first, then applies the same UTC
                        // rule to a present value.
                        if (DateTimeKind.Utc != from.Value.Kind) throw new ArgumentException("Mongo DateTimes must always be UTC, use .ToUniversalTime() to convert");
                        return from.Value;
                    }
                    );
            }
            #endregion

            #region TimeSpan
            {
                RegisterConversionDelegates<TimeSpan>(
                    (me, to) =>
                    {
                        // TimeSpans are stored as milliseconds, so a stored 1500 reads back as a
                        // TimeSpan of 1.5 seconds.
                        return TimeSpan.FromMilliseconds(Convert.ToDouble(to));
                    },
                    (me, from) =>
                    {
                        // TotalMilliseconds is a double, so TimeSpan.FromSeconds(1.5) is stored as
                        // 1500.0.
                        return from.TotalMilliseconds;
                    }
                    );
            }
            #endregion

            #region TimeSpan?
            {
                RegisterConversionDelegates<TimeSpan?>(
                    (me, to) =>
                    {
                        if (null == to) return null;
                        else return TimeSpan.FromMilliseconds(Convert.ToDouble(to));
                    },
                    (me, from) =>
                    {
                        if (!from.HasValue) return null;
                        else return from.Value.TotalMilliseconds;
                    }
                    );
            }
            #endregion

            #region string
            {
                RegisterConversionDelegates<String>(
                    (me, to) =>
                    {
                        // Any stored value is turned into text with ToString; a stored int 42
                        // reads as "42". Only null stays null.
                        if (null == to) return null;
                        else return to.ToString();
                    },
                    (me, from) =>
                    {
                        return from;
                    }
                    );
            }
            #endregion

            #region Binary
            {
                // Binary, Document, Oid and DBRef readers cast rather than convert, so a stored
                // value of another type throws InvalidCastException.
                RegisterConversionDelegates<Binary>(
                    (me, to) =>
                    {
                        if (null == to) return null;
                        else return (Binary)to;
                    },
                    (me, from) =>
                    {
                        return from;
                    }
                    );
            }
            #endregion

            #region byte[]
            {
                RegisterConversionDelegates<byte[]>(
                    (me, to) =>
                    {
                        // byte[] is kept inside a Binary: reading unwraps Bytes, and writing
                        // builds a new Binary around the array.
                        if (null == to) return null;
                        else return ((Binary)to).Bytes;
                    },
                    (me, from) =>
                    {
                        return new Binary(from);
                    }
                    );
            }
            #endregion

            #region Guid
            {
                RegisterConversionDelegates<Guid>(
                    (me, to) =>
                    {
                        // Unboxing requires the stored value to be a Guid, so a null entry throws
                        // NullReferenceException here. The Guid? reader returns null in that case.
                        return (Guid)to;
                    },
                    (me, from) =>
                    {
                        return from;
                    }
                    );
            }
            #endregion

            #region Guid?
            {
                RegisterConversionDelegates<Guid?>(
                    (me, to) =>
                    {
                        if (null == to) return null;
                        else return (Guid)to;
                    },
                    (me, from) =>
                    {
                        if (!from.HasValue) return null;
                        else return from.Value;
                    }
                    );
            }
            #endregion

            #region Document
            {
                RegisterConversionDelegates<Document>(
                    (me, to) =>
                    {
                        if (null == to) return null;
                        else return (Document)to;
                    },
                    (me, from) =>
                    {
                        return from;
                    }
                    );
            }
            #endregion

            #region Oid
            {
                RegisterConversionDelegates<Oid>(
                    (me, to) =>
                    {
                        if (null == to) return null;
                        else return (Oid)to;
                    },
                    (me, from) =>
                    {
                        return from;
                    }
                    );
            }
            #endregion

            #region DBRef
            {
                RegisterConversionDelegates<DBRef>(
                    (me, to) =>
                    {
                        if (null == to) return null;
                        else return (DBRef)to;
                    },
                    (me, from) =>
                    {
                        return from;
                    }
                    );
            }
            #endregion

            #region object
            {
                // Passes values through in both directions, so an object-typed property sees the
                // raw stored value.
                RegisterConversionDelegates<object>(
                    (me, to) =>
                    {
                        return to;
                    },
                    (me, from) =>
                    {
                        return from;
                    }
                    );
            }
            #endregion
        }

        /// <summary>
        /// Keyed by exact property type, so int and int? are separate keys. Values are
        /// ConvertTo&lt;T&gt; and ConvertFrom&lt;T&gt; delegates held as object. CreateTypeFor
        /// treats a property as simple only if its type is a key of ConversionFromDelegates.
        /// </summary>
        internal Dictionary<Type, object> ConversionToDelegates = new Dictionary<Type, object>();
        internal Dictionary<Type, object> ConversionFromDelegates = new Dictionary<Type, object>();
        /// <summary>
        /// Maps each interface type to the constructor of its generated class. Every read and write
        /// of this dictionary happens under a lock on it.
        /// </summary>
        private Dictionary<Type, ConstructorInfo> InterfaceImplementations = new Dictionary<Type, ConstructorInfo>();
        /// <summary>
        /// How long New waits for another thread that is generating the same interface before it
        /// throws DeadlockException.
        /// </summary>
        private TimeSpan _TypeLockTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Exposed through Evolvers and Deciders and keyed by exact interface type. New reads both
        /// without taking a lock.
        /// </summary>
        private readonly Dictionary<Type, Evolver> _Evolvers = new Dictionary<Type, Evolver>();
        private readonly Dictionary<Type, Decider> _Deciders = new Dictionary<Type, Decider>();

        /// <summary>
        /// Registers the default conversions first, so every factory starts with its own copy of
        /// them. It then reserves a counter suffix and defines a RunAndSave dynamic assembly. Its
        /// module is given a file name and symbol info (the true argument), and it replaces the
        /// static ModuleBuilder.
        /// </summary>
        private WrapperFactory() {
            RegisterDefaultConversionDelegates();

            int curImplCtr;
            // Locking the Type object keeps two factories built concurrently from getting the same
            // suffix.
            lock(typeof(WrapperFactory)) {
                curImplCtr = ImplCtr++;
            }

            var domain = Thread.GetDomain();

            var an = new AssemblyName();
            an.Name = "InterfaceObjectFactoryAsm" + curImplCtr;

            var assemblyBuilder = domain.DefineDynamicAssembly(an, AssemblyBuilderAccess.RunAndSave);
            ModuleBuilder = assemblyBuilder.DefineDynamicModule("InterfaceObjectFactoryModule" + curImplCtr, "InterfaceObjectFactory" + curImplCtr + ".dll", true);
        }

        /// <summary>
        /// Produces a factory separate from Instance, with its own conversion tables, decider and
        /// evolver maps and generated-type cache. It also defines a new dynamic assembly, which
        /// becomes the module all later type generation uses.
        /// </summary>
        public static WrapperFactory GenerateWrapperFactory___WARNING___Only_Call_This_If_You_Know_What_Youre_Doing() {
            return new WrapperFactory();
        }

        public static WrapperFactory Instance { get { return _Instance; } }

        /// <summary>
        /// Uses indexer assignment, so registering a type again replaces the earlier pair,
        /// including a default one. Whether a property counts as simple is decided when its
        /// interface is generated, so a later registration does not change a class already built.
        /// </summary>
        public void RegisterConversionDelegates<T>(ConvertTo<T> to, ConvertFrom<T> from) {
            ConversionToDelegates[typeof(T)] = to;
            ConversionFromDelegates[typeof(T)] = from;
        }

        public TimeSpan TypeLockTimeout { get { return _TypeLockTimeout; } set { _TypeLockTimeout = value; } }

        /// <summary>
        /// Lookup and insertion happen under one lock on the cache, so two threads never both close
        /// and store the same method. For example, a property of type int? gets
        /// ConvertTo&lt;int?&gt;.
        /// </summary>
        private static MethodInfo GetConvertToMethod(Type type) {
            MethodInfo ret;
            lock (ConvertToMethods) {
                if (!ConvertToMethods.TryGetValue(type, out ret)) {
                    ret = ConvertToMethod.MakeGenericMethod(type);
                    ConvertToMethods[type] = ret;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same caching as GetConvertToMethod, for the setter-side ConvertFrom&lt;T&gt;.
        /// </summary>
        private static MethodInfo GetConvertFromMethod(Type type) {
            MethodInfo ret;
            lock (ConvertFromMethods) {
                if (!ConvertFromMethods.TryGetValue(type, out ret)) {
                    ret = ConvertFromMethod.MakeGenericMethod(type);
                    ConvertFromMethods[type] = ret;
                }
            }
            return ret;
        }

        /// <summary>
        /// Same caching pattern. It is passed to GenerateWrapperProperty as a GetMethodInfoDelegate
        /// and called with the wrapper's element type argument.
        /// </summary>
        private static MethodInfo GetGetArrayWrapperMethod(Type type) {
            MethodInfo ret;
            lock (GetArrayWrapperMethods) {
                if (!GetArrayWrapperMethods.TryGetValue(type, out ret)) {
                    ret = GetArrayWrapperMethod.MakeGenericMethod(type);
                    GetArrayWrapperMethods[type] = ret;
                }
            }
            return ret;
        }

        /// <summary>
        /// Closed over the nested interface type itself, not over a generic argument: a property of
        /// type IAddress gets GetDocumentWrapper&lt;IAddress&gt;.
        /// </summary>
        private static MethodInfo GetGetDocumentWrapperMethod(Type type) {
            MethodInfo ret;
            lock (GetDocumentWrapperMethods) {
                if (!GetDocumentWrapperMethods.TryGetValue(type, out ret)) {
                    ret = GetDocumentWrapperMethod.MakeGenericMethod(type);
                    GetDocumentWrapperMethods[type] = ret;
                }
            }
            return ret;
        }

        /// <summary>
        /// Passed for DictionaryWrapper&lt;T&gt; properties and closed over T.
        /// </summary>
        private static MethodInfo GetGetDictionaryWrapperMethod(Type type) {
            MethodInfo ret;
            lock (GetDictionaryWrapperMethods) {
                if (!GetDictionaryWrapperMethods.TryGetValue(type, out ret)) {
                    ret = GetDictionaryWrapperMethod.MakeGenericMethod(type);
                    GetDictionaryWrapperMethods[type] = ret;
                }
            }
            return ret;
        }

        public ArrayWrapper<T> NewArrayWrapper<T>() {
            return new ArrayWrapper<T>(this);
        }

        /// <summary>
        /// Builds an empty wrapper first and then adds the items through AddRange, so each item
        /// goes through the wrapper's own add path.
        /// </summary>
        public ArrayWrapper<T> NewArrayWrapper<T>(IEnumerable<T> items) {
            var ret = NewArrayWrapper<T>();
            ret.AddRange(items);
            return ret;
        }

        /// <summary>
        /// Called without an argument, the dictionary wraps a freshly constructed Document.
        /// </summary>
        public DictionaryWrapper<T> NewDictionaryWrapper<T>() {
            return NewDictionaryWrapper<T>(new Document());
        }

        public DictionaryWrapper<T> NewDictionaryWrapper<T>(Document toWrap) {
            return new DictionaryWrapper<T>(toWrap, this);
        }

        /// <summary>
        /// Wraps a freshly constructed Document, so the caller gets a wrapper without supplying
        /// one.
        /// </summary>
        public TDocumentWrapper New<TDocumentWrapper>() where TDocumentWrapper : class, IDocumentWrapper {
            return New<TDocumentWrapper>(new Document());
        }

        /// <summary>
        /// Lazy: nothing is generated or wrapped until the sequence is enumerated. Enumerating
        /// twice builds new wrappers each time, and a null document yields a null element.
        /// </summary>
        public IEnumerable<TDocumentWrapper> New<TDocumentWrapper>(IEnumerable<Document> documents) where TDocumentWrapper : class, IDocumentWrapper {
            foreach (var document in documents) yield return New<TDocumentWrapper>(document);
        }

        /// <summary>
        /// Returns null for a null document instead of throwing, whereas the internal New rejects
        /// null with ArgumentException.
        /// </summary>
        public TDocumentWrapper New<TDocumentWrapper>(Document document) where TDocumentWrapper : class, IDocumentWrapper {
            if (null == document) return null;
            return (TDocumentWrapper)New(typeof(TDocumentWrapper), document);
        }

        public Dictionary<Type, Evolver> Evolvers { get { return _Evolvers; } }
        public Dictionary<Type, Decider> Deciders { get { return _Deciders; } }
        /// <summary>
        /// First, the decider registered for the requested interface may replace it after
        /// inspecting the document. Next, the constructor for the resulting type is fetched or
        /// built. Then that type's evolver may adjust the document, and finally the wrapper is
        /// constructed around it. A decider's result is not passed through another decider.
        /// </summary>
        internal IDocumentWrapper New(Type interfaceType, Document document) {
            if (null == document) throw new ArgumentException("document can not be null", "document");
            if (null == interfaceType) throw new ArgumentException("interfaceType can not be null", "interfaceType");
            Decider decider;
            if (_Deciders.TryGetValue(interfaceType, out decider)) interfaceType = decider(interfaceType, document);

            ConstructorInfo constructorInfo = null;
            bool mustGenerate = false;
            // Fast path: a short lock just to read the cache, so callers for an already generated
            // type never wait on another type's generation.
            lock (InterfaceImplementations) {
                mustGenerate = !InterfaceImplementations.TryGetValue(interfaceType, out constructorInfo);
            }
            
            // The generation lock is the interface's own Type object, one per interface, so
            // different interfaces can be generated in parallel. If it is not acquired within
            // TypeLockTimeout (10 seconds by default), DeadlockException is thrown.
            if (mustGenerate) {
                // Generate this type creator
                if (!Monitor.TryEnter(interfaceType, TypeLockTimeout)) throw new DeadlockException(interfaceType);
                try {
                    lock (InterfaceImplementations) {
                        // Checked again after taking the type lock, because another thread may
                        // have generated and registered the type while this one waited.
                        mustGenerate = !InterfaceImplementations.TryGetValue(interfaceType, out constructorInfo);
                    }
                    if (mustGenerate) {
                        // CreateTypeFor registers the constructor only after CreateType succeeds.
                        // If it throws, nothing is cached, the finally releases the type lock, and
                        // the next call tries generation again.
                        CreateTypeFor(interfaceType);
                        lock (InterfaceImplementations) {
                            constructorInfo = InterfaceImplementations[interfaceType];
                        }
                    }
                } finally {
                    Monitor.Exit(interfaceType);
                }
            }

            //We don't need to lock since we're using the constructorInfo variable rather than pulling it out of the dictionary
            Evolver evolver;
            // Runs on every New, before construction, with the resolved type, and may change the
            // document the wrapper will hold.
            if (_Evolvers.TryGetValue(interfaceType, out evolver)) evolver(interfaceType, document);

            // Arguments follow the ConstructorArgTypes order.
            return (IDocumentWrapper)constructorInfo.Invoke(new object[] { document, this });
        }

        /// <summary>
        /// Emits a public DocumentWrapper subclass that implements the interface. It adds a
        /// forwarding constructor, then a getter and setter for each property, chosen by the
        /// property's type, then bakes the type and registers its constructor. Any unsupported
        /// member throws InvalidInterface before CreateType is reached.
        /// </summary>
        private void CreateTypeFor(Type type) {
            if (!type.IsInterface) throw new TypeIsNotAnInterface(type);

            var typeBuilder = ModuleBuilder.DefineType("ImplOf" + type.Name + DateTime.UtcNow.Ticks, TypeAttributes.Public, typeof(DocumentWrapper));
            typeBuilder.AddInterfaceImplementation(type);

            // The base constructor is non-public, hence the binding flags. The emitted constructor
            // only forwards this, the document and the factory to it.
            var parentConstructor = typeof(DocumentWrapper).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, ConstructorArgTypes, null);

            var myConstructor = typeBuilder.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, ConstructorArgTypes);
            var cil = myConstructor.GetILGenerator();
            cil.Emit(OpCodes.Ldarg_0);
            cil.Emit(OpCodes.Ldarg_1);
            cil.Emit(OpCodes.Ldarg_2);
            cil.Emit(OpCodes.Call, parentConstructor);
            cil.Emit(OpCodes.Ret);

            // Sets are used because inherited interfaces are reached more than once in the
            // recursive walk, and each member must be counted once.
            var methods = new HashSet<MethodInfo>();
            var properties = new HashSet<PropertyInfo>();

            AddMethodsAndPropertiesToList(methods, properties, type);

            // Each property brings a getter and a setter, and the subtracted one covers a single
            // property that has one accessor. If Document has only a getter, an interface with
            // Name and Age gives 3 properties and 5 methods, and 3*2-1 = 5 passes. Adding any
            // method makes it 6 and throws.
            if (properties.Count * 2 - 1 != methods.Count) throw new InvalidInterface("Automatically-generated classes for DocumentWrapper interfaces do not support methods.", type);

            foreach(var property in properties) {
                if (property == DocumentProperty) continue;

                var getMethod = property.GetGetMethod();
                var setMethod = property.GetSetMethod();

                // Read-only and write-only properties are rejected.
                if (null == getMethod || null == setMethod) throw new InvalidInterface("IDocumentWrapper interface properties must have both getters and setters.", type);

                var propertyType = property.PropertyType;
                // Checked before the conversion table, so a bool named Email_IsPresent becomes a
                // presence flag for the Email entry rather than a plain stored bool.
                if (typeof(bool) == propertyType && property.Name.EndsWith("_IsPresent")) {
                    GeneratePropertyPresenceAccessor(typeBuilder, property, getMethod, setMethod);
                } else if (ConversionFromDelegates.ContainsKey(propertyType)) {
                    GenerateSimpleProperty(typeBuilder, property, getMethod, setMethod);
                } else if (propertyType.IsInterface && new List<Type>(propertyType.GetInterfaces()).Contains(typeof(IDocumentWrapper))) {
                    GenerateDocumentWrapperProperty(typeBuilder, property, getMethod, setMethod);
                } else if (propertyType.IsGenericType) {
                    var propertyGenericType = propertyType.GetGenericTypeDefinition();
                    if (typeof(ArrayWrapper<>) == propertyGenericType) {
                        // Looked up on the closed property type, such as ArrayWrapper<string>, so
                        // the setter stores that wrapper's MongoArray.
                        var documentPropertyGetter = property.PropertyType.GetMethod("get_MongoArray");
                        GenerateWrapperProperty(typeBuilder, property, getMethod, setMethod, GetGetArrayWrapperMethod, documentPropertyGetter);
                    } else if (typeof(DictionaryWrapper<>) == propertyGenericType) {
                        // Dictionary wrappers store the Document returned by get_Document.
                        GenerateWrapperProperty(typeBuilder, property, getMethod, setMethod, GetGetDictionaryWrapperMethod, get_DocumentMethod);
                    } else {
                        // Generic types other than these two wrappers, unless registered as
                        // conversion types, are rejected.
                        throw new InvalidInterface(property.PropertyType.FullName + " is not currently supported.", type);
                    }
                } else {
                    throw new InvalidInterface(property.PropertyType.FullName + " is not currently supported.", type);
                }
            }

            // The constructor is registered only after the type is baked, so New never receives a
            // constructor of an unfinished type.
            var createdType = typeBuilder.CreateType();
            lock (InterfaceImplementations) {
                InterfaceImplementations[type] = createdType.GetConstructor(ConstructorArgTypes);
            }
        }

        /// <summary>
        /// GetMethods and GetProperties on an interface return only its own declared members, so
        /// base interfaces are walked explicitly. GetInterfaces already returns all of them
        /// transitively, so nested ones are revisited and the sets absorb the repeats.
        /// </summary>
        private static void AddMethodsAndPropertiesToList(HashSet<MethodInfo> methods, HashSet<PropertyInfo> properties, Type type) {
            methods.UnionWith(type.GetMethods());
            properties.UnionWith(type.GetProperties());

            foreach (var childType in type.GetInterfaces()) {
                AddMethodsAndPropertiesToList(methods, properties, childType);
            }
        }

        /// <summary>
        /// The key is the property name with _IsPresent removed, so Email_IsPresent tests and sets
        /// the presence of Email. The getter returns _Document.Contains(key), and the setter calls
        /// SetContains on this with the new bool and the key.
        /// </summary>
        private void GeneratePropertyPresenceAccessor(TypeBuilder typeBuilder, PropertyInfo pi, MethodInfo getMethod, MethodInfo setMethod) {
            var propertyName = pi.Name.Substring(0, pi.Name.Length - "_IsPresent".Length);
            
            // Public and Virtual make the method usable as the interface implementation.
            var generatedGetMethod = typeBuilder.DefineMethod(getMethod.Name, MethodAttributes.Public | MethodAttributes.Virtual, pi.PropertyType, Type.EmptyTypes);
            var getIl = generatedGetMethod.GetILGenerator();
            getIl.Emit(OpCodes.Ldarg_0);
            getIl.Emit(OpCodes.Ldfld, DocumentField);
            getIl.Emit(OpCodes.Ldstr, propertyName);
            getIl.Emit(OpCodes.Callvirt, DocumentContainsMethod);
            getIl.Emit(OpCodes.Ret);
            // Maps the emitted method to the interface accessor explicitly, rather than relying on
            // name matching.
            typeBuilder.DefineMethodOverride(generatedGetMethod, getMethod);

            var generatedSetMethod = typeBuilder.DefineMethod(setMethod.Name, MethodAttributes.Public | MethodAttributes.Virtual, typeof(void), new Type[] { pi.PropertyType });
            var setIl = generatedSetMethod.GetILGenerator();
            setIl.Emit(OpCodes.Ldarg_0);
            setIl.Emit(OpCodes.Ldarg_1);
            setIl.Emit(OpCodes.Ldstr, propertyName);
            setIl.Emit(OpCodes.Call, SetContainsMethod);
            setIl.Emit(OpCodes.Ret);
            typeBuilder.DefineMethodOverride(generatedSetMethod, setMethod);
        }

        /// <summary>
        /// The getter calls ConvertTo&lt;PropertyType&gt; on this with the raw entry stored under
        /// the property name. The setter calls ConvertFrom&lt;PropertyType&gt; on the new value and
        /// stores the result under the same name. For example, an int property Age reads
        /// _Document["Age"] through ConvertTo&lt;int&gt;.
        /// </summary>
        private void GenerateSimpleProperty(TypeBuilder typeBuilder, PropertyInfo pi, MethodInfo getMethod, MethodInfo setMethod) {
            //Setup the get
            var generatedGetMethod = typeBuilder.DefineMethod(getMethod.Name, MethodAttributes.Public | MethodAttributes.Virtual, pi.PropertyType, Type.EmptyTypes);
            var getIl = generatedGetMethod.GetILGenerator();
            getIl.Emit(OpCodes.Ldarg_0);                        //<this>
            getIl.Emit(OpCodes.Ldarg_0);                        //<this>
            getIl.Emit(OpCodes.Ldfld, DocumentField);           //<this>.<this>._Document
            getIl.Emit(OpCodes.Ldstr, pi.Name);                 //<this>.<this>._Document  "PropertyName"
            getIl.Emit(OpCodes.Callvirt, GetItemFromDocumentMethod);     //<this>.<this>._Document["PropertyName"]
            getIl.Emit(OpCodes.Call, GetConvertToMethod(pi.PropertyType));    //<this>.<this>._Document["PropertyName"] -> to PropertyType
            getIl.Emit(OpCodes.Ret);
            typeBuilder.DefineMethodOverride(generatedGetMethod, getMethod);

            //Setup the set
            var generatedSetMethod = typeBuilder.DefineMethod(setMethod.Name, MethodAttributes.Public | MethodAttributes.Virtual, typeof(void), new Type[] { pi.PropertyType });
            var setIl = generatedSetMethod.GetILGenerator();
            setIl.Emit(OpCodes.Ldarg_0);                        //<this>
            setIl.Emit(OpCodes.Ldfld, DocumentField);           //<this>._Document
            setIl.Emit(OpCodes.Ldstr, pi.Name);                 //<this>._Document     "PropertyName"
            setIl.Emit(OpCodes.Ldarg_0);                        //<this>._Document     "PropertyName"  <this>
            setIl.Emit(OpCodes.Ldarg_1);                        //<this>._Document     "PropertyName"  <this>   <propertytypevalue>
            // The converted value stays on the stack above the document and key, in the order
            // set_Item expects.
            setIl.Emit(OpCodes.Call, GetConvertFromMethod(pi.PropertyType));  //<this>._Document     "PropertyName"  <this>   PropertyType from
            setIl.Emit(OpCodes.Callvirt, SetItemInDocumentMethod);     //<this>._Document["PropertyName"] = value
            setIl.Emit(OpCodes.Ret);
            typeBuilder.DefineMethodOverride(generatedSetMethod, setMethod);
        }

        /// <summary>
        /// Handles ArrayWrapper and DictionaryWrapper properties. getMethodInfoDelegate supplies
        /// the helper closed over the element type, and getWrappedObjectMethod pulls the stored
        /// object out of a wrapper on set. A private field named with an underscore plus the
        /// property name caches the wrapper instance.
        /// </summary>
        private void GenerateWrapperProperty(TypeBuilder typeBuilder, PropertyInfo pi, MethodInfo getMethod, MethodInfo setMethod, GetMethodInfoDelegate getMethodInfoDelegate, MethodInfo getWrappedObjectMethod) {
            //Set up the cached wrapper
            var generatedBackingField = typeBuilder.DefineField("_" + pi.Name, pi.PropertyType, FieldAttributes.Private);

            //Setup the get
            var generatedGetMethod = typeBuilder.DefineMethod(getMethod.Name, MethodAttributes.Public | MethodAttributes.Virtual, pi.PropertyType, Type.EmptyTypes);
            // The first generic argument of the wrapper type closes the helper:
            // ArrayWrapper<string> gives string and so GetArrayWrapper<string>.
            var typeArg = pi.PropertyType.GetGenericArguments()[0];
            var getIl = generatedGetMethod.GetILGenerator();
            getIl.Emit(OpCodes.Ldarg_0);                        //<this>
            getIl.Emit(OpCodes.Ldarg_0);                        //<this> <this>
            getIl.Emit(OpCodes.Ldstr, pi.Name);                 //<this> <this> "PropertyName"
            getIl.Emit(OpCodes.Ldarg_0);                        //<this> <this> "PropertyName" <this>
            getIl.Emit(OpCodes.Ldfld, generatedBackingField);   //<this> <this> "PropertyName" <this>._Wrapper
            // The helper is called on this with the property name and the current cached wrapper,
            // which is null on first access. Its result overwrites the cache on every get and is
            // then returned.
            getIl.Emit(OpCodes.Call, getMethodInfoDelegate(typeArg));   //<this> <this> "PropertyName" <this>._Wrapper Get___Wrapper<TypeArg>(<this>._Wrapper, "PropertyName", <this>._Document["PropertyName"])
            getIl.Emit(OpCodes.Stfld, generatedBackingField);   //<this> (<this>.<this>._Wrapper = Get___Wrapped<TypeArg>(<this>._Wrapper, "PropertyName", <this>.<this>._Document["PropertyName"])) -> <this>._Wrapper
            getIl.Emit(OpCodes.Ldarg_0);                        //<this> <this>
            getIl.Emit(OpCodes.Ldfld, generatedBackingField);   //<this> <this>._Wrapper
            getIl.Emit(OpCodes.Ret);
            typeBuilder.DefineMethodOverride(generatedGetMethod, getMethod);

            //Setup the set
            var generatedSetMethod = typeBuilder.DefineMethod(setMethod.Name, MethodAttributes.Public | MethodAttributes.Virtual, typeof(void), new Type[] { pi.PropertyType });
            var setIl = generatedSetMethod.GetILGenerator();
            setIl.Emit(OpCodes.Ldarg_0);                        //<this>
            setIl.Emit(OpCodes.Ldfld, DocumentField);           //<this>._Document
            setIl.Emit(OpCodes.Ldstr, pi.Name);                 //<this>._Document     "PropertyName"
            setIl.Emit(OpCodes.Ldarg_1);                        //<this>._Document     "PropertyName"  propertytypevalue
            // The wrapped object is fetched and written into the document before the wrapper is
            // cached. If the accessor throws, neither the document nor the cache changes.
            setIl.Emit(OpCodes.Callvirt, getWrappedObjectMethod);       //<this>._Document     "PropertyName"  propertytypevalue._Document
            setIl.Emit(OpCodes.Callvirt, SetItemInDocumentMethod);      //<this>._Document["PropertyName"] = propertytypevalue._Document
            setIl.Emit(OpCodes.Ldarg_0);                        //<this>
            setIl.Emit(OpCodes.Ldarg_1);                        //<this> propertytypevalue
            setIl.Emit(OpCodes.Stfld, generatedBackingField);   //<this>._Wrapper = propertytypevalue
            setIl.Emit(OpCodes.Ret);
            typeBuilder.DefineMethodOverride(generatedSetMethod, setMethod);
        }

        /// <summary>
        /// Same caching shape as GenerateWrapperProperty, but the helper is closed over the
        /// property's interface type. The setter stores the assigned wrapper's Document as the
        /// nested entry and caches the wrapper itself.
        /// </summary>
        private void GenerateDocumentWrapperProperty(TypeBuilder typeBuilder, PropertyInfo pi, MethodInfo getMethod, MethodInfo setMethod) {
            //Set up the cached wrapper
            var generatedBackingField = typeBuilder.DefineField("_" + pi.Name, pi.PropertyType, FieldAttributes.Private);

            //Setup the get
            var generatedGetMethod = typeBuilder.DefineMethod(getMethod.Name, MethodAttributes.Public | MethodAttributes.Virtual, pi.PropertyType, Type.EmptyTypes);
            var getIl = generatedGetMethod.GetILGenerator();
            getIl.Emit(OpCodes.Ldarg_0);                        //<this>
            getIl.Emit(OpCodes.Ldarg_0);                        //<this> <this>
            getIl.Emit(OpCodes.Ldstr, pi.Name);                 //<this> <this> "PropertyName"
            getIl.Emit(OpCodes.Ldarg_0);                        //<this> <this> "PropertyName" <this>
            getIl.Emit(OpCodes.Ldfld, generatedBackingField);   //<this> <this> "PropertyName" <this>._Wrapper
            // For a property Address of type IAddress, this calls GetDocumentWrapper<IAddress>
            // with "Address" and the cached _Address.
            getIl.Emit(OpCodes.Call, GetGetDocumentWrapperMethod(pi.PropertyType));   //<this> <this> "PropertyName" <this>._Wrapper Get___Wrapper<TypeArg>(<this>._Wrapper, "PropertyName", <this>._Document["PropertyName"])
            getIl.Emit(OpCodes.Stfld, generatedBackingField);   //<this> (<this>.<this>._Wrapper = Get___Wrapped<TypeArg>(<this>._Wrapper, "PropertyName", <this>.<this>._Document["PropertyName"])) -> <this>._Wrapper
            getIl.Emit(OpCodes.Ldarg_0);                        //<this> <this>
            getIl.Emit(OpCodes.Ldfld, generatedBackingField);   //<this> <this>._Wrapper
            getIl.Emit(OpCodes.Ret);
            typeBuilder.DefineMethodOverride(generatedGetMethod, getMethod);

            //Setup the set
            var generatedSetMethod = typeBuilder.DefineMethod(setMethod.Name, MethodAttributes.Public | MethodAttributes.Virtual, typeof(void), new Type[] { pi.PropertyType });
            var setIl = generatedSetMethod.GetILGenerator();
            setIl.Emit(OpCodes.Ldarg_0);                        //<this>
            setIl.Emit(OpCodes.Ldfld, DocumentField);           //<this>._Document
            setIl.Emit(OpCodes.Ldstr, pi.Name);                 //<this>._Document     "PropertyName"
            setIl.Emit(OpCodes.Ldarg_1);                        //<this>._Document     "PropertyName"  propertytypevalue
            // The assigned wrapper's own Document object becomes the stored value, not a copy
            // built here.
            setIl.Emit(OpCodes.Callvirt, get_DocumentMethod);       //<this>._Document     "PropertyName"  propertytypevalue._Document
            setIl.Emit(OpCodes.Callvirt, SetItemInDocumentMethod);      //<this>._Document["PropertyName"] = propertytypevalue._Document
            setIl.Emit(OpCodes.Ldarg_0);                        //<this>
            setIl.Emit(OpCodes.Ldarg_1);                        //<this> propertytypevalue
            setIl.Emit(OpCodes.Stfld, generatedBackingField);   //<this>._Wrapper = propertytypevalue
            setIl.Emit(OpCodes.Ret);
            typeBuilder.DefineMethodOverride(generatedSetMethod, setMethod);
        }
    }
}
