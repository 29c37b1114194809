namespace RalneTo
{
    /// <summary>
    /// A strategy that decides where the types of a serialized assembly are looked for.
    /// </summary>
    public enum RebindAssembly
    {
        /// <summary>
        /// Bind to the loaded assembly with the same short name, whatever its version.
        /// </summary>
        ToLoadedAssemblyByName,

        /// <summary>
        /// Bind to the assembly named by <see cref="RebindAssemblyContext.TargetAssemblyName"/>.
        /// </summary>
        ToTargetAssemblyByName
    }
}
