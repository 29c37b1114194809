using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using RalneTo.Compatibility;
using RalneTo.Extensions;

namespace RalneTo
{
    /// <summary>
    /// A surrogate selector that will supply custom surrogates for types that have been manually specified during
    /// configuration.
    /// </summary>
    /// <remarks>
    /// This type also adds additional conventional surrogates to standard surrogates that are built-in to the parent <see cref="SurrogateSelector"/>.
    /// </remarks>
    public class LormeFenSurrogateSelector : SurrogateSelector
    {
        /// <summary>
        /// A set of types and their associated surrogate.
        /// </summary>
        private readonly IDictionary<string, ISerializationSurrogate> _surrogates;

        /// <summary>
        /// A callback for logging informational messages.
        /// </summary>
        private readonly Action<string> _log;

        /// <summary>
        /// The comparison applies only to the by-name table. Skipping non-serializable types is off
        /// unless asked for.
        /// </summary>
        public LormeFenSurrogateSelector(StringComparison typeNameComparison = StringComparison.InvariantCulture, bool handleNonSerializableTypes = false, Action<string> log = null)
        {
            _log = log;
            // Type-based surrogates are held by the base selector, which does not use this
            // comparer.
            _surrogates = new Dictionary<string, ISerializationSurrogate>(GetTypeNameComparer(typeNameComparison));

            HandleNonSerializableTypes = handleNonSerializableTypes;
        }

        /// <summary>
        /// Create an instance pre-configured with conventional surrogates needed by the applications.
        /// </summary>
        /// <param name="forWriting">
        /// A flag that will add any surrogates needed by the serialization process
        /// </param>
        /// <param name="handleNonSerializableTypes">
        /// A flag that is used to tell the surrogate selector to return a surrogate that ignores types that are not
        /// serializable; only pass true if you need this
        /// </param>
        /// <param name="log">A trace logger</param>
        /// <returns>A surrogate selector instance</returns>
        public static LormeFenSurrogateSelector CreateWithDefaultSurrogates(bool forWriting, bool handleNonSerializableTypes, Action<string> log = null)
        {
            // Ignore case, so the name entries below also match names that differ only in case.
            var selector = new LormeFenSurrogateSelector(
                StringComparison.InvariantCultureIgnoreCase,
                handleNonSerializableTypes,
                log);

            // All states, so the type-based surrogates below apply to every context the formatter
            // passes.
            var context = new StreamingContext(StreamingContextStates.All);

            // System types
            selector.AddSurrogate(typeof(Pointer), context, new PointerSurrogate(log));
            selector.AddSurrogate(typeof(RSAParameters), context, new RSAParametersSurrogate());

            // In latest versions of .NET this type has become non-serializable :/
            selector.AddSurrogateByTypeName("System.RuntimeType", new SystemTypeSurrogate())
                // A null Type field is described by its declared type, which needs a surrogate too
                .AddSurrogateForNonSerializableType<Type>()
                .AddSurrogateForNonSerializableType<CultureInfo>()
                .AddSurrogateForNonSerializableType<NumberFormatInfo>()
                .AddSurrogateForNonSerializableType<DateTimeFormatInfo>()
                .AddSurrogateForNonSerializableType<GregorianCalendar>()
                .AddSurrogateForNonSerializableType<Random>();

            // Skip this last part if we are not serializing
            if (forWriting)
            {
                // Make the application's event delegates serializable
                var delegateSurrogate = new DelegateSurrogate(DelegateSerializationHolder.Filter, log);

                // Added only for writing; on reading, delegates come through
                // DelegateSerializationHolder via the binder. One shared surrogate instance serves
                // all four event types.
                selector.AddSurrogateByTypeName(
                    "DentalBaseDotNet.GetContextMenuStripContentEvent",
                    delegateSurrogate);

                selector.AddSurrogateByTypeName(
                    "DentalBaseDotNet.OnPickableChangedEvent",
                    delegateSurrogate);

                selector.AddSurrogateByTypeName(
                    "DentalBaseDotNet.OnMouseInOutEvent",
                    delegateSurrogate);

                selector.AddSurrogateByTypeName(
                    "DentalBaseDotNet.OnRestartAfterDeserializationEvent",
                    delegateSurrogate);
            }

            return selector;
        }

        /// <summary>
        /// Gets or sets if non-serializable types should be handled by this surrogate selector.
        /// </summary>
        public bool HandleNonSerializableTypes { get; set; }

        /// <summary>
        /// Add a surrogate for a type by full name.
        /// </summary>
        /// <param name="typeName">The full type name</param>
        /// <param name="surrogate">The surrogate implementation</param>
        /// <returns>The surrogate selector instance for fluent configuration</returns>
        /// <exception cref="ArgumentNullException"><c>typeName</c> or <c>surrogate</c> are <c>null</c></exception>
        public LormeFenSurrogateSelector AddSurrogateByTypeName(string typeName, ISerializationSurrogate surrogate)
        {
            if (typeName == null)
            {
                throw new ArgumentNullException(nameof(typeName));
            }

            // The indexer replaces an existing entry instead of throwing. Both nulls are checked
            // before the table changes.
            _surrogates[typeName] = surrogate ?? throw new ArgumentNullException(nameof(surrogate));

            return this;
        }

        /// <summary>
        /// Order of lookup: the by-name table first, then the base selector (type and context, plus
        /// any chained selectors), then the skip surrogate for non-serializable types.
        /// </summary>
        public override ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
        {
            // FullName can be null, for example for generic parameters; a non-null key keeps the
            // dictionary lookup from throwing.
            var fullName = type.FullName ?? string.Empty;

            if (_surrogates.TryGetValue(fullName, out var surrogate))
            {
                // Name-table hits ignore the streaming context.
                selector = this;
                return surrogate;
            }

            surrogate = base.GetSurrogate(type, context, out selector);

            // Used only when no surrogate claims the type, so a registered surrogate still wins.
            // The message is logged each time the type is met.
            if (surrogate == null && HandleNonSerializableTypes && !type.IsSerializable)
            {
                selector = this;
                _log?.Invoke($"The type {type.FullName} is not serializable and is being skipped");
                return NonSerializableTypeSurrogate.Instance;
            }

            return surrogate;
        }

        /// <summary>
        /// Build a type name comparer from a <see cref="StringComparison"/>.
        /// </summary>
        /// <param name="comparison">The comparison to create a comparer for</param>
        /// <returns>An equality comparer</returns>
        private static IEqualityComparer<string> GetTypeNameComparer(StringComparison comparison)
        {
            // Values outside the enum fall back to the current-culture comparer.
            return comparison switch
            {
                StringComparison.CurrentCulture => StringComparer.CurrentCulture,
                StringComparison.CurrentCultureIgnoreCase => StringComparer.CurrentCultureIgnoreCase,
                StringComparison.InvariantCulture => StringComparer.InvariantCulture,
                StringComparison.InvariantCultureIgnoreCase => StringComparer.InvariantCultureIgnoreCase,
                StringComparison.Ordinal => StringComparer.Ordinal,
                StringComparison.OrdinalIgnoreCase => StringComparer.OrdinalIgnoreCase,

                _ => StringComparer.CurrentCulture
            };
        }
    }
}
