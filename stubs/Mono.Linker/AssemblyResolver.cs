// Stand-in for the old Mono linker library (Mono.Linker): written from its callers in src/, with only the members they use.
using System;
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker
{
    // Cecil's BaseAssemblyResolver (search directories "." and "bin" unless removed) with a cache by simple name.
    public class AssemblyResolver : BaseAssemblyResolver
    {
        readonly Dictionary<string, AssemblyDefinition> _cache = new Dictionary<string, AssemblyDefinition>(StringComparer.OrdinalIgnoreCase);

        public IDictionary<string, AssemblyDefinition> AssemblyCache => _cache;

        public override AssemblyDefinition Resolve(AssemblyNameReference name, ReaderParameters parameters)
        {
            if (_cache.TryGetValue(name.Name, out var assembly))
                return assembly;

            return CacheAssembly(base.Resolve(name, parameters));
        }

        public virtual AssemblyDefinition CacheAssembly(AssemblyDefinition assembly)
        {
            _cache[assembly.Name.Name] = assembly;
            return assembly;
        }
    }
}
