// Stand-in for the old Mono linker library (Mono.Linker): written from its callers in src/, with only the members they use.

namespace Mono.Linker
{
    public abstract class UnintializedContextFactory
    {
        public virtual AnnotationStore CreateAnnotationStore(LinkContext context)
        {
            return new AnnotationStore(context);
        }

        public virtual Tracer CreateTracer(LinkContext context)
        {
            return new Tracer(context);
        }
    }
}
