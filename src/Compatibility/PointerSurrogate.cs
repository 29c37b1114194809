using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace RalneTo.Compatibility
{
    /// <summary>
    /// Writes a boxed <see cref="Pointer"/> the way .NET Framework did, as its address and pointer type, and reads it
    /// back.
    /// </summary>
    internal sealed unsafe class PointerSurrogate : ISerializationSurrogate
    {
        /// <summary>
        /// The field of a <see cref="Pointer"/> that holds its pointer type.
        /// </summary>
        private static readonly FieldInfo PointerTypeField =
            typeof(Pointer).GetField("_ptrType", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// A callback for logging informational messages.
        /// </summary>
        private readonly Action<string> _log;

        /// <summary>
        /// Create a new <see cref="PointerSurrogate"/> instance.
        /// </summary>
        /// <param name="log">An optional trace logger</param>
        public PointerSurrogate(Action<string> log)
        {
            _log = log;
        }

        /// <inheritdoc />
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            var address = new IntPtr(Pointer.Unbox(obj));
            var type = (Type)PointerTypeField.GetValue(obj);
            _log?.Invoke($"Serializing the pointer 0x{address:X} of type {type}");

            info.AddValue("_ptr", address);
            info.AddValue("_ptrType", type);
        }

        /// <inheritdoc />
        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // An IntPtr reads back as a long
            var address = new IntPtr(info.GetInt64("_ptr"));
            var type = (Type)info.GetValue("_ptrType", typeof(Type));
            _log?.Invoke($"Deserializing the pointer 0x{address:X} of type {type}");

            return Pointer.Box(address.ToPointer(), type);
        }
    }
}
