using System;
using System.Runtime.Serialization;

namespace RalneTo.Compatibility
{
    /// <summary>
    /// Reads what .NET Framework wrote for a <see cref="Type"/> (and .NET for <see cref="DBNull"/>) and stands for
    /// that value.
    /// </summary>
    [Serializable]
    internal sealed class UnitySerializationHolder : IObjectReference, ISerializable
    {
        /// <summary>
        /// The kind of value that .NET writes for <see cref="DBNull.Value"/>.
        /// </summary>
        internal const int NullUnity = 2;

        /// <summary>
        /// The kind of value that .NET Framework wrote for a <see cref="Type"/>.
        /// </summary>
        internal const int RuntimeTypeUnity = 4;

        /// <summary>
        /// The full type name.
        /// </summary>
        private readonly string _data;

        /// <summary>
        /// The full name of the assembly of the type.
        /// </summary>
        private readonly string _assemblyName;

        /// <summary>
        /// The kind of value that was serialized.
        /// </summary>
        private readonly int _unityType;

        /// <summary>
        /// Internal constructor.
        /// </summary>
        /// <param name="info">The source of any serialized values</param>
        /// <param name="context">The context of the serialization/deserialization operation</param>
        internal UnitySerializationHolder(SerializationInfo info, StreamingContext context)
        {
            _data = info.GetString("Data");
            _assemblyName = info.GetString("AssemblyName");
            _unityType = info.GetInt32("UnityType");
        }

        /// <inheritdoc />
        object IObjectReference.GetRealObject(StreamingContext context)
        {
            return _unityType == NullUnity
                ? DBNull.Value
                : TypeService.GetType(_assemblyName, _data);
        }

        /// <inheritdoc />
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            throw new NotSupportedException($"{nameof(UnitySerializationHolder)} does not support serialization.");
        }
    }
}
