using System.Collections.Generic;
using Mono.Cecil;

namespace AlreTro
{
    public class AssemblyDependenciesComponent
    {
        /// <summary>
        /// Yields one Reference per assembly reference of every module, lazily and without merging,
        /// so a name referenced from two modules comes back twice.
        /// </summary>
        public IEnumerable<Reference> GetReferencedAssembliesFor(AssemblyDefinition assembly)
        {
            foreach (var module in assembly.Modules)
            {
                foreach (var reference in module.AssemblyReferences)
                    yield return new Reference(reference);
            }
        }

        // The whole name, so that resolving it keeps its version and Windows Runtime flag (a .winmd is looked for only then)
        public class Reference
        {
            public Reference(AssemblyNameReference name) => Name = name;

            public AssemblyNameReference Name { get; }
        }
    }
}
