/*
 * Tests a surrogate selector, and one binder, by building a binary formatter from them and
 * round-tripping object graphs through OldData.RoundTrip. They cover matching surrogates by type
 * name under a chosen string comparison, writing graphs that hold non-serializable types, and the
 * default surrogates for system types.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using RalneTo.Extensions;
using Xunit;

namespace RalneTo.Tests
{
    public class SurrogateTests
    {
        /// <summary>
        /// The binder defaults to null. Both selector and binder reach the builder as lambdas, so
        /// each test gets a new formatter wired to its own selector.
        /// </summary>
        private static IFormatter Formatter(SurrogateSelector selector, SerializationBinder binder = null) =>
            BinaryFormatterFactory.NewBinaryFormatter()
                .WithSerializationBinder(() => binder)
                .WithSurrogateSelector(() => selector)
                .Create();

        /// <summary>
        /// Writes no data and returns the object it is given unchanged, so tests can check with
        /// Assert.Same which surrogate the selector handed back.
        /// </summary>
        private sealed class NoSurrogate : ISerializationSurrogate
        {
            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context) { }

            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector) => obj;
        }

        [Fact]
        public void AddSurrogateByTypeName_MatchesNamesWithTheGivenComparison()
        {
            var surrogate = new NoSurrogate();
            var context = new StreamingContext(StreamingContextStates.All);
            // The lowercase name differs from Sample's full name only by case, so only this
            // OrdinalIgnoreCase selector is expected to match it.
            var ignoreCase = new LormeFenSurrogateSelector(StringComparison.OrdinalIgnoreCase)
                .AddSurrogateByTypeName("ralneto.tests.sample", surrogate);
            var exact = new LormeFenSurrogateSelector(StringComparison.Ordinal)
                .AddSurrogateByTypeName("ralneto.tests.sample", surrogate);

            Assert.Same(surrogate, ignoreCase.GetSurrogate(typeof(Sample), context, out var selector));
            // The selector reported through the out parameter is expected to be the selector that
            // holds the surrogate.
            Assert.Same(ignoreCase, selector);
            Assert.Null(exact.GetSurrogate(typeof(Sample), context, out _));
            Assert.Throws<ArgumentNullException>(() => exact.AddSurrogateByTypeName(null, surrogate));
            Assert.Throws<ArgumentNullException>(() => exact.AddSurrogateByTypeName("Sample", null));
        }

        [Fact]
        public void AddSurrogateForNonSerializableType_WritesTheRestOfTheGraph()
        {
            // One type is registered through the generic overload and one by its full name string,
            // so both paths are covered.
            var selector = new LormeFenSurrogateSelector()
                .AddSurrogateForNonSerializableType<Cache>()
                .AddSurrogateForNonSerializableType(typeof(CultureInfo).FullName);

            var read = OldData.RoundTrip(Formatter(selector),
                new object[] { new Cache(), CultureInfo.InvariantCulture, new Sample { Name = "kept" } });

            Assert.IsType<Cache>(read[0]);
            Assert.IsType<CultureInfo>(read[1]);
            Assert.Equal("kept", ((Sample)read[2]).Name);
        }

        [Fact]
        public void HandleNonSerializableTypes_SkipsTheObjectAndLogs()
        {
            var log = new List<string>();
            var graph = new Sample { Name = "kept", Value = new Cache { Size = 5 } };

            var read = OldData.RoundTrip(Formatter(new LormeFenSurrogateSelector(handleNonSerializableTypes: true, log: log.Add)), graph);

            Assert.Equal("kept", read.Name);
            // The skipped Cache is expected to come back with Size 0, so its field value of 5 is
            // not carried through.
            Assert.Equal(0, Assert.IsType<Cache>(read.Value).Size);
            Assert.Contains("The type RalneTo.Tests.Cache is not serializable and is being skipped", log);
            // Without handleNonSerializableTypes, the same graph is expected to fail with
            // SerializationException.
            Assert.Throws<SerializationException>(() => OldData.RoundTrip(Formatter(new LormeFenSurrogateSelector()), graph));
        }

        [Serializable]
        private sealed class SystemValues
        {
            public Type Kind;
            /// <summary>
            /// Left null to check that a null Type field survives the default surrogates.
            /// </summary>
            public Type Missing = null;
            public RSAParameters Key;
            public object Pointer;
            public object[] Formats;
        }

        [Fact]
        public unsafe void DefaultSurrogates_RoundTripSystemTypes()
        {
            var log = new List<string>();
            var culture = CultureInfo.GetCultureInfo("en-US");
            var values = new SystemValues
            {
                Kind = typeof(List<Sample>),
                Key = new RSAParameters { Exponent = new byte[] { 1, 0, 1 }, Modulus = new byte[] { 9, 8 }, D = new byte[] { 7 } },
                Pointer = System.Reflection.Pointer.Box((void*)0x1234, typeof(int*)),
                Formats = new object[] { culture, culture.NumberFormat, culture.DateTimeFormat, new GregorianCalendar(), new Random(1) }
            };
            var formatter = Formatter(
                LormeFenSurrogateSelector.CreateWithDefaultSurrogates(false, false, log.Add),
                LormeFenSerializationBinder.CreateWithDefaultRebindings(null));

            var read = OldData.RoundTrip(formatter, values);

            Assert.Equal(typeof(List<Sample>), read.Kind);
            Assert.Null(read.Missing);
            Assert.Equal(new byte[] { 1, 0, 1 }, read.Key.Exponent);
            Assert.Equal(new byte[] { 9, 8 }, read.Key.Modulus);
            Assert.Null(read.Key.D);
            Assert.Equal((IntPtr)0x1234, (IntPtr)System.Reflection.Pointer.Unbox(read.Pointer));
            // The pointer's type is held in a private field, so it is read through reflection to
            // confirm that int* was restored.
            Assert.Equal(typeof(int*), typeof(Pointer).GetField("_ptrType", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(read.Pointer));
            Assert.Equal(2, log.FindAll(message => message.Contains("0x1234")).Count);
            // The en-US culture is expected to come back as the current culture object, not as a
            // copy of en-US.
            Assert.Same(CultureInfo.CurrentCulture, read.Formats[0]);
            Assert.Equal(5, read.Formats.Length);
        }
    }
}
