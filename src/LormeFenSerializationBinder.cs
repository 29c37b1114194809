using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using RalneTo.Compatibility;
using RalneTo.Extensions;

namespace RalneTo
{
    /// <summary>
    /// A custom binder to handle the binding of an assembly not being able to be loaded or a type having been moved to
    /// another assembly.
    /// </summary>
    public sealed class LormeFenSerializationBinder : SerializationBinder
    {
        /// <summary>
        /// An entry that describes an assembly and when the entry should be considered a match.
        /// </summary>
        private readonly List<RebindAssemblyEntry> _rebindAssemblyEntries = new List<RebindAssemblyEntry>();

        /// <summary>
        /// A dictionary where the key is the full type name and the value is the type it is rebound to.
        /// </summary>
        private readonly IDictionary<string, Type> _typeRebindings = new Dictionary<string, Type>();

        /// <summary>
        /// A set of types that have been rebound for performance.
        /// </summary>
        private readonly ConcurrentDictionary<TypeKey, Type> _remappedTypes =
            new ConcurrentDictionary<TypeKey, Type>(new TypeKeyEqualityComparer());

        /// <summary>
        /// A map of connected <see cref="UnknownSerializedType"/> instances.
        /// </summary>
        private readonly ConcurrentDictionary<TypeKey, UnknownSerializedType> _unknownSerializedTypes =
            new ConcurrentDictionary<TypeKey, UnknownSerializedType>(new TypeKeyEqualityComparer());

        /// <summary>
        /// An optional callback for when a serialized type cannot be resolved.
        /// </summary>
        private Action<LormeFenSerializationBinder, UnknownSerializedType> _onUnknownType;

        /// <summary>
        /// A callback that loads assemblies.
        /// </summary>
        private readonly Func<AssemblyName, Assembly> _loadAssembly;

        /// <summary>
        /// An optional binder that is used when no rebinding rule matches.
        /// </summary>
        private readonly SerializationBinder _innerBinder;

        /// <summary>
        /// Create a new <see cref="LormeFenSerializationBinder"/> instance.
        /// </summary>
        /// <param name="innerBinder">An optional <see cref="SerializationBinder"/> to use as a fall back</param>
        public LormeFenSerializationBinder(SerializationBinder innerBinder = null)
            : this(innerBinder, Assembly.Load) { }

        /// <summary>
        /// Create a new <see cref="LormeFenSerializationBinder"/> instance.
        /// </summary>
        /// <param name="innerBinder">An optional <see cref="SerializationBinder"/> to use as a fall back</param>
        /// <param name="loadAssembly">A method that attempts to load an assembly</param>
        /// <exception cref="ArgumentNullException"><c>loadAssembly</c> is <c>null</c></exception>
        public LormeFenSerializationBinder(SerializationBinder innerBinder, Func<AssemblyName, Assembly> loadAssembly)
        {
            // May be null; unmatched names then return null, which leaves type resolution to the
            // formatter.
            _innerBinder = innerBinder;
            _loadAssembly = loadAssembly ?? throw new ArgumentNullException(nameof(loadAssembly));
        }

        /// <summary>
        /// Get or set if serialized types are to be discarded by the binder.
        /// </summary>
        public bool DiscardUnknownSerializedTypes { get; set; }

        /// <summary>
        /// Get if there are any unknown types that have been deserialized by their full type name but could not be
        /// deserialized to a live type.
        /// </summary>
        public bool HasUnknownSerializedType => _unknownSerializedTypes.Count > 0;

        /// <summary>
        /// Get a collection of any unresolved deserialized unknown types that were detected when deserializing using a
        /// formatter.
        /// </summary>
        public IReadOnlyList<UnknownSerializedType> UnknownSerializedTypes =>
            _unknownSerializedTypes.Values.ToArray();

        /// <summary>
        /// Register a callback for when an unknown type is encountered when deserializing using a formatter.
        /// </summary>
        /// <param name="onUnknownType">A callback</param>
        public void RegisterUnknownSerializedTypeCallback(Action<LormeFenSerializationBinder, UnknownSerializedType> onUnknownType)
        {
            // Only one callback is kept; a later call replaces it, and null removes it.
            _onUnknownType = onUnknownType;
        }

        /// <summary>
        /// Create an <see cref="LormeFenSerializationBinder"/> instance with a set of useful defaults.
        /// </summary>
        /// <param name="innerBinder">The binder to fall-back onto if the type cannot be resolved locally</param>
        /// <returns>A type serialization binder</returns>
        public static LormeFenSerializationBinder CreateWithDefaultRebindings(SerializationBinder innerBinder)
        {
            // Uses Assembly.Load. Name rebindings are always checked before assembly rules,
            // whatever order they are added in below.
            var binder = new LormeFenSerializationBinder(innerBinder);

            // These types do not have a [Serializable] attribute, so aren't supported. We replace them with a
            // compatibility type. These are special objects that wrap their respective type and provide serialization
            // support based off of the wrapped type. This means any serialization/deserialization will work as
            // expected.
            binder.RebindNonSerializableTypeToReference<CultureInfo, CultureInfoInstance>()
                .RebindNonSerializableTypeToReference<TextInfo, TextInfoInstance>()
                // This enum type is read as an integer
                .RebindType<int>("System.Globalization.DateTimeFormatFlags")
                .RebindType<LegacyType>("DentalProcessorControls.SmileDesign.SmileDesignView")
                // A private type that does not have a [Serializable] attribute so is not supported. We rebind to
                // a support type that takes its place when deserializing.
                .RebindType<UnitySerializationHolder>("System.UnitySerializationHolder")
                .RebindType<UnitySerializationHolder>("System.RuntimeType")
                .RebindType<DelegateSerializationHolder>("System.DelegateSerializationHolder")
                .RebindType<DelegateEntry>("System.DelegateSerializationHolder+DelegateEntry")
                // Everything works fine, except the types have moved. We can detect the root assembly and rebind to the
                // new location
                .RebindAssembly("DentalBaseDotNet", RalneTo.RebindAssembly.ToLoadedAssemblyByName)
                .RebindAssembly("DentalHelperLib", RalneTo.RebindAssembly.ToTargetAssemblyByName, new RebindAssemblyContext
                {
                    Flags = RebindAssemblyFlags.RebindWithinTypeName | RebindAssemblyFlags.RebindWhenTypeMoved,
                    TargetAssemblyName = new AssemblyName("DentalData")
                });

            return binder;
        }

        /// <summary>
        /// Add a binding rule that matches the given type name an binds it to another type.
        /// </summary>
        /// <param name="typeName">The full type name that will be rebound</param>
        /// <param name="type">The destination type</param>
        /// <returns>The serialization binder to be used for method chaining</returns>
        public LormeFenSerializationBinder RebindType(string typeName, Type type)
        {
            // Dictionary.Add: a name already registered throws ArgumentException and a null name
            // throws ArgumentNullException. Matching is exact and case-sensitive.
            _typeRebindings.Add(typeName, type);

            // Useful for method call chaining
            return this;
        }

        /// <summary>
        /// Rebinds the given type name to another type provided as a generic parameter.
        /// </summary>
        /// <typeparam name="T">The destination type</typeparam>
        /// <param name="typeName">The full type name that will be rebound</param>
        /// <returns>The serialization binder to be used for method chaining</returns>
        public LormeFenSerializationBinder RebindType<T>(string typeName)
        {
            // The same duplicate and null rules apply as for the non-generic overload.
            _typeRebindings.Add(typeName, typeof(T));

            return this;
        }

        /// <summary>
        /// Bind an assembly by name rebind based on a strategy.
        /// </summary>
        /// <param name="assemblyName">The short name, for example "DentalBaseDotNet"</param>
        /// <param name="kind">A rebind strategy</param>
        /// <param name="context">An optional set of properties</param>
        /// <returns>The serialization binder to be used for method chaining</returns>
        public LormeFenSerializationBinder RebindAssembly(string assemblyName, RebindAssembly kind, RebindAssemblyContext context = null)
        {
            // A malformed name throws here, at configuration time, rather than during reading.
            RebindAssembly(new AssemblyName(assemblyName), kind, context);

            // Useful for method call chaining
            return this;
        }

        /// <summary>
        /// Bind an assembly with a rebind strategy.
        /// </summary>
        /// <param name="assemblyName">An <see cref="AssemblyName"/> instance</param>
        /// <param name="kind">A rebind strategy</param>
        /// <param name="context">An optional set of properties</param>
        /// <returns>The serialization binder to be used for method chaining</returns>
        public LormeFenSerializationBinder RebindAssembly(AssemblyName assemblyName, RebindAssembly kind, RebindAssemblyContext context = null)
        {
            // Entries are tried in registration order, and the first one that produces a type
            // wins.
            _rebindAssemblyEntries.Add(new RebindAssemblyEntry(assemblyName, kind, context));

            // Useful for method call chaining
            return this;
        }

        /// <summary>
        /// Search rebinding rules to determine if the given assembly and type name match, modify them as required and
        /// return a <see cref="Type"/> instance.
        /// </summary>
        /// <param name="assemblyNameAsString">The short full name of the assembly</param>
        /// <param name="typeName">The full name of the type</param>
        /// <returns>An instance, or <c>null</c> if there was no match</returns>
        public override Type BindToType(string assemblyNameAsString, string typeName)
        {
            // First check for a type rebinding
            var typeKey = new TypeKey(assemblyNameAsString, typeName);
            // The cache holds only results of assembly rules. The key is the assembly and type
            // strings exactly as the stream gives them.
            if (_remappedTypes.TryGetValue(typeKey, out var type))
            {
                return type;
            }

            // Name-only rebinding ignores the stream's assembly, so that full name is redirected
            // from any assembly.
            if (_typeRebindings.TryGetValue(typeName, out type))
            {
                return type;
            }

            // Now check for an assembly name rebinding
            if (_rebindAssemblyEntries.Count > 0)
            {
                // Parsing happens only when assembly rules exist; a malformed assembly string from
                // the stream throws here.
                var assemblyName = new AssemblyName(assemblyNameAsString);
                // A single snapshot of loaded assemblies per call, shared by every entry.
                var assemblies = AppDomain.CurrentDomain.GetAssemblies();

                foreach (var entry in _rebindAssemblyEntries)
                {
                    // An entry may match on the assembly's simple name or on its name appearing
                    // inside the type name, as in generic arguments.
                    if (entry.IsMatch(assemblyName, typeName))
                    {
                        type = entry.Rebind(assemblyName, typeName, assemblies, _loadAssembly);

                        // A match that produces no type does not end the search; the next entry is
                        // tried.
                        if (type != null)
                        {
                            // TryAdd keeps whichever value was cached first when calls race; both
                            // come from the same rules.
                            _remappedTypes.TryAdd(typeKey, type);
                            return type;
                        }
                    }
                }
            }

            // There was no match, let the user decide to discard the pending type
            if (DiscardUnknownSerializedTypes)
            {
                // Do we know this type?
                if (_unknownSerializedTypes.TryGetValue(typeKey, out _))
                {
                    // Known unknowns skip the load attempt and the callback, so the callback fires
                    // once per assembly and type pair.
                    return typeof(UnknownSerializedType);
                }

                // Make sure the type is not simply missing but we just failed to bind it correctly
                if (!TypeService.TryGetType(assemblyNameAsString, typeName, false, out _))
                {
                    // Create or reuse our unknown surrogate type mapping
                    var unknownType = new UnknownSerializedType
                    {
                        AssemblyName = assemblyNameAsString,
                        TypeName = typeName
                    };

                    // Reached only when the name cannot be loaded at all; a type that loads but
                    // matched no rule goes to the inner binder instead.
                    _unknownSerializedTypes.TryAdd(typeKey, unknownType);
                    // Runs on the reading thread before the type is returned to the formatter.
                    _onUnknownType?.Invoke(this, unknownType);

                    // The formatter never reads AssemblyName or TypeName, so instances from the
                    // stream leave both null; the names are kept in this binder's list.
                    return typeof(UnknownSerializedType);
                }
            }

            // Nothing rebound this type, so fall back to the inner binder
            return _innerBinder?.BindToType(assemblyNameAsString, typeName);
        }
    }
}
