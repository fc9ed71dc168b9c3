/*
 * Builds Cecil instructions from an opcode and an untyped operand, and replaces a run of two or
 * more instructions with a new sequence. Replace first gathers the branches aimed at the run's
 * first or last instruction. It aborts if any other branch lands inside the run or the run holds a
 * try. Otherwise it inserts the new instructions after the run's end, deletes the old ones, and
 * passes the gathered branches and the first new instruction to the branch-target and
 * exception-handler updates.
 */
using System;
using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
	public partial class SmartILProcessor
	{
		/// <summary>
		/// Dispatches on the operand's runtime type to the matching ILProcessor.Create overload,
		/// with null meaning no operand; any other type, such as a short or a uint, throws
		/// ArgumentException.
		/// </summary>
		public Instruction Create(OpCode opCode, object operand)
		{
			switch (operand)
			{
				case null:
					return Processor.Create(opCode);
				case TypeReference type:
					return Processor.Create(opCode, type);
				case CallSite site:
					return Processor.Create(opCode, site);
				case MethodReference method:
					return Processor.Create(opCode, method);
				case FieldReference field:
					return Processor.Create(opCode, field);
				case string value:
					return Processor.Create(opCode, value);
				case sbyte value:
					return Processor.Create(opCode, value);
				case byte value:
					return Processor.Create(opCode, value);
				case int value:
					return Processor.Create(opCode, value);
				case long value:
					return Processor.Create(opCode, value);
				case float value:
					return Processor.Create(opCode, value);
				case double value:
					return Processor.Create(opCode, value);
				case Instruction target:
					return Processor.Create(opCode, target);
				case Instruction[] targets:
					return Processor.Create(opCode, targets);
				case VariableDefinition variable:
					return Processor.Create(opCode, variable);
				case ParameterDefinition parameter:
					return Processor.Create(opCode, parameter);
				default:
					throw new ArgumentException($"Cannot create `{opCode}` with an operand of type {operand.GetType()}");
			}
		}

		/// <summary>
		/// Requires a non-null, non-empty range and at least one replacement; a one-instruction
		/// range goes to the per-instruction overload instead of the path below.
		/// </summary>
		public void Replace(InstructionRange range, ReplacementInstruction[] replacementSequence)
		{
			if (range == null) throw new ArgumentNullException(nameof(range));
			if (range.Empty) throw new ArgumentException("Cannot replace empty ranges");
			if (replacementSequence == null || replacementSequence.Length == 0)
				throw new ArgumentException("Cannot replace a range with an empty sequence");

			if (range.IsSingle)
			{
				Replace(range.Start, replacementSequence);
				return;
			}

			var start = range.Start;
			var end = range.End;
			var instructionsBeingDeleted = range.Sequence;
			// Branches whose target is the run's first or last instruction; after the swap they
			// are pointed at the first new instruction.
			var updates = new List<TargetedInstruction>();

			// Any branch whose target is in the run but is neither start nor end aborts the edit,
			// since that target is deleted with nowhere to redirect it.
			foreach (var ins in Processor.Body.TargetedInstructions())
			{
				if (ins.Target == start || ins.Target == end)
					updates.Add(ins);
				else if (Array.IndexOf(instructionsBeingDeleted, ins.Target) >= 0)
					throw new AbortedEditException(
						"Attempting to replace a block of instructions when a branch exists to an instruction inbetween the start and end");
			}

			if (start.RangeContainsTry(end))
				throw new AbortedEditException(
					"Replacing a range of instructions that contains a try/catch or try/finally is not support yet");

			// Each created instruction goes after the previous one, starting after end, so array
			// order is kept: replacing A..C with X,Y gives A B C X Y, and the deletion then leaves
			// X Y; head is X.
			var previous = end;
			Instruction head = null;
			foreach (var ins in replacementSequence)
			{
				var created = Create(ins);
				head = head ?? created;
				Processor.InsertAfter(previous, created);
				previous = created;
			}

			// Deleting only after inserting keeps end in the body as the anchor for the first
			// InsertAfter.
			foreach (var ins in instructionsBeingDeleted)
				Processor.Remove(ins);

			UpdateBranchTargets(updates.ToArray(), head);
			// Handlers are updated for both the first and the last deleted instruction, each moved
			// onto head.
			UpdateExceptionHandlers(start, head);
			UpdateExceptionHandlers(end, head);
		}
	}
}
