/*
 * Defers marking requests: each overridden Mark method queues the item together with the matching
 * base implementation instead of marking it at once. DoAdditionalProcessing later runs the queued
 * actions in first-in, first-out order, but only while the derived class's ShouldProcessQueue is
 * true; otherwise the queue is kept for a later call. Actions queued during draining run in the
 * same call, because the loop rechecks the count after each one.
 */
using System;
using Mono.Cecil;
using System.Collections.Generic;
using System.Diagnostics;

namespace AlreTro.Steps.Marking
{
    public abstract class BaseLazyMarkStepExtension : BaseMarkStepExtension
    {
        private readonly Queue<ILazyMarkAction> _lazyMarkActions = new Queue<ILazyMarkAction>();

        protected BaseLazyMarkStepExtension(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalProcessing()
        {
            if (_lazyMarkActions.Count == 0)
                return;

            if (!ShouldProcessQueue)
                return;

            while (_lazyMarkActions.Count > 0)
            {
                var nextAction = _lazyMarkActions.Dequeue();
                nextAction.Invoke();
            }
        }

        protected abstract bool ShouldProcessQueue { get; }

        /// <summary>
        /// A delegate made from base.Method calls the base implementation non-virtually, so running
        /// it later marks the item instead of queuing it again through these overrides.
        /// </summary>
        protected override void MarkCustomAttribute(CustomAttribute attribute) => Enqueue(attribute, base.MarkCustomAttribute);
        protected override void MarkMethod(MethodReference method) => Enqueue(method, base.MarkMethod);
        protected override void MarkMethods(TypeDefinition type) => Enqueue(type, base.MarkMethods);
        protected override void MarkType(TypeReference type) => Enqueue(type, base.MarkType);
        protected override void MarkDefaultConstructor(TypeDefinition type) => Enqueue(type, base.MarkDefaultConstructor);
        protected override void MarkField(FieldReference reference) => Enqueue(reference, base.MarkField);
        protected override void MarkMethodIfNotNull(MethodReference method) => Enqueue(method, base.MarkMethodIfNotNull);
        protected override void MarkProperty(PropertyDefinition prop) => Enqueue(prop, base.MarkProperty);

        private void Enqueue<TObject>(TObject objectToMark, Action<TObject> markAction)
            where TObject : IMetadataTokenProvider
        {
            Enqueue<TObject, TObject>(objectToMark, markAction);
        }

        /// <summary>
        /// This separate overload has no IMetadataTokenProvider constraint and carries custom
        /// attributes; overload resolution picks it for MarkCustomAttribute.
        /// </summary>
        private void Enqueue(CustomAttribute objectToMark, Action<CustomAttribute> markAction)
        {
            _lazyMarkActions.Enqueue(new LazyMarkAction<CustomAttribute, CustomAttribute>(objectToMark, markAction));
        }

        /// <summary>
        /// TObject only has to convert to TParameter, so the stored object may be more specific
        /// than the action's parameter type. The calls in this class pass the same type for both.
        /// </summary>
        private void Enqueue<TObject, TParameter>(TObject objectToMark, Action<TParameter> markAction)
            where TObject : TParameter
            where TParameter : IMetadataTokenProvider
        {
            _lazyMarkActions.Enqueue(new LazyMarkAction<TObject, TParameter>(objectToMark, markAction));
        }

        [DebuggerDisplay("{_objectToMark}")]
        private class LazyMarkAction<TObject, TParameter> : ILazyMarkAction
            where TObject : TParameter
        {
            private readonly TObject _objectToMark;
            public readonly Action<TParameter> _markAction;

            public LazyMarkAction(TObject objectToMark, Action<TParameter> markAction)
            {
                _objectToMark = objectToMark;
                _markAction = markAction;
            }

            public void Invoke()
            {
                _markAction.Invoke(_objectToMark);
            }
        }

        private interface ILazyMarkAction
        {
            void Invoke();
        }
    }
}
