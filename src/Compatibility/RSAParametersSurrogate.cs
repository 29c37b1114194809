using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace RalneTo.Compatibility
{
    /// <summary>
    /// Writes an <see cref="RSAParameters"/> the way .NET Framework did: only its public parts.
    /// </summary>
    internal sealed class RSAParametersSurrogate : ISerializationSurrogate
    {
        /// <inheritdoc />
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            var parameters = (RSAParameters)obj;

            info.AddValue("Exponent", parameters.Exponent);
            info.AddValue("Modulus", parameters.Modulus);
        }

        /// <inheritdoc />
        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            // A value type, so the new value is returned in place of the one the formatter made
            return new RSAParameters
            {
                Exponent = (byte[])info.GetValue("Exponent", typeof(byte[])),
                Modulus = (byte[])info.GetValue("Modulus", typeof(byte[]))
            };
        }
    }
}
