/*
 * Describes a branch instruction together with its possible control paths: the fall-through path
 * and one path for each target.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Branching
{
    [DebuggerDisplay("{Instruction}")]
    public class BranchInstruction
    {
        public readonly Instruction Instruction;
        public readonly BranchPath NextPath;
        public readonly BranchPath[] TargetPaths;

        public BranchInstruction(Instruction instruction, BranchPath nextPath, BranchPath[] targetPaths)
        {
            Instruction = instruction;
            NextPath = nextPath;
            TargetPaths = targetPaths;
        }

        /// <summary>
        /// Yields the fall-through path first when there is one, then each target path in array
        /// order; a null NextPath is skipped.
        /// </summary>
        public IEnumerable<BranchPath> AllPaths
        {
            get
            {
                if (NextPath != null)
                    yield return NextPath;

                foreach (var path in TargetPaths)
                    yield return path;
            }
        }
    }
}
