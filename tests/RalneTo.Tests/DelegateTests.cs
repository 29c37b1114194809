/*
 * Checks that an event's handlers survive a round trip, and that a delegate in the form .NET
 * Framework wrote is read back. In both cases Foreign, which is declared in this test class, is
 * dropped.
 */
using System;
using System.Collections.Generic;
using DentalBaseDotNet;
using RalneTo.Extensions;
using Xunit;

namespace DentalBaseDotNet
{
    public delegate void OnMouseInOutEvent(object sender, bool inside);

    [Serializable]
    public sealed class Pickable
    {
        public string Name;

        public event OnMouseInOutEvent MouseInOut;

        public Delegate[] Handlers => MouseInOut?.GetInvocationList();

        public void OnMouse(object sender, bool inside) { }

        public static void OnMouseStatic(object sender, bool inside) { }
    }
}

namespace RalneTo.Tests
{
    public class DelegateTests
    {
        private static void Foreign(object sender, bool inside) { }

        [Fact]
        public void Event_RoundTripsItsAllowedHandlers()
        {
            var log = new List<string>();
            var formatter = BinaryFormatterFactory.NewBinaryFormatter()
                .WithSerializationBinder(() => LormeFenSerializationBinder.CreateWithDefaultRebindings(null))
                .WithSurrogateSelector(() => LormeFenSurrogateSelector.CreateWithDefaultSurrogates(true, false, log.Add))
                .Create();
            var owner = new Pickable { Name = "owner" };
            // There are three handlers: an instance method with a target, a static method of this
            // test class, and a static method of Pickable.
            owner.MouseInOut += new Pickable { Name = "listener" }.OnMouse;
            owner.MouseInOut += Foreign;
            owner.MouseInOut += Pickable.OnMouseStatic;

            var handlers = OldData.RoundTrip(formatter, owner).Handlers;

            // Foreign is left out, so the read event holds the other two handlers in the order
            // they were added.
            Assert.Equal(new[] { nameof(Pickable.OnMouse), nameof(Pickable.OnMouseStatic) },
                Array.ConvertAll(handlers, handler => handler.Method.Name));
            Assert.Equal("listener", Assert.IsType<Pickable>(handlers[0].Target).Name);
            // A static handler has no target, so no target entry was written for it.
            Assert.Null(handlers[1].Target);
            Assert.Contains(log, message => message.Contains(nameof(Foreign)));
        }

        [Fact]
        public void OlderFile_RestoresOnlyTheApplicationsHandlers()
        {
            // Entries run from the last invocation back, so the head is Foreign and it links to
            // OnMouseStatic. This matches an event where OnMouseStatic was added first.
            var handlers = new FrameworkDelegateEntry(typeof(OnMouseInOutEvent), typeof(DelegateTests), nameof(Foreign),
                new FrameworkDelegateEntry(typeof(OnMouseInOutEvent), typeof(Pickable), nameof(Pickable.OnMouseStatic), null));
            var data = new OldData()
                .Name<FrameworkDelegate>("mscorlib", "System.DelegateSerializationHolder")
                .Name<FrameworkDelegateEntry>("mscorlib", "System.DelegateSerializationHolder+DelegateEntry")
                .Write(new Sample { Value = new FrameworkDelegate { Delegate = handlers } });
            // Only the binder is set, so the delegate is read through the rebound holder rather
            // than a surrogate.
            var formatter = BinaryFormatterFactory.NewBinaryFormatter()
                .WithSerializationBinder(() => LormeFenSerializationBinder.CreateWithDefaultRebindings(null))
                .Create();

            var read = Assert.IsType<OnMouseInOutEvent>(OldData.Read<Sample>(formatter, data).Value);

            Assert.Equal(nameof(Pickable.OnMouseStatic), Assert.Single(read.GetInvocationList()).Method.Name);
        }
    }
}
