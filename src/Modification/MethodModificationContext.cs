/*
 * Holds the state for modifying one method: its definition, the shared link context, a body
 * inspector and the step now running. Steps reach SetCurrentStep and ChangesApplied only through
 * the explicitly implemented callback interface.
 */
using System.Diagnostics;
using Mono.Cecil;
using AlreTro.Steps.Modification;

namespace AlreTro.Modification
{
	[DebuggerDisplay("{Method}")]
	public class MethodModificationContext : MethodModificationContext.IPrivateContextCallbacks
	{
		public readonly MethodDefinition Method;

		public readonly UnityLinkContext Context;

		readonly BodyInspector _inspector;

		public MethodModificationContext(UnityLinkContext context, MethodDefinition method)
		{
			Context = context;
			Method = method;
			// Context and Method are assigned before the inspector receives this, so both are
			// already set.
			_inspector = new BodyInspector(this);
		}

		public IBodyInspector Inspector => _inspector;

		public BodyEditor Edit()
		{
			// The editor receives whichever step SetCurrentStep recorded last, or null if none was
			// set.
			return new BodyEditor(this, _currentStep, this);
		}

		BaseMethodModificationStep _currentStep;

		#region Private Context
		public interface IPrivateContextCallbacks
		{
			void SetCurrentStep(BaseMethodModificationStep step);

			void ChangesApplied();
		}

		void IPrivateContextCallbacks.SetCurrentStep(BaseMethodModificationStep step)
		{
			_currentStep = step;
		}

		void IPrivateContextCallbacks.ChangesApplied()
		{
			// Called after an edit lands so the inspector's view of the body is reset.
			_inspector.ResetOnBodyChanged();
		}
		#endregion
	}
}
