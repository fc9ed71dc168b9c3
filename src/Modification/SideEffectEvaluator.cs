using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
	/// <summary>
	/// Returns true whenever removing the code could change behaviour; false only for the cases
	/// recognised below.
	/// </summary>
	public class SideEffectEvaluator
	{
		private readonly IBodyInspector _inspector;

		public SideEffectEvaluator(IBodyInspector inspector)
		{
			_inspector = inspector;
		}

		public bool CouldHaveSideEffects(IEnumerable<StackItem> collection)
		{
			if (collection == null) throw new ArgumentNullException(nameof(collection));

			return collection.Any(CouldHaveSideEffects);
		}

		public bool CouldHaveSideEffects(StackItem stackItem)
		{
			if (stackItem == null) throw new ArgumentNullException(nameof(stackItem));
			// The item's own instruction is checked first; the full instruction list is scanned
			// only when it also has loads.
			if (stackItem.HasInstruction && CouldHaveSideEffects(stackItem.Item))
				return true;

			if (!stackItem.HasLoads)
				return false;

			return CouldHaveSideEffects(stackItem.AllInstructions);
		}

		public bool CouldHaveSideEffects(IEnumerable<Instruction> collection)
		{
			if (collection == null) throw new ArgumentNullException(nameof(collection));

			return collection.Any(CouldHaveSideEffects);
		}

		public bool CouldHaveSideEffects(Instruction ins)
		{
			//returns true if there's some chance it could have side effects if run and thus can not be removed

			if (ins == null) throw new ArgumentNullException(nameof(ins));

			//figure out what it's calling and if it's safe
			if (ins.CallsAMethod() && ins.Operand is MethodReference method)
			{
				if (IsWhitelisted(method))
					return false;

				// Checked before the ctor test: even an empty constructor cannot be dropped if
				// this call might be what first runs a static constructor.
				if (_inspector.StaticConstructorAnalyzer.CouldBeFirstToTriggerACctor(ins))
					return true;

				if (ins.IsNewObj() && IsCtorThatCanBeSafelyRemoved(method))
					return false;

				return true;
			}

			//don't know what it's calling
			if (ins.StackPopCount() == 0)
				//it doesn't pop any items off the stack(ie consume an operand at all) so.. like a nop or ldarg or ldloc
				return false;

			//now figure out if what it does have side effects on its own(nb: stack side effects are captured elsewhere)

			switch (ins.OpCode.Code)
			{
				case Code.Dup:
				case Code.Unbox:
				case Code.Box:
				case Code.Unbox_Any:
					return false;
			}

			//not sure what it is just to be safe going to assume
			if (ins.IsLoad())
				return false;

			return true;
		}

		private static bool IsCtorThatCanBeSafelyRemoved(MethodReference ctorReference)
		{
			if (ctorReference == null || ctorReference.Name != ".ctor")
				return false;

			// Ctors that cannot be resolved or have no body cannot be inspected, so they are kept.
			var ctorToTest = ctorReference.Resolve();
			if (ctorToTest == null)
				return false;

			if (!ctorToTest.HasBody)
				return false;

			if (ctorToTest.EmptyBody())
				return true;

			//System.Object is pretty loadbearing and is inserted in lots of places when not needed.
			//So as a special case if the ctor has a base class of Object and the base class call is to the base ctor then allow it
			if (ctorToTest.Body.Instructions.Count == 3)
			{
				// Shape ldarg.0; call X; ret forwards to X, so recursing on X decides it; the
				// chain ends at an empty body or a failed check.
				if (
					ctorToTest.Body
						.Instructions[0].IsLdarg0() &&
					ctorToTest.Body.Instructions[1].OpCode.Code == Code.Call &&
					ctorToTest.Body.Instructions[2].IsReturn()
				)
				{
					return IsCtorThatCanBeSafelyRemoved(ctorToTest.Body.Instructions[1].Operand as MethodReference);
				}
			}

			return false;
		}

		private static bool IsWhitelisted(MethodReference method)
		{
			// Matched against the full signature string, so return type and parameters must match
			// exactly.
			switch (method.FullName)
			{
				case "System.OperatingSystem System.Environment::get_OSVersion()":
					return true;
			}

			return false;
		}
	}
}
