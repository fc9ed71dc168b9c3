// Stand-in for the old Mono linker library (Mono.Linker.Steps): written from its callers in src/, with only the members they use.
using System.Collections.Generic;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    // Loads the references of every assembly of the context, then those of the newly loaded ones, until none is new.
    public class LoadReferencesStep : BaseStep
    {
        protected override void Process()
        {
            var done = new HashSet<AssemblyDefinition>();
            var pending = new Queue<AssemblyDefinition>(Context.GetAssemblies());
            while (pending.Count > 0)
            {
                var assembly = pending.Dequeue();
                if (done.Add(assembly))
                {
                    foreach (var reference in Context.ResolveReferences(assembly))
                    {
                        if (reference != null && !done.Contains(reference))
                            pending.Enqueue(reference);
                    }
                }

                if (pending.Count == 0)
                {
                    foreach (var loaded in Context.GetAssemblies())
                    {
                        if (!done.Contains(loaded))
                            pending.Enqueue(loaded);
                    }
                }
            }
        }
    }
}
