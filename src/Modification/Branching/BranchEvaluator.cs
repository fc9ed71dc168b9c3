/*
 * Tries to predict which way control will go at branch instructions in a method body, by looking
 * at the constant values each branch consumes. Evaluate asks the inspector's stack evaluator which
 * values feed the branch, passes that result to DeterminePath, and packs everything into a
 * BranchEvalutationResult. DeterminePath gives up and returns null when the branch instruction is
 * targeted from elsewhere, its inputs are unknown or multiple, or it is a switch. Otherwise it
 * compares integer constants according to the opcode and picks either the first target path or the
 * fall-through path.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification.Branching
{
    /// <summary>
    /// Evaluate a set of sequence points and the paths control flow takes from one sequence to the next
    /// </summary>
    public class BranchEvaluator
    {
        /// <summary>
        /// Supplies both the body being examined and the stack evaluator, and is shared by every
        /// evaluation this instance makes.
        /// </summary>
        private readonly IBodyInspector _inspector;

        public BranchEvaluator(IBodyInspector inspector)
        {
            _inspector = inspector;
        }

        /// <summary>
        /// Covers only the forward conditional branches selected by the body extension; Select is
        /// lazy, so each enumeration of the result re-runs the stack evaluation for every branch.
        /// </summary>
        public IEnumerable<BranchEvalutationResult> EvaluateForwardConditionalBranches()
        {
            return _inspector.Body.ForwardConditionalBranchInstructions().Select(Evaluate);
        }

        public BranchEvalutationResult Evaluate(BranchInstruction branchInstruction)
        {
            // Figure out what the branching instruction is looking at.
            var evalResult = _inspector.StackEvaluator.LegacyEvaluate(branchInstruction);
            // A null path here means the direction could not be decided, which IsPathKnown on the
            // result reports.
            var determinedPath = DeterminePath(branchInstruction, evalResult);
            return new BranchEvalutationResult(_inspector.Body, branchInstruction, evalResult, determinedPath);
        }

        private static BranchPath DeterminePath(BranchInstruction branch, LegacyStackEvaluationResult evalResult)
        {
            // If anything else branches to this instruction then we
            // can't determine which path will be taken, because there could be sequence points
            // hidden elsewhere that are falling through naturally.
            if (branch.Instruction.TargetedBy().Any())
                return null;

            // If we don't know what the instruction is looking at, we clearly can't figure out the path.
            if (evalResult.Unknown)
                return null;

            // Several candidate values leave the outcome open, so no path is chosen.
            if (evalResult.HasMultipleValues)
                return null;

            // Switches are rejected before the opcode switch below, which would otherwise throw
            // for them in its default case.
            if (branch.IsSwitch())
                return null;

            // Only the first entry of each value is compared; Value2 may be null, in which case
            // ins2 is null too.
            var ins1 = evalResult.Value1[0].ForCompare;
            var ins2 = evalResult.Value2?[0].ForCompare;
            switch (branch.Instruction.OpCode.Code)
            {
                // Unconditional branches and leave always go to their single target, whatever the
                // stack holds.
                case Code.Br_S:
                case Code.Br:
                case Code.Leave:
                case Code.Leave_S:
                    return branch.TargetPaths[0];
                case Code.Brfalse_S:
                case Code.Brfalse:
                    // For example, ldc.i4.0 followed by brfalse takes the target, ldc.i4.5
                    // followed by brfalse falls through, and a non-constant input returns null.
                    if (ins1.IsLdcZero())
                        return branch.TargetPaths[0]; // false so branch
                    if (ins1.IsLdcIntAny())
                        return branch.NextPath; // true so no branch
                    return null; // we don't know
                case Code.Brtrue_S:
                case Code.Brtrue:
                    if (ins1.IsLdcZero())
                        return branch.NextPath; // false so no branch
                    if (ins1.IsLdcIntAny())
                        return branch.TargetPaths[0]; // true so branch
                    return null; // we don't know
                case Code.Beq:
                case Code.Beq_S:
                    // Both operands must read as ints, or the path is left undetermined; for
                    // example, ins1 = 3 and ins2 = 3 make beq take the target, while 3 and 4 fall
                    // through.
                    if (!ins1.TryGetOperandAsInt(out var val1I))
                        return null;
                    if (!ins2.TryGetOperandAsInt(out var val2I))
                        return null;
                    if (val1I == val2I)
                        return branch.TargetPaths[0]; // same, so branch
                    return branch.NextPath; // not same, so no branch
                // The comparison is always ins1 against ins2 in that order, so ins1 = 2 and ins2 =
                // 7 give 2 >= 7, which is false, and control falls through.
                case Code.Bge:
                case Code.Bge_S:
                    if (!ins1.TryGetOperandAsInt(out var val3I))
                        return null;
                    if (!ins2.TryGetOperandAsInt(out var val4I))
                        return null;
                    if (val3I >= val4I)
                        return branch.TargetPaths[0];
                    return branch.NextPath;
                // Unsigned variants read operands through TryGetOperandAsUInt and compare them as
                // uint, so the outcome for the same constants can differ from the signed case.
                case Code.Bge_Un:
                case Code.Bge_Un_S:
                    if (!ins1.TryGetOperandAsUInt(out var val3U))
                        return null;
                    if (!ins2.TryGetOperandAsUInt(out var val4U))
                        return null;
                    if (val3U >= val4U)
                        return branch.TargetPaths[0];
                    return branch.NextPath;
                case Code.Bgt:
                case Code.Bgt_S:
                    if (!ins1.TryGetOperandAsInt(out var val5I))
                        return null;
                    if (!ins2.TryGetOperandAsInt(out var val6I))
                        return null;
                    if (val5I > val6I)
                        return branch.TargetPaths[0];
                    return branch.NextPath;
                case Code.Bgt_Un:
                case Code.Bgt_Un_S:
                    if (!ins1.TryGetOperandAsUInt(out var val5U))
                        return null;
                    if (!ins2.TryGetOperandAsUInt(out var val6U))
                        return null;
                    if (val5U > val6U)
                        return branch.TargetPaths[0];
                    return branch.NextPath;
                case Code.Ble:
                case Code.Ble_S:
                    if (!ins1.TryGetOperandAsInt(out var val7I))
                        return null;
                    if (!ins2.TryGetOperandAsInt(out var val8I))
                        return null;
                    if (val7I <= val8I)
                        return branch.TargetPaths[0];
                    return branch.NextPath;
                case Code.Ble_Un:
                case Code.Ble_Un_S:
                    if (!ins1.TryGetOperandAsUInt(out var val7U))
                        return null;
                    if (!ins2.TryGetOperandAsUInt(out var val8U))
                        return null;
                    if (val7U <= val8U)
                        return branch.TargetPaths[0];
                    return branch.NextPath;
                case Code.Blt:
                case Code.Blt_S:
                    if (!ins1.TryGetOperandAsInt(out var val9I))
                        return null;
                    if (!ins2.TryGetOperandAsInt(out var val10I))
                        return null;
                    if (val9I < val10I)
                        return branch.TargetPaths[0];
                    return branch.NextPath;
                case Code.Blt_Un:
                case Code.Blt_Un_S:
                    if (!ins1.TryGetOperandAsUInt(out var val9U))
                        return null;
                    if (!ins2.TryGetOperandAsUInt(out var val10U))
                        return null;
                    if (val9U < val10U)
                        return branch.TargetPaths[0];
                    return branch.NextPath;
                case Code.Bne_Un:
                case Code.Bne_Un_S:
                    // Bne_Un uses the signed reading; when testing two int values for inequality,
                    // signedness does not change the answer.
                    if (!ins1.TryGetOperandAsInt(out var val11I))
                        return null;
                    if (!ins2.TryGetOperandAsInt(out var val12I))
                        return null;
                    if (val11I != val12I)
                        return branch.TargetPaths[0];
                    return branch.NextPath;
                default:
                    // Reached for any opcode outside the listed branch codes.
                    throw new System.ArgumentException($"Unhandled branch instruction {branch.Instruction}");
            }
        }
    }
}
