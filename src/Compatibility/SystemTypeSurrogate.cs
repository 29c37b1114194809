/*
 * Writes a Type as a record named System.UnitySerializationHolder in the core library's assembly,
 * holding the type's full name, its assembly's full name and the RuntimeTypeUnity kind. Reading
 * goes through UnitySerializationHolder instead, so SetObjectData only throws.
 */
using System;
using System.Runtime.Serialization;

namespace RalneTo.Compatibility
{
    /// <summary>
    /// Writes a <see cref="Type"/> the way .NET Framework did; it is read back by
    /// <see cref="UnitySerializationHolder"/>.
    /// </summary>
    internal sealed class SystemTypeSurrogate : ISerializationSurrogate
    {
        /// <inheritdoc />
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            var type = (Type)obj;

            info.FullTypeName = "System.UnitySerializationHolder";
            info.AssemblyName = typeof(int).Assembly.FullName;

            info.AddValue("Data", type.FullName);
            // UnitySerializationHolder.GetRealObject resolves a type for any kind except
            // NullUnity, which yields DBNull.Value.
            info.AddValue("UnityType", UnitySerializationHolder.RuntimeTypeUnity);
            info.AddValue("AssemblyName", type.Assembly.FullName);
        }

        /// <inheritdoc />
        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            throw new NotSupportedException($"A type is read back by {nameof(UnitySerializationHolder)}.");
        }
    }
}
