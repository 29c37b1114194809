using System;
using System.Runtime.Serialization;

namespace RalneTo.Compatibility
{
    /// <summary>
    /// Writes a delegate the way .NET Framework did, so that it is read back by
    /// <see cref="DelegateSerializationHolder"/>.
    /// </summary>
    internal sealed class DelegateSurrogate : ISerializationSurrogate
    {
        /// <summary>
        /// Decides which invocations are written.
        /// </summary>
        private readonly IDelegateSerializationFilter _filter;

        /// <summary>
        /// A callback for logging informational messages.
        /// </summary>
        private readonly Action<string> _log;

        /// <summary>
        /// Create a new <see cref="DelegateSurrogate"/> instance.
        /// </summary>
        /// <param name="filter">Decides which invocations are written</param>
        /// <param name="log">An optional trace logger</param>
        public DelegateSurrogate(IDelegateSerializationFilter filter, Action<string> log)
        {
            _filter = filter;
            _log = log;
        }

        /// <inheritdoc />
        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.FullTypeName = "System.DelegateSerializationHolder";
            info.AssemblyName = typeof(int).Assembly.FullName;

            // The last invocation comes first and links to the one before it
            DelegateEntry entry = null;
            var targetCount = 0;
            foreach (var invocation in ((System.Delegate)obj).GetInvocationList())
            {
                if (!_filter.CanSerializeDelegate(invocation))
                {
                    _log?.Invoke($"The delegate {invocation.Method.ReflectedType}.{invocation.Method.Name} is not serializable and is being skipped");
                    continue;
                }

                var delegateType = invocation.GetType();
                entry = new DelegateEntry
                {
                    type = delegateType.FullName,
                    assembly = delegateType.Assembly.FullName,
                    targetTypeAssembly = invocation.Method.DeclaringType.Assembly.FullName,
                    targetTypeName = invocation.Method.DeclaringType.FullName,
                    methodName = invocation.Method.Name,
                    delegateEntry = entry
                };

                if (invocation.Target != null)
                {
                    var name = $"target{targetCount++}";
                    info.AddValue(name, invocation.Target);
                    entry.target = name;
                }
            }

            info.AddValue("Delegate", entry);
        }

        /// <inheritdoc />
        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            throw new NotSupportedException($"A delegate is read back by {nameof(DelegateSerializationHolder)}.");
        }
    }
}
