using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;
using System.Runtime.Serialization.Formatters.Binary;

namespace RalneTo
{
    /// <summary>
    /// A factory class that is used to create a configured <see cref="BinaryFormatter"/> instance.
    /// <seealso cref="LormeFenSerializationBinder"/>
    /// <seealso cref="LormeFenSurrogateSelector"/>
    /// </summary>
    public sealed class BinaryFormatterFactory
    {
        /// <summary>
        /// The method used to create an instance of a <see cref="SerializationBinder"/> for the binary formatter.
        /// </summary>
        private Func<SerializationBinder> _createSerializationBinder;

        /// <summary>
        /// The method used to create an instance of a <see cref="SurrogateSelector"/> for the binary formatter.
        /// </summary>
        private Func<SurrogateSelector> _createSurrogateSelector;

        /// <summary>
        /// Create a new <see cref="BinaryFormatterFactory"/> instance.
        /// </summary>
        private BinaryFormatterFactory() { }

        /// <summary>
        /// Start configuring a new formatter using method chaining.
        /// </summary>
        /// <returns>A formatter factory ready for configuration</returns>
        public static BinaryFormatterFactory NewBinaryFormatter()
        {
            // Private constructor, so configuration always starts here; each call returns an
            // independent factory with no callbacks set.
            return new BinaryFormatterFactory();
        }

        /// <summary>
        /// Defines the factory method used to create a <see cref="SurrogateSelector"/>.
        /// </summary>
        /// <param name="create">A callback that creates a <see cref="SurrogateSelector"/> but may return <c>null</c></param>
        /// <returns>The formatter factory</returns>
        public BinaryFormatterFactory WithSurrogateSelector(Func<SurrogateSelector> create)
        {
            // Stores the callback rather than its result, so every Create call builds a fresh
            // selector; calling this again replaces the earlier callback.
            _createSurrogateSelector = create;

            return this;
        }

        /// <summary>
        /// Defines the factory method used to create a <see cref="SerializationBinder"/>.
        /// </summary>
        /// <param name="create">A callback that creates a <see cref="SerializationBinder"/> but may return <c>null</c></param>
        /// <returns>The formatter factory</returns>
        public BinaryFormatterFactory WithSerializationBinder(Func<SerializationBinder> create)
        {
            // A fresh binder is created on each Create call; a second call here replaces the first
            // callback.
            _createSerializationBinder = create;

            return this;
        }

        /// <summary>
        /// Create a configured formatter.
        /// </summary>
        /// <returns>A <see cref="BinaryFormatter"/> instance</returns>
        public IFormatter Create()
        {
            // A missing callback or a null result leaves the formatter's binder or selector null,
            // which the formatter treats as none configured.
            var binder = _createSerializationBinder?.Invoke();
            var selector = _createSurrogateSelector?.Invoke();

            // Simple assembly style lets a stream whose assembly versions differ from the loaded
            // ones still resolve, since the version in the stream is not required to match.
            return new BinaryFormatter
            {
                AssemblyFormat = FormatterAssemblyStyle.Simple,
                Binder = binder,
                SurrogateSelector = selector
            };
        }
    }
}
