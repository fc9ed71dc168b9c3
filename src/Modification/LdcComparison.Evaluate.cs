using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
	// Compares the constants of two ldc instructions the way ceq, cgt and cgt.un compare the values they push:
	// int32 with int32, int64 with int64, and floats (ldc.r4 and ldc.r8 both push F) with floats.
	public static partial class LdcComparison
	{
		public static bool EvaluateEquals(Instruction ins1, Instruction ins2)
		{
			// Each kind is tried in turn and both operands must match it. Otherwise the pair falls
			// through to AbortedEditException.
			if (ins1.TryGetOperandAsInt(out var int1) && ins2.TryGetOperandAsInt(out var int2))
				return int1 == int2;
			if (ins1.TryGetOperandAsLong(out var long1) && ins2.TryGetOperandAsLong(out var long2))
				return long1 == long2;
			// Ldc.r4 widens to double without loss, so r4 and r8 compare as one float type.
			if (TryGetOperandAsDouble(ins1, out var double1) && TryGetOperandAsDouble(ins2, out var double2))
				return double1 == double2;
			throw NotComparable(ins1, ins2);
		}

		public static bool EvaluateGreaterThan(Instruction ins1, Instruction ins2)
		{
			if (ins1.TryGetOperandAsInt(out var int1) && ins2.TryGetOperandAsInt(out var int2))
				return int1 > int2;
			if (ins1.TryGetOperandAsLong(out var long1) && ins2.TryGetOperandAsLong(out var long2))
				return long1 > long2;
			if (TryGetOperandAsDouble(ins1, out var double1) && TryGetOperandAsDouble(ins2, out var double2))
				return double1 > double2;
			throw NotComparable(ins1, ins2);
		}

		// cgt.un: integers compared as unsigned; floats compared unordered (true when either one is NaN)
		public static bool EvaluateGreaterThanUnsigned(Instruction ins1, Instruction ins2)
		{
			if (ins1.TryGetOperandAsInt(out var int1) && ins2.TryGetOperandAsInt(out var int2))
				return unchecked((uint)int1 > (uint)int2);
			if (ins1.TryGetOperandAsLong(out var long1) && ins2.TryGetOperandAsLong(out var long2))
				return unchecked((ulong)long1 > (ulong)long2);
			if (TryGetOperandAsDouble(ins1, out var double1) && TryGetOperandAsDouble(ins2, out var double2))
				return !(double1 <= double2);
			throw NotComparable(ins1, ins2);
		}

		private static bool TryGetOperandAsDouble(Instruction ins, out double value)
		{
			switch (ins.OpCode.Code)
			{
				case Code.Ldc_R4:
					// The ldc.r4 operand is a boxed float. Unboxing it straight to double would
					// throw InvalidCastException, so it is cast to float first.
					value = (float)ins.Operand;
					return true;
				case Code.Ldc_R8:
					value = (double)ins.Operand;
					return true;
				default:
					value = 0;
					return false;
			}
		}

		private static AbortedEditException NotComparable(Instruction ins1, Instruction ins2)
		{
			return new AbortedEditException($"Cannot compare the constants of `{ins1}` and `{ins2}`");
		}
	}
}
