namespace RalneTo.Compatibility
{
    /// <summary>
    /// Provides the instance that stands for a deserialized value of a type that cannot be deserialized.
    /// </summary>
    /// <typeparam name="T">The type of the instance</typeparam>
    public interface IInstanceProvider<out T>
    {
        /// <summary>
        /// Get or create the instance.
        /// </summary>
        /// <returns>An instance</returns>
        T GetOrCreate();
    }
}
