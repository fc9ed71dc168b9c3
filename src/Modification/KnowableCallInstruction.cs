/*
 * Pairs a call with the method it was determined to reach, which can differ from the call's own
 * resolved target; Instruction and Original read through to the wrapped call.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
	public class KnowableCallInstruction
	{
		public readonly MethodDefinition Known;

		public readonly CallInstruction CallInstruction;

		public KnowableCallInstruction(CallInstruction ins, MethodDefinition known)
		{
			CallInstruction = ins;
			Known = known;
		}

		public Instruction Instruction => CallInstruction.Instruction;

		public MethodReference Original => CallInstruction.Method;

		public override string ToString()
		{
			if (Known != null)
				return Known.ToString();
			// Known may be null if a caller passes none, and is shown as "Unknown".
			return "Unknown";
		}
	}
}
