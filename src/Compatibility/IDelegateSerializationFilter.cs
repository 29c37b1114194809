namespace RalneTo.Compatibility
{
    /// <summary>
    /// Decides which invocations of a delegate are serialized.
    /// </summary>
    public interface IDelegateSerializationFilter
    {
        /// <summary>
        /// Check if a delegate can be serialized.
        /// </summary>
        /// <param name="delegate">A single invocation of a delegate</param>
        /// <returns><c>true</c> if the delegate can be serialized, otherwise <c>false</c></returns>
        bool CanSerializeDelegate(System.Delegate @delegate);
    }
}
