using System.Collections.Generic;

namespace RalneTo.Compatibility
{
    /// <summary>
    /// A delegate serialization filter that allows or denies delegate serialization based on the namespace of the
    /// target.
    /// </summary>
    public sealed class DelegateSerializationFilterByTargetNamespace : IDelegateSerializationFilter
    {
        /// <summary>
        /// A set of allowed namespaces.
        /// </summary>
        private readonly HashSet<string> _namespaces;

        /// <summary>
        /// Create a new <see cref="DelegateSerializationFilterByTargetNamespace"/> instance.
        /// </summary>
        /// <param name="allowedNamespaces">A set of namespaces that are allowed when checking delegates</param>
        public DelegateSerializationFilterByTargetNamespace(IEnumerable<string> allowedNamespaces)
        {
            // Copies the names, so later changes to the source do not affect the filter. String
            // matching is ordinal and case-sensitive, and duplicates collapse.
            _namespaces = new HashSet<string>(allowedNamespaces);
        }

        /// <inheritdoc />
        public bool CanSerializeDelegate(System.Delegate @delegate)
        {
            // Uses the namespace of the method's reflected type, not the target object's type; a
            // missing type or a type in the global namespace is refused.
            var ns = @delegate.Method?.ReflectedType?.Namespace;
            return ns != null && _namespaces.Contains(ns);
        }
    }
}
