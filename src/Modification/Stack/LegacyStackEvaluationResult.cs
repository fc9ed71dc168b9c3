/*
 * Holds the legacy evaluator's answer. It is either Unknown, with every field left null, or the
 * examined instruction with the candidates for its first operand in Value1 and, for two-operand
 * instructions, the candidates for its second in Value2.
 */
using System;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
	public class LegacyStackEvaluationResult
	{
		public readonly Instruction Instruction;
		public readonly LegacyStackItem[] Value1;
		public readonly LegacyStackItem[] Value2;
		public readonly bool Unknown;

		private LegacyStackEvaluationResult()
		{
			Unknown = true;
		}

		public LegacyStackEvaluationResult(Instruction instruction, LegacyStackItem[] value1)
			: this(instruction, value1, null)
		{
		}

		public LegacyStackEvaluationResult(Instruction instruction, LegacyStackItem[] value1, LegacyStackItem[] value2)
		{
			// A known result needs both an instruction and value1; Value2 may stay null.
			if (instruction == null)
				throw new ArgumentNullException("instruction");

			if (value1 == null)
				throw new ArgumentNullException("value1");

			Instruction = instruction;
			Value1 = value1;
			Value2 = value2;
		}

		public static LegacyStackEvaluationResult GetUnknown()
		{
			return new LegacyStackEvaluationResult();
		}

		public bool HasMultipleValues
		{
			// Unknown results report false before the null arrays are read.
			get { return !Unknown && (Value1.Length > 1 || (Value2 != null && Value2.Length > 1)); }
		}

		public bool Pops2OrMore
		{
			// Reads Instruction, which is null on an Unknown result, so check Unknown first.
			get { return Instruction.OpCode.StackBehaviourPop.StackCount() >= 2; }
		}
	}
}
