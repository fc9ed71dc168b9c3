/*
 * Returns an assembly already cached under the same simple name, whatever its version; otherwise
 * it resolves through the base class and returns what CacheAssembly gives back.
 */
using Mono.Cecil;

namespace AlreTro
{
    public class UnityAssemblyResolver : LocalDirectoryAssemblyResolver
    {
        public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            if (AssemblyCache.TryGetValue(name.Name, out var assembly))
                return assembly;

            return CacheAssembly(base.Resolve(name, parameters));
        }
    }
}
