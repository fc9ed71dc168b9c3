/*
 * Captures an instruction's opcode, operand and offset at one moment, for use in modification
 * logs. An offset of -1 marks an instruction with no offset, such as one built only from an opcode
 * or taken from a replacement instruction.
 */
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stats
{
    public class StatsInstruction
    {
        public readonly int    Offset;
        public readonly OpCode OpCode;
        public readonly object Operand;
        /// <summary>
        /// The operand's text is computed once at construction, so the log shows the operand as it
        /// looked then.
        /// </summary>
        private readonly string _cachedOperandToString;

        public StatsInstruction(OpCode opCode) : this(opCode, null, -1)
        {
        }

        public StatsInstruction(OpCode opCode, object operand, int offset)
        {
            OpCode = opCode;
            Operand = operand;
            Offset = offset;
            _cachedOperandToString = operand?.ToString();
        }

        public StatsInstruction(Instruction existingInstructionToClone) : this(existingInstructionToClone.OpCode, existingInstructionToClone.Operand, existingInstructionToClone.Offset)
        {
        }

        public StatsInstruction(ReplacementInstruction instructionToClone) : this(instructionToClone.OpCode, instructionToClone.Operand, -1)
        {
        }

        public override string ToString()
        {
            // When there is no offset, the "IL_xxxx:" prefix is left out entirely instead of
            // printing "None".
            if (Offset == -1)
                return Operand != null ? $"{OpCode} {_cachedOperandToString}" : $"{OpCode}";

            if (Operand == null)
                return $"{FormattedOffset}: {OpCode}";

            return $"{FormattedOffset}: {OpCode} {_cachedOperandToString}";
        }

        public string FormattedOffset
        {
            get
            {
                if (Offset == -1)
                    return "None";

                // The offset is formatted as four lowercase hex digits. For example, offset 26
                // becomes IL_001a.
                return $"IL_{Offset.ToString("x4")}";
            }
        }
    }
}
