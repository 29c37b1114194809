using System;

namespace RalneTo
{
    /// <summary>
    /// Flags that control assembly rebinding.
    /// </summary>
    [Flags]
    public enum RebindAssemblyFlags
    {
        /// <summary>
        /// Also rebind the assembly name when it is embedded within a type name, such as a generic type argument.
        /// </summary>
        RebindWithinTypeName = 1,

        /// <summary>
        /// Only rebind a type when it can no longer be found in its original assembly.
        /// </summary>
        RebindWhenTypeMoved = 2
    }
}
