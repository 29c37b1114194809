/*
 * Writes test graphs with a binder that renames chosen types, or puts another name in place of
 * this assembly's name, so the bytes look as an older build would have written them. The static
 * helpers read such bytes, or round-trip a graph through a given formatter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using RalneTo.Extensions;

namespace RalneTo.Tests
{
    /// <summary>
    /// Writes a graph under the type and assembly names that an older build of the application used.
    /// </summary>
    internal sealed class OldData : SerializationBinder
    {
        private static readonly string OwnAssembly = typeof(OldData).Assembly.FullName;
        private readonly Dictionary<Type, (string Assembly, string Type)> _names = new();
        private string _assembly;

        /// <summary>Write <typeparamref name="T"/> under another name.</summary>
        public OldData Name<T>(string assemblyName, string typeName)
        {
            _names[typeof(T)] = (assemblyName, typeName);
            return this;
        }

        /// <summary>Write this assembly's name as another, also within generic type names.</summary>
        public OldData Assembly(string assemblyName)
        {
            _assembly = assemblyName;
            return this;
        }

        /// <summary>
        /// A type registered through Name takes precedence over the assembly swap.
        /// </summary>
        public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            if (_names.TryGetValue(serializedType, out var name))
            {
                (assemblyName, typeName) = name;
                return;
            }

            // With no swap, both names are null, which keeps the formatter's own names. With a
            // swap, this assembly's full name is replaced wherever it appears. In List<Part>, for
            // example, List's assembly name stays unchanged while Part's assembly inside the type
            // name becomes the other one.
            assemblyName = _assembly == null ? null : serializedType.Assembly.FullName.Replace(OwnAssembly, _assembly);
            typeName = _assembly == null ? null : serializedType.FullName.Replace(OwnAssembly, _assembly);
        }

        /// <summary>
        /// Only writing is customised; returning null on reading leaves the lookup to the
        /// formatter.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName) => null;

        public byte[] Write(object graph)
        {
            using var stream = new MemoryStream();
            // A plain BinaryFormatter with only this binder set, so the bytes do not depend on the
            // library's surrogates.
            new BinaryFormatter { Binder = this }.Serialize(stream, graph);
            return stream.ToArray();
        }

        public static T Read<T>(IFormatter formatter, byte[] data) where T : class
        {
            return formatter.DeserializeNoWarn<T>(new MemoryStream(data));
        }

        public static T RoundTrip<T>(IFormatter formatter, T graph) where T : class
        {
            using var stream = new MemoryStream();
            formatter.SerializeNoWarn(stream, graph);
            stream.Position = 0;
            return formatter.DeserializeNoWarn<T>(stream);
        }
    }

    [Serializable]
    public sealed class Sample
    {
        public string Name;
        public object Value;
    }

    [Serializable]
    public sealed class Part
    {
        public int Width = 3;
    }

    /// <summary>What .NET Framework wrote for a <see cref="Type"/>.</summary>
    [Serializable]
    public sealed class FrameworkType
    {
        public string Data;
        public string AssemblyName;
        /// <summary>
        /// 4 equals UnitySerializationHolder.RuntimeTypeUnity, so a holder read from this record
        /// gives a Type.
        /// </summary>
        public int UnityType = 4;
    }

    /// <summary>What .NET Framework wrote for a delegate: its invocations, the last first.</summary>
    [Serializable]
    public sealed class FrameworkDelegate
    {
        public FrameworkDelegateEntry Delegate;
    }

    /// <summary>What .NET Framework wrote for an invocation of a static method.</summary>
    [Serializable]
    public sealed class FrameworkDelegateEntry
    {
        /// <summary>
        /// The lower-case names match the entry names DelegateSurrogate writes. Target is never
        /// set, so each entry stands for a static method.
        /// </summary>
        public string type, assembly, targetTypeAssembly, targetTypeName, methodName;
        public object target;
        public FrameworkDelegateEntry delegateEntry;

        public FrameworkDelegateEntry(Type delegateType, Type targetType, string method, FrameworkDelegateEntry next)
        {
            (type, assembly) = (delegateType.FullName, delegateType.Assembly.FullName);
            (targetTypeName, targetTypeAssembly, methodName) = (targetType.FullName, targetType.Assembly.FullName, method);
            delegateEntry = next;
        }
    }

    /// <summary>A class without [Serializable].</summary>
    public sealed class Cache
    {
        public int Size = 1;
    }
}
