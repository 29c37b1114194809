using System;
using System.Linq;
using System.Runtime.Serialization;

namespace RalneTo.Compatibility
{
    /// <summary>
    /// Legacy type used for serialization to manually patch types when deserializing.
    /// </summary>
    /// <remarks>
    /// Note: We can't borrow this implementation as-is from .NET Framework as it does not work in .NET Core, so the
    /// delegates are rebuilt manually from the serialized entries.
    /// </remarks>
    [Serializable]
    public sealed class DelegateSerializationHolder : IObjectReference, ISerializable
    {
        /// <summary>
        /// Decides which delegates are written and restored: those to the application's own handlers.
        /// </summary>
        internal static readonly IDelegateSerializationFilter Filter =
            new DelegateSerializationFilterByTargetNamespace(new[] { "DentalBaseDotNet", "DentalNesting" });

        /// <summary>
        /// The entry that is to be deserialized.
        /// </summary>
        private readonly DelegateEntry _delegateEntry;

        /// <summary>
        /// Internal constructor.
        /// </summary>
        /// <param name="info">The source of any serialized values</param>
        /// <param name="context">The context of the serialization/deserialization operation</param>
        internal DelegateSerializationHolder(SerializationInfo info, StreamingContext context)
        {
            // Any value that is not a DelegateEntry becomes null, and GetRealObject then yields
            // null.
            _delegateEntry = info.GetValue("Delegate", typeof(DelegateEntry)) as DelegateEntry;
            // Legacy entries hold the target object directly, so they need no member lookup.
            if (_delegateEntry == null || _delegateEntry.WasLoadedFromLegacyFormat)
            {
                return;
            }

            for (var current = _delegateEntry; current != null; current = current.delegateEntry)
            {
                // A string target is read as the name of a member of this holder's info that holds
                // the real target; each entry in the chain is replaced in place.
                if (current.target is string name)
                {
                    current.target = info.GetValue(name, typeof(object));
                }
            }
        }

        /// <inheritdoc />
        object IObjectReference.GetRealObject(StreamingContext context)
        {
            // A count of 0 (no entry) reaches Combine with an empty array, which returns null.
            var length = GetDelegateEntryCount(_delegateEntry);
            if (length == 1)
            {
                // A single entry skips Combine; the result is null if the entry was refused or
                // could not be built.
                return CreateDelegateFromEntry(_delegateEntry);
            }

            var delegates = new System.Delegate[length];
            var entry = _delegateEntry;
            while (entry != null)
            {
                // Filled from the end, so the head entry lands in the last slot: entries A→B→C
                // give [C, B, A].
                length--;
                delegates[length] = CreateDelegateFromEntry(entry);
                entry = entry.delegateEntry;
            }

            // Null results, whether unbuildable or refused by the filter, are dropped; if all are
            // dropped, Combine returns null.
            return System.Delegate.Combine(delegates
                .Where(invocation => invocation != null)
                .ToArray());
        }

        /// <inheritdoc />
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The holder only stands in during reading, through the binder's type rebinding.
            throw new NotSupportedException($"{nameof(DelegateSerializationHolder)} does not support serialization.");
        }

        /// <summary>
        /// Check that a restored delegate calls one of the application's own handlers.
        /// </summary>
        /// <param name="delegate">A delegate</param>
        /// <returns>The delegate, or <c>null</c> if <see cref="Filter"/> refuses it</returns>
        private static System.Delegate EnsureDelegateAccessPermission(System.Delegate @delegate)
        {
            // A refused delegate becomes null instead of an exception, so one disallowed handler
            // does not fail the whole stream.
            return Filter.CanSerializeDelegate(@delegate) ? @delegate : null;
        }

        /// <summary>
        /// Create a delegate from a delegate entry.
        /// </summary>
        /// <param name="entry">An entry with a prototype delegate</param>
        /// <returns>A delegate or <c>null</c> if the delegate could not be replicated</returns>
        private static System.Delegate CreateDelegateFromEntry(DelegateEntry entry)
        {
            // This call sits outside the try, so a load failure that the custom handler cannot
            // resolve propagates out of GetRealObject.
            var type = TypeService.GetType(entry.assembly, entry.type, true, false);
            if (type == null)
            {
                return null;
            }

            try
            {
                // With a target, the method is bound as an instance method by name; otherwise it
                // is bound as a static method on the target type.
                if (entry.target != null)
                {
                    return EnsureDelegateAccessPermission(
                        System.Delegate.CreateDelegate(type, entry.target, entry.methodName));
                }

                var targetType =
                    TypeService.GetType(entry.targetTypeAssembly, entry.targetTypeName, true, false);

                return targetType == null
                    ? null
                    : EnsureDelegateAccessPermission(
                        System.Delegate.CreateDelegate(type, targetType, entry.methodName));
            }
            catch
            {
                // Any bind failure yields null, and the delegate is left out of the combined
                // result.
                return null;
            }
        }

        /// <summary>
        /// Get chain length.
        /// </summary>
        /// <param name="entry">The entry</param>
        /// <returns>A count of the delegate chain</returns>
        private static int GetDelegateEntryCount(DelegateEntry entry)
        {
            var count = 0;
            for (var current = entry; current != null; current = current.delegateEntry)
            {
                // Walks the whole chain on each call; an empty (null) chain counts 0.
                count++;
            }

            return count;
        }
    }
}
