using System.Collections.Generic;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
	/// <summary>
	/// Heuristically decides whether a call could be the first thing in the calling method to run a
	/// static constructor of the called type or one of its base types.
	/// </summary>
	public class StaticConstructorAnalyzer
	{
		private readonly IBodyInspector _inspector;

		public StaticConstructorAnalyzer(IBodyInspector inspector)
		{
			_inspector = inspector;
		}


		public bool CouldBeFirstToTriggerACctor(KnowableCallInstruction knowableCall)
		{
			// The answer rests on the nearest non-empty static constructor in the hierarchy. It is
			// false when the hierarchy has none.
			foreach (var cctor in GetTriggerableCctors(knowableCall.Known))
			{
				if (MethodHasOtherUsesOfCctor(_inspector.Body.Method, knowableCall, cctor))
					return false;

				return true; //it definitely is first
			}
			return false;
		}

		public bool CouldBeFirstToTriggerACctor(Instruction callInstruction)
		{
			var evaluated = _inspector.CallEvaluator.Evaluate(callInstruction);
			// A call that cannot be evaluated is assumed to possibly trigger a static constructor.
			if (evaluated == null)
				return true;
			return CouldBeFirstToTriggerACctor(evaluated);
		}

		/// <summary>
		/// True when the calling method already reaches the constructor's declaring type some other
		/// way. That can be a parameter, a local, its own declaring hierarchy, or an operand met
		/// before the given call.
		/// </summary>
		private static bool MethodHasOtherUsesOfCctor(MethodDefinition callingMethod,
			KnowableCallInstruction knowableCall, MethodDefinition cctor)
		{
			//first check if any parameters are of this type
			if (callingMethod.HasParameters)
				foreach (var parameterDefinition in callingMethod.Parameters)
					if (ResolvedTypeMatches(parameterDefinition.ParameterType, cctor.DeclaringType))
						return true;

			//check if any local variables are of this type
			if (callingMethod.Body.HasVariables)
				foreach (var variableDefinition in callingMethod.Body.Variables)
					if (ResolvedTypeMatches(variableDefinition.VariableType, cctor.DeclaringType))
						return true;

			//check if it has a direct call to this cctor
			foreach (var method in GetTriggerableCctors(callingMethod))
				if (method == cctor)
					return true;

			// The scan stops at the call itself, so only earlier instructions count against it.
			foreach (var ins in callingMethod.Body.Instructions)
			{
				//if it's a call that the constant folding code identified as the first real usage then we can bail out here
				if (ins == knowableCall.Instruction)
					return false;

				//these checks are heuristics: there may be false negatives from various hacks and indirections
				if (ins.Operand is TypeReference typeRef)
				{
					if (ResolvedTypeMatches(typeRef, cctor.DeclaringType))
						return true;
				}
				else if (ins.Operand is MemberReference memberRef)
				{
					if (ResolvedTypeMatches(memberRef.DeclaringType, cctor.DeclaringType))
						return true;
					if (ins.Operand is FieldReference fieldRef)
						if (ResolvedTypeMatches(fieldRef.FieldType, cctor.DeclaringType))
							return true;
				}
			}

			return false;
		}

		private static bool ResolvedTypeMatches(TypeReference typeToResolve, TypeDefinition expected)
		{
			// Types whose definition cannot be resolved never match.
			var asDef = typeToResolve.Resolve();
			return asDef != null && asDef == expected;
		}

		private static IEnumerable<MethodDefinition> GetTriggerableCctors(MethodDefinition method)
		{
			return GetTriggerableCctors(method.DeclaringType);
		}

		/// <summary>
		/// Walks the type and its base chain, yielding static constructors that have a body. The
		/// walk ends at the root or at the first base type that cannot be resolved.
		/// </summary>
		private static IEnumerable<MethodDefinition> GetTriggerableCctors(TypeDefinition type)
		{
			while (type != null)
			{
				if (type.HasMethods)
					foreach (var method in type.Methods)
						if (method.IsConstructor && method.IsStatic && !method.EmptyBody())
							yield return method;

				if (type.BaseType == null)
					break;

				type = type.BaseType.Resolve();
			}
		}
	}
}
