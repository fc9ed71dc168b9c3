/*
 * Gives the linker Unity's annotation store and tracer; the store needs a UnityLinkContext, so any
 * other context type fails the cast.
 */
using Mono.Linker;

namespace AlreTro
{
    internal class UnityUnintializedContextFactory : UnintializedContextFactory
    {
        #region implemented abstract members of UnintializedContextFactory

        public override AnnotationStore CreateAnnotationStore(LinkContext context)
        {
            return new UnityAnnotationStore((UnityLinkContext)context);
        }

        public override Tracer CreateTracer(LinkContext context)
        {
            return new UnityTracer(context);
        }

        #endregion
    }
}
