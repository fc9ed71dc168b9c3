using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    /// <summary>
    /// Removes stores to locals or arguments that are written exactly once and never read.
    /// </summary>
    public class CleanupStrandedUnusedStoresStep : BaseMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.CleanupStrandedUnusedStores;

        protected override PassResult Process(MethodDefinition method)
        {
            using var editor = Edit();
            foreach (var instruction in method.Body.Instructions)
            {
                //only process store operations
                if (!instruction.IsStoreLocal() && !instruction.IsStoreArg())
                    continue;

                //only process values stored to variables that only are written once
                var storesCount = Inspector.Scan.WritesFor(instruction)?.Count;
                // A null count compares false, so stores the scan has no data for are kept.
                if (storesCount == 1)
                {
                    //only process values that are never read
                    var loadCount = Inspector.Scan.ReadsFor(instruction)?.Count;
                    if (loadCount == 0)
                    {
                        // If the value assigned has side effects, then this cell can't be removed
                        if (Inspector.SideEffectEvaluator.CouldHaveSideEffects(instruction.Previous))
                        {
                            // This stack cell can't be removed because the value stored to it has side effects
                            continue;
                        }

                        //if the instruction is a branch destination replace it wtih a stack pop, otherwise remove the instruction
                        //and the prior one (which is hopefully the loadConstant)
                        //the prior one must push the value alone: not a `ldfld` that pops its object, nor the end of the
                        //block before a catch, whose store takes the exception
                        if (Inspector.Scan.IsTargeted(instruction) || !(instruction.Previous.Pops0Pushes1() || instruction.Previous.IsDup()))
                        {
                            // A pop still consumes the incoming value and stays in place as a
                            // branch target.
                            editor.Replace(instruction, OpCodes.Pop);
                        }
                        else
                        {
                            // The producer and the store are removed together, so the stack depth
                            // is unchanged.
                            editor.RemoveRange(instruction.Previous, instruction, null);
                        }
                    }
                }
            }
            return editor.Apply();
        }
    }
}
