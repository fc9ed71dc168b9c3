/*
 * Wraps a Mono.Cecil ILProcessor so that replacing, collapsing or deleting instructions keeps the
 * method body consistent. Branch and switch operands that pointed at a removed instruction are
 * redirected, and exception handler boundaries are moved, or the handlers are dropped. Each edit
 * follows the same order: gather the affected branches (as TargetedInstruction records) and
 * handlers while the old instructions are still in the body, make the structural change through
 * Processor, then retarget. Edits that cannot be repaired automatically throw
 * AbortedEditException, several of them before the body is touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
	public partial class SmartILProcessor
	{
		public SmartILProcessor(MethodBody body)
		{
			Processor = body.GetILProcessor();
		}

		public ILProcessor Processor { get; private set; }

		public void Replace(Instruction target, ReplacementInstruction replacement)
		{
			Replace(target, Create(replacement));
		}

		public void Replace(Instruction target, Instruction replacement)
		{
			// Processor.Replace swaps the instruction in place, but branches and handler
			// boundaries still hold the old object, so they are redirected to the replacement
			// afterwards.
			Processor.Replace(target, replacement);
			UpdateBranchTargets(target, replacement);
			UpdateExceptionHandlers(target, replacement);
		}

		/// <summary>
		/// Each created instruction is inserted after the previous one, so the sequence keeps its
		/// order and sits where target was. Branches and handler boundaries that pointed at target
		/// move to head, the first created instruction. With an empty sequence head stays null, so
		/// any branch to target makes UpdateBranchTargets throw ArgumentNullException.
		/// </summary>
		public void Replace(Instruction target, ReplacementInstruction[] replacementSequence)
		{
			var previous = target;
			Instruction head = null;
			foreach (var ins in replacementSequence)
			{
				var created = Create(ins);
				head = head ?? created;
				Processor.InsertAfter(previous, created);
				previous = created;
			}
			Processor.Remove(target);

			UpdateBranchTargets(target, head);
			UpdateExceptionHandlers(target, head);
		}

		public void ReduceRange(InstructionRange range, OpCode replacementOpCode, object replacementOperand = null)
		{
			ReduceRange(range, Create(replacementOpCode, replacementOperand));
		}

		public void ReduceRange(InstructionRange range, ReplacementInstruction replacement)
		{
			ReduceRange(range, Create(replacement));
		}
		
		/// <summary>
		/// Collapses a multi-instruction range into one instruction. Branches into start or end are
		/// redirected to the replacement. A branch into an interior instruction aborts, since no
		/// equivalent position remains. Both that check and the try check run before anything is
		/// removed.
		/// </summary>
		public void ReduceRange(InstructionRange range, Instruction replacement)
		{
			if (range == null) throw new ArgumentNullException(nameof(range));
			if (range.Empty) throw new ArgumentException("Cannot reduce empty ranges");

			if (range.IsSingle)
			{
				Replace(range.Start, replacement);
			}
			else
			{
				var start = range.Start;
				var end = range.End;
				var instructionsBeingDeleted = range.Sequence;
				var updates = new List<TargetedInstruction>();

				//find all the branches
				var targeted = Processor.Body.TargetedInstructions();
				foreach (var ins in targeted)
				{
					if (ins.Target == start || ins.Target == end)
						updates.Add(ins);
					else if (instructionsBeingDeleted.Contains(ins.Target))
						throw new AbortedEditException(
							"Attempting to remove a block of instructions when a branch exists to an instruction inbetween the start and end");
				}

				//see if removing the instructions would invalidate a protected range
				if (start.RangeContainsTry(end))
					throw new AbortedEditException(
						"Removing a range of instructions that contains a try/catch or try/finally is not support yet");

				// Walks backwards from end.Previous down to start, saving Previous before each
				// Remove. For a range A,B,C,D this removes C, then B, then A separately, and D is
				// replaced in place so the replacement takes its position.
				var iter = end.Previous;
				while (iter != start)
				{
					var removeIter = iter;
					iter = iter.Previous;

					Processor.Remove(removeIter);
				}
				Processor.Remove(start);
				Processor.Replace(end, replacement);

				// Only handler boundaries at start or end are moved; a boundary on an interior
				// instruction is not updated here.
				UpdateBranchTargets(updates.ToArray(), replacement);
				UpdateExceptionHandlers(start, replacement);
				UpdateExceptionHandlers(end, replacement);
			}
		}

		/// <summary>
		/// When other instructions target the removed one, their new target is the caller's
		/// newBranchTarget. Failing that, it is the next instruction for a non-branch, the jump
		/// target for an unconditional branch, or the next instruction for a conditional branch
		/// that jumps to its own successor (for example brtrue to the following line, which has no
		/// effect). Any other case aborts before the body changes.
		/// </summary>
		public void Remove(Instruction instruction, Instruction newBranchTarget)
		{
			if (instruction == null) throw new ArgumentNullException(nameof(instruction));

			var updates = new List<TargetedInstruction>(Processor.Body.TargetedInstructionsTo(instruction));
			if (updates.Count > 0)
			{
				//Figure out what the new targets(if any) should be instead

				if (newBranchTarget == null)
				{
					if (!instruction.IsBranch())
					{
						//if it's not a branch then the only way to know what the targets should be is to use the next instruction
						//even in that case it's not  a great idea since the next instruction is may also be the target of another instruction
						//and trampolining it may harm performance but not break anything
						if (instruction.Next == null)
							throw new AbortedEditException(
								$"Attempting to remove {instruction} which is targeted by other instructions.  Unable to automatically determine the new branch target because the next instruction is null");

						newBranchTarget = instruction.Next;
					}
					else
					{
						//if it's a branch then we can figure out the new target
						if (instruction.IsUnconditionalBranch())
							newBranchTarget = (Instruction) instruction.Operand;
						else if (instruction.Operand == instruction.Next)
							newBranchTarget = instruction.Next;
					}
				}

				if (newBranchTarget == null)
					throw new AbortedEditException(
						$"Attempting to remove {instruction} which is targeted by other instructions.  A new target for these branches must be supplied");
			}

			// Handlers and instruction.Next are captured before Remove, while the instruction is
			// still linked into the body.
			var handlersToRemove = CollectExceptionHandlersToRemove(instruction);
			var newExceptionHandlerTarget = instruction.Next;
			Processor.Remove(instruction);

			UpdateBranchTargets(updates.ToArray(), newBranchTarget);
			RemoveExceptionHandlers(handlersToRemove);
			UpdateExceptionHandlers(instruction, newExceptionHandlerTarget);
		}

		/// <summary>
		/// Refuses while any ldloc/stloc still refers to the variable. Removing it shifts later
		/// locals down one index, so short forms such as ldloc.2, which encode the index in the
		/// opcode, are rewritten. For example, removing local 1 turns ldloc.2 into ldloc.1. Forms
		/// with a VariableDefinition operand whose index is now 0 to 3 become short forms with the
		/// operand cleared; ldloca is skipped.
		/// </summary>
		public void RemoveLocal(VariableDefinition variable)
		{
			// now find any load/store that uses this local
			var loadStoreInstructionsUsingLocal = Processor.Body.Instructions
				.Where(ins => ins.IsLoadOrStoreLocal())
				.ToArray();

			// variables[i] is the VariableDefinition that instruction i referred to before the
			// removal; its Index is read again afterwards to get the variable's new position.
			var variables = loadStoreInstructionsUsingLocal.Select(ins => Processor.Body.GetVariableDefinitionForLocal(ins))
				.ToArray();

			if (variables.Contains(variable))
				throw new AbortedEditException($"Attempting to remove local {variable} that is still used by one or more instructions");

			Processor.Body.Variables.Remove(variable);

			for (var i = 0; i < loadStoreInstructionsUsingLocal.Length; i++)
			{
				var instruction = loadStoreInstructionsUsingLocal[i];

				if (instruction.OpCode.Code.IsStoreLocalIndexed() || instruction.OpCode.Code.IsLoadLocalIndexed())
				{
					var newIndex = variables[i].Index;

					//They need to be updated to be correct
					if (newIndex != instruction.GetLoadOrStoreIndex())
					{
						switch (newIndex)
						{
							case 0:
								instruction.OpCode = instruction.IsStoreLocal() ? OpCodes.Stloc_0 : OpCodes.Ldloc_0;
								break;
							case 1:
								instruction.OpCode = instruction.IsStoreLocal() ? OpCodes.Stloc_1 : OpCodes.Ldloc_1;
								break;
							case 2:
								instruction.OpCode = instruction.IsStoreLocal() ? OpCodes.Stloc_2 : OpCodes.Ldloc_2;
								break;
							case 3:
								instruction.OpCode = instruction.IsStoreLocal() ? OpCodes.Stloc_3 : OpCodes.Ldloc_3;
								break;
							default:
								throw new AbortedEditException($"Don't know how to handle new local variable index of {newIndex}");
						}
					}
				}
				else if (instruction.Operand is VariableDefinition usedVariable && instruction.OpCode.Code != Code.Ldloca && instruction.OpCode.Code != Code.Ldloca_S)
				{
					switch (usedVariable.Index)
					{
						case 0:
							instruction.OpCode = instruction.IsStoreLocal() ? OpCodes.Stloc_0 : OpCodes.Ldloc_0;
							instruction.Operand = null;
							break;
						case 1:
							instruction.OpCode = instruction.IsStoreLocal() ? OpCodes.Stloc_1 : OpCodes.Ldloc_1;
							instruction.Operand = null;
							break;
						case 2:
							instruction.OpCode = instruction.IsStoreLocal() ? OpCodes.Stloc_2 : OpCodes.Ldloc_2;
							instruction.Operand = null;
							break;
						case 3:
							instruction.OpCode = instruction.IsStoreLocal() ? OpCodes.Stloc_3 : OpCodes.Ldloc_3;
							instruction.Operand = null;
							break;
					}
				}
			}
		}

		/// <summary>
		/// Deletes a range with no replacement. Only branches from outside the range into it need a
		/// new target, because branches inside the range are deleted with it. By default they go to
		/// end.Next, unless something targets end and end is itself a branch, which aborts.
		/// </summary>
		public void RemoveRange(InstructionRange range, Instruction newBranchTarget)
		{
			if (range == null) throw new ArgumentNullException(nameof(range));
			if (range.Empty) throw new ArgumentException("Cannot remove empty ranges");

			if (range.IsSingle)
			{
				Remove(range.Start, newBranchTarget);
			}
			else
			{
				var start = range.Start;
				var end = range.End;
				var instructionsBeingDeleted = range.Sequence;

				var instructionsWhichWillBreak =
					Processor.Body.TargetedInstructions()
						.Where(ins =>
							instructionsBeingDeleted.Contains(ins.Target) &&
							!instructionsBeingDeleted.Contains(ins.TargetedBy)
					)
					.ToArray();

				if (newBranchTarget == null)
				{
					if (instructionsWhichWillBreak.Any(ins => ins.Target == end))
					{
						//if there's an extra branch and it's the last instruction then there's no way to know what it should trampoline to. That needs to be specified
						if (end.IsBranch())
							throw new AbortedEditException(
								"Cannot automatically determine the new target to use for branches when they target the last instruction in the range and the last instruction is a branch.  A new target must be supplied");
					}

					if (instructionsWhichWillBreak.Length > 0)
					{
						//if it's not a branch then the only way to know what the targets should be is to use the next instruction
						//even in that case it's not  a great idea since the next instruction is may also be the target of another instruction
						//and trampolining it may harm performance but not break anything
						if (end.Next == null)
							throw new AbortedEditException(
								"Unable to automatically determine the new branch target because the next instruction is null");

						newBranchTarget = end.Next;
					}
				}

				var exceptionsToRemove = CollectExceptionHandlersToRemove(range);
				// Removes start up to, but not including, end while walking forward. end is
				// removed separately after its Next is captured as the new handler boundary.
				var removeIter = start;
				while (removeIter != end)
				{
					var currentInstructionToRemove = removeIter;
					removeIter = removeIter.Next;
					Processor.Remove(currentInstructionToRemove);
				}
				var newExceptionHandlerTarget = end.Next;
				Processor.Remove(end);
				RemoveExceptionHandlers(exceptionsToRemove);
				UpdateBranchTargets(instructionsWhichWillBreak, newBranchTarget);
				UpdateExceptionHandlers(start, newExceptionHandlerTarget);
				UpdateExceptionHandlers(end, newExceptionHandlerTarget);
			}
		}

		/// <summary>
		/// Handlers are cleared along with the instructions, since they would point at discarded
		/// instructions. Variables stay, so the new instructions can still use the existing locals.
		/// </summary>
		public void ReplaceBody(ReplacementInstruction[] replacementInstructions)
		{
			//Replacing the body preserves local variables

			Processor.Body.Instructions.Clear();
			Processor.Body.ExceptionHandlers.Clear();

			foreach (var ins in replacementInstructions)
				Processor.Body.Instructions.Add(Create(ins));
		}

		public Instruction Create(ReplacementInstruction replacementInstruction)
		{
			return Create(replacementInstruction.OpCode, replacementInstruction.Operand);
		}


		private List<ExceptionHandler> CollectExceptionHandlersToRemove(Instruction instructionBeingRemoved)
		{
			return CollectExceptionHandlersToRemove(new InstructionRange(instructionBeingRemoved, instructionBeingRemoved));
		}

		/// <summary>
		/// A handler is dropped when its whole range lies within the removed range, or when the
		/// removal hits the endfinally that ends a finally handler. The HashSet keeps a handler
		/// overlapped by several removed instructions from being checked twice.
		/// </summary>
		private List<ExceptionHandler> CollectExceptionHandlersToRemove(InstructionRange rangeBeingRemoved)
		{
			var handlers = Processor.Body.ExceptionHandlers.ToBetterHandlers();
			//collect all handlers which will be removed due to the range being removed
			var all = new HashSet<BetterExceptionHandler>();
			var handlersToRemove = new List<ExceptionHandler>();

			foreach (var instructionBeingRemoved in rangeBeingRemoved.Sequence)
				foreach (var overlappingException in
					handlers.Where(b => b.Range.Contains(instructionBeingRemoved)))
				{
					all.Add(overlappingException);

					if (instructionBeingRemoved.IsEndFinally() && overlappingException.IsFinally() &&
						overlappingException.Range.End == instructionBeingRemoved)
						//we need to mark the try/finally itself as needing to be removed
						handlersToRemove.Add(overlappingException.Handler);
				}

			foreach (var handler in all)
				//if it's not already added add it
				if (handler.Range.IsWithin(rangeBeingRemoved) && !handlersToRemove.Contains(handler.Handler))
					handlersToRemove.Add(handler.Handler);

			return handlersToRemove;
		}

		private void RemoveExceptionHandlers(List<ExceptionHandler> handlersToRemove)
		{
			if (handlersToRemove.Count == 0)
				return;

			foreach (var handler in handlersToRemove)
				Processor.Body.ExceptionHandlers.Remove(handler);
		}

		/// <summary>
		/// A null target throws only when there is something to redirect. This lets Remove pass a
		/// null newBranchTarget when nothing targets the instruction.
		/// </summary>
		private void UpdateBranchTargets(TargetedInstruction[] instructionsToUpdate, Instruction newTarget)
		{
			if (instructionsToUpdate.Length == 0)
				return;
			if (newTarget == null) throw new ArgumentNullException(nameof(newTarget));

			foreach (var ins in instructionsToUpdate)
				ins.Update(newTarget);
		}

		private void UpdateBranchTargets(Instruction original, Instruction newTarget)
		{
			UpdateBranchTargets(Processor.Body.TargetedInstructionsTo(original).ToArray(), newTarget);
		}

		/// <summary>
		/// All five boundaries are compared by reference, so a handler boundary that matches the
		/// removed instruction moves to the new one.
		/// </summary>
		private void UpdateExceptionHandlers(Instruction instructionBeingRemoved, Instruction newTarget)
		{
			foreach (var handler in Processor.Body.ExceptionHandlers)
			{
				if (handler.TryStart == instructionBeingRemoved)
					handler.TryStart = newTarget;

				if (handler.TryEnd == instructionBeingRemoved)
					handler.TryEnd = newTarget;

				if (handler.HandlerStart == instructionBeingRemoved)
					handler.HandlerStart = newTarget;

				if (handler.HandlerEnd == instructionBeingRemoved)
					handler.HandlerEnd = newTarget;

				if (handler.FilterStart == instructionBeingRemoved)
					handler.FilterStart = newTarget;
			}
		}
	}
}
