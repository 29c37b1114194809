using System.Collections.Generic;

namespace RalneTo
{
    /// <summary>
    /// A value used to uniquely identify a serialized type by its properties.
    /// </summary>
    internal readonly struct TypeKey
    {
        public TypeKey(string assemblyName, string typeName)
        {
            AssemblyName = assemblyName;
            TypeName = typeName;
        }

        /// <summary>
        /// Get the assembly name.
        /// </summary>
        public string AssemblyName { get; }

        /// <summary>
        /// Get the type name.
        /// </summary>
        public string TypeName { get; }
    }

    /// <summary>
    /// A comparer for <see cref="TypeKey"/> instances.
    /// </summary>
    internal sealed class TypeKeyEqualityComparer : IEqualityComparer<TypeKey>
    {
        /// <inheritdoc />
        public bool Equals(TypeKey x, TypeKey y)
        {
            // Ordinal, case-sensitive comparison on both parts; two nulls compare equal.
            return x.TypeName == y.TypeName
                && x.AssemblyName == y.AssemblyName;
        }

        /// <inheritdoc />
        public int GetHashCode(TypeKey obj)
        {
            unchecked
            {
                var hashCode = 1984894714;
                // unchecked lets the multiply wrap around, and a null part hashes as 0. String
                // hashes can differ between processes, so these hashes are never stored.
                hashCode = hashCode * -1521134295 + (obj.AssemblyName?.GetHashCode() ?? 0);
                hashCode = hashCode * -1521134295 + (obj.TypeName?.GetHashCode() ?? 0);

                return hashCode;
            }
        }
    }
}
