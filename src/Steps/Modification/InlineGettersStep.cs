/*
 * Replaces calls to trivial field getters with a direct load of the field. A getter qualifies when
 * its body is exactly ldsfld;ret or ldarg.0;ldfld;ret. IsModifiableCallCommon imports a field
 * reference into the caller and decides whether the field must be made public. For each call, the
 * stack evaluator locates the parameter, receiver and meta instructions, and the static and
 * instance combination decides which of these are removed before the call is swapped for the field
 * load. Unlike constant inlining, every qualifying call in a pass is edited before a single Apply.
 */
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP;
using Unity.IL2CPP.ILPreProcessor;
using Unity.IL2CPP.Portability;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Steps.Modification
{
	public class InlineGettersStep : BaseMethodModificationStep
	{
		public override Feature AssociatedFeature => Feature.InlineGetters;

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

					// a field made public in an assembly that is not linked would stay private in the output
					if (result.MakePublic && !AssemblyUtils.AllowBodyModificationForAssemblyAction(Context, result.ResolvedFieldDefinition.Module.Assembly))
						continue;

					var evaluationResult = Inspector.StackEvaluator.EvaluateForCall(call);

					if (evaluationResult.Failed)
						continue;

					if (evaluationResult.AnyParameterCouldHaveSideEffects)
						continue;

					if (evaluationResult.AnyParameterDoesNotHaveInstruction)
						continue;

					// Instance call, static property - can't be backward immutable, so we're OK
					var isInstanceCallToStaticProperty = !result.ResolvedFieldDefinition.IsStatic && result.Method.IsStatic && result.Method.Parameters.Count == 1;

					// Static call, instance property - call will have side effects, can't be backward immutable
					var isStaticCallToInstanceProperty = result.ResolvedFieldDefinition.IsStatic && !result.Method.IsStatic;

					// With an instance field behind a static one-parameter getter, that argument
					// is the object the ldfld reads, so its load must stay on the stack.
					var removeParameterLoads = !isInstanceCallToStaticProperty;

					if (isStaticCallToInstanceProperty)
					{
						if (evaluationResult.LoadInstructionOtherThanFirstIsTargeted)
							continue;
					}

					if (removeParameterLoads)
					{
						if (evaluationResult.ParameterInstructionOtherThanFirstIsTargeted)
							continue;
					}
					
					// A static field reached through an instance getter: ldsfld needs no object,
					// so the receiver loads are dropped, but only if they are side-effect free and
					// have instructions.
					if (isStaticCallToInstanceProperty)
					{
						if (evaluationResult.ThisCouldHaveSideEffects)
							continue;
						
						if (evaluationResult.ThisHasNoInstruction)
							continue;
						
						edits.RemoveInstructionCollection(evaluationResult.AllThisInstructions);
					}

					if (removeParameterLoads)
					{
						edits.RemoveInstructionCollection(evaluationResult.AllParameterInstructions);
					}

					if (evaluationResult.HasMetaInstructions)
						edits.RemoveInstructionCollection(evaluationResult.MetaInstructions);

					edits.Replace(evaluationResult.CallInstructionItself, result.ReplacementInstruction);
					if (result.MakePublic)
						edits.MakePublic(result.ResolvedFieldDefinition);	
				}
			return edits.Apply();
			}
		}

		private bool IsModifiableCall(KnowableCallInstruction call, MethodDefinition caller, out ReplacementMethodCallForField info)
		{
			// We search for getters that return a readonly field.
			info = null;
			var instructions = call.Known.Body.Instructions;
			Instruction fieldInstruction = null;
			// For example, a static getter body of ldsfld then ret makes that ldsfld the field
			// instruction; any other body leaves it null, which is rejected below.
			if (instructions.Count == 2 && instructions[0].OpCode == OpCodes.Ldsfld && instructions[1].OpCode == OpCodes.Ret)
			{
				// static
				fieldInstruction = instructions[0];
			}
			else if (instructions.Count == 3 && instructions[0].OpCode == OpCodes.Ldarg_0 && instructions[1].OpCode == OpCodes.Ldfld && instructions[2].OpCode == OpCodes.Ret)
			{
				// instance
				fieldInstruction = instructions[1];
			}

			return IsModifiableCallCommon(call, caller, fieldInstruction, out info);
		}

		// Contains the common checks both in IsModifiableCall and for omissible constructor calls
		internal static bool IsModifiableCallCommon(KnowableCallInstruction call, MethodDefinition caller, Instruction fieldInstruction, out ReplacementMethodCallForField info)
		{
			info = null;

			if (fieldInstruction == null)
				return false;

			var field = (FieldReference)fieldInstruction.Operand;
			var resolvedField = field.Resolve();
			if (resolvedField == null)
				return false;

			FieldReference fieldReference;
			if (field.DeclaringType.IsGenericInstance)
			{
				// For a field on a generic instance, the callee must be the definition of the
				// original call's declaring type. The field's declaring type is then resolved
				// against the call's actual generic arguments and imported into the caller's
				// module, so the replacement load names the concrete instantiation.
				if (call.Known.DeclaringType != call.Original.DeclaringType.Resolve())
				{
					// getter isn't devirtualized
					return false;
				}

				var genericDeclaringType = TypeResolver.For(call.CallInstruction.Method.DeclaringType, call.Original).Resolve(field.DeclaringType);
				var importedGenericType = caller.Module.ImportReference(genericDeclaringType, caller);
				fieldReference = caller.Module.ImportReference(new FieldReference(field.Name, caller.Module.ImportReference(field.FieldType, importedGenericType), genericDeclaringType), caller);
			}
			else
				fieldReference = caller.Module.ImportReference(field);

			var needsToBePublic = false;
			// Visibility is only checked when the runtime is not IL2CPP. There, a non-public field
			// that is invisible to the caller either rejects the call or, if visibility changes
			// are allowed, is flagged to be made public.
			if (LinkerOptions.Dotnetruntime != DotnetRuntime.Il2Cpp)
			{
				if (!resolvedField.IsPublic)
				{
					if (!resolvedField.IsVisibileTo(caller))
					{
						if (!LinkerOptions.AllowVisibilityChanges)
							return false;
						needsToBePublic = true;
					}
				}
			}
			info = new ReplacementMethodCallForField(call.Known, fieldInstruction.OpCode, resolvedField, fieldReference, needsToBePublic);
			return true;
		}
	}
}
