using System;
using System.Runtime.Serialization;

namespace RalneTo.Compatibility
{
    /// <summary>
    /// Takes the place of a type that cannot be deserialized; its serialized members are discarded and it stands for
    /// the instance given by <typeparamref name="TProvider"/>.
    /// </summary>
    /// <typeparam name="TProvider">The provider of the instance</typeparam>
    /// <typeparam name="T">The type of the instance</typeparam>
    [Serializable]
    internal sealed class NonSerializableTypeReference<TProvider, T> : IObjectReference
        where TProvider : IInstanceProvider<T>, new()
    {
        /// <inheritdoc />
        object IObjectReference.GetRealObject(StreamingContext context)
        {
            return new TProvider().GetOrCreate();
        }
    }
}
