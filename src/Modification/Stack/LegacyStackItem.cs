/*
 * Pairs the instruction that pushed an operand with the earlier source it was traced back to for
 * comparison.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	public class LegacyStackItem
	{
		public readonly Instruction ForRemove;
		public readonly Instruction ForCompare;

		public LegacyStackItem(Instruction remove, Instruction compare)
		{
			ForRemove = remove;
			ForCompare = compare;
		}
	}
}
