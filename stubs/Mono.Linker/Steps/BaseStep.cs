// Stand-in for the old Mono linker library (Mono.Linker.Steps): written from its callers in src/, with only the members they use.
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    public abstract class BaseStep : IStep
    {
        public LinkContext Context { get; private set; }

        public AnnotationStore Annotations => Context.Annotations;

        public void Process(LinkContext context)
        {
            Context = context;
            if (!ConditionToProcess())
                return;

            Process();
            foreach (var assembly in context.GetAssemblies())
                ProcessAssembly(assembly);
            EndProcess();
        }

        protected virtual bool ConditionToProcess()
        {
            return true;
        }

        protected virtual void Process()
        {
        }

        protected virtual void ProcessAssembly(AssemblyDefinition assembly)
        {
        }

        protected virtual void EndProcess()
        {
        }
    }
}
