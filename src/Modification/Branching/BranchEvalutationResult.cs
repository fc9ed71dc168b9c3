/*
 * Holds the outcome of evaluating one branch: the body, the branch, the stack evaluation and the
 * chosen path, where a null path means the direction is unknown.
 */
using System.Diagnostics;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification.Branching
{
    [DebuggerDisplay("{BranchInstruction} {DeterminedPath}")]
    public class BranchEvalutationResult
    {
        public readonly MethodBody Body;
        public readonly LegacyStackEvaluationResult StackEvaluation;
        public readonly BranchInstruction BranchInstruction;
        public readonly BranchPath DeterminedPath;

        public BranchEvalutationResult(MethodBody body, BranchInstruction branch, LegacyStackEvaluationResult stackEvaluation, BranchPath determinedPath)
        {
            Body = body;
            BranchInstruction = branch;
            StackEvaluation = stackEvaluation;
            DeterminedPath = determinedPath;
        }

        /// <summary>
        /// False whenever DeterminePath gave up, for any of its reasons.
        /// </summary>
        public bool IsPathKnown => DeterminedPath != null;

        /// <summary>
        /// Prints the path when it is known, otherwise the branch followed by =&gt;Unknown.
        /// </summary>
        public override string ToString()
        {
            if (IsPathKnown)
                return $"{DeterminedPath}";

            return $"{BranchInstruction}=>Unknown";
        }
    }
}
