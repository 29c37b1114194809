using System.Globalization;

namespace RalneTo.Compatibility
{
    /// <summary>
    /// An instance provider for a <see cref="CultureInfo"/>, allowing you to re-link to the current system's culture.
    /// </summary>
    internal sealed class CultureInfoInstance : IInstanceProvider<CultureInfo>
    {
        /// <inheritdoc />
        public CultureInfo GetOrCreate()
        {
            // Returns the culture current at deserialization time, never the one that was written.
            return CultureInfo.CurrentCulture;
        }
    }
}
