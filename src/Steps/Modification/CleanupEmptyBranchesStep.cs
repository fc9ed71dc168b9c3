/*
 * Removes branches whose target is the very next instruction while keeping the evaluation stack
 * balanced. A leave is kept. An unconditional br is deleted. A one-operand conditional branch
 * becomes a pop. Any other branch is treated as consuming two values, which are dropped either by
 * removing the loads that pushed them or by popping them.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    public class CleanupEmptyBranchesStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.CleanupEmptyBranches;

        protected override PassResult Process(MethodDefinition method)
        {
            using var editor = Edit();
            foreach (var instruction in Inspector.Scan.Branches)
            {
                // Only a branch that jumps to the instruction right after it is empty; its sole
                // effect is on the stack.
                if (instruction.Operand != instruction.Next)
                    continue;

                var opCode = instruction.OpCode;

                switch (opCode.Code)
                {
                    //The leave instructions MUST NOT be removed
                    case Code.Leave_S:
                    case Code.Leave:
                        break;
                    //Unconditional branches pop nothing and can simply be removed
                    case Code.Br_S:
                    case Code.Br:
                        editor.Remove(instruction, null);
                        break;
                    //the condition value of the branch needs to be popped
                    case Code.Brfalse_S:
                    case Code.Brtrue_S:
                    case Code.Brfalse:
                    case Code.Brtrue:
                        editor.Replace(instruction, OpCodes.Pop);
                        break;
                    default:
                        // Example: for ldloc.0; ldc.i4.1; beq to the next instruction, both
                        // sources push one value and pop nothing, so both loads are removed and
                        // the empty replacement list removes the branch too. If the first value
                        // came from a call, one pop replaces the branch and only the ldc is
                        // removed.
                        var result = Inspector.StackEvaluator.LegacyEvaluate(instruction);
                        var replacement = new System.Collections.Generic.List<OpCode>();
                        if (!result.Unknown && !result.HasMultipleValues)
                        {
                            if (IsRemovableLoad(result.Value1[0].ForRemove))
                                editor.Remove(result.Value1[0].ForRemove, null);
                            else
                                replacement.Add(OpCodes.Pop);

                            if (IsRemovableLoad(result.Value2[0].ForRemove))
                                editor.Remove(result.Value2[0].ForRemove, null);
                            else
                                replacement.Add(OpCodes.Pop);
                        }
                        else
                        {
                            replacement.Add(OpCodes.Pop);
                            replacement.Add(OpCodes.Pop);
                        }

                        if (replacement.Count > 0)
                            editor.Replace(instruction, replacement.ToArray());
                        else
                            editor.Remove(instruction, null);
                        break;
                }
            }
            return editor.Apply();
        }

        /// <summary>
        /// True for a plain load, which pops nothing and pushes one, or for a dup, which adds one
        /// value net. Either can be deleted together with the value it supplies without shifting
        /// the other stack entries.
        /// </summary>
        private bool IsRemovableLoad(Instruction ins)
        {
            if (ins.Pops0Pushes1())
                return true;
            if (ins.IsDup())
                return true;

            return false;
        }
    }
}
