/*
 * Computes how many stack values an instruction pops, pushes or changes in net. It starts from the
 * opcode's declared stack behaviour and corrects method-calling instructions using the referenced
 * method's this, parameters and return type. The overload taking a StackEvaluationResultForCall
 * adds the net counts of the call's parameter and this items to the call's own.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP;
using Unity.IL2CPP.Portability;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
	static class StackCountUtils
	{
		public static int PopCountFor(Instruction ins)
		{
			var count = ins.OpCode.StackBehaviourPop.StackCount();

			if (ins.CallsAMethod() && ins.Operand is MethodReference)
			{
				var method = ins.Operand as MethodReference;
				// A newobj on an instance method and any static method each pop one less than the
				// opcode base, and every declared parameter adds one.
				if (method.HasThis && ins.IsNewObj()) count--;
				if (!method.HasThis) count--;
				if (method.HasParameters) count += method.Parameters.Count;
			}

			return count;
		}

		public static int PushCountFor(Instruction ins)
		{
			var count = ins.OpCode.StackBehaviourPush.StackCount();

			if (ins.CallsAMethod() && ins.Operand is MethodReference)
			{
				var method = ins.Operand as MethodReference;
				// A call-type instruction to a void method pushes one less than the opcode base.
				if (ins.IsCallAny() && method.ReturnType.IsVoid()) count--;
			}

			return count;
		}

		public static int NetStackCountFor(StackEvaluationResultForCall evalResult)
		{
			var count = NetStackCountFor(evalResult.CallInstructionItself);

			if (evalResult.HasParameters)
				count += evalResult.Parameters.Sum(p => p.NetStackCount);

			if (evalResult.HasThis)
				count += evalResult.This.NetStackCount;

			return count;
		}

		public static int NetStackCountFor(Instruction ins)
		{
			if (ins == null)
				throw new ArgumentNullException("ins");

			var count = ins.OpCode.StackBehaviourPush.StackCount() - ins.OpCode.StackBehaviourPop.StackCount();

			if (ins.CallsAMethod() && ins.Operand is MethodReference)
			{
				var method = ins.Operand as MethodReference;
				count += NetStackCountForCall(ins, method);
			}

			return count;
		}

		/// <summary>
		/// Worked values: an instance call with two parameters returning int gives -1 - 2 + 1 = -2;
		/// newobj with one parameter gives 0 - 1 + 1 = 0; a static void call with none gives 0.
		/// </summary>
		public static int NetStackCountForCall(Instruction ins, MethodReference method)
		{
			var count = 0;

			if (method.HasThis)
				if (ins.OpCode.Code != Code.Newobj)
					count--;

			if (method.HasParameters)
				count -= method.Parameters.Count;

			if (!method.ReturnType.IsVoid() || ins.OpCode.Code == Code.Newobj)
				count++;

			return count;
		}
	}
}
