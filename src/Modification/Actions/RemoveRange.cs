/*
 * Removes a range of instructions from a method body and names an instruction to serve as the new
 * branch target. Create is the only entry point because the constructor is private, and the
 * debugger display shows the range.
 */
using System.Diagnostics;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Actions;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    [DebuggerDisplay("Removing: {_range}")]
    internal class RemoveRange : IModificationAction
    {
        private readonly InstructionRange _range;
        private readonly Instruction _newBranchTarget;

        private RemoveRange(InstructionRange range, Instruction newBranchTarget)
        {
            _range = range;
            _newBranchTarget = newBranchTarget;
        }

        public string Name => "Remove Range";

        /// <summary>
        /// Records each instruction of the range's sequence as a removed stat; adds and
        /// exception-handler removals are passed as null.
        /// </summary>
        public BaseAppliedAction CaptureAction()
        {
            // Capture what will be removed and added
            return new AppliedAction(this, _range.Sequence.ToStats().ToArray(), null, null);
        }

        public void Apply(MethodDefinition method)
        {
            // Both the range and the target go to the processor, which performs the edit on the
            // method's body.
            method.Body.GetSmartILProcessor().RemoveRange(_range, _newBranchTarget);
        }

        public static IModificationAction Create(InstructionRange range, Instruction newBranchTarget)
        {
            return new RemoveRange(range, newBranchTarget);
        }
    }
}
