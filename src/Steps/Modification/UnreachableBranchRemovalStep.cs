using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
	/// <summary>
	/// Folds one forward conditional branch whose path is known, then removes the code that became
	/// unreachable.
	/// </summary>
	public class UnreachableBranchRemovalStep : BaseMethodModificationStep
	{
		public override Feature AssociatedFeature => Feature.UnreachableBranchRemoval;

		protected override PassResult Process(MethodDefinition method)
		{
			// One branch at a time: folding a branch removes instructions that another determined branch may target.
			var determined = Inspector.BranchEvaluator.EvaluateForwardConditionalBranches().FirstOrDefault(CanFold);
			if (determined == null)
				return PassResult.NoneAvailable;

			var branch = determined.BranchInstruction.Instruction;
			var firstLoad = determined.StackEvaluation.Value1[0].ForRemove;
			using (var edits = Edit())
			{
				// The fall-through path is taken, so the loads and the branch go entirely.
				if (determined.DeterminedPath == determined.BranchInstruction.NextPath)
				{
					edits.RemoveRange(firstLoad, branch);
				}
				else
				{
					// the short form still reaches: the new branch ends no later than the old one did
					var opCode = branch.OpCode.OperandType == OperandType.ShortInlineBrTarget ? OpCodes.Br_S : OpCodes.Br;
					// The loads and the branch collapse into an unconditional branch to the
					// determined target.
					edits.ReduceRange(firstLoad, branch, opCode, determined.DeterminedPath.Next);
				}
				edits.Apply();
			}

			RemoveUnreachableInstructions();
			return PassResult.Modified;
		}

		// The loads feeding the branch sit right before it; only the first of them may be a branch target.
		private bool CanFold(BranchEvalutationResult result)
		{
			if (!result.IsPathKnown)
				return false;

			var firstLoad = result.StackEvaluation.Value1[0].ForRemove;
			return !firstLoad.CollectForwardUntil(result.BranchInstruction.Instruction).Skip(1).Any(Inspector.Scan.IsTargeted);
		}

		private void RemoveUnreachableInstructions()
		{
			// A dead range stays while a branch from outside it still targets it (that branch may be dead code that goes
			// in a later round), or when removing it would cut an exception handler apart.
			while (true)
			{
				var reached = Reached();
				// Unreached instructions are grouped into contiguous ranges.
				var removable = Inspector.Body.Instructions.Where(ins => !reached.Contains(ins)).ToArray().ToRanges()
					.Where(range => !range.Sequence.Any(ins => Inspector.Scan.TargetedBy(ins).Any(source => !range.Contains(source))))
					.Where(range => !Inspector.Body.ExceptionHandlers.Any(handler => CutsApart(range, handler)))
					.ToArray();
				if (removable.Length == 0)
					return;

				using (var edits = Edit())
				{
					edits.RemoveRangeCollection(removable);
					edits.Apply();
				}
			}
		}

		// A range may hold a whole handler (try block included), or none of the first and last instructions of its blocks
		private static bool CutsApart(InstructionRange range, ExceptionHandler handler)
		{
			// A null HandlerEnd means the handler runs to the end of the body.
			var handlerLast = handler.HandlerEnd?.Previous ?? handler.HandlerStart.EndOfBody();
			if (range.Contains(handler.TryStart) && range.Contains(handlerLast))
				return false;

			var edges = new[] { handler.TryStart, handler.TryEnd.Previous, handler.FilterStart, handler.HandlerStart, handlerLast };
			return edges.Any(ins => ins != null && range.Contains(ins));
		}

		// What Follow() reaches from the start of the body, plus the handlers of each try block it enters
		private HashSet<Instruction> Reached()
		{
			var reached = Inspector.Follow();
			var grew = true;
			while (grew)
			{
				grew = false;
				foreach (var handler in Inspector.Body.ExceptionHandlers)
				{
					var start = handler.FilterStart ?? handler.HandlerStart;
					// A handler counts only once its try start is reached. The loop repeats
					// because handler code can enter further try blocks.
					if (!reached.Contains(handler.TryStart) || reached.Contains(start))
						continue;

					reached.UnionWith(start.Follow(Inspector));
					grew = true;
				}
			}
			return reached;
		}
	}
}
