/*
 * Less-than is evaluated as greater-than with the operands swapped, so both follow the same
 * comparison rules.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
	public static partial class LdcComparison
	{
		public static bool EvaluateLessThan(Instruction ins1, Instruction ins2)
		{
			return EvaluateGreaterThan(ins2, ins1);
		}

		public static bool EvaluateLessThanUnsigned(Instruction ins1, Instruction ins2)
		{
			return EvaluateGreaterThanUnsigned(ins2, ins1);
		}
	}
}
