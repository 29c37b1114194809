using System.Runtime.Serialization;

namespace RalneTo.Compatibility
{
    /// <summary>
    /// A surrogate for a type that is not serializable: it writes no members and leaves the object that the formatter
    /// made when reading, so that the rest of the graph is written and read.
    /// </summary>
    internal sealed class NonSerializableTypeSurrogate : ISerializationSurrogate
    {
        /// <summary>
        /// Create a new <see cref="NonSerializableTypeSurrogate"/> instance.
        /// </summary>
        private NonSerializableTypeSurrogate() { }

        /// <summary>
        /// Get the shared instance.
        /// </summary>
        public static NonSerializableTypeSurrogate Instance { get; } = new NonSerializableTypeSurrogate();

        /// <inheritdoc />
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
        }

        /// <inheritdoc />
        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            return obj;
        }
    }
}
