using System;
using System.Linq;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Portability;
using AlreTro.Modification;
using AlreTro.Modification.Branching;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Extensions;
using Unity.Options;

namespace AlreTro.Steps.Modification
{
	/// <summary>
	/// Removes empty try/catch scopes and empty finally blocks. Each case returns after its first
	/// edit; a Modified result queues the method again, so the next try block is handled in a later
	/// pass.
	/// </summary>
	public class EmptyScopeRemovalStep : BaseMethodModificationStep
	{
		public override Feature AssociatedFeature => Feature.EmptyScopeRemoval;

		protected override PassResult Process(MethodDefinition method)
		{
			var tryBlocks = Inspector.Scan.TryBlocks;
			foreach (var tryBlock in tryBlocks)
			{
				// Used to tell shared leaves and nested or enclosing blocks apart.
				var otherTryBlocks = tryBlocks.Where(b => b != tryBlock).ToArray();
				// public void foo()
				// {
				//    try
				//    {
				//
				//    }
				//    catch (Bar)
				//    {
				//       //not targeted by the try block!?
				//    }
				// }
				if (tryBlock.HasEmptyTry && tryBlock.HasCatches)
				{
					return RemoveEmptyTryWithCatches(tryBlock, otherTryBlocks);
				}

				// public void foo()
				// {
				//    try
				//    {
				//
				//    }
				//    finally
				//    {
				//       //empty
				//    }
				// }
				if (tryBlock.HasEmptyFinally)
				{
					// replace all inner branches leaving to the the outer end of the try with a branch to just after the finally block.
					return RemoveEmptyFinally(tryBlock, otherTryBlocks);
				}

				else if (tryBlock.RethrownOnlyCatches.Any())
				{
					// public void foo()
					// {
					//    try
					//    {
					//       bar();
					//    }
					//    catch (Bar b)
					//    {
					//       throw;
					//    }
					// }
					if (RemoveUnnecessaryCatchAndRethrows(tryBlock, otherTryBlocks))
						return PassResult.Modified;
				}
			}

			return PassResult.NoneAvailable;
		}

		private PassResult RemoveEmptyTryWithCatches(TryBlock tryBlock, TryBlock[] otherTryBlocks)
		{
			using (var edits = Edit())
			{
				var lastCatchHandler = tryBlock.Catches.Last();
				// this is an ugly case, since we want eliminate the try block AND the catch AND keep the shared leave statement.
				if (CatchHasSharedLeave(lastCatchHandler, otherTryBlocks))
				{
					// try
					//{
					//    
					//}
					//catch (Exception)
					//{
					//    //has been optimized away
					//}
					//bar();

					// only know how to handle the case where the shared leave directly follows the removed empty try block
					if (tryBlock.EntireRange.Start.Operand == tryBlock.EntireRange.End.Operand)
					{
						edits.RemoveRange(tryBlock.EntireRange.Start.Next, tryBlock.EntireRange.End);
					}
					else
						throw new AbortedEditException("Don't know how to safely remove try/catch and leave the shared leave behind");
				}
				else
				{
					edits.RemoveRange(tryBlock.EntireRange);
				}

				return edits.Apply();
			}
		}

		private PassResult RemoveEmptyFinally(TryBlock tryBlock, TryBlock[] otherTryBlocks)
		{
			using (var edits = Edit())
			{
				var @finally = tryBlock.Finally;
				// Both no-op checks read the ranges of the unedited body, so they run before the
				// finally range is removed.
				CheckAndAddTrailingNoOpRemovalIfNecessary(edits, tryBlock);
				CheckAndAddLeadingNoOpRemovalIfNecessary(edits, tryBlock, otherTryBlocks);

				edits.RemoveRange(@finally.Range);
				foreach (var otherLeave in tryBlock.TryRange.Sequence.Where(ins => ins.IsLeave()))
				{
					//it is fine if there's a leave that leaves the try block, to the place that we are leaving to.
					if (otherLeave == tryBlock.TryRange.End)
						continue;
					// A leave inside a nested try block leaves only that block, so it stays a
					// leave.
					if (tryBlock.InnerBlocks(otherTryBlocks).Any(b => b.Contains(otherLeave)))
						continue;
					// A leave from an enclosing block to a target outside it must still exit that
					// block.
					if (tryBlock.OuterBlocks(otherTryBlocks).Any(b => b.Contains(otherLeave) && !b.Contains((Instruction)otherLeave.Operand)))
						continue;
					//we need to change all the ending 'leave's out of the tree to 'br's
					var replacementOpCode = otherLeave.OpCode.Code == Code.Leave_S ? OpCodes.Br_S : OpCodes.Br;
					edits.Replace(otherLeave, new ReplacementInstruction(replacementOpCode, otherLeave.Operand));
				}

				if (tryBlock.TryEndsWithLeave)
				{
					// The try's closing leave stays when another block also ends at it.
					if (!TryRangeHasSharedLeave(tryBlock, otherTryBlocks))
						edits.Remove(tryBlock.TryRange.End);
				}

				return edits.Apply();
			}
		}

		private bool RemoveUnnecessaryCatchAndRethrows(TryBlock tryBlock, TryBlock[] otherTryBlocks)
		{
			return false;
		}

		/// <summary>
		/// True when another try range ends on the last instruction of this handler.
		/// </summary>
		private static bool CatchHasSharedLeave(BetterExceptionHandler handler, TryBlock[] otherBlocks)
		{
			return otherBlocks.Any(b => b.TryRange.End == handler.Range.End);
		}

		/// <summary>
		/// True when the try's final leave also ends a catch of another block, or when a nested or
		/// enclosing block without a closing leave has the leave target outside it.
		/// </summary>
		private static bool TryRangeHasSharedLeave(TryBlock tryBlock, TryBlock[] otherBlocks)
		{
			if (otherBlocks.Length == 0)
				return false;

			var candidate = tryBlock.TryRange.End;
			if (!candidate.IsLeave())
				return false;

			var otherCatchHandlerSharingEnd = otherBlocks.SelectMany(b => b.Catches).Where(h => h.Range.End == candidate);
			if (otherCatchHandlerSharingEnd.Any())
				return true;

			var otherLeaveTargets = otherBlocks.Where(b => !b.TryEndsWithLeave);
			var target = (Instruction)candidate.Operand;
			var otherLeaveHandlerSharingEnd = otherLeaveTargets.Where(b => target.IsOutsideOf(b) & b.InnerOrOuter(tryBlock));
			if (otherLeaveHandlerSharingEnd.Any())
				return true;

			return false;
		}

		/// <summary>
		/// The leave target is removed only when it is a no-op and every branch to it lies inside
		/// this try block.
		/// </summary>
		private void CheckAndAddTrailingNoOpRemovalIfNecessary(BodyEditor pendingEdits, TryBlock tryBlock)
		{
			if (tryBlock.TryRange.End.IsLeave() && tryBlock.TryRange.End.IsForwardUnconditionalBranch())
			{
				var leaveTarget = (Instruction)tryBlock.TryRange.End.Operand;
				if (leaveTarget.IsNoOp())
				{
					var branchesToLeaveTarget = Inspector.Scan.TargetedBy(leaveTarget);
					var leavesOrNonContainedLeaves = branchesToLeaveTarget.Where(source => !tryBlock.EntireRange.Contains(source));
					if (leavesOrNonContainedLeaves.Any())
						return;
					pendingEdits.Remove(leaveTarget);
				}
			}
		}

		/// <summary>
		/// The no-op before the try start stays when another try range covers the start but not the
		/// no-op, since that range would lose its boundary.
		/// </summary>
		private static void CheckAndAddLeadingNoOpRemovalIfNecessary(BodyEditor pendingEdits, TryBlock tryBlock, TryBlock[] otherTryBlocks)
		{
			var possibleNoopSharedByLeaveThatIsNoLongerNeeded = tryBlock.TryRange.Start.Previous;
			if (possibleNoopSharedByLeaveThatIsNoLongerNeeded != null && possibleNoopSharedByLeaveThatIsNoLongerNeeded.IsNoOp())
			{
				var targetedByOtherLeave = otherTryBlocks.Where(b => b.TryRange.Contains(tryBlock.TryRange.Start) && !b.TryRange.Contains(possibleNoopSharedByLeaveThatIsNoLongerNeeded));
				if (targetedByOtherLeave.Any())
					return;

				pendingEdits.Remove(possibleNoopSharedByLeaveThatIsNoLongerNeeded);
			}

		}
	}
}
