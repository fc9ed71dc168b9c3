/*
 * Runs a fixed list of method modification steps over one method, repeating rounds until a round
 * changes nothing. It records the outcome with the context's modification tracker.
 */
using System.Collections.Generic;
using AlreTro.Steps.Modification;

namespace AlreTro.Modification
{
	public class ModificationPipeline
	{
		List<BaseMethodModificationStep> _steps = new List<BaseMethodModificationStep>();

		public ModificationPipeline()
		{
		}

		public void AppendStep(BaseMethodModificationStep step)
		{
			_steps.Add(step);
		}

		public PassResult Apply(UnityLinkContext context, IModificationPass pass,
			MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
		{
			var result = RealApply(context, pass, methodContext, callbacks);

			context.ModificationTracker.RecordMethodProcessed(methodContext.Method, result);

			return result;
		}

		public PassResult RealApply(UnityLinkContext context, IModificationPass pass,
			MethodModificationContext methodContext, MethodModificationContext.IPrivateContextCallbacks callbacks)
		{
			var finalResult = PassResult.NoneAvailable;
			var result = PassResult.Modified;

			// Rounds repeat while the last one modified the body. Example: round one modifies and
			// round two does not, giving Modified after two rounds. Waiting on dependencies stops
			// at once.
			while (result == PassResult.Modified)
			{
				result = Process(context, pass, methodContext, callbacks);
				if (result == PassResult.Modified)
					finalResult = PassResult.Modified;
				else if (result == PassResult.WaitingOnDependencies)
					return PassResult.WaitingOnDependencies;
			}

			return finalResult;
		}

		PassResult Process(UnityLinkContext context, IModificationPass pass, MethodModificationContext methodContext,
			MethodModificationContext.IPrivateContextCallbacks callbacks)
		{
			var finalResult = PassResult.NoneAvailable;
			foreach (var baseStep in _steps)
			{
				// Steps run in the order they were appended and are skipped when their feature is
				// disabled for this method.
				if (!context.Features.IsEnabledFor(baseStep.AssociatedFeature, methodContext.Method))
					continue;

				var result = baseStep.Process(context, pass, methodContext, callbacks);
				// A modifying step does not end the round, so later steps still see its changes;
				// waiting on dependencies returns at once and later steps do not run.
				if (result == PassResult.Modified)
					finalResult = PassResult.Modified;
				else if (result == PassResult.WaitingOnDependencies)
					return PassResult.WaitingOnDependencies;
			}

			return finalResult;
		}
	}
}
