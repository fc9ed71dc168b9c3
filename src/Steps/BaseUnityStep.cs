/*
 * Base class for steps that need the Unity-specific context. It exposes that context, its
 * annotation store and its tracer as typed properties.
 */
using Mono.Cecil;
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    public abstract class BaseUnityStep : BaseStep
    {
        protected BaseUnityStep()
        {
        }

        public new UnityLinkContext Context
        {
            // The cast throws InvalidCastException if the step runs with a context of another
            // type.
            get { return (UnityLinkContext) base.Context; }
        }


        public UnityAnnotationStore Annotations
        {
            get { return Context.Annotations; }
        }

        public UnityTracer Tracer => Context.Tracer;
    }
}
