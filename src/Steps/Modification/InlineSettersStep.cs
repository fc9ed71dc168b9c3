using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Collections.Generic;
using AlreTro.Modification;

namespace AlreTro.Steps.Modification
{
	/// <summary>
	/// Replaces calls to setters that only store their argument in a field with the store itself.
	/// The argument loads stay on the stack for it.
	/// </summary>
	public class InlineSettersStep : BaseMethodModificationStep
	{
		public override Feature AssociatedFeature => Feature.InlineSetters;

		protected override PassResult Process(MethodDefinition method)
		{
			var calls = Inspector.CallEvaluator.AllNonEmptyKnowableCallsToOtherMethods().ToArray();
			if (calls.Length == 0)
				return PassResult.NoneAvailable;

			if (EnqueueUnprocessedCalls(method, calls))
				return PassResult.WaitingOnDependencies;

			using (var edits = Edit())
			{
				foreach (var call in calls)
				{
					if (!IsModifiableCall(call, method, out var result))
						continue;

					if (!AllowedToRemoveCall(call))
						continue;

					// a field made public in an assembly that is not linked would stay private in the output
					if (result.MakePublic && !AssemblyUtils.AllowBodyModificationForAssemblyAction(Context, result.ResolvedFieldDefinition.Module.Assembly))
						continue;

					var evaluationResult = Inspector.StackEvaluator.EvaluateForCall(call);
					if (evaluationResult.Failed)
						continue;

					// The arguments the call pops are exactly the values the store pops, in the same order
					if (evaluationResult.HasMetaInstructions)
						edits.RemoveInstructionCollection(evaluationResult.MetaInstructions);

					edits.Replace(evaluationResult.CallInstructionItself, result.ReplacementInstruction);
					if (result.MakePublic)
						edits.MakePublic(result.ResolvedFieldDefinition);
				}
				return edits.Apply();
			}
		}

		private static bool IsModifiableCall(KnowableCallInstruction call, MethodDefinition caller, out ReplacementMethodCallForField info)
		{
			// We search for setters that store their only argument in a field, with nothing left for the call to pop.
			info = null;
			var known = call.Known;
			var instructions = known.Body.Instructions;
			Instruction fieldInstruction = null;
			// Static form: one parameter, ldarg.0; stsfld; ret.
			if (!known.HasThis && known.Parameters.Count == 1 && Matches(instructions, OpCodes.Ldarg_0, OpCodes.Stsfld, OpCodes.Ret))
			{
				// static
				fieldInstruction = instructions[1];
			}
			else if (known.Parameters.Count + (known.HasThis ? 1 : 0) == 2 && Matches(instructions, OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Stfld, OpCodes.Ret))
			{
				// instance
				fieldInstruction = instructions[2];
			}

			// The field checks and the visibility handling are shared with the getter step.
			if (!InlineGettersStep.IsModifiableCallCommon(call, caller, fieldInstruction, out info))
				return false;

			// readonly fields may only be stored by the constructors of their type
			return !info.ResolvedFieldDefinition.IsInitOnly;
		}

		/// <summary>
		/// True only when the body has exactly these opcodes, in this order.
		/// </summary>
		private static bool Matches(Collection<Instruction> instructions, params OpCode[] opCodes)
		{
			if (instructions.Count != opCodes.Length)
				return false;

			for (var i = 0; i < opCodes.Length; i++)
			{
				if (instructions[i].OpCode != opCodes[i])
					return false;
			}
			return true;
		}
	}
}
