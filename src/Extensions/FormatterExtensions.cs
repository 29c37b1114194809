using System.IO;
using System.Runtime.Serialization;

namespace RalneTo.Extensions
{
    /// <summary>
    /// Extensions for a <see cref="IFormatter"/>.
    /// </summary>
    public static class FormatterExtensions
    {
        /// <summary>
        /// Serialize an object to the provided stream.
        /// </summary>
        /// <typeparam name="T">The type of graph to serialize</typeparam>
        /// <param name="self">The formatter that will perform serialization</param>
        /// <param name="stream">The stream that will serialize data into</param>
        /// <param name="graph">The root object to start serialization from</param>
        public static void SerializeNoWarn<T>(this IFormatter self, Stream stream, T graph)
            where T : class
        {
            // Only adds the class constraint; the call goes straight to the formatter.
            self.Serialize(stream, graph);
        }

        /// <summary>
        /// Deserialize an object from the provided stream, returning <c>null</c> if it is not of the requested type.
        /// </summary>
        /// <typeparam name="T">The type of root object we are to deserialize</typeparam>
        /// <param name="self">The formatter that will perform serialization</param>
        /// <param name="stream">The stream that will deserialize the data from</param>
        /// <returns>The deserialized graph</returns>
        public static T DeserializeNoWarn<T>(this IFormatter self, Stream stream)
            where T : class
        {
            // "as" returns null both for a null root and for a root of another type, so the two
            // cases cannot be told apart; formatter exceptions still propagate.
            return self.Deserialize(stream) as T;
        }
    }
}
