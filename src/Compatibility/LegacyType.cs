using System;

namespace RalneTo.Compatibility
{
    /// <summary>
    /// A placeholder for a type that was removed from the application; its serialized members are discarded.
    /// </summary>
    [Serializable]
    public sealed class LegacyType
    {
    }
}
