/*
 * A facade that creates one BetterStackEvaluator bound to the given inspector and forwards call
 * and point evaluations to it. The legacy overloads instead call the static
 * LegacyBranchStackEvaluator and do not use the inspector.
 */
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification.Stack
{
	public class StackEvaluator
	{

		private readonly BetterStackEvaluator _betterStackEvaluator;



		public StackEvaluator(IBodyInspector inspector)
		{
			_betterStackEvaluator = new BetterStackEvaluator(inspector);
		}

		public StackEvaluationResultForCall EvaluateForCall(KnowableCallInstruction knowableCall)
		{
			return _betterStackEvaluator.EvaluateForCall(knowableCall);
		}


		public StackEvaluationResultForCall EvaluateForCall(CallInstruction callInstruction)
		{
			return _betterStackEvaluator.EvaluateForCall(callInstruction);
		}


		public StackEvaluationResult Evaluate(Instruction atPoint)
		{
			return _betterStackEvaluator.Evaluate(atPoint);
		}


		/// <summary>
		/// Unwraps the branch to its raw instruction and evaluates at that point, exactly like the
		/// Instruction overload.
		/// </summary>
		public LegacyStackEvaluationResult LegacyEvaluate(BranchInstruction branch)
		{
			return LegacyBranchStackEvaluator.Evaluate(branch.Instruction);
		}

		public LegacyStackEvaluationResult LegacyEvaluate(Instruction atPoint)
		{
			return LegacyBranchStackEvaluator.Evaluate(atPoint);
		}
	}
}
