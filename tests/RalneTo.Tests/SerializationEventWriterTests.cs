/*
 * Registers an event writer, runs a single serialization, and checks that the writer's temporary
 * file holds the formatter's start and object events, including a payload line with the written
 * type's name.
 */
using System.Diagnostics.Tracing;
using System.IO;
using RalneTo.Extensions;
using Xunit;

namespace RalneTo.Tests
{
    /// <summary>The writer hears every thread's serialization, so its test runs alone.</summary>
    [CollectionDefinition(nameof(SerializationEventWriterTests), DisableParallelization = true)]
    public class SerializationEventWriterCollection
    {
    }

    [Collection(nameof(SerializationEventWriterTests))]
    public class SerializationEventWriterTests
    {
        [Fact]
        public void RegisteredWriter_WritesTheFormattersEventsToItsFile()
        {
            // GetTempFileName creates an empty file, and the writer is given its path.
            var path = Path.GetTempFileName();
            using (var writer = new SerializationEventWriter(path))
            {
                writer.RegisterToBinaryFormatterEventSource();
                // Only the first call has any effect: this level would filter every event out
                writer.RegisterToBinaryFormatterEventSource(EventLevel.Critical);

                BinaryFormatterFactory.NewBinaryFormatter().Create().SerializeNoWarn(new MemoryStream(), new Sample());
            }

            // The file is read only after the using block, once the writer has been disposed.
            var text = File.ReadAllText(path);
            File.Delete(path);
            Assert.Contains("Event SerializationStart (id=", text);
            Assert.Contains("Event SerializingObject (id=", text);
            Assert.Contains("\ttypeName = RalneTo.Tests.Sample", text);
        }
    }
}
