/*
 * Infers the static type of a call's receiver by following the value that reached the call back to
 * its source. Exception items give their handler's catch type, and dup items are followed to the
 * original. Instruction items give the type their instruction pushes, taken from a method, type or
 * field operand, a local, an argument, or a constant opcode. Null means the type could not be
 * determined.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
	public class StackItemTypeEvaluator
	{
		public StackItemTypeEvaluator()
		{
		}


		public static TypeReference EvaluateThisOfCall(CallInstruction call, StackItem stackItem)
		{
			// The precondition requires the stack item to be the call itself, not one of its
			// loads.
			if (!stackItem.Item.IsCallAny())
				throw new ArgumentException(string.Format("{0} is not a call instruction.  It is : {1} ", stackItem, stackItem.Item));

			var method = call.MethodResolved;
			// Static methods have no receiver, so there is nothing to infer.
			if (method.IsStatic)
				return null;

			var thisStackItem = stackItem.Loads[0];
			return AttemptToFigureOutType(thisStackItem);
		}

		private static TypeReference AttemptToFigureOutType(StackItem stackItem)
		{
			if (stackItem == null)
				return null;

			var e = stackItem as ExceptionStackItem;
			if (e != null)
				return e.Handler.CatchType;
			var d = stackItem as DupStackItem;
			// Recurses, so a chain of dups, such as a dup of a dup, is followed back to the first
			// non-dup item.
			if (d != null)
				return AttemptToFigureOutType(d.OriginalDuplicated);
			if (stackItem.HasInstruction)
				return GetPushTypeOfInstruction(stackItem.Item, stackItem);

			return null;
		}

		private static TypeReference GetPushTypeOfInstruction(Instruction instruction, StackItem stackItem)
		{
			// Instructions that push nothing return null before their operand is examined.
			if (instruction.StackPushCount() == 0)
				return null;

			// A method operand is checked before a type operand, and any other type operand is
			// returned as it stands.
			if (instruction.Operand != null)
			{
				var calledMethod = instruction.Operand as MethodReference;
				if (calledMethod != null)
					return GetPushTypeForMethod(instruction, calledMethod);
				var t = instruction.Operand as TypeReference;
				if (t != null)
					return t;
				if (instruction.IsLoadField())
				{
					var field = (FieldReference) instruction.Operand;
					return field.FieldType;
				}
			}
			if (instruction.IsLoadLocal())
			{
				// Uses the local's declared type, not the type of whatever value was last stored
				// into it.
				var local = stackItem.Body.GetVariableDefinitionForLocal(instruction);
				return local.VariableType;
			}
			if (instruction.IsLoadArg())
				return GetPushTypeForLoadArg(instruction, stackItem);
			if (instruction.IsLdcInt32())
				return stackItem.Body.Method.Module.TypeSystem.Int32;
			if (instruction.IsLdcInt64())
				return stackItem.Body.Method.Module.TypeSystem.Int64;
			if (instruction.IsLdcFloat32())
				return stackItem.Body.Method.Module.TypeSystem.Single;
			if (instruction.IsLdcFloat64())
				return stackItem.Body.Method.Module.TypeSystem.Double;
			if (instruction.IsLdStr())
				return stackItem.Body.Method.Module.TypeSystem.String;
			return null;
		}

		private static TypeReference GetPushTypeForMethod(Instruction instruction, MethodReference calledMethod)
		{
			// newobj pushes an instance of the constructor's declaring type, and call or callvirt
			// pushes the return type. Other opcodes with a method operand give null.
			if (instruction.OpCode.Code == Code.Newobj)
				return calledMethod.DeclaringType;
			if (instruction.IsCallOrCallVirt())
				return calledMethod.ReturnType;
			return null;
		}

		private static TypeReference GetPushTypeForLoadArg(Instruction instruction, StackItem stackItem)
		{
			// The operand form of ldarg already names the parameter, so no index arithmetic is
			// needed.
			if (instruction.Operand is ParameterDefinition)
				return ((ParameterReference) instruction.Operand).ParameterType;

			// Short forms are resolved by index, and in instance methods slot 0 is the implicit
			// this. For example, ldarg.0 gives the declaring type and ldarg.2 becomes
			// Parameters[1]; in a static method, ldarg.2 is Parameters[2].
			var i = instruction.GetLoadOrStoreIndex();
			var hasThis = stackItem.Body.Method.HasThis;
			if (i == 0 && hasThis)
				return stackItem.Body.Method.DeclaringType;
			if (hasThis)
				i--;
			var parameter = stackItem.Body.Method.Parameters[i];
			return parameter.ParameterType;
		}
	}
}
