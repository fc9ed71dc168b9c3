/*
 * Base for steps that modify one method at a time. The public Process stores the link context, the
 * pass and the per-method context in fields, registers itself as the current step through the
 * callbacks, then runs the subclass's Process on the method. The finally block clears all of this
 * even when the subclass throws, so Context, Pass, Inspector, MethodContext, Annotations and Edit
 * are usable only while that call is running. The helpers let a step requeue its method behind its
 * callees and check whether a call may be dropped.
 */
using System.Collections.Generic;
using Mono.Cecil;
using AlreTro.Modification;

namespace AlreTro.Steps.Modification
{
    public abstract class BaseMethodModificationStep
    {
        private UnityLinkContext _context;
        private IModificationPass _pass;
        private MethodModificationContext _methodContext;

        public abstract Feature AssociatedFeature { get; }

        protected abstract PassResult Process(MethodDefinition method);

        protected BaseMethodModificationStep()
        {
        }

        public PassResult Process(UnityLinkContext context, IModificationPass pass, MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
        {
            _context = context;
            _pass = pass;
            _methodContext = methodContext;

            callbacks.SetCurrentStep(this);
            try
            {
                return Process(methodContext.Method);
            }
            finally
            {
                // With the fields cleared, any later use of an accessor outside Process fails on
                // null instead of reading the previous method's context.
                _context = null;
                _pass = null;
                _methodContext = null;

                callbacks.SetCurrentStep(null);
            }
        }

        protected UnityAnnotationStore Annotations => _context.Annotations;

        protected UnityLinkContext Context => _context;
        protected IModificationPass Pass => _pass;
        protected IBodyInspector Inspector => _methodContext.Inspector;
        protected MethodModificationContext MethodContext => _methodContext;

        protected BodyEditor Edit()
        {
            return _methodContext.Edit();
        }

        /// <summary>
        /// Collects the known call targets that have a body, are not the method itself, are
        /// linkable, and could still be processed further. The set drops a callee that is called
        /// more than once. Returns false with nothing queued when none remain; otherwise it asks
        /// the pass to process the method again after those callees.
        /// </summary>
        protected bool EnqueueUnprocessedCalls(MethodDefinition method, KnowableCallInstruction[] knowableCalls)
        {
            var toTryProcessing = new HashSet<MethodDefinition>();

            foreach (var knowableCall in knowableCalls)
            {
                if (!knowableCall.Known.HasBody)
                    continue;

                if (knowableCall.Known == method)
                    continue;

                if (!Pass.IsLinkableMethod(knowableCall.Known))
                    continue;

                if (!Pass.CouldBeProcessedFurther(knowableCall.Known))
                    continue;

                toTryProcessing.Add(knowableCall.Known);
            }

            if (toTryProcessing.Count == 0)
                return false;

            Pass.ReenqueueAfter(method, toTryProcessing);
            return true;
        }

        /// <summary>
        /// A call is removable only if the analyzer rules out that it could be the first to trigger
        /// a static constructor.
        /// </summary>
        protected bool AllowedToRemoveCall(KnowableCallInstruction knowableCall)
        {
            if (Inspector.StaticConstructorAnalyzer.CouldBeFirstToTriggerACctor(knowableCall))
                return false;
            return true;
        }
    }
}
