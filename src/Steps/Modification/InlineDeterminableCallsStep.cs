/*
 * Replaces calls to methods whose body is just a constant or string load followed by a return with
 * that load itself. Candidates come from the call evaluator. If any callee is still unprocessed,
 * the method reports WaitingOnDependencies so that callees are simplified first. Each call must
 * have a constant body, and its argument and receiver loads must have no side effects, must all
 * have instructions, and must not be branch targets beyond the first. Only the first qualifying
 * call is rewritten per pass, because Apply is returned right away.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP;
using Unity.IL2CPP.Portability;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
	public class InlineDeterminableCallsStep : BaseMethodModificationStep
	{
		public override Feature AssociatedFeature => Feature.Inlining;

		protected override PassResult Process(MethodDefinition method)
		{
			var calls = Inspector.CallEvaluator.AllNonEmptyKnowableCallsToOtherMethods().ToArray();
			if (calls.Length == 0)
				return PassResult.NoneAvailable;

			if (EnqueueUnprocessedCalls(method, calls))
				return PassResult.WaitingOnDependencies;

			using (var edits = Edit())
			{
				foreach(var call in calls)
				{
					if (!AllowedToRemoveCall(call))
						continue;
					
					if (!IsCallWithDeterminableValue(call, out var info))
						continue;

					var evaluationResult = Inspector.StackEvaluator.EvaluateForCall(call);
					if (evaluationResult.Failed)
						continue;

					if (evaluationResult.AnyParameterCouldHaveSideEffects || evaluationResult.ThisCouldHaveSideEffects)
						continue;

					if (evaluationResult.AnyParameterDoesNotHaveInstruction || evaluationResult.ThisHasNoInstruction)
						continue;

					if (evaluationResult.LoadInstructionOtherThanFirstIsTargeted)
						continue;

					// paths that meet at the call would lose the loads of the other path
					if (evaluationResult.AllLoadInstructions.Any() && Inspector.Scan.IsTargeted(evaluationResult.CallInstructionItself))
						continue;

					// Dropping the loads that fed the call and swapping the call for the callee's
					// load leaves a single value pushed where the return value was.
					edits.RemoveInstructionCollection(evaluationResult.AllLoadInstructions);
					edits.Replace(evaluationResult.CallInstructionItself, info.ReplacementInstruction);
					return edits.Apply();
				}
			}

			return PassResult.NoneAvailable;
		}

		private bool IsCallWithDeterminableValue(KnowableCallInstruction call, out ReplacementMethodCall info)
		{
			// We search for methods that just return a constant value.
			info = null;

			// The return type must resolve so that its metadata type and enum status can be read;
			// an unresolvable type makes the call ineligible.
			var resolved = call.Known.ReturnType.Resolve();
			if (resolved == null)
				return false;

			var instructions = call.Known.Body.Instructions;
			// Only a two-instruction body qualifies, for example ldc.i4.s 42 followed by ret.
			if (instructions.Count != 2)
				return false;

			if (!instructions[1].IsReturn())
				return false;

			switch (resolved.MetadataType)
			{
				case MetadataType.Boolean:
				case MetadataType.Char:
				case MetadataType.SByte:
				case MetadataType.Byte:
				case MetadataType.Int16:
				case MetadataType.UInt16:
				case MetadataType.Int32:
				case MetadataType.UInt32:
				case MetadataType.Int64:
				case MetadataType.UInt64:
				case MetadataType.Single:
				case MetadataType.Double:
					if (!instructions[0].IsLdcAny())
						return false;
					info = new ReplacementMethodCall(call.Known, instructions[0]);
					return true;
				case MetadataType.String:
					if (!instructions[0].IsLdStr())
						return false;
					info = new ReplacementMethodCall(call.Known, instructions[0]);
					return true;
			}

			// Return types not matched by the switch reach here; an enum return is accepted only
			// when the body loads an integer constant.
			if (resolved.IsEnum)
			{
				if (!instructions[0].IsLdcIntAny())
					return false;
				info = new ReplacementMethodCall(call.Known, instructions[0]);
				return true;
			}

			return false;
		}
	}
}
