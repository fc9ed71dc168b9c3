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
        class ReduceRange1 : IModificationAction
        {
            private readonly InstructionRange _range;
            private readonly ReplacementInstruction _replacement;

            public ReduceRange1(InstructionRange range, ReplacementInstruction replacement)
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

        class ReduceRange2 : IModificationAction
        {
            private readonly InstructionRange _range;
            private readonly Instruction _replacement;

            public ReduceRange2(InstructionRange range, Instruction replacement)
            {
                _range = range;
                _replacement = replacement;
            }

            public string Name => "Reduce Range";

            public BaseAppliedAction CaptureAction()
            {
                return new AppliedAction(this, _range.Sequence.ToStats().ToArray(), new[] { _replacement.ToStats() }, null);
            }

            public void Apply(MethodDefinition method)
            {
                method.Body.GetSmartILProcessor().ReduceRange(_range, _replacement);
            }
        }

        public static IModificationAction Create(InstructionRange range, OpCode replacementOpCode, object replacementOperand = null)
        {
            return new ReduceRange1(range, new ReplacementInstruction(replacementOpCode, replacementOperand));
        }

        public static IModificationAction Create(InstructionRange range, ReplacementInstruction replacement)
        {
            return new ReduceRange1(range, replacement);
        }

        public static IModificationAction Create(InstructionRange range, Instruction replacement)
        {
            return new ReduceRange2(range, replacement);
        }
    }
}
