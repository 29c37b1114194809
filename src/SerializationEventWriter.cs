using System;
using System.Diagnostics.Tracing;
using System.IO;
using System.Threading;

namespace RalneTo
{
    /// <summary>
    /// Allows tracking events when serializing/deserializing binary data.
    /// </summary>
    public sealed class SerializationEventWriter : EventListener
    {
        /// <summary>
        /// The text writer that we write the events values to.
        /// </summary>
        private readonly TextWriter _writer;

        /// <summary>
        /// A flag that is used to detect if this instance is already registered.
        /// </summary>
        private int _isRegisteredToBinaryFormatterEventSource;

        /// <summary>
        /// Create a new <see cref="SerializationEventWriter"/> instance.
        /// </summary>
        /// <param name="writer">The text writer that we write the events values to</param>
        /// <exception cref="ArgumentNullException"><c>writer</c> is <c>null</c></exception>
        public SerializationEventWriter(TextWriter writer)
        {
            // The writer is owned from here on and is disposed together with this listener.
            _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        }

        /// <summary>
        /// Create an <see cref="SerializationEventWriter"/> instance that writes to the file at the specified path.
        /// </summary>
        /// <param name="path">The path to the file to write to</param>
        /// <remarks>
        /// This is only useful to write to a file for debugging purposes, this file isn't expected to be closed
        /// until the app is terminated and it could be very large.
        /// </remarks>
        public SerializationEventWriter(string path)
            : this(new StreamWriter(path, false))
        {
        }

        /// <summary>
        /// Register to a "source" of serializer/deserializer events.
        /// </summary>
        /// <param name="level">An event level filter</param>
        /// <remarks>
        /// This method can be called as many times as you like, only the first call has any effect.
        /// </remarks>
        public void RegisterToBinaryFormatterEventSource(EventLevel level = EventLevel.LogAlways)
        {
            // Only register once
            if (Interlocked.CompareExchange(ref _isRegisteredToBinaryFormatterEventSource, 1, 0) != 0)
            {
                // Later calls return here, so the level from the first call stays in effect.
                return;
            }

            // Subscribing also reports event sources that already exist, so a source created
            // before this call is still enabled.
            EventSourceCreated += (s, e) =>
            {
                // Matched by exact source name; every other source stays disabled. The sender is
                // this listener.
                if (e.EventSource?.Name == "System.Runtime.Serialization.Formatters.Binary.BinaryFormatterEventSource" &&
                    s is EventListener self)
                {
                    self.EnableEvents(e.EventSource, level);
                }
            };
        }

        /// <inheritdoc />
        public override void Dispose()
        {
            base.Dispose();

            // Disposed after the base stops the listener, so no event is written to a closed
            // writer.
            _writer.Dispose();
        }

        /// <inheritdoc />
        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            base.OnEventWritten(eventData);

            _writer.WriteLine($"Event {eventData.EventName} (id={eventData.EventId})");
            // A null Message writes an empty line.
            _writer.WriteLine(eventData.Message);

            if (eventData.PayloadNames != null)
            {
                for (var i = 0; i < eventData.PayloadNames.Count; i++)
                {
                    // Relies on Payload having an entry for each name; each pair goes on its own
                    // tab-indented line.
                    _writer.WriteLine($"\t{eventData.PayloadNames[i]} = {eventData.Payload[i]}");
                }
            }
        }
    }
}
