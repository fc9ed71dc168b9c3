/*
 * Gives marking extensions a common base: the virtual hooks do nothing by default, and the
 * protected helpers pass each request to the callbacks object supplied at construction. Context,
 * Annotations and Tracer are read through those same callbacks, so a subclass overrides only the
 * hooks it needs and then uses the helpers to mark or resolve.
 */
using System.Runtime.CompilerServices;
using Mono.Cecil;

namespace AlreTro.Steps.Marking
{
    public abstract class BaseMarkStepExtension
    {
        /// <summary>
        /// This is the only state. Every helper and context property goes through it, and nothing
        /// is cached here.
        /// </summary>
        readonly IMarkStepCallbacks _callbacks;

        protected BaseMarkStepExtension(IMarkStepCallbacks callbacks) => _callbacks = callbacks;

        /// <summary>
        /// This is re-read from the callbacks on each access. Annotations and Tracer therefore
        /// always follow whatever context the callbacks return at that moment.
        /// </summary>
        protected UnityLinkContext Context => _callbacks.Context;
        protected UnityAnnotationStore Annotations => Context.Annotations;
        protected UnityTracer Tracer => Context.Tracer;

        /// <summary>
        /// Every hook is an empty virtual method, so a subclass that leaves one alone adds no work
        /// at that point.
        /// </summary>
        public virtual void ProcessMethod(MethodDefinition method)
        {
        }

        public virtual void DoAdditionalTypeProcessing(TypeDefinition type)
        {
        }

        public virtual void DoAdditionalMethodProcessing(MethodDefinition method)
        {
        }

        public virtual void DoAdditionalProcessing()
        {
        }

        public virtual void HandleUnresolvedType(TypeReference reference)
        {
        }

        public virtual void HandleUnresolvedMethod(MethodReference reference)
        {
        }

        /// <summary>
        /// These forward straight to the callbacks. They are virtual, so a subclass can intercept
        /// the mark requests that its own code makes.
        /// </summary>
        protected virtual void MarkCustomAttribute(CustomAttribute attribute)
        {
            _callbacks.MarkCustomAttribute(attribute);
        }

        protected virtual void MarkMethod(MethodReference method)
        {
            _callbacks.MarkMethod(method);
        }

        protected virtual void MarkType(TypeReference type)
        {
            _callbacks.MarkType(type);
        }

        protected virtual void MarkMethods(TypeDefinition type)
        {
            _callbacks.MarkMethods(type);
        }

        protected virtual void MarkField(FieldReference reference)
        {
            _callbacks.MarkField(reference);
        }

        protected virtual void MarkDefaultConstructor(TypeDefinition type)
        {
            _callbacks.MarkDefaultConstructor(type);
        }

        protected virtual void MarkProperty(PropertyDefinition prop)
        {
            _callbacks.MarkProperty(prop);
        }

        protected virtual void MarkMethodIfNotNull(MethodReference method)
        {
            _callbacks.MarkMethodIfNotNull(method);
        }

        /// <summary>
        /// Unlike the mark helpers, this is not virtual. Callers in these files check its result
        /// for null before using it.
        /// </summary>
        protected TypeDefinition ResolveTypeDefinition(TypeReference type)
        {
            return _callbacks.ResolveTypeDefinition(type);
        }
    }
}
