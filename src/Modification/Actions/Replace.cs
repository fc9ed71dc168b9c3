/*
 * Replaces either one instruction or a range of instructions with a sequence of new ones, as
 * modification actions. Five Create overloads funnel into two private action types. The four
 * single-instruction overloads normalize their input to a ReplacementInstruction array and end in
 * the last one, while the range overload builds its action directly. Each action records the old
 * instructions as removed stats and the new sequence as added stats, and Apply passes the same
 * data to the body's smart IL processor.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Actions;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal static class Replace
    {
        class ReplaceRangeWithSequence : IModificationAction
        {
            private readonly InstructionRange _range;
            private readonly ReplacementInstruction[] _replacementSequence;

            public ReplaceRangeWithSequence(InstructionRange range, ReplacementInstruction[] replacementSequence)
            {
                _range = range;
                _replacementSequence = replacementSequence;
            }


            public string Name => "Replace";


            public BaseAppliedAction CaptureAction()
            {
                // Exception handlers are passed as null, so none are recorded as removed.
                return new AppliedAction(this, _range.Sequence.ToStats().ToArray(), _replacementSequence.ToStats().ToArray(), null);
            }

            public void Apply(MethodDefinition method)
            {
                method.Body.GetSmartILProcessor().Replace(_range, _replacementSequence);
            }
        }

        public static IModificationAction Create(InstructionRange range, ReplacementInstruction[] replacementSequence)
        {
            return new ReplaceRangeWithSequence(range, replacementSequence);
        }

        class ReplaceWithSequence : IModificationAction
        {
            private readonly Instruction _instruction;
            private readonly ReplacementInstruction[] _replacementSequence;

            public ReplaceWithSequence(Instruction instruction, ReplacementInstruction[] replacementSequence)
            {
                _instruction = instruction;
                _replacementSequence = replacementSequence;
            }

            public string Name => "Replace";

            public BaseAppliedAction CaptureAction()
            {
                // The one replaced instruction becomes a single-element removal list.
                return new AppliedAction(this, new[] { _instruction.ToStats() }, _replacementSequence.ToStats().ToArray(), null);
            }

            public void Apply(MethodDefinition method)
            {
                method.Body.GetSmartILProcessor().Replace(_instruction, _replacementSequence);
            }
        }

        public static IModificationAction Create(Instruction instruction, OpCode replacement)
        {
            // Wraps the opcode in a one-element array, so Create(ins, OpCodes.Nop) becomes
            // Create(ins, new[] { Nop }) and then follows the array path.
            return Create(instruction, new[] { replacement });
        }

        public static IModificationAction Create(Instruction instruction, OpCode[] replacementSequence)
        {
            // Each opcode becomes a ReplacementInstruction built from the opcode alone, and the
            // array keeps its order.
            return Create(instruction, replacementSequence.Select(c => new ReplacementInstruction(c)).ToArray());
        }

        public static IModificationAction Create(Instruction instruction, ReplacementInstruction replacement)
        {
            return Create(instruction, new[] { replacement });
        }

        public static IModificationAction Create(Instruction instruction, ReplacementInstruction[] replacementSequence)
        {
            return new ReplaceWithSequence(instruction, replacementSequence);
        }
    }
}
