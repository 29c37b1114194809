/*
 * Checks the serialization binder against data that OldData writes under older type and assembly
 * names. The tests cover the factory, renamed types, assemblies rebound by name or to a target,
 * placeholders for unknown types, a custom type lookup handler, and the default rebindings for
 * data from older builds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using RalneTo.Compatibility;
using RalneTo.Extensions;
using Xunit;

namespace RalneTo.Tests
{
    public class BinderTests
    {
        private const string OldLib = "OldLib, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";
        private static readonly string Own = typeof(Sample).Assembly.FullName;

        /// <summary>
        /// Builds a reading formatter with no surrogate selector, so each result comes from the
        /// binder alone.
        /// </summary>
        private static IFormatter Reader(SerializationBinder binder) =>
            BinaryFormatterFactory.NewBinaryFormatter().WithSerializationBinder(() => binder).Create();

        [Fact]
        public void Factory_BuildsFormatterThatRoundTripsAGraph()
        {
            var binder = new LormeFenSerializationBinder();
            var selector = new LormeFenSurrogateSelector();
            var formatter = BinaryFormatterFactory.NewBinaryFormatter()
                .WithSerializationBinder(() => binder)
                .WithSurrogateSelector(() => selector)
                .Create();

            // The test expects the factory to install the very objects that the lambdas return.
            Assert.Same(binder, formatter.Binder);
            Assert.Same(selector, formatter.SurrogateSelector);
            var read = OldData.RoundTrip(formatter, new Sample { Name = "a", Value = new Part { Width = 7 } });
            Assert.Equal("a", read.Name);
            Assert.Equal(7, ((Part)read.Value).Width);

            var plain = BinaryFormatterFactory.NewBinaryFormatter().Create();
            Assert.Null(plain.Binder);
            Assert.Null(plain.SurrogateSelector);
            // A formatter built with nothing set keeps both properties null. The root read here is
            // a Part, and the test expects DeserializeNoWarn to give null for it rather than
            // throw.
            Assert.Null(OldData.Read<Sample>(plain, new OldData().Write(new Part())));
        }

        [Fact]
        public void RebindType_ReadsDataOfARenamedTypeIntoTheNewType()
        {
            // The graph is written as Old.Sample holding an Old.Part, both in OldLib, so neither
            // name can be found without the two rebindings.
            var data = new OldData()
                .Name<Part>("OldLib", "Old.Part")
                .Name<Sample>("OldLib", "Old.Sample")
                .Write(new Sample { Name = "s", Value = new Part { Width = 5 } });

            var binder = new LormeFenSerializationBinder()
                .RebindType("Old.Part", typeof(Part))
                .RebindType<Sample>("Old.Sample");
            var read = OldData.Read<Sample>(Reader(binder), data);

            Assert.Equal("s", read.Name);
            Assert.Equal(5, ((Part)read.Value).Width);
        }

        public sealed class CacheProvider : IInstanceProvider<Cache>
        {
            public static readonly Cache Shared = new Cache();

            public Cache GetOrCreate() => Shared;
        }

        [Fact]
        public void RebindNonSerializableTypeToReference_ReadsTheProvidersInstance()
        {
            // A Part is written under Cache's name in this assembly, so the reader meets a type
            // without [Serializable]. Its Width is ignored, and the test expects the provider's
            // shared instance in its place.
            var data = new OldData().Name<Part>(Own, typeof(Cache).FullName).Write(new Sample { Value = new Part() });
            var binder = new LormeFenSerializationBinder().RebindNonSerializableTypeToReference<Cache, CacheProvider>();

            Assert.Same(CacheProvider.Shared, OldData.Read<Sample>(Reader(binder), data).Value);
        }

        [Fact]
        public void RebindAssembly_ToLoadedAssemblyByName_BindsAnotherVersion()
        {
            var binder = new LormeFenSerializationBinder()
                .RebindAssembly("RalneTo.Tests", RebindAssembly.ToLoadedAssemblyByName);

            Assert.Equal(typeof(Part), binder.BindToType("RalneTo.Tests, Version=9.9.9.9", typeof(Part).FullName));
            Assert.Null(binder.BindToType("Other, Version=9.9.9.9", typeof(Part).FullName));
        }

        [Fact]
        public void RebindAssembly_ToTargetAssemblyByName_BindsMovedTypesAlsoWithinGenericNames()
        {
            // OldData swaps this assembly's name for OldLib inside List<Part>'s type name too,
            // while List itself keeps the core library's name. Only RebindWithinTypeName therefore
            // reaches the generic argument.
            var data = new OldData().Assembly(OldLib).Write(new List<Part> { new Part { Width = 4 } });
            var binder = new LormeFenSerializationBinder().RebindAssembly("OldLib", RebindAssembly.ToTargetAssemblyByName,
                new RebindAssemblyContext
                {
                    Flags = RebindAssemblyFlags.RebindWithinTypeName | RebindAssemblyFlags.RebindWhenTypeMoved,
                    TargetAssemblyName = new AssemblyName("RalneTo.Tests")
                });

            Assert.Equal(4, Assert.Single(OldData.Read<List<Part>>(Reader(binder), data)).Width);

            // The namespace begins with the old assembly name, and the new name holds it too
            data = new OldData().Assembly("RalneTo, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null")
                .Write(new List<Part> { new Part { Width = 6 } });
            // Here only the assembly part of the generic argument may be replaced. Replacing the
            // text RalneTo wherever it appears would also change the namespace RalneTo.Tests and
            // produce a type name that does not exist.
            binder = new LormeFenSerializationBinder().RebindAssembly("RalneTo", RebindAssembly.ToTargetAssemblyByName,
                new RebindAssemblyContext
                {
                    Flags = RebindAssemblyFlags.RebindWithinTypeName,
                    TargetAssemblyName = new AssemblyName("RalneTo.Tests")
                });

            Assert.Equal(6, Assert.Single(OldData.Read<List<Part>>(Reader(binder), data)).Width);
        }

        [Fact]
        public void RebindAssembly_WhenTypeMoved_LeavesATypeStillInItsOldAssembly()
        {
            var binder = new LormeFenSerializationBinder().RebindAssembly("RalneTo.Tests", RebindAssembly.ToTargetAssemblyByName,
                new RebindAssemblyContext
                {
                    Flags = RebindAssemblyFlags.RebindWhenTypeMoved,
                    TargetAssemblyName = new AssemblyName("RalneTo")
                });

            // Asked for under this assembly's name, UnknownSerializedType is bound to that type.
            // Part, which this assembly still holds, gets null and stays where it was written.
            Assert.Equal(typeof(UnknownSerializedType), binder.BindToType(Own, typeof(UnknownSerializedType).FullName));
            Assert.Null(binder.BindToType(Own, typeof(Part).FullName));
        }

        [Fact]
        public void DiscardUnknownSerializedTypes_ReadsUnknownTypesAsPlaceholders()
        {
            // Two Parts are written under the same unknown name. The test expects a placeholder
            // for each instance, but only one recorded unknown type and one callback.
            var data = new OldData().Name<Part>("GoneLib", "Gone.Part").Write(new[] { new Part(), new Part() });
            var binder = new LormeFenSerializationBinder { DiscardUnknownSerializedTypes = true };
            var heard = new List<UnknownSerializedType>();
            binder.RegisterUnknownSerializedTypeCallback((_, type) => heard.Add(type));

            var read = OldData.Read<object[]>(Reader(binder), data);

            Assert.All(read, item => Assert.IsType<UnknownSerializedType>(item));
            Assert.True(binder.HasUnknownSerializedType);
            var unknown = Assert.Single(binder.UnknownSerializedTypes);
            Assert.Equal(("GoneLib", "Gone.Part"), (unknown.AssemblyName, unknown.TypeName));
            Assert.Same(unknown, Assert.Single(heard));
        }

        [Fact]
        public void UnknownTypes_AreLeftToTheInnerBinderWhenNotDiscarded()
        {
            var inner = new LormeFenSerializationBinder().RebindType<Part>("Gone.Part");
            // The outer binder does not discard unknown types, so the name goes to the inner
            // binder. The inner binder finds it, and nothing is recorded as unknown.
            var binder = new LormeFenSerializationBinder(inner);

            Assert.Equal(typeof(Part), binder.BindToType("GoneLib", "Gone.Part"));
            Assert.False(binder.HasUnknownSerializedType);
        }

        [Fact]
        public void TypeServiceCustomHandler_FindsATypeThatCannotBeLoaded()
        {
            // FrameworkType's fields match the names UnitySerializationHolder reads, and its
            // UnityType of 4 asks for a type. Neither LostLib nor an empty assembly name yields
            // Lost.Part, so the custom handler is asked for both.
            var data = new OldData().Name<FrameworkType>("mscorlib", "System.UnitySerializationHolder")
                .Write(new object[]
                {
                    new FrameworkType { Data = "Lost.Part", AssemblyName = "LostLib" },
                    new FrameworkType { Data = "Lost.Part", AssemblyName = "" }
                });
            var asked = new List<string>();
            TypeService.SetCustomHandler((assemblyName, typeName, ignoreCase, exception) =>
            {
                asked.Add($"{assemblyName}:{typeName}");
                return typeName == "Lost.Part" ? typeof(Part) : null;
            });
            try
            {
                var binder = LormeFenSerializationBinder.CreateWithDefaultRebindings(null);
                Assert.Equal(new object[] { typeof(Part), typeof(Part) }, OldData.Read<object[]>(Reader(binder), data));
                Assert.Contains("LostLib:Lost.Part", asked);
                Assert.Contains(":Lost.Part", asked);
            }
            finally
            {
                // The handler is set on TypeService itself, so it is cleared even when an
                // assertion fails, which keeps it out of other tests.
                TypeService.SetCustomHandler(null);
            }
        }

        [Fact]
        public void DefaultRebindings_ReadWhatOlderBuildsWrote()
        {
            // There are four older-build entries: a removed view type, a TextInfo, a Type as .NET
            // Framework wrote it, and DBNull.Value as .NET writes it. The fields written under the
            // TextInfo name are discarded.
            var data = new OldData()
                .Name<Part>("DentalProcessorControls", "DentalProcessorControls.SmileDesign.SmileDesignView")
                .Name<Sample>("mscorlib", "System.Globalization.TextInfo")
                .Name<FrameworkType>("mscorlib", "System.UnitySerializationHolder")
                .Write(new object[]
                {
                    new Part(),
                    new Sample { Name = "en-US" },
                    new FrameworkType
                    {
                        Data = "System.String",
                        AssemblyName = "mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"
                    },
                    DBNull.Value
                });
            var binder = LormeFenSerializationBinder.CreateWithDefaultRebindings(null);

            var read = OldData.Read<object[]>(Reader(binder), data);

            Assert.IsType<LegacyType>(read[0]);
            // TextInfoInstance returns the current culture's TextInfo, so the written culture name
            // plays no part.
            Assert.Same(CultureInfo.CurrentCulture.TextInfo, read[1]);
            Assert.Equal(typeof(string), read[2]);
            Assert.Same(DBNull.Value, read[3]);
            Assert.Equal(typeof(int), binder.BindToType("mscorlib", "System.Globalization.DateTimeFormatFlags"));
        }
    }
}
