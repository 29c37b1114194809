using System;
using System.Reflection;

namespace RalneTo
{
    /// <summary>
    /// Contains methods for working with Type instances.
    /// </summary>
    public static class TypeService
    {
        /// <summary>
        /// Delegate for a custom type finding.
        /// </summary>
        /// <param name="assemblyName">The assembly name</param>
        /// <param name="typeName">The type name</param>
        /// <param name="ignoreCase">Case guard</param>
        /// <param name="exception">An optional exception that might have caused a failure in locating the type</param>
        /// <returns>A type or <c>null</c></returns>
        public delegate Type GetTypeHandler(string assemblyName, string typeName, bool ignoreCase, Exception exception = null);

        /// <summary>
        /// Optional custom handler that will be invoked when a type cannot be located.
        /// </summary>
        private static GetTypeHandler _customHandler = null;

        /// <summary>
        /// Register a handler to attempt to find a type when it cannot be found.
        /// </summary>
        /// <param name="callback">A callback</param>
        /// <remarks>
        /// When a type cannot be loaded a last ditch effort is done via the callback before giving up and returning
        /// <c>null</c>; this is useful if you want to capture the type to try and bind it elsewhere.
        /// </remarks>
        /// <example>
        /// Register a handler to handle things when a type cannot be resolved when locating types.
        /// <code>
        /// TypeService.SetCustomHandler((assemblyName, typeName, ignoreCase, exception) =>
        /// {
        ///     Debug.WriteLine($"Could not find {assemblyName}:{typeName}", "TYPES");
        ///     return App.LoadTypeByShortName(assemblyName, typeName, ignoreCase)
        /// });
        /// </code>
        /// </example>
        public static void SetCustomHandler(GetTypeHandler callback)
        {
            // Process-wide: one handler serves every caller and binder, a new call replaces it,
            // and null removes it.
            _customHandler = callback;
        }

        /// <summary>
        /// Load a type from the app domain and throw when not found.
        /// </summary>
        /// <param name="assemblyName">The name of the assembly the type is in</param>
        /// <param name="typeName">A type name</param>
        /// <param name="ignoreCase">Flag that permits ignoring case sensitivity</param>
        /// <param name="throwOnError">Flag that can be used to capture exceptions thrown or only throw on error</param>
        /// <returns>The type instance, or <c>null</c></returns>
        /// <exception cref="Exception">Various exceptions can be thrown, see remarks</exception>
        /// <remarks>
        /// Exceptions that can be thrown:
        /// <list type="bullet">
        /// <item>
        /// <description><see cref="TypeLoadException"/> if the the typeName cannot be loaded</description>
        /// </item>
        /// <item>
        /// <description><see cref="ArgumentException"/> if the typeName parameter is a zero-length string.</description>
        /// </item>
        /// <item>
        /// <description><see cref="TypeLoadException"/> if the assemblyName was specified as a zero-length string</description>
        /// </item>
        /// </list>
        /// </remarks>
        internal static Type GetType(string assemblyName, string typeName, bool ignoreCase = true, bool throwOnError = false)
        {
            // Without an assembly, Type.GetType searches only the calling assembly (this library)
            // and the core library. A null result calls the handler without an exception.
            try
            {
                // If the name is missing, try looking at app references
                return (string.IsNullOrEmpty(assemblyName)
                           ? Type.GetType(typeName, throwOnError, ignoreCase)
                           : Assembly.Load(assemblyName)?.GetType(typeName, throwOnError, ignoreCase)) ??
                       OnGetTypeFailed(assemblyName, typeName, ignoreCase);
            }
            catch (Exception e)
            {
                var type = OnGetTypeFailed(assemblyName, typeName, ignoreCase, e);
                // Rethrows only when the handler also fails and the caller asked for errors; throw
                // keeps the original stack.
                if (type == null && throwOnError)
                {
                    throw;
                }

                return type;
            }
        }

        /// <summary>
        /// Load a type from the app domain and return <c>null</c> if it cannot be found.
        /// </summary>
        /// <param name="assemblyName">The name of the assembly the type is in</param>
        /// <param name="typeName">A type name</param>
        /// <param name="ignoreCase">Flag that permits ignoring case sensitivity</param>
        /// <param name="type">Type type or <c>null</c></param>
        /// <returns><c>true</c> if the type could be found, otherwise <c>false</c></returns>
        internal static bool TryGetType(string assemblyName, string typeName, bool ignoreCase, out Type type)
        {
            // Load errors become false unless the custom handler itself throws.
            type = GetType(assemblyName, typeName, ignoreCase);

            return type != null;
        }

        /// <summary>
        /// Change the assembly name in the given type name.
        /// </summary>
        /// <param name="typeName">The type name</param>
        /// <param name="assemblyName">The name of the assembly we are to rebind</param>
        /// <param name="targetAssemblyName">The name of the assembly we are to rebind to</param>
        /// <returns>The corrected type name</returns>
        public static string RebindAssembly(string typeName, AssemblyName assemblyName, AssemblyName targetAssemblyName)
        {
            // A type may be like this
            // System.Collections.Generic.List`1[[DentalCore.Workflow.DataCollections.IWorkflow, DentalBaseDotNet, Version=2.0.4.1, Culture=neutral,
            //PublicKeyToken=null]]
            // So we have to search for assembly references
            for (var index = typeName.IndexOf(assemblyName.Name, StringComparison.InvariantCulture);
                 index != -1;
                 index = typeName.IndexOf(assemblyName.Name, index + 1, StringComparison.InvariantCulture))
            {
                // Resolve this assembly name, but only if it is "embedded"; a hit in a namespace is skipped
                if (!TryFindAssemblyName(typeName, assemblyName, index, out var offset, out var length))
                {
                    // A hit inside a namespace, such as "Old.Types.X", reaches '[' with no comma
                    // before it and is left unchanged.
                    continue;
                }

                // Replace the real assembly name with the new name, and search on after the new name
                var targetAssemblyNameValue = targetAssemblyName.FullName;
                // Everything from the name up to the closing ']', including version, culture and
                // key, is replaced by the target's full name.
                typeName = typeName.Remove(offset, length).Insert(offset, targetAssemblyNameValue);
                // The next search starts just past the inserted name, so a target name that
                // contains the old name is not rewritten again.
                index += targetAssemblyNameValue.Length - 1;
            }

            return typeName;
        }

        /// <summary>
        /// Invoke any registered callback that can resolve a type.
        /// </summary>
        /// <param name="assemblyName">The name of the assembly the type is in</param>
        /// <param name="typeName">A type name</param>
        /// <param name="ignoreCase">Flag that permits ignoring case sensitivity</param>
        /// <param name="ex">An exception that might have triggered the request for the type rebinding</param>
        /// <returns>Return <c>null</c> if the callback is <c>null</c>, otherwise the return value from the callback</returns>
        private static Type OnGetTypeFailed(string assemblyName, string typeName, bool ignoreCase, Exception ex = null)
        {
            // The callback could be null
            return _customHandler?.Invoke(assemblyName, typeName, ignoreCase, ex);
        }

        /// <summary>
        /// Check if a range within a string is surrounded by opening and closing brackets.
        /// </summary>
        /// <param name="value">The value</param>
        /// <param name="head">The index from the right</param>
        /// <param name="tail">The index from the left</param>
        /// <returns><c>true</c> of the range specified identifies a type declaration, otherwise <c>false</c></returns>
        private static bool IsEmbeddedTypeDeclaration(string value, int head, int tail)
        {
            // Assembly names embedded in a type name look like this
            // System.Collections.Generic.List`1[[DentalCore.Workflow.DataCollections.IWorkflow, DentalBaseDotNet, Version=2.0.4.1, Culture=neutral, PublicKeyToken=null]]
            // They are preceded by a single ',' after the opening '[' and end with ']' after the assembly name,
            // so we can use this check.

            bool IsValidIndex(int index, string s)
            {
                return index >= 0 && index < s.Length;
            }

            var numSeparators = 0;
            // Walks left until the first '['; a start index of -1 skips the loop and fails the
            // check below.
            for (; head >= 0 && head < value.Length; head--)
            {
                var ch = value[head];
                if (ch == ',')
                {
                    numSeparators++;
                }

                if (ch == '[')
                {
                    break;
                }
            }

            // Exactly one comma, the one between type and assembly: a namespace hit has none, and
            // a hit inside a later field has two or more.
            return IsValidIndex(head, value)
                   && IsValidIndex(tail, value)
                   && value[head] == '['
                   && value[tail] == ']'
                   && numSeparators == 1;
        }

        /// <summary>
        /// Find the assembly name within a type name.
        /// </summary>
        /// <param name="value">The type name</param>
        /// <param name="assemblyName">The name of the assembly we are to rebind</param>
        /// <param name="startIndex">The index to search from</param>
        /// <param name="offset">The offset to the assembly name</param>
        /// <param name="length">The length of the assembly name</param>
        /// <returns><c>true</c> if the assembly name was found, otherwise <c>false</c></returns>
        private static bool TryFindAssemblyName(string value, AssemblyName assemblyName, int startIndex, out int offset, out int length)
        {
            // Example of embedded type (see comments above, this is one type name but when it is rebound we must only
            // change the seemingly incorrect assembly name inside the type name - it begins and ends both in '[', ']'
            // System.Collections.Generic.List`1[[DentalCore.Workflow.DataCollections.IWorkflow, DentalHelperLib, Version=1.5.2.0, Culture=neutral, PublicKeyToken=null]]

            var index = value.IndexOf(assemblyName.Name, startIndex, StringComparison.InvariantCulture);
            // Math.Max keeps IndexOf from throwing when the name is absent (-1); the start index
            // then fails the check below.
            var endIndex = value.IndexOf(']', Math.Max(index, 0));

            offset = index;
            // For "L`1[[N.T, Old, V=1]]": the name is at offset 10, ']' is at 18, so the length is
            // 8 ("Old, V=1"); the walk back meets one comma before '[' at 4.
            length = (endIndex - index);

            return IsEmbeddedTypeDeclaration(value, index, endIndex);
        }
    }
}
