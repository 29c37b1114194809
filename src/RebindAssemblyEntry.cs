using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RalneTo
{
    /// <summary>
    /// An entry in a lookup of assemblies and a callback to rebind the assembly.
    /// </summary>
    internal sealed class RebindAssemblyEntry
    {
        /// <summary>
        /// The name of the assembly that this entry is for.
        /// </summary>
        private readonly AssemblyName _assemblyName;

        /// <summary>
        /// The binding strategy to use when binding the assembly.
        /// </summary>
        private readonly RebindAssembly _rebindKind;

        /// <summary>
        /// The rebinding strategy to use when looking up an assembly.
        /// </summary>
        private readonly RebindAssemblyContext _context;

        /// <summary>
        /// Create a new <see cref="RebindAssemblyEntry"/> instance.
        /// </summary>
        /// <param name="assemblyName">An assembly name to match</param>
        /// <param name="kind">A strategy to use when rebinding the assembly</param>
        /// <param name="context">An optional set of assembly binding properties</param>
        public RebindAssemblyEntry(AssemblyName assemblyName, RebindAssembly kind, RebindAssemblyContext context)
        {
            _assemblyName = assemblyName;
            // Entries without a context share the static Default, which has no flags and no target
            // name, so within-name and moved-type rebinding are both off.
            _context = context ?? RebindAssemblyContext.Default;
            _rebindKind = kind;
        }

        /// <summary>
        /// Check if the given assembly name or type name are a match for the name of the the assembly for this entry.
        /// </summary>
        /// <param name="assemblyName">An assembly name to check</param>
        /// <param name="typeName">The full type name of the type we are matching</param>
        /// <returns><c>true</c> if the assembly name matches, otherwise <c>false</c></returns>
        public bool IsMatch(AssemblyName assemblyName, string typeName)
        {
            switch (_rebindKind)
            {
                case RebindAssembly.ToLoadedAssemblyByName:
                case RebindAssembly.ToTargetAssemblyByName:
                    // Compares simple names only, case-sensitive and ignoring version, culture and
                    // key; it also matches when within-name rebinding applies to the type name.
                    return assemblyName?.Name == _assemblyName.Name || IsRebindWithinTypeNameRequired(typeName);

                default:
                    // Other kinds never match.
                    return false;
            }
        }

        /// <summary>
        /// Attempt to rebind an unknown assembly based on the <see cref="RebindAssembly"/> strategy assigned to this
        /// instance.
        /// </summary>
        /// <param name="assemblyName">The name of the assembly we are rebinding</param>
        /// <param name="typeName">The full name of the type we are rebinding</param>
        /// <param name="assemblies">The set of all available assemblies</param>
        /// <param name="load">A callback that can load an assembly</param>
        /// <returns>A type instance or <c>null</c></returns>
        public Type Rebind(AssemblyName assemblyName, string typeName, IReadOnlyList<Assembly> assemblies, Func<AssemblyName, Assembly> load)
        {
            Assembly assembly = null;

            switch (_rebindKind)
            {
                // Loads nothing. It picks the first loaded assembly with the stream's simple name,
                // so only version, culture or key differences are bridged.
                case RebindAssembly.ToLoadedAssemblyByName:
                {
                    // Find the loaded assembly with the given name
                    assembly = assemblies
                        .FirstOrDefault(loadedAssembly => loadedAssembly.GetName().Name == assemblyName.Name);

                    break;
                }

                case RebindAssembly.ToTargetAssemblyByName:
                {
                    var targetAssemblyName = _context?.TargetAssemblyName;
                    // Without a target name this kind always yields null.
                    if (targetAssemblyName != null)
                    {
                        // See if we have it in the app domain already
                        assembly = assemblies
                            .FirstOrDefault(loadedAssembly => loadedAssembly.GetName().Name == targetAssemblyName.Name);

                        // Try to load it If we don't
                        if (assembly == null)
                        {
                            // Load the target assembly and ensure it is loadable
                            assembly = TryLoadAssembly(targetAssemblyName, load);
                        }
                    }

                    break;
                }
            }

            // With RebindWhenTypeMoved set, the rebind is refused while the type still loads from
            // this rule's assembly, so only moved types are redirected.
            if (assembly == null || !IsRebindAllowed(_assemblyName, typeName))
            {
                return null;
            }

            // When rebinding like this we fix types that have the old assembly name embedded in the full type name
            var isRebindWithinTypeNameRequired = IsRebindWithinTypeNameRequired(typeName);

            // The binder must still bind the type that has an embedded wrong assembly name
            if (isRebindWithinTypeNameRequired)
            {
                typeName = TypeService.RebindAssembly(typeName, _assemblyName, assembly.GetName());
            }

            try
            {
                // A generic defined in another assembly, such as List`1 in the core library, is
                // not found in the target, hence the fallback below.
                var type = assembly.GetType(typeName);
                if (type == null && isRebindWithinTypeNameRequired)
                {
                    // With no assembly named, the rewritten name is resolved case-insensitively
                    // through Type.GetType, with the custom handler as a last resort.
                    type = TypeService.GetType(null, typeName, true);
                }

                return type;
            }
            catch
            {
                // Load or bind errors give null, so BindToType moves on to the next entry.
                return null;
            }
        }

        /// <summary>
        /// Check if in addition to matching the assembly name, we also require to bind there being an embedded
        /// assembly in the full type name.
        /// </summary>
        /// <param name="typeName">The name of the type being bound</param>
        /// <returns><c>true</c> if we are to bind embedded types as well as just top-level types, otherwise <c>false</c></returns>
        private bool IsRebindWithinTypeNameRequired(string typeName)
        {
            // All three must hold. The last test is a plain substring test, so a namespace that
            // contains the assembly name also counts.
            return _context.IsFlagSet(RebindAssemblyFlags.RebindWithinTypeName)
                   && _context.HasTargetAssemblyName
                   && typeName.Contains(_assemblyName.Name);
        }

        /// <summary>
        /// Check if rebinding is allowed.
        /// </summary>
        /// <param name="assemblyName">The name of the assembly to rebind</param>
        /// <param name="typeName">The type being bound</param>
        /// <returns><c>true</c> if the assembly can be rebound, otherwise <c>false</c></returns>
        private bool IsRebindAllowed(AssemblyName assemblyName, string typeName, bool ignoreCase = false)
        {
            // Without the flag, rebinding is always allowed; with it, each call costs an extra
            // type load from the original assembly.
            return !_context.IsFlagSet(RebindAssemblyFlags.RebindWhenTypeMoved)
                   || !TypeService.TryGetType(assemblyName.FullName, typeName, ignoreCase, out _);
        }

        /// <summary>
        /// Attempt to load an assembly.
        /// </summary>
        /// <param name="assemblyName">The name of the assembly</param>
        /// <param name="load">A callback that attempts to load the assembly</param>
        /// <returns>The assembly instance or <c>null</c></returns>
        private static Assembly TryLoadAssembly(AssemblyName assemblyName, Func<AssemblyName, Assembly> load)
        {
            try
            {
                // Exceptions from the callback, such as an assembly that cannot be found, become
                // null.
                return load.Invoke(assemblyName);
            }
            catch
            {
                return null;
            }
        }
    }
}
