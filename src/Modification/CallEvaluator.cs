using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
	/// <summary>
	/// Works out statically which method a call reaches; null means the target is not known.
	/// </summary>
	public class CallEvaluator
	{
		readonly IBodyInspector _inspector;
		readonly UnityLinkContext _context;

		public CallEvaluator(IBodyInspector inspector, UnityLinkContext context)
		{
			_inspector = inspector;
			_context = context;
		}

		public IEnumerable<KnowableCallInstruction> AllNonEmptyKnowableCallsToOtherMethods()
		{
			// Leaves out calls to empty bodies and calls of the method to itself.
			return AllKnowableCalls().Where(c => c.Known.HasNonEmptyBody() && c.Known != _inspector.Body.Method);
		}

		public IEnumerable<KnowableCallInstruction> AllKnowableCalls()
		{
			return AllKnowableCallsIn(_inspector.Body.Instructions);
		}

		public KnowableCallInstruction Evaluate(Instruction instruction)
		{
			if (instruction == null)
				throw new ArgumentNullException(nameof(instruction));
			// Evaluate takes any method-calling instruction, while AllKnowableCalls looks only at
			// call and callvirt.
			if (!instruction.CallsAMethod())
				throw new ArgumentException($"Instruction was not a call instruction : {instruction}");

			return EvaluatePrivate(instruction);
		}

		IEnumerable<KnowableCallInstruction> AllKnowableCallsIn(IEnumerable<Instruction> instructions)
		{
			return instructions
				.Where(i => i.IsCallOrCallVirt())
				.Select(EvaluatePrivate)
				.Where(result => result != null);
		}

		KnowableCallInstruction EvaluatePrivate(Instruction callInstruction)
		{
			// This code should only resolve a call instruction to possibly resolve a method call
			// It should not make decisions about which methods will remain
			// If a call cannot be determined, return not known
			// The call instruction given in will not be modified in any way but may be returned in the result

			if (!(callInstruction.Operand is MethodReference methodReference))
				return null;

			var resolvedMethod = methodReference.Resolve();

			// This should not occur because we should be before removals, and any method call references
			// a method that should be in the assembly and should be able to be resolved
			if (resolvedMethod == null)
				return null;

			var call = new CallInstruction(callInstruction, methodReference, resolvedMethod);

			// A constrained prefix sits directly before the call and carries the type as its
			// operand.
			if (callInstruction.Previous != null && callInstruction.Previous.IsConstrained())
			{
				var constrainedToType = (TypeReference)callInstruction.Previous.Operand;
				var constrainedTo = constrainedToType.Resolve();
				if (constrainedTo != null)
				{
					// This is probably wrong. We should probably only allow this to redirect if there are no overrides
					var constrainedToMethod = constrainedTo.Methods.FirstOrDefault(m => MethodReferenceComparer.AreSignaturesEqual(m, resolvedMethod));
					if (constrainedToMethod != null)
					{
						// The resolved method refers to a method on a valuetype through an interface and a constrained opcode. This points to the interface method as resolved.
						// Inspect the constrained to type, and attempt to point to the implemented method on that value type
						resolvedMethod = constrainedToMethod;
					}
				}
			}

			// Non-virtual targets, and virtual ones with no recorded overrides, are returned as
			// resolved.
			if (resolvedMethod.IsVirtual)
			{
				var overrides = _context.Annotations.GetOverrides(resolvedMethod);

				// If the resolved method is abstract and has one and only one override, you can be confident as to what the resolved method call will be
				// Note that this might not hold true for certain edge cases in generated code where an override was constructed but not instantiated
				// In general, this would be safe and is being allowed to help constant folding passes when it comes to interface methods
				if (resolvedMethod.IsAbstract && overrides != null && overrides.Count == 1)
				{
					resolvedMethod = overrides[0];
				}
				// Attempt to determine the base type to figure out what the call will be
				// This cannot be done on interfaces (which are by definition abstract)
				else if (overrides != null && overrides.Count > 0)
				{
					// Failing to pin down the override makes the whole call unknown rather than
					// falling back to the base method.
					if (TryDetermineCallWithStackEvaluator(call, overrides, out var determinedCall))
						resolvedMethod = determinedCall;
					else
						return null;
				}
			}
			return new KnowableCallInstruction(call, resolvedMethod);
		}

		/// <summary>
		/// determinedCall is null whenever this returns false.
		/// </summary>
		bool TryDetermineCallWithStackEvaluator(CallInstruction call, List<MethodDefinition> overrides, out MethodDefinition determinedCall)
		{
			determinedCall = null;

			// The stack evaluator infers the type of the receiver at this call.
			var stackEvaluationResult = _inspector.StackEvaluator.EvaluateForCall(call);
			if (stackEvaluationResult.Failed)
				return false;

			var thisType = stackEvaluationResult.ThisType;
			if (thisType == null)
				return false;

			var resolvedCallType = thisType.Resolve();
			// We accepted multiple override methods in the case where the type was __exactly__ null.
			// If the this type is not exact, we do not know if it can be further overridden
			if (resolvedCallType == null)
				return false;

			// We cannot determine results if the type is the same as the base call type.
			// This can occur for very dynamic types that return an unspecialized type
			// It probably can occur other ways
			if (resolvedCallType == call.MethodResolved.DeclaringType)
				return false;

			// It's theoretically possible to have more than one match (an overload with Foo<int> and Foo<string>)
			// This only returns a method if there is one.
			var matchingOverrides = overrides.Where(o => o.DeclaringType == resolvedCallType).ToList();
			if (matchingOverrides.Count != 1)
				return false;
			var determinedMethod = matchingOverrides[0];

			// We need to make sure this resolved method is not also overridden itself.
			// This can occur in the indeterminate situation in cancellation logic, where we may not know the complete context of an entire type (like an application class and GameObject)
			var finalOverrides = _context.Annotations.GetOverrides(determinedMethod);
			// An override that is itself overridden could still dispatch further, so the call
			// stays unknown.
			if (finalOverrides != null && finalOverrides.Count > 0)
				return false;

			determinedCall = determinedMethod;
			return true;
		}
	}
}
