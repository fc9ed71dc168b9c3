/*
 * Bundles a call instruction with the method reference it names and that reference's resolved
 * definition; ToString prints the reference.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
	public class CallInstruction
	{
		public readonly Instruction Instruction;

		public readonly MethodReference Method;

		public readonly MethodDefinition MethodResolved;

		public CallInstruction(Instruction ins, MethodReference method, MethodDefinition resolved)
		{
			Instruction = ins;
			Method = method;
			MethodResolved = resolved;
		}

		public override string ToString()
		{
			return Method.ToString();
		}
	}
}
