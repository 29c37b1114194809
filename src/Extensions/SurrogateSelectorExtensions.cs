using System.Runtime.Serialization;
using RalneTo.Compatibility;

namespace RalneTo.Extensions
{
    /// <summary>
    /// Extensions for the surrogate selector.
    /// </summary>
    public static class SurrogateSelectorExtensions
    {
        /// <summary>
        /// Add a surrogate for a non-serializable type that does nothing.
        /// </summary>
        /// <typeparam name="T">The type to create a surrogate for</typeparam>
        /// <param name="self">The surrogate selector</param>
        /// <param name="states">The streaming contexts to create the surrogate for</param>
        /// <returns>The surrogate selector instance for fluent configuration</returns>
        public static LormeFenSurrogateSelector AddSurrogateForNonSerializableType<T>(
            this LormeFenSurrogateSelector self, StreamingContextStates states = StreamingContextStates.All)
        {
            // The base selector matches on type and context together, and it rejects a second
            // surrogate for the same type and context.
            self.AddSurrogate(typeof(T), new StreamingContext(states), NonSerializableTypeSurrogate.Instance);

            return self;
        }


        /// <summary>
        /// Add a surrogate for a non-serializable type that does nothing.
        /// </summary>
        /// <param name="self">The surrogate selector</param>
        /// <param name="typeName">The full type name to create a surrogate for</param>
        /// <param name="states">The streaming contexts to create the surrogate for</param>
        /// <returns>The surrogate selector instance for fluent configuration</returns>
        public static LormeFenSurrogateSelector AddSurrogateForNonSerializableType(this LormeFenSurrogateSelector self,
            string typeName, StreamingContextStates states = StreamingContextStates.All)
        {
            // Name entries go into the selector's own table and ignore states, so they apply in
            // every context. A later entry for the same name replaces the earlier one.
            self.AddSurrogateByTypeName(typeName, NonSerializableTypeSurrogate.Instance);

            return self;
        }
    }
}
