using System;
using System.Runtime.Serialization;

namespace RalneTo.Compatibility
{
    /// <summary>
    ///     An entry of <see cref="Delegate" /> information.
    /// </summary>
    [Serializable]
    public sealed class DelegateEntry : ISerializable
    {
        /// <summary>
        /// The type if the subscriber.
        /// </summary>
        internal string type;

        /// <summary>
        /// The assembly where the type exists.
        /// </summary>
        internal string assembly;

        /// <summary>
        /// The object that is the subscriber.
        /// </summary>
        internal object target;

        /// <summary>
        /// The name of the assembly containing the target type.
        /// </summary>
        internal string targetTypeAssembly;

        /// <summary>
        /// The name of the type containing the method that handles the query.
        /// </summary>
        internal string targetTypeName;

        /// <summary>
        /// The name of the method that handles the query.
        /// </summary>
        internal string methodName;

        /// <summary>
        /// The delegate subscriber entry.
        /// </summary>
        internal DelegateEntry delegateEntry;

        /// <summary>
        /// Instantiate a new default <see cref="DelegateEntry"/> instance
        /// </summary>
        internal DelegateEntry()
        {
        }

        /// <summary>
        /// Instantiate a new <see cref="DelegateEntry"/> instance with member values deserialized from the
        /// <paramref name="info"/> argument.
        /// </summary>
        /// <param name="info">The source of any serialized values</param>
        /// <param name="context">The context of the serialization/deserialization operation</param>
        internal DelegateEntry(SerializationInfo info, StreamingContext context)
        {
            // Try to read from a type with this assembly therefore the format is binary compatible with .NET types
            try
            {
                // These keys are the ones GetObjectData below writes; if any is missing, the catch
                // switches to the legacy key set.
                type = info.GetString("type");
                assembly = info.GetString("assembly");
                // The target may be a string naming another member of the holder's info;
                // DelegateSerializationHolder swaps it for the real object.
                target = info.GetValue("target", typeof(object));
                targetTypeAssembly = info.GetString("targetTypeAssembly");
                targetTypeName = info.GetString("targetTypeName");
                methodName = info.GetString("methodName");
                // Entries form a linked chain, with null at the end.
                delegateEntry = (DelegateEntry)info.GetValue("delegateEntry", typeof(DelegateEntry));
            }
            catch
            {
                // We fall back to the legacy format
                TryReadFromLegacyFormat(info);
            }
        }

        /// <summary>
        /// Get if the delegate entry was loaded from legacy .NET serialization format
        /// </summary>
        public bool WasLoadedFromLegacyFormat { get; private set; }

        /// <summary>
        /// Legacy keys carry no nested entry, so a legacy entry is always a single delegate. On
        /// failure, fields read so far stay set and WasLoadedFromLegacyFormat stays false.
        /// </summary>
        private void TryReadFromLegacyFormat(SerializationInfo info)
        {
            try
            {
                type = info.GetString("DelegateType");
                assembly = info.GetString("DelegateAssembly");
                target = info.GetValue("Target", typeof(object));
                targetTypeAssembly = info.GetString("TargetTypeAssembly");
                targetTypeName = info.GetString("TargetTypeName");
                methodName = info.GetString("MethodName");
                // Set only after every legacy read has succeeded.
                WasLoadedFromLegacyFormat = true;
            }
            catch
            {
            }
        }

        /// <inheritdoc />
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // We use a system type
            info.FullTypeName = "System.DelegateSerializationHolder+DelegateEntry";
            // The stream names the runtime's own type in the core library, which the default
            // binder in LormeFenSerializationBinder maps back to this class on reading.
            info.AssemblyName = typeof(int).Assembly.FullName;

            // Write binary compatible data
            info.AddValue("type", type);
            info.AddValue("assembly", assembly);
            info.AddValue("target", target);
            info.AddValue("targetTypeAssembly", targetTypeAssembly);
            info.AddValue("targetTypeName", targetTypeName);
            info.AddValue("methodName", methodName);
            // Null at the end of the chain.
            info.AddValue("delegateEntry", delegateEntry);
        }
    }
}
