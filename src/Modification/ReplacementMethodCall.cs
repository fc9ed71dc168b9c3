/*
 * Pairs a method with the instruction to emit for a call to it. The field variant also carries a
 * resolved field definition and a flag.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
	public class ReplacementMethodCall
	{
		public readonly MethodDefinition Method;
		public readonly ReplacementInstruction ReplacementInstruction;

		public ReplacementMethodCall(MethodDefinition method, OpCode opCode, object operand) : this(method, new ReplacementInstruction(opCode, operand))
		{
		}

		public ReplacementMethodCall(MethodDefinition method, Instruction existingInstructionToClone) : this(method, new ReplacementInstruction(existingInstructionToClone))
		{
		}

		public ReplacementMethodCall(MethodDefinition method, ReplacementInstruction replacement)
		{
			Method = method;
			ReplacementInstruction = replacement;
		}
	}

	public class ReplacementMethodCallForField : ReplacementMethodCall
	{
		public readonly FieldDefinition ResolvedFieldDefinition;
		public readonly bool MakePublic;

		/// <summary>
		/// The emitted operand is the field reference used by the instruction, while the resolved
		/// definition is kept separately alongside MakePublic.
		/// </summary>
		public ReplacementMethodCallForField(MethodDefinition method, OpCode opCode, FieldDefinition resolvedFieldDefinition, FieldReference fieldForInstruction, bool makePublic) : base(method, opCode, fieldForInstruction)
		{
			ResolvedFieldDefinition = resolvedFieldDefinition;
			MakePublic = makePublic;
		}
	}
}
