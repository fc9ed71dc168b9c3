// Stand-in for the old Mono linker library (Mono.Linker.Steps): written from its callers in src/, with only the members they use.
using System;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public class RegenerateGuidStep : BaseStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            if (Annotations.GetAction(assembly) != AssemblyAction.Link)
                return;

            foreach (var module in assembly.Modules)
                module.Mvid = Guid.NewGuid();
        }
    }
}
