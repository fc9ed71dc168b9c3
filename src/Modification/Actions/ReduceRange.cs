/*
 * Collapses a range of instructions into one instruction, as a modification action built through
 * three Create overloads. Two private action types differ only in the form of the replacement: a
 * ReplacementInstruction description or a ready Instruction object. Each records the range's
 * instructions as removed stats and the single replacement as an added one. Apply hands both to
 * the smart IL processor of the method body it is given.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Actions;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal static class ReduceRange
    {
        /// <summary>
        /// Backs both the OpCode-and-operand overload and the ReplacementInstruction overload of
        /// Create.
        /// </summary>
        class ReduceRangeToReplacement : IModificationAction
        {
            private readonly InstructionRange _range;
            private readonly ReplacementInstruction _replacement;

            public ReduceRangeToReplacement(InstructionRange range, ReplacementInstruction replacement)
            {
                _range = range;
                _replacement = replacement;
            }

            public string Name => "Reduce Range";


            public StatsInstruction[] CaptureRemovals()
            {
                return _range.Sequence.ToStats().ToArray();
            }

            public StatsInstruction[] CaptureAdds()
            {
                return new[]{_replacement.ToStats()};
            }

            public StatsExceptionHandler[] CaptureExceptionHandlerRemovals()
            {
                // No exception handlers are recorded as removed; an empty array is returned rather
                // than null.
                return new StatsExceptionHandler[0];
            }

            public BaseAppliedAction CaptureAction()
            {
                return new AppliedAction(this, CaptureRemovals(), CaptureAdds(), CaptureExceptionHandlerRemovals());
            }

            public void Apply(MethodDefinition method)
            {
                method.Body.GetSmartILProcessor().ReduceRange(_range, _replacement);
            }
        }

        /// <summary>
        /// Used when the caller already holds an Instruction, which is passed to the processor's
        /// ReduceRange overload that takes an Instruction.
        /// </summary>
        class ReduceRangeToInstruction : IModificationAction
        {
            private readonly InstructionRange _range;
            private readonly Instruction _replacement;

            public ReduceRangeToInstruction(InstructionRange range, Instruction replacement)
            {
                _range = range;
                _replacement = replacement;
            }

            public string Name => "Reduce Range";

            public BaseAppliedAction CaptureAction()
            {
                // Records the same stats as the other type, but passes null for the
                // exception-handler removals.
                return new AppliedAction(this, _range.Sequence.ToStats().ToArray(), new[] { _replacement.ToStats() }, null);
            }

            public void Apply(MethodDefinition method)
            {
                method.Body.GetSmartILProcessor().ReduceRange(_range, _replacement);
            }
        }

        /// <summary>
        /// Wraps the opcode and optional operand in a ReplacementInstruction, storing null when no
        /// operand is given; for example, Create(range, OpCodes.Ldc_I4_0) reduces the range to a
        /// lone ldc.i4.0.
        /// </summary>
        public static IModificationAction Create(InstructionRange range, OpCode replacementOpCode, object replacementOperand = null)
        {
            return new ReduceRangeToReplacement(range, new ReplacementInstruction(replacementOpCode, replacementOperand));
        }

        public static IModificationAction Create(InstructionRange range, ReplacementInstruction replacement)
        {
            return new ReduceRangeToReplacement(range, replacement);
        }

        public static IModificationAction Create(InstructionRange range, Instruction replacement)
        {
            return new ReduceRangeToInstruction(range, replacement);
        }
    }
}
