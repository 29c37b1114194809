using System.Reflection;

namespace RalneTo
{
    /// <summary>
    /// A set of assembly binding properties.
    /// </summary>
    public sealed class RebindAssemblyContext
    {
        /// <summary>
        /// An assembly used as the default for many methods to not have to check for <c>null</c>.
        /// </summary>
        internal static RebindAssemblyContext Default { get; } = new RebindAssemblyContext();

        /// <summary>
        /// Get or set the default assembly name to rebind.
        /// </summary>
        /// <remarks>
        /// For example if every type of a moved type was moved to a new location you might use
        /// <c>new AssemblyName("DentalData")</c> and <see cref="Flags"/> would specify
        /// <see cref="RebindAssemblyFlags.RebindWithinTypeName"/> and <see cref="RebindAssemblyFlags.RebindWhenTypeMoved"/>;
        /// this allows any old types with an incorrect namespace assembly name to be replaced with the correct name.
        /// </remarks>
        public AssemblyName TargetAssemblyName { get; set; }

        /// <summary>
        /// Get or set flags to control assembly rebinding.
        /// </summary>
        public RebindAssemblyFlags Flags { get; set; }

        /// <summary>
        /// Check if a flag is set in these properties.
        /// </summary>
        /// <param name="flag">A flag to check</param>
        /// <returns><c>true</c> if the flag is set, otherwise <c>false</c></returns>
        internal bool IsFlagSet(RebindAssemblyFlags flag)
        {
            // Every bit of the argument must be set, so a combined flag needs all of its bits; a
            // flag of 0 is always reported as set.
            return (Flags & flag) == flag;
        }

        /// <summary>
        /// Get if the target assembly has an empty or default name value.
        /// </summary>
        internal bool HasTargetAssemblyName => !string.IsNullOrEmpty(TargetAssemblyName?.Name);
    }
}
