using System.Globalization;

namespace RalneTo.Compatibility
{
    /// <summary>
    /// An instance provider for a <see cref="TextInfo"/>, allowing you to re-link to the current system's culture.
    /// </summary>
    internal sealed class TextInfoInstance : IInstanceProvider<TextInfo>
    {
        /// <inheritdoc />
        public TextInfo GetOrCreate()
        {
            return CultureInfo.CurrentCulture.TextInfo;
        }
    }
}
