/*
 * Folds an IL compare into a constant when both of its operands are known constant loads. For each
 * compare, the stack evaluator supplies the operand loads. A compare is skipped if its result is
 * unknown, if it has multiple values, or if any contributing instruction is not an ldc. The opcode
 * picks the signed, unsigned or equality evaluator, and the result is computed here. All
 * reductions are queued on one editor and applied together after the loop.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
	public class ConstantCompareReductionStep : BaseMethodModificationStep
	{
		public override Feature AssociatedFeature => Feature.ConstantCompareReduction;

		protected override PassResult Process(MethodDefinition method)
		{
            using (var edits = Edit())
			{
				foreach (var instruction in method.Body.Instructions.Compares())
				{
					var result = Inspector.StackEvaluator.LegacyEvaluate(instruction);
				    if (result.Unknown)
						continue;

				    if (result.HasMultipleValues)
						continue;

					if(result.Value1.Any(item => !item.ForCompare.IsLdcAny()))
						continue;

					if (result.Value2.Any(item => !item.ForCompare.IsLdcAny()))
						continue;

					bool conditionIsTrue;

				    switch (instruction.OpCode.Code)
					{
						case Code.Ceq:
							conditionIsTrue = LdcComparison.EvaluateEquals(result.Value1[0].ForCompare, result.Value2[0].ForCompare);
							break;
							
						case Code.Cgt:
							conditionIsTrue = LdcComparison.EvaluateGreaterThan(result.Value1[0].ForCompare, result.Value2[0].ForCompare);
							break;

						case Code.Cgt_Un:
							conditionIsTrue = LdcComparison.EvaluateGreaterThanUnsigned(result.Value1[0].ForCompare, result.Value2[0].ForCompare);
							break;
							
						case Code.Clt:
							conditionIsTrue = LdcComparison.EvaluateLessThan(result.Value1[0].ForCompare, result.Value2[0].ForCompare);
							break;

						case Code.Clt_Un:
							conditionIsTrue = LdcComparison.EvaluateLessThanUnsigned(result.Value1[0].ForCompare, result.Value2[0].ForCompare);
							break;
						
						default:
							throw new AbortedEditException($"Unhandled comparison op code : {instruction}");
					}
					// The range runs from the load recorded for the first operand through the
					// compare, and it is replaced by the opcode that ToOpCode gives for the
					// computed bool.
					edits.ReduceRange(result.Value1[0].ForRemove, instruction, conditionIsTrue.ToOpCode(), null);
				}
				return edits.Apply();
			}
		}
	}
}
