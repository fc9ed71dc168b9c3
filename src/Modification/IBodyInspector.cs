/*
 * Exposes a method body together with evaluators for its stack, calls, branches, static
 * constructors and side effects; IResetOnBodyChanged gives a component a hook to discard state
 * when that body changes.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
    public interface IBodyInspector
    {
        MethodBody Body { get; }
        BodyScan Scan { get; }
        StackEvaluator StackEvaluator { get; }
        CallEvaluator CallEvaluator { get; }
        BranchEvaluator BranchEvaluator { get; }

        StaticConstructorAnalyzer StaticConstructorAnalyzer { get; }
        SideEffectEvaluator SideEffectEvaluator { get; }
    }

    public interface IResetOnBodyChanged
    {
        void ResetOnBodyChanged();
    }
}
