/*
 * Records the outcome of evaluating the stack at one instruction: either a success carrying a
 * StackItem, or a failure made through CreateFailed or a derived type.
 */
using System;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	public class StackEvaluationResult
	{
		public readonly Instruction Instruction;
		protected readonly IBodyInspector _inspector;
		private readonly StackItem _stackItem;
		private readonly bool _failed;

		/// <summary>
		/// Only this constructor marks failure; it is reached through CreateFailed and derived
		/// classes.
		/// </summary>
		protected StackEvaluationResult(IBodyInspector inspector, Instruction instruction)
		{
			_failed = true;
			_inspector = inspector;
			Instruction = instruction;
		}

		public StackEvaluationResult(IBodyInspector inspector, Instruction instruction, StackItem item)
		{
			_failed = false;
			_inspector = inspector;
			Instruction = instruction;
			_stackItem = item;
		}

		public bool Failed { get { return _failed; } }

		public StackItem StackItem
		{
			get
			{
				// Check Failed before reading. A success built with a null item still returns null
				// here.
				if (_failed)
					throw new InvalidOperationException("Property is not valid to use when evaluation failed");

				return _stackItem;
			}
		}

		internal static StackEvaluationResult CreateFailed(IBodyInspector inspector, Instruction instruction)
		{
			return new StackEvaluationResult(inspector, instruction);
		}
	}
}
