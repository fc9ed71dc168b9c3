/*
 * For a branch, switch or compare instruction, finds which earlier instructions pushed its
 * operands, looking only at the instructions just before it in code order. Evaluate takes the
 * first-operand producer from ForRemove1 and, for two-operand opcodes, the second from ForRemove2.
 * CreateStackItems pairs each candidate with a compare instruction traced further back through a
 * store/load pair or a dup. Any case this simple pattern cannot cover returns an Unknown result
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
	class LegacyBranchStackEvaluator
	{
		public static LegacyStackEvaluationResult Evaluate(Instruction atPoint)
		{
			if (atPoint.Targeted())
			{
				return LegacyStackEvaluationResult.GetUnknown();
			}

			var forRemove = new List<Instruction>();
			var forCompare = new List<Instruction>();

			// Example: for "ldloc.0; ldc.i4.1; beq", ForRemove1 gives ldloc.0 and ForRemove2 gives
			// ldc.i4.1. For "ldloc.0; brtrue", only ldloc.0 is found, and ForRemove2 is null.
			forRemove.Add(ForRemove1(atPoint));
			var instToRemove2 = ForRemove2(atPoint);

			if (instToRemove2 == null)
			{
				// Pops 1, this is easy
				return new LegacyStackEvaluationResult(atPoint, CreateStackItems(forRemove));
			}

			// the instruction two before is the first value only when the last one pops nothing of its own
			if (StackCountUtils.PopCountFor(instToRemove2) > 0 && !instToRemove2.IsDup())
				return LegacyStackEvaluationResult.GetUnknown();

			// pops 2 values, so we need to figure out which one got pushed last, which is harder?
			forCompare.Add(instToRemove2);

			// Each instruction that TargetedBy returns for the second-operand producer adds its
			// own predecessor as another first-operand candidate. Any conditional one makes the
			// result Unknown. This is how Value1 can hold more than one item.
			var branches = forCompare[0].TargetedBy().ToArray();

			if (branches.Any(b => b.IsConditionalBranch()))
				return LegacyStackEvaluationResult.GetUnknown();

			foreach (var instruction in branches)
				forRemove.Add(instruction.Previous);

			return new LegacyStackEvaluationResult(atPoint, CreateStackItems(forRemove), CreateStackItems(forCompare));
		}

		static LegacyStackItem[] CreateStackItems(IEnumerable<Instruction> forRemove)
		{
			var results = new List<LegacyStackItem>();
			foreach (var instruction in forRemove)
			{
			    var compare = TryCheatBackForCompare(instruction);
				results.Add(new LegacyStackItem(instruction, compare));
			}

			return results.ToArray();
		}

		/// <summary>
		/// Any opcode not listed throws NotSupportedException, so only these branch and compare
		/// codes may be passed here or to ForRemove2.
		/// </summary>
		static Instruction ForRemove1(Instruction operationInstruction)
		{
			switch (operationInstruction.OpCode.Code)
			{
			    case Code.Brfalse_S:
			    case Code.Brtrue_S:
			    case Code.Switch:
			    case Code.Brfalse:
			    case Code.Brtrue:
			        return operationInstruction.Previous;
			    case Code.Beq_S:
			    case Code.Bge_S:
			    case Code.Bgt_S:
			    case Code.Ble_S:
			    case Code.Blt_S:
			    case Code.Bne_Un_S:
			    case Code.Bge_Un_S:
			    case Code.Bgt_Un_S:
			    case Code.Ble_Un_S:
			    case Code.Blt_Un_S:
			    case Code.Beq:
			    case Code.Bge:
			    case Code.Bgt:
			    case Code.Ble:
			    case Code.Blt:
			    case Code.Bne_Un:
			    case Code.Bge_Un:
			    case Code.Bgt_Un:
			    case Code.Ble_Un:
			    case Code.Blt_Un:
			    case Code.Ceq:
			    case Code.Cgt:
			    case Code.Cgt_Un:
			    case Code.Clt:
			    case Code.Clt_Un:
			        return operationInstruction.Previous.Previous;
			}
			throw new NotSupportedException("Unsupported code : " + operationInstruction.OpCode.Code);
		}

		/// <summary>
		/// Mirrors ForRemove1: it returns null for one-operand opcodes and the immediate
		/// predecessor for two-operand ones.
		/// </summary>
		static Instruction ForRemove2(Instruction operationInstruction)
		{
			switch (operationInstruction.OpCode.Code)
			{
			    case Code.Brfalse_S:
			    case Code.Brtrue_S:
			    case Code.Switch:
			    case Code.Brfalse:
			    case Code.Brtrue:
			        return null;
			    case Code.Beq_S:
			    case Code.Bge_S:
			    case Code.Bgt_S:
			    case Code.Ble_S:
			    case Code.Blt_S:
			    case Code.Bne_Un_S:
			    case Code.Bge_Un_S:
			    case Code.Bgt_Un_S:
			    case Code.Ble_Un_S:
			    case Code.Blt_Un_S:
			    case Code.Beq:
			    case Code.Bge:
			    case Code.Bgt:
			    case Code.Ble:
			    case Code.Blt:
			    case Code.Bne_Un:
			    case Code.Bge_Un:
			    case Code.Bgt_Un:
			    case Code.Ble_Un:
			    case Code.Blt_Un:
			    case Code.Ceq:
			    case Code.Cgt:
			    case Code.Cgt_Un:
			    case Code.Clt:
			    case Code.Clt_Un:
			        return operationInstruction.Previous;
			}
			throw new NotSupportedException("Unsupported code : " + operationInstruction.OpCode.Code);
		}

		/// <summary>
		/// The store/load trace wins when it changes the instruction; only otherwise is the dup
		/// trace tried, so the two are never chained.
		/// </summary>
		static Instruction TryCheatBackForCompare(Instruction instruction)
		{
			var stloc = TryCheatBackFromLoadAndStore(instruction);
			if (stloc != instruction)
				return stloc;

		    return TryCheatBackFromDup(instruction);
		}

		static Instruction TryCheatBackFromDup(Instruction instruction)
		{
			if (instruction == null)
				return null;
			if (instruction.Previous == null)
				return instruction;
			// An untargeted dup is replaced by the instruction before it. Example: "ldarg.0; dup"
			// traces back to ldarg.0.
			if (instruction.OpCode.Code == Code.Dup && !instruction.Targeted())
				return instruction.Previous;

			return instruction;
		}

		static Instruction TryCheatBackFromLoadAndStore(Instruction instruction)
		{
			if (instruction == null)
				return null;
			// Only a load directly after a store qualifies; anything else comes back unchanged.
			if (!instruction.IsLoad() || instruction.Previous == null || !instruction.Previous.IsStore())
				return instruction;

			// Example: "call Foo; stloc.0; ldloc.0" traces back to the call, provided the store
			// and load match and none of the three instructions is targeted.
			if (instruction.Previous.AreMatchingStoreAndLoad(instruction) &&
				!instruction.Targeted() && !instruction.Previous.Targeted() && !instruction.Previous.Previous.Targeted())
				return instruction.Previous.Previous;

			return instruction;
		}
	}
}
