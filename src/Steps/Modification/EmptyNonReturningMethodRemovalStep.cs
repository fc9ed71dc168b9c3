using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
	public class EmptyNonReturningMethodRemovalStep : BaseMethodModificationStep
	{
		public override Feature AssociatedFeature => Feature.EmptyNonReturningMethodRemoval;

		protected override PassResult Process(MethodDefinition method)
		{
			// Only void callees other than the method itself: dropping such a call leaves no value
			// missing on the stack, and a self-call is never considered.
			var calls = Inspector.CallEvaluator.AllKnowableCalls()
				.Where(c => c.Known != method && c.Known.ReturnType.MetadataType == MetadataType.Void)
				.ToArray();
			// NoneAvailable marks the method completed, so it is not processed again.
			if (calls.Length == 0)
				return PassResult.NoneAvailable;

			// a callee whose body could still shrink to nothing is processed first
			if (EnqueueUnprocessedCalls(method, calls))
				return PassResult.WaitingOnDependencies;

			var removed = new HashSet<Instruction>();
			using (var edits = Edit())
			{
				foreach (var call in calls)
				{
					// A constructor chaining to its base keeps its call; NoInlining marks calls that matter even to
					// an empty body, such as GC.KeepAlive
					if (!call.Known.EmptyBody() || call.Known.IsConstructor || call.Known.NoInlining)
						continue;

					if (!AllowedToRemoveCall(call))
						continue;

					// The argument and receiver loads are dropped with the call, so each must map
					// to an instruction and have no side effects.
					var evaluationResult = Inspector.StackEvaluator.EvaluateForCall(call);
					if (evaluationResult.Failed)
						continue;

					if (evaluationResult.AnyParameterCouldHaveSideEffects || evaluationResult.ThisCouldHaveSideEffects)
						continue;

					if (evaluationResult.AnyParameterDoesNotHaveInstruction || evaluationResult.ThisHasNoInstruction)
						continue;

					// the loads, any prefix and the call itself; only the first of them may be a branch target
					var instructions = evaluationResult.AllInstructions.ToArray();
					if (instructions[0].CollectForwardUntil(evaluationResult.CallInstructionItself).Skip(1).Any(Inspector.Scan.IsTargeted))
						continue;

					// two calls can share a dup'ed load: the second waits for the next pass
					if (instructions.Any(removed.Contains))
						continue;

					// Recorded before removal so a later call sharing one of these instructions is
					// skipped.
					removed.UnionWith(instructions);
					edits.RemoveInstructionCollection(instructions);
				}
				return edits.Apply();
			}
		}
	}
}
