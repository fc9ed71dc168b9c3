/*
 * Splits the evaluated stack item of a call into its receiver and its argument loads, and
 * remembers a type for the receiver and any `constrained` prefix among the item's meta
 * instructions. The rest of the class answers questions about those parts. Side-effect checks go
 * through the inspector's side-effect evaluator, and targeting checks go through its scan. The
 * flattened instruction sequences list receiver instructions before argument instructions.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Portability;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification.Stack
{
	public class StackEvaluationResultForCall : StackEvaluationResult
	{
		public readonly CallInstruction CallInstruction;
		public readonly ReadOnlyCollection<StackItem> Parameters;
		public readonly StackItem This;
		private readonly TypeReference _thisType;
		private readonly Instruction _constraint;


		/// <summary>
		/// Builds a result that carries only the call itself. This, Parameters, the receiver type
		/// and the constraint stay null, so the receiver and parameter queries report false and the
		/// load sequences are empty.
		/// </summary>
		private StackEvaluationResultForCall(IBodyInspector inspector, CallInstruction callInstruction) : base(inspector, callInstruction.Instruction)
		{
			CallInstruction = callInstruction;
		}


		public StackEvaluationResultForCall(IBodyInspector inspector, CallInstruction callInstruction, StackItem callStackItem, TypeReference thisType) : base(inspector, callInstruction.Instruction, callStackItem)
		{
			CallInstruction = callInstruction;


			// For an instance call, Loads[0] is the receiver. For example, an instance method with
			// two parameters has three loads: This is Loads[0] and Parameters is Loads[1] and
			// Loads[2].
			if (callInstruction.Method.HasThis)
				This = callStackItem.Loads[0];

			// When the method declares no parameters, Parameters stays null, so HasParameters is
			// false even for an instance call that has a receiver.
			if (callInstruction.Method.HasParameters)
			{
				if (callInstruction.Method.HasThis)
					Parameters = callStackItem.Loads.Skip(1).ToArray().AsReadOnlyPortable();
				else
					Parameters = callStackItem.Loads;
			}

			_thisType = thisType;
			
			// The null-conditional operator covers items with no meta instructions. Only the first
			// `constrained` prefix is kept, and ConstraintType reads its operand.
			_constraint = callStackItem.MetaInstructions?.FirstOrDefault(ins => ins.OpCode.Code == Code.Constrained);
		}


		public Instruction CallInstructionItself => CallInstruction.Instruction;


		public bool HasThis => This != null;

		public bool HasParameters => Parameters != null;



		public bool HasConstraint => _constraint != null;
		public bool HasMetaInstructions => StackItem.HasMetaInstructions;

		public TypeReference ThisType => _thisType;

		/// <summary>
		/// Yields null both when there is no constrained prefix and when its operand is not a
		/// TypeReference.
		/// </summary>
		public TypeReference ConstraintType => HasConstraint ? _constraint.Operand as TypeReference : null;


		public bool AnyParameterCouldHaveSideEffects
		{
			get
			{
				if (Parameters == null)
					return false;
				return Parameters.Any(_inspector.SideEffectEvaluator.CouldHaveSideEffects);
			}
		}

		public bool AnyParameterDoesNotHaveInstruction
		{
			get
			{
				if (Parameters == null)
					return false;
				return Parameters.Any(p => !p.HasInstruction);
			}
		}



		public bool ThisCouldHaveSideEffects
		{
			get
			{
				if (This == null)
					return false;

				return _inspector.SideEffectEvaluator.CouldHaveSideEffects(This);
			}
		}

		public bool ThisHasNoInstruction
		{
			get
			{
				if (This == null)
					return false;

				return !This.HasInstruction;
			}
		}


		/// <summary>
		/// Skip(1) drops only the very first instruction of the receiver, or of the first argument
		/// when there is no receiver. The property is true if any later load instruction is
		/// reported as targeted by the inspector's scan.
		/// </summary>
		public bool LoadInstructionOtherThanFirstIsTargeted
		{
			get { return AllLoadInstructions.Skip(1).Any(ins => _inspector.Scan.IsTargeted(ins)); }
		}


		/// <summary>
		/// Same check as above, but the receiver's instructions are excluded, so the skipped
		/// instruction is the first one of the first argument.
		/// </summary>
		public bool ParameterInstructionOtherThanFirstIsTargeted
		{
			get { return AllParameterInstructions.Skip(1).Any(ins => _inspector.Scan.IsTargeted(ins)); }
		}




		public System.Collections.Generic.IEnumerable<Instruction> AllParameterInstructions
		{
			get
			{
				if (Parameters == null)
					yield break;

				foreach (var p in Parameters)
				{
					foreach (var ins in p.AllInstructions)
						yield return ins;
				}
			}
		}

		public System.Collections.Generic.IEnumerable<Instruction> AllThisInstructions
		{
			get
			{
				if (This == null)
					yield break;

				foreach (var ins in This.AllInstructions)
					yield return ins;
			}
		}

		/// <summary>
		/// The receiver's instructions come first and the arguments follow in order, so index 0
		/// here is the receiver's first instruction when there is one.
		/// </summary>
		public System.Collections.Generic.IEnumerable<Instruction> AllLoadInstructions
		{
			get
			{
				foreach (var ins in AllThisInstructions)
					yield return ins;
				foreach (var ins in AllParameterInstructions)
					yield return ins;
			}
		}

		public System.Collections.Generic.IEnumerable<Instruction> AllInstructions => StackItem.AllInstructions;
		public System.Collections.Generic.IEnumerable<Instruction> MetaInstructions => StackItem.MetaInstructions;


		/// <summary>
		/// Meta prefixes such as `constrained` are yielded before the call instruction they belong
		/// to.
		/// </summary>
		public System.Collections.Generic.IEnumerable<Instruction> CallPlusMetaInstructions
		{
			get
			{
				if (MetaInstructions != null)
					foreach (var ins in MetaInstructions)
						yield return ins;
				yield return CallInstruction.Instruction;
			}
		}


		/// <summary>
		/// Yields the receiver first and then the arguments, so for an instance call with
		/// parameters this matches the order of the call item's Loads.
		/// </summary>
		public System.Collections.Generic.IEnumerable<StackItem> AllLoads
		{
			get
			{
				if (This != null)
					yield return This;
				if (Parameters != null)
					foreach (var p in Parameters)
						yield return p;
			}
		}


		/// <summary>
		/// Creates a result set that is only valid for reporting up the stack, ie: we have determined an unknown item is being created.  
		/// </summary>
		public static StackEvaluationResultForCall GetUnknown(IBodyInspector inspector, CallInstruction callInstruction)
		{
			return new StackEvaluationResultForCall(inspector, callInstruction);
		}
	}
}
