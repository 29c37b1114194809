using RalneTo.Compatibility;

namespace RalneTo.Extensions
{
    /// <summary>
    /// Extension methods for the serialization binder.
    /// </summary>
    public static class LormeFenSerializationBinderExtensions
    {
        /// <summary>
        /// Rebind a non-serializable type to a reference type. This is useful when a type that was deserialized does
        /// not currently exist.
        /// </summary>
        /// <typeparam name="T">The type to rebind to the reference type</typeparam>
        /// <typeparam name="TProvider">
        /// A provider class that returns an instance of <typeparamref name="T"/>
        /// </typeparam>
        public static LormeFenSerializationBinder RebindNonSerializableTypeToReference<T, TProvider>(this LormeFenSerializationBinder self)
            where TProvider : IInstanceProvider<T>, new()
        {
            // Keyed by T's full name from any assembly. RebindType uses Dictionary.Add, so
            // registering the same T twice throws ArgumentException.
            return self.RebindType(
                typeof(T).FullName,
                typeof(NonSerializableTypeReference<TProvider, T>));
        }
    }
}
