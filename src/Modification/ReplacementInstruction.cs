/*
 * Describes an instruction to be written as an opcode and operand pair; ToString shows only the
 * opcode.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification
{
	public class ReplacementInstruction
	{
		public readonly OpCode OpCode;
		public readonly object Operand;

		public ReplacementInstruction(OpCode opCode) : this(opCode, null)
		{
		}

		public ReplacementInstruction(OpCode opCode, object operand)
		{
			OpCode = opCode;
			Operand = operand;
		}

		/// <summary>
		/// Copies the opcode and the operand reference from an existing instruction.
		/// </summary>
		public ReplacementInstruction(Instruction existingInstructionToClone) : this(existingInstructionToClone.OpCode, existingInstructionToClone.Operand)
		{
		}

		public override string ToString()
		{
			return $"{OpCode}";
		}
	}
}
