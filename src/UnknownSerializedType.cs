using System;

namespace RalneTo
{
    /// <summary>
    /// A type that has been serialized but cannot be resolved using the binder.
    /// </summary>
    /// <remarks>
    /// This means you might have a file from an old version of the app and you have since upgraded it to a newer
    /// application that has removed the type and assembly. This can be used to discard the value without actually
    /// deserializing and resolving the type.
    /// </remarks>
    [Serializable]
    public sealed class UnknownSerializedType
    {
        /// <summary>
        /// Get or set the assembly name of the serialized type.
        /// </summary>
        [field: NonSerialized]
        public string AssemblyName { get; internal set; }

        /// <summary>
        /// Get or set the type name of the serialized type.
        /// </summary>
        [field: NonSerialized]
        public string TypeName { get; internal set; }
    }
}
