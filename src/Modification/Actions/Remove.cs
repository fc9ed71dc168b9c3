/*
 * Removes a single instruction from a method body and names a replacement branch target for it.
 * The private constructor leaves Create as the way in, and Apply delegates the edit to the body's
 * smart IL processor.
 */
using System.Diagnostics;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Actions;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    [DebuggerDisplay("Removing: {_ins}")]
    internal class Remove : IModificationAction
    {
        private readonly Instruction _ins;
        /// <summary>
        /// Handed to the processor alongside the removed instruction as the new branch target.
        /// </summary>
        private readonly Instruction _newBranchTarget;

        Remove(Instruction ins, Instruction newBranchTarget)
        {
            _ins = ins;
            _newBranchTarget = newBranchTarget;
        }

        public string Name => "Remove";

        /// <summary>
        /// Only the removed instruction is recorded; adds and exception-handler removals are passed
        /// as null.
        /// </summary>
        public BaseAppliedAction CaptureAction()
        {
            // Capture what will be removed and added
            return new AppliedAction(this, new[] { _ins.ToStats() }, null, null);
        }

        public void Apply(MethodDefinition method)
        {
            method.Body.GetSmartILProcessor().Remove(_ins, _newBranchTarget);
        }

        public static IModificationAction Create(Instruction ins, Instruction newBranchTarget)
        {
            return new Remove(ins, newBranchTarget);
        }
    }
}
