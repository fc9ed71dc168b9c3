/*
 * Queries a Mono.Cecil method body for branch instructions. It sorts them into conditional or
 * unconditional and into forward or backward branches, and it wraps each branch in a
 * BranchInstruction that lists its fall-through path and its target paths. The MethodBody
 * overloads pass their instruction list to the instruction-sequence versions. Every result is a
 * lazy LINQ query, so it reflects the body as it is at the moment of enumeration.
 */
using Mono.Cecil.Cil;
using System.Collections.Generic;
using System.Linq;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Branching
{
    public static class BranchingExtensions 
	{
		public static IEnumerable<BranchInstruction> BranchInstructions(this MethodBody body)
		{
			return body.Instructions.BranchInstructions();
		}


		/// <summary>
		/// Filters before wrapping, so only forward conditional branches, switches included, get
		/// BranchInstruction objects.
		/// </summary>
		public static IEnumerable<BranchInstruction> ForwardConditionalBranchInstructions(this MethodBody body)
		{
			return body.Instructions.ForwardConditionalBranches().BranchInstructions();
		}


		public static IEnumerable<BranchInstruction> BranchInstructions(this IEnumerable<Instruction> instructions)
		{
			// This is deferred, so each enumeration builds fresh BranchInstruction objects, and
			// two passes over the result give distinct instances.
			return instructions.Where(ins => ins.IsBranch()).Select(CreateBranchInstruction);
		}


		public static bool IsSwitch(this BranchInstruction ins)
		{
			return ins.Instruction.IsSwitch();
		}

		public static IEnumerable<Instruction> UnconditionalBranches(this IEnumerable<Instruction> instructions)
		{
            return instructions.Where(InstructionExtensions.IsUnconditionalBranch);
		}

		public static IEnumerable<Instruction> ConditionalBranches(this IEnumerable<Instruction> instructions)
		{
			return instructions.Where(InstructionExtensions.IsConditionalBranch);
		}

		public static IEnumerable<Instruction> ForwardConditionalBranches(this IEnumerable<Instruction> instructions)
		{
			return instructions.Where(IsForwardConditionalBranch);
		}

		public static IEnumerable<Instruction> Branches(this MethodBody body)
		{
			return body.Instructions.Branches();
		}

		public static IEnumerable<Instruction> UnconditionalBranches(this MethodBody body)
		{
			return body.Instructions.UnconditionalBranches();
		}

		public static IEnumerable<Instruction> ConditionalBranches(this MethodBody body)
		{
			return body.Instructions.ConditionalBranches();
		}

		public static bool IsForwardConditionalBranch(this Instruction ins)
		{
			if (!ins.IsConditionalBranch())
				return false;

			// A switch's operand is an Instruction[], so it is answered before the cast below. A
			// switch counts as forward here and as not backward in IsBackwardConditionalBranch.
			if (ins.IsSwitch())
				return true;

		    var target = (Instruction)ins.Operand;
			return target.OccursAfter(ins);
		}

		public static bool IsBackwardConditionalBranch(this Instruction ins)
		{
			if (!ins.IsConditionalBranch())
				return false;

			if (ins.IsSwitch())
				return false;

            var target = (Instruction)ins.Operand;
            return target.OccursBefore(ins);
		}

		public static bool IsForwardUnconditionalBranch(this Instruction ins)
		{
			if (!ins.IsUnconditionalBranch())
				return false;

            if (ins.IsSwitch())
                return true;

            var target = (Instruction)ins.Operand;
            return target.OccursAfter(ins);
		}

		public static bool IsBackwardUnconditionalBranch(this Instruction ins)
		{
			if (!ins.IsUnconditionalBranch())
				return false;

			if (ins.IsSwitch())
				return false;

            var target = (Instruction)ins.Operand;
            return target.OccursBefore(ins);
		}

		private static BranchInstruction CreateBranchInstruction(Instruction branchInstruction)
		{
			// Only branches that are not unconditional get a fall-through path to the next
			// instruction. An unconditional branch never continues there, so its default path is
			// null.
			var defaultBranchPath = branchInstruction.IsUnconditionalBranch() ? null : new BranchPath(branchInstruction, branchInstruction.Next);
			return new BranchInstruction(branchInstruction, defaultBranchPath, TargetPathsFor(branchInstruction).ToArray());
		}

        /// <summary>
        /// Yields one path for a single-target branch and one path per entry for a switch,
        /// duplicates included. It yields nothing when the operand is neither an instruction nor an
        /// instruction array.
        /// </summary>
        private static IEnumerable<BranchPath> TargetPathsFor(Instruction branchInstruction)
        {
            var singleTarget = branchInstruction.Operand as Instruction;
            if (singleTarget != null)
            {
                yield return new BranchPath(branchInstruction, singleTarget);
                yield break;
            }

            var switchTargets = branchInstruction.Operand as Instruction[];
            if (switchTargets == null)
                yield break;

            foreach (var switchTarget in switchTargets)
                yield return new BranchPath(branchInstruction, switchTarget);
        }
	}
}
