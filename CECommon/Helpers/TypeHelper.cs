/*
 * Finds concrete subclasses by reflection over the assemblies loaded in the current domain.
 * FindDerivedTypes filters each assembly and its types, and GetLoadableTypes keeps working when an
 * assembly loads only partly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CECommon.Helpers
{
    public static class TypeHelper
    {
        /// <summary>
        /// The public, non-abstract classes with a public parameterless constructor that derive from
        /// <paramref name="baseType"/>, found in the loaded assemblies that can see it. Sorted by full name.
        /// </summary>
        public static List<Type> FindDerivedTypes(Type baseType)
        {
            string baseAssemblyName = baseType.Assembly.GetName().Name;
            var result = new List<Type>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic)
                {
                    continue;
                }
                // Skips any assembly that is neither the base type's own assembly nor references
                // it by simple name.
                if (assembly != baseType.Assembly && !assembly.GetReferencedAssemblies().Any(n => n.Name == baseAssemblyName))
                {
                    continue;
                }
                result.AddRange(GetLoadableTypes(assembly).Where(t => t.IsClass && !t.IsAbstract && t.IsVisible
                    && !t.ContainsGenericParameters && baseType.IsAssignableFrom(t) && t != baseType
                    && t.GetConstructor(Type.EmptyTypes) != null));
            }
            // Sorting by full name with ordinal comparison keeps the order the same whatever order
            // the assemblies were loaded in.
            return result.Distinct().OrderBy(t => t.FullName, StringComparer.Ordinal).ToList();
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the exception still lists the ones that loaded;
                // the null slots are dropped.
                return ex.Types.Where(t => t != null);
            }
        }
    }
}
