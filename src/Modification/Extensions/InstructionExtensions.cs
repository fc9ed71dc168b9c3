/*
 * Extension helpers for Mono.Cecil instructions. They classify opcodes, walk a method body through
 * its Next/Previous links, find which instructions branch to which, read ldc constants, and pair
 * stores with loads of the same slot. Follow computes reachability from an instruction: it follows
 * branches, switch tables and fall-through, and on a leave it first enters the exception handlers
 * that the leave runs, using a HandlerFollower to decide where to stop inside each one. ToRanges
 * turns an ordered instruction array into runs of adjacent instructions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Portability;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Extensions
{
	/// <summary>
	/// Stateless helpers; each method works only on the instruction chain it is given, so the
	/// linked list must not be edited while an enumerator from here is still running.
	/// </summary>
	public static class InstructionExtensions
	{
		/// <summary>
		/// Counts both ends, so start, a, b, end gives 4 and start == end gives 1; throws
		/// InvalidOperationException if end cannot be reached by following Next.
		/// </summary>
		public static int CountTo(this Instruction start, Instruction end)
		{
			return start.CollectForwardUntil(end).Count();
		}

		public static InstructionRange CreateRange(this Instruction start, Instruction end)
		{
			return new InstructionRange(start, end);
		}

		/// <summary>
		/// Passing null as end makes the walk stop quietly at the last instruction of the body
		/// instead of throwing.
		/// </summary>
		public static IEnumerable<Instruction> CollectForwardToEndOfBody(this Instruction ins)
		{
			return ins.CollectForwardUntil(null);
		}

		/// <summary>
		/// Lazy iterator: start is yielded before any check, end is included, and the no-path
		/// exception is raised only while enumerating, not when the method is called.
		/// </summary>
		public static IEnumerable<Instruction> CollectForwardUntil(this Instruction start, Instruction end)
		{
			Instruction next = start;
			yield return start;
			while (next != end)
			{
				next = next.Next;
				// Running off the end of the chain is normal when end is null; otherwise end lies
				// before start or is not in this body.
				if (next == null)
				{
					if (end == null)
						yield break;
					throw new InvalidOperationException(string.Format("No path from start {0} leads to end {1}", start, end));
				}
				yield return next;
			}
		}

		public static bool IsCallOrCallVirt(this Instruction ins)
		{
			if (ins.OpCode.Code != Code.Call)
				return ins.OpCode.Code == Code.Callvirt;
			return true;
		}

		/// <summary>
		/// Unlike IsCallOrCallVirt, this also counts calli.
		/// </summary>
		public static bool IsCallAny(this Instruction ins)
		{
			if (ins.OpCode.Code != Code.Call && ins.OpCode.Code != Code.Callvirt)
				return ins.OpCode.Code == Code.Calli;
			return true;
		}

		public static bool IsConstrained(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Constrained;
		}

		public static bool IsDup(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Dup;
		}

		public static bool IsInitObj(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Initobj;
		}

		public static bool IsPop(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Pop;
		}

		public static bool IsNewObj(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Newobj;
		}

		public static bool IsNewArr(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Newarr;
		}

		/// <summary>
		/// True for call, callvirt, calli and newobj, since newobj invokes a constructor.
		/// </summary>
		public static bool CallsAMethod(this Instruction ins)
		{
			if (!ins.IsCallAny())
				return ins.IsNewObj();
			return true;
		}

		/// <summary>
		/// Scans from start up to but not including end, and reports true on leave, leave.s or
		/// rethrow. The walk follows Next with no null check, so end must be reachable forward from
		/// start.
		/// </summary>
		public static bool RangeContainsTry(this Instruction start, Instruction end)
		{
			for (Instruction ins = start; ins != end; ins = ins.Next)
			{
				if (ins.OpCode.Code != Code.Leave && ins.OpCode.Code != Code.Leave_S && ins.OpCode.Code != Code.Rethrow)
					continue;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Yields one TargetedInstruction per operand slot equal to target, so a switch that lists
		/// target in two cases gives two results with different indices.
		/// </summary>
		public static IEnumerable<TargetedInstruction> TargetedInstructionsTo(this IEnumerable<Instruction> instructions, Instruction target)
		{
			if (target == null)
				throw new ArgumentNullException("target");
			return instructions.VisitInstructionsTargetingInstructions(((by, targetIns) => target == targetIns), TargetedInstruction.Create);
		}

		public static IEnumerable<TargetedInstruction> TargetedInstructions(this IEnumerable<Instruction> instructions)
		{
			return instructions.VisitInstructionsTargetingInstructions(((by, targetIns) => true), TargetedInstruction.Create);
		}

		public static IEnumerable<Instruction> BranchesTo(this IEnumerable<Instruction> instructions, Instruction target)
		{
			if (target == null)
				throw new ArgumentNullException("target");
			// Returns the branching instruction itself, once per matching slot, so one switch can
			// appear more than once.
			return instructions.VisitInstructionsTargetingInstructions(((by, targetIns) => target == targetIns), ((by, targetIns, index, byTargets) => by));
		}

		/// <summary>
		/// Handles two operand shapes. A single Instruction operand (branches, leave) is reported
		/// with index -1 and no array. An array operand is treated as a switch table and is cast to
		/// Instruction[]; each entry is reported with its position and the whole table.
		/// </summary>
		private static IEnumerable<TResult> VisitInstructionsTargetingInstructions<TResult>(
			this IEnumerable<Instruction> instructions,
			Func<Instruction, Instruction, bool> include,
			Func<Instruction, Instruction, int, Instruction[], TResult> createResult)
		{
			foreach (Instruction instruction in instructions)
			{
				// Instructions with no operand, or with a non-instruction operand such as a field
				// or a constant, are skipped.
				if (instruction.Operand != null)
				{
					if (instruction.Operand is Instruction)
					{
						Instruction operand = (Instruction) instruction.Operand;
						if (include(instruction, operand))
							yield return createResult(instruction, operand, -1, null);
					}
					else if (instruction.Operand.GetType().IsArray)
					{
						Instruction[] targets = (Instruction[]) instruction.Operand;
						for (int index = 0; index < targets.Length; ++index)
						{
							Instruction targetIns = targets[index];
							if (include(instruction, targetIns))
								yield return createResult(instruction, targetIns, index, targets);
						}
					}
				}
			}
		}

		public static bool IsLoadField(this Instruction ins)
		{
			return ins.OpCode.IsLoadField();
		}

		public static bool IsLoadFieldInstance(this Instruction ins)
		{
			return ins.OpCode.IsLoadFieldInstance();
		}

		public static bool IsLoadFieldStatic(this Instruction ins)
		{
			return ins.OpCode.IsLoadFieldStatic();
		}

		public static bool IsLoadConstant(this Instruction ins)
		{
			return ins.OpCode.IsLoadConstant();
		}

		public static bool IsStoreField(this Instruction ins)
		{
			return ins.OpCode.IsStoreField();
		}

		public static bool IsLoadLocal(this Instruction ins)
		{
			return ins.OpCode.IsLoadLocal();
		}

		public static bool IsStoreLocal(this Instruction ins)
		{
			return ins.OpCode.IsStoreLocal();
		}

		public static bool IsLoadOrStoreLocal(this Instruction ins)
		{
			if (!ins.IsLoadLocal())
				return ins.IsStoreLocal();
			return true;
		}

		public static bool IsLoadArg(this Instruction ins)
		{
			return ins.OpCode.IsLoadArg();
		}

		public static bool IsStoreArg(this Instruction ins)
		{
			return ins.OpCode.IsStoreArg();
		}

		public static bool IsLoadOrStoreArg(this Instruction ins)
		{
			if (!ins.IsLoadArg())
				return ins.IsStoreArg();
			return true;
		}

		/// <summary>
		/// Counts constant loads as loads; element and indirect loads are not included.
		/// </summary>
		public static bool IsLoad(this Instruction ins)
		{
			if (!(ins.IsLoadArg() || ins.IsLoadLocal() || ins.IsLoadField()))
				return ins.IsLoadConstant();
			return true;
		}

		/// <summary>
		/// Covers argument, local and field stores only; element and indirect stores are not
		/// included.
		/// </summary>
		public static bool IsStore(this Instruction ins)
		{
			if (!(ins.IsStoreArg() || ins.IsStoreLocal()))
				return ins.IsStoreField();
			return true;
		}

		public static bool IsStoreElement(this Instruction ins)
		{
			return ins.OpCode.IsStoreElement();
		}

		public static bool IsLoadElement(this Instruction ins)
		{
			return ins.OpCode.IsLoadElement();
		}

		public static bool IsLoadIndirect(this Instruction ins)
		{
			return ins.OpCode.IsLoadIndirect();
		}

		/// <summary>
		/// In Cecil's opcode table switch has FlowControl.Cond_Branch, so it counts as a
		/// conditional branch here; Follow relies on this.
		/// </summary>
		public static bool IsConditionalBranch(this Instruction ins)
		{
			return ins.OpCode.FlowControl == FlowControl.Cond_Branch;
		}

		/// <summary>
		/// leave and leave.s also have FlowControl.Branch, so they count here too; Follow therefore
		/// checks IsLeave first.
		/// </summary>
		public static bool IsUnconditionalBranch(this Instruction ins)
		{
			return ins.OpCode.FlowControl == FlowControl.Branch;
		}

		public static bool IsReturn(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Ret;
		}

		public static bool IsBranch(this Instruction ins)
		{
			if (!ins.IsUnconditionalBranch())
				return ins.IsConditionalBranch();
			return true;
		}

		public static IEnumerable<Instruction> Branches(this IEnumerable<Instruction> instructions)
		{
			return instructions.Where(IsBranch);
		}

		/// <summary>
		/// Strictly after: walks forward from other, so ins == other gives false. Cost is linear in
		/// the distance to the end of the body.
		/// </summary>
		public static bool OccursAfter(this Instruction ins, Instruction other)
		{
			if (other == null)
				throw new ArgumentNullException("other");
			for (Instruction following = other.Next; following != null; following = following.Next)
			{
				if (following == ins)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Mirror of OccursAfter, walking Previous links from other toward the start of the body.
		/// </summary>
		public static bool OccursBefore(this Instruction ins, Instruction other)
		{
			if (other == null)
				throw new ArgumentNullException("other");
			for (Instruction preceding = other.Previous; preceding != null; preceding = preceding.Previous)
			{
				if (preceding == ins)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Both ends are inclusive. If start comes after end, only the two endpoints themselves
		/// return true.
		/// </summary>
		public static bool IsInRange(this Instruction ins, Instruction start, Instruction end)
		{
			if (ins == start || ins == end)
				return true;
			if (ins.OccursAfter(start))
				return ins.OccursBefore(end);
			return false;
		}

		public static bool IsLdcAny(this Instruction instruction)
		{
			if (!instruction.IsLdcIntAny())
				return instruction.IsLdcFloatAny();
			return true;
		}

		public static bool IsLdcIntAny(this Instruction instruction)
		{
			if (!instruction.IsLdcInt32())
				return instruction.IsLdcInt64();
			return true;
		}

		/// <summary>
		/// Only integer constants are checked, so ldc.r4 0.0 and ldc.r8 0.0 return false.
		/// </summary>
		public static bool IsLdcZero(this Instruction instruction)
		{
			if (instruction.TryGetOperandAsInt(out var intValue))
				return intValue == 0;
			if (instruction.TryGetOperandAsLong(out var longValue))
				return longValue == 0;
			return false;
		}

		public static bool IsLdcFloatAny(this Instruction instruction)
		{
			if (!instruction.IsLdcFloat32())
				return instruction.IsLdcFloat64();
			return true;
		}

		public static bool IsLdcInt32(this Instruction instruction)
		{
			return instruction.OpCode.IsLdcInt32();
		}

		public static bool IsLdcInt64(this Instruction instruction)
		{
			return instruction.OpCode.IsLdcInt64();
		}

		public static bool IsLdcFloat32(this Instruction instruction)
		{
			return instruction.OpCode.IsLdcFloat32();
		}

		public static bool IsLdcFloat64(this Instruction instruction)
		{
			return instruction.OpCode.IsLdcFloat64();
		}

		public static bool IsLdStr(this Instruction instruction)
		{
			return instruction.OpCode.IsLdStr();
		}

		public static StatsInstruction ToStats(this Instruction ins)
		{
			if (ins == null)
				return null;
			return new StatsInstruction(ins);
		}

		public static StatsInstruction ToStats(this ReplacementInstruction ins)
		{
			return new StatsInstruction(ins);
		}

		public static IEnumerable<StatsInstruction> ToStats(this IEnumerable<Instruction> ins)
		{
			return ins.Select(ToStats);
		}

		public static IEnumerable<StatsInstruction> ToStats(this IEnumerable<ReplacementInstruction> ins)
		{
			return ins.Select(ToStats);
		}

		/// <summary>
		/// The short forms carry their value in the opcode. The ldc.i4.s operand is stored as
		/// sbyte, so it is unboxed as sbyte and widened, for example -2 stays -2. ldc.i8 returns
		/// false here.
		/// </summary>
		public static bool TryGetOperandAsInt(this Instruction ins, out int value)
		{
			switch (ins.OpCode.Code)
			{
				case Code.Ldc_I4_M1:
					value = -1;
					return true;
				case Code.Ldc_I4_0:
					value = 0;
					return true;
				case Code.Ldc_I4_1:
					value = 1;
					return true;
				case Code.Ldc_I4_2:
					value = 2;
					return true;
				case Code.Ldc_I4_3:
					value = 3;
					return true;
				case Code.Ldc_I4_4:
					value = 4;
					return true;
				case Code.Ldc_I4_5:
					value = 5;
					return true;
				case Code.Ldc_I4_6:
					value = 6;
					return true;
				case Code.Ldc_I4_7:
					value = 7;
					return true;
				case Code.Ldc_I4_8:
					value = 8;
					return true;
				case Code.Ldc_I4:
					value = (int) ins.Operand;
					return true;
				case Code.Ldc_I4_S:
					value = (sbyte) ins.Operand;
					return true;
				default:
					value = 0;
					return false;
			}
		}

		/// <summary>
		/// Reinterprets the bits of the int32 constant, so ldc.i4 -1 yields 4294967295.
		/// </summary>
		public static bool TryGetOperandAsUInt(this Instruction ins, out uint value)
		{
			switch (ins.OpCode.Code)
			{
				case Code.Ldc_I4_0:
					value = 0U;
					return true;
				case Code.Ldc_I4_1:
					value = 1U;
					return true;
				case Code.Ldc_I4_2:
					value = 2U;
					return true;
				case Code.Ldc_I4_3:
					value = 3U;
					return true;
				case Code.Ldc_I4_4:
					value = 4U;
					return true;
				case Code.Ldc_I4_5:
					value = 5U;
					return true;
				case Code.Ldc_I4_6:
					value = 6U;
					return true;
				case Code.Ldc_I4_7:
					value = 7U;
					return true;
				case Code.Ldc_I4_8:
					value = 8U;
					return true;
				case Code.Ldc_I4:
					value = (uint) (int) ins.Operand;
					return true;
				case Code.Ldc_I4_S:
					value = (uint) (sbyte) ins.Operand;
					return true;
				default:
					value = 0U;
					return false;
			}
		}

		/// <summary>
		/// Only ldc.i8 qualifies; 32-bit constants return false even when the value fits.
		/// </summary>
		public static bool TryGetOperandAsLong(this Instruction ins, out long value)
		{
			if (ins.OpCode.Code == Code.Ldc_I8)
			{
				value = (long) ins.Operand;
				return true;
			}
			value = 0L;
			return false;
		}

		/// <summary>
		/// Same bit reinterpretation as the uint case: ldc.i8 -1 becomes ulong.MaxValue.
		/// </summary>
		public static bool TryGetOperandAsULong(this Instruction ins, out ulong value)
		{
			if (ins.OpCode.Code == Code.Ldc_I8)
			{
				value = (ulong) (long) ins.Operand;
				return true;
			}
			value = 0UL;
			return false;
		}

		/// <summary>
		/// Matches the stloc.0 short form, or any opcode for which IsStoreLocalSpecified holds
		/// whose operand is a local with Index 0. The same pattern repeats for slots 1 to 3 and for
		/// the ldloc variants below.
		/// </summary>
		public static bool IsStloc0(this Instruction ins)
		{
			if (ins.OpCode.Code != Code.Stloc_0)
			{
				if (ins.OpCode.Code.IsStoreLocalSpecified() && ins.Operand is VariableDefinition variableDefinition)
					return variableDefinition.Index == 0;
				return false;
			}
			return true;
		}

		public static bool IsStloc1(this Instruction ins)
		{
			if (ins.OpCode.Code != Code.Stloc_1)
			{
				if (ins.OpCode.Code.IsStoreLocalSpecified() && ins.Operand is VariableDefinition variableDefinition)
					return variableDefinition.Index == 1;
				return false;
			}
			return true;
		}

		public static bool IsStloc2(this Instruction ins)
		{
			if (ins.OpCode.Code != Code.Stloc_2)
			{
				if (ins.OpCode.Code.IsStoreLocalSpecified() && ins.Operand is VariableDefinition variableDefinition)
					return variableDefinition.Index == 2;
				return false;
			}
			return true;
		}

		public static bool IsStloc3(this Instruction ins)
		{
			if (ins.OpCode.Code != Code.Stloc_3)
			{
				if (ins.OpCode.Code.IsStoreLocalSpecified() && ins.Operand is VariableDefinition variableDefinition)
					return variableDefinition.Index == 3;
				return false;
			}
			return true;
		}

		public static bool IsLdloc0(this Instruction ins)
		{
			if (ins.OpCode.Code != Code.Ldloc_0)
			{
				if (ins.OpCode.Code.IsLoadLocalSpecified() && ins.Operand is VariableDefinition variableDefinition)
					return variableDefinition.Index == 0;
				return false;
			}
			return true;
		}

		public static bool IsLdloc1(this Instruction ins)
		{
			if (ins.OpCode.Code != Code.Ldloc_1)
			{
				if (ins.OpCode.Code.IsLoadLocalSpecified() && ins.Operand is VariableDefinition variableDefinition)
					return variableDefinition.Index == 1;
				return false;
			}
			return true;
		}

		public static bool IsLdloc2(this Instruction ins)
		{
			if (ins.OpCode.Code != Code.Ldloc_2)
			{
				if (ins.OpCode.Code.IsLoadLocalSpecified() && ins.Operand is VariableDefinition variableDefinition)
					return variableDefinition.Index == 2;
				return false;
			}
			return true;
		}

		public static bool IsLdloc3(this Instruction ins)
		{
			if (ins.OpCode.Code != Code.Ldloc_3)
			{
				if (ins.OpCode.Code.IsLoadLocalSpecified() && ins.Operand is VariableDefinition variableDefinition)
					return variableDefinition.Index == 3;
				return false;
			}
			return true;
		}

		/// <summary>
		/// starg has no short forms, so only the operand form is checked, and the parameter's Index
		/// is converted to an IL argument slot first.
		/// </summary>
		public static bool IsStarg0(this Instruction ins)
		{
			if (ins.OpCode.Code.IsStoreArg() && ins.Operand is ParameterDefinition parameterDefinition)
				return parameterDefinition.ArgIndexForParameterDefinition() == 0;
			return false;
		}

		public static bool IsStarg1(this Instruction ins)
		{
			if (ins.OpCode.Code.IsStoreArg() && ins.Operand is ParameterDefinition parameterDefinition)
				return parameterDefinition.ArgIndexForParameterDefinition() == 1;
			return false;
		}

		public static bool IsStarg2(this Instruction ins)
		{
			if (ins.OpCode.Code.IsStoreArg() && ins.Operand is ParameterDefinition parameterDefinition)
				return parameterDefinition.ArgIndexForParameterDefinition() == 2;
			return false;
		}

		public static bool IsStarg3(this Instruction ins)
		{
			if (ins.OpCode.Code.IsStoreArg() && ins.Operand is ParameterDefinition parameterDefinition)
				return parameterDefinition.ArgIndexForParameterDefinition() == 3;
			return false;
		}

		/// <summary>
		/// ldarg.0 is slot 0; for instance methods that slot is 'this', which has no matching
		/// parameter Index of 0.
		/// </summary>
		public static bool IsLdarg0(this Instruction ins)
		{
			if (ins.OpCode.Code != Code.Ldarg_0)
			{
				if (ins.OpCode.Code.IsLoadArgSpecified() && ins.Operand is ParameterDefinition parameterDefinition)
					return parameterDefinition.ArgIndexForParameterDefinition() == 0;
				return false;
			}
			return true;
		}

		public static bool IsLdarg1(this Instruction ins)
		{
			if (ins.OpCode.Code != Code.Ldarg_1)
			{
				if (ins.OpCode.Code.IsLoadArgSpecified() && ins.Operand is ParameterDefinition parameterDefinition)
					return parameterDefinition.ArgIndexForParameterDefinition() == 1;
				return false;
			}
			return true;
		}

		public static bool IsLdarg2(this Instruction ins)
		{
			if (ins.OpCode.Code != Code.Ldarg_2)
			{
				if (ins.OpCode.Code.IsLoadArgSpecified() && ins.Operand is ParameterDefinition parameterDefinition)
					return parameterDefinition.ArgIndexForParameterDefinition() == 2;
				return false;
			}
			return true;
		}

		public static bool IsLdarg3(this Instruction ins)
		{
			if (ins.OpCode.Code != Code.Ldarg_3)
			{
				if (ins.OpCode.Code.IsLoadArgSpecified() && ins.Operand is ParameterDefinition parameterDefinition)
					return parameterDefinition.ArgIndexForParameterDefinition() == 3;
				return false;
			}
			return true;
		}

		/// <summary>
		/// In instance methods IL argument 0 is 'this', so parameters shift by one. For example, a
		/// parameter with Index 1 on an instance method is slot 2; on a static method it is slot 1.
		/// </summary>
		private static int ArgIndexForParameterDefinition(this ParameterDefinition parameterDefinition)
		{
			return !parameterDefinition.Method.HasThis ? parameterDefinition.Index : parameterDefinition.Index + 1;
		}

		/// <summary>
		/// Order-independent: one of the two must be a store and the other a load, otherwise the
		/// result is false. Slots 0 to 3 are compared by number because short forms have no operand
		/// to compare. Anything else falls back to reference equality of the operands, so a field
		/// or local matches only when both instructions hold the same operand object.
		/// </summary>
		public static bool AreMatchingStoreAndLoad(this Instruction ins, Instruction other)
		{
			Instruction store = null;
			Instruction load = null;
			if (ins.IsStore())
				store = ins;
			else if (ins.IsLoad())
				load = ins;
			else
				return false;
			// The store == null and load == null checks make two stores or two loads fail here,
			// before any slot comparison.
			if (other.IsStore() && store == null)
				store = other;
			else if (other.IsLoad() && load == null)
				load = other;
			else
				return false;
			if (store == null || load == null)
				return false;
			if (load.IsLdloc0() && store.IsStloc0())
				return true;
			if (load.IsLdloc1() && store.IsStloc1())
				return true;
			if (load.IsLdloc2() && store.IsStloc2())
				return true;
			if (load.IsLdloc3() && store.IsStloc3())
				return true;
			if (load.IsLdarg0() && store.IsStarg0())
				return true;
			if (load.IsLdarg1() && store.IsStarg1())
				return true;
			if (load.IsLdarg2() && store.IsStarg2())
				return true;
			if (load.IsLdarg3() && store.IsStarg3())
				return true;
			// A load of a constant pairs with nothing meaningful; its boxed value never equals a
			// store's operand object.
			if (load.Operand == null || store.Operand == null)
				return false;
			return load.Operand == store.Operand;
		}

		/// <summary>
		/// Returns the raw index for locals and arguments without saying which kind it is, so the
		/// caller must already know. Address loads (ldloca, ldarga) are included. Any other opcode
		/// throws ArgumentException.
		/// </summary>
		public static int GetLoadOrStoreIndex(this Instruction ins)
		{
			switch (ins.OpCode.Code)
			{
				case Code.Ldloc_0:
					return 0;
				case Code.Ldloc_1:
					return 1;
				case Code.Ldloc_2:
					return 2;
				case Code.Ldloc_3:
					return 3;
				case Code.Ldloc_S:
				case Code.Ldloc:
				case Code.Ldloca_S:
				case Code.Ldloca:
					return ((VariableReference) ins.Operand).Index;
				case Code.Stloc_0:
					return 0;
				case Code.Stloc_1:
					return 1;
				case Code.Stloc_2:
					return 2;
				case Code.Stloc_3:
					return 3;
				case Code.Stloc_S:
				case Code.Stloc:
					return ((VariableReference) ins.Operand).Index;
				case Code.Ldarg_0:
					return 0;
				case Code.Ldarg_1:
					return 1;
				case Code.Ldarg_2:
					return 2;
				case Code.Ldarg_3:
					return 3;
				case Code.Ldarg_S:
				case Code.Ldarga_S:
				case Code.Ldarg:
				case Code.Ldarga:
					// For the operand forms this is ParameterReference.Index as stored on the
					// parameter.
					return ((ParameterReference) ins.Operand).Index;
				case Code.Starg_S:
				case Code.Starg:
					return ((ParameterReference) ins.Operand).Index;
				default:
					throw new ArgumentException(string.Format("Instruction `{0}` does not have a load or store index", ins));
			}
		}

		/// <summary>
		/// Lazily scans the whole body from its first instruction. It compares a single-instruction
		/// operand only, so switch tables, whose operand is an array, never report ins; leave
		/// instructions are included because they count as branches.
		/// </summary>
		public static IEnumerable<Instruction> TargetedBy(this Instruction ins)
		{
			for (Instruction candidate = ins.BeginningOfBody(); candidate != null; candidate = candidate.Next)
			{
				if (candidate != ins && candidate.IsBranch() && candidate.Operand == ins)
					yield return candidate;
			}
		}

		/// <summary>
		/// Same scan as TargetedBy but stops at the first hit; it costs one full pass over the body
		/// when nothing targets ins.
		/// </summary>
		public static bool Targeted(this Instruction ins)
		{
			for (Instruction candidate = ins.BeginningOfBody(); candidate != null; candidate = candidate.Next)
			{
				if (candidate != ins && candidate.IsBranch() && candidate.Operand == ins)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Walks Previous links to the first instruction of the chain that ins is in.
		/// </summary>
		public static Instruction BeginningOfBody(this Instruction ins)
		{
			Instruction prev;
			for (prev = ins; prev.Previous != null; prev = prev.Previous)
			{
			}
			return prev;
		}

		public static Instruction EndOfBody(this Instruction ins)
		{
			Instruction next;
			for (next = ins; next.Next != null; next = next.Next)
			{
			}
			return next;
		}

		public static bool IsCompare(this Instruction ins)
		{
			return ins.OpCode.IsCompare();
		}

		public static IEnumerable<Instruction> Compares(this IEnumerable<Instruction> instructions)
		{
			return instructions.Where(IsCompare);
		}

		public static bool IsSwitch(this Instruction ins)
		{
			// Detected by operand type rather than opcode; only switch carries an InlineSwitch
			// operand.
			return ins.OpCode.OperandType == OperandType.InlineSwitch;
		}

		public static int StackPopCount(this Instruction ins)
		{
			return ins.OpCode.StackBehaviourPop.StackCount();
		}

		public static int StackPushCount(this Instruction ins)
		{
			return ins.OpCode.StackBehaviourPush.StackCount();
		}

		/// <summary>
		/// True for instructions such as ldloc, ldarg or ldc that take nothing from the stack and
		/// push one value.
		/// </summary>
		public static bool Pops0Pushes1(this Instruction ins)
		{
			if (ins.StackPopCount() == 0)
				return ins.StackPushCount() == 1;
			return false;
		}

		public static bool IsLeave(this Instruction ins)
		{
			if (ins.OpCode.Code != Code.Leave)
				return ins.OpCode.Code == Code.Leave_S;
			return true;
		}

		public static bool IsEndFinally(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Endfinally;
		}

		public static bool IsNoOp(this Instruction ins)
		{
			return ins.OpCode.Code == Code.Nop;
		}

		public static bool IsWithin(this Instruction ins, TryBlock tryBlock)
		{
			return ins.IsWithin(tryBlock.EntireRange);
		}

		public static bool IsWithin(this Instruction ins, InstructionRange range)
		{
			return range.Contains(ins);
		}

		public static bool IsOutsideOf(this Instruction ins, TryBlock tryBlock)
		{
			return ins.IsOutsideOf(tryBlock.EntireRange);
		}

		public static bool IsOutsideOf(this Instruction ins, InstructionRange range)
		{
			return !range.Contains(ins);
		}

		/// <summary>
		/// Returns every instruction reachable from instruction. customFollower is asked about each
		/// edge (from, to) and can refuse it; the default accepts all. The caller's follower is
		/// passed twice so that handler followers always wrap the caller's, never each other.
		/// </summary>
		public static HashSet<Instruction> Follow(this Instruction instruction, IBodyInspector inspector, Func<Instruction, Instruction, bool> customFollower = null)
		{
			HashSet<Instruction> marked = new HashSet<Instruction>();
			Func<Instruction, Instruction, bool> follower = customFollower ?? ((c, n) => true);
			Follow(instruction, inspector.Scan.TryBlocks, marked, follower, follower);
			return marked;
		}

		/// <summary>
		/// Walks straight-line code in a loop and recurses only for extra targets. The marked set
		/// is both the result and the visited guard, so loops end. When a follower refuses an edge,
		/// ins is left unchanged, and the next pass finds it already marked and returns; that is
		/// how a refused edge ends this path.
		/// </summary>
		private static void Follow(Instruction instruction, ReadOnlyCollection<TryBlock> tryBlocks, HashSet<Instruction> marked, Func<Instruction, Instruction, bool> customFollower, Func<Instruction, Instruction, bool> originalFollower)
		{
			Instruction ins = instruction;
			while (ins != null)
			{
				if (marked.Contains(ins))
					return;
				marked.Add(ins);
				// Switch arrives here because it is a conditional branch. Every case target is
				// explored, then fall-through is considered like any other conditional branch.
				if (ins.IsConditionalBranch())
				{
					if (ins.IsSwitch())
					{
						Instruction[] operand = (Instruction[]) ins.Operand;
						for (int index = 0; index < operand.Length; ++index)
						{
							Instruction target = operand[index];
							if (!marked.Contains(target) && customFollower(ins, target))
								Follow(target, tryBlocks, marked, customFollower, originalFollower);
						}
					}
					else
					{
						Instruction operand = (Instruction) ins.Operand;
						if (!marked.Contains(operand) && customFollower(ins, operand))
							Follow(operand, tryBlocks, marked, customFollower, originalFollower);
					}
					// At the last instruction ins.Next is null; if the follower accepts that edge,
					// ins becomes null and the loop ends.
					if (customFollower(ins, ins.Next))
						ins = ins.Next;
				}
				else if (ins.IsLeave())
				{
					Instruction target = (Instruction) ins.Operand;
					foreach (BetterExceptionHandler exceptionHandler in tryBlocks.HandlersImpactedByLeave(ins))
					{
						if (!marked.Contains(exceptionHandler.Range.Start))
							Follow(exceptionHandler.Range.Start, tryBlocks, marked, new HandlerFollower(originalFollower, exceptionHandler).ShouldFollow, originalFollower);
					}
					// The target is already reached, so nothing new lies beyond it on this path.
					if (marked.Contains(target))
						break;
					if (customFollower(ins, target))
						ins = target;
				}
				else if (ins.IsUnconditionalBranch())
				{
					Instruction operand = (Instruction) ins.Operand;
					if (marked.Contains(operand))
						break;
					// For a branch that is the last instruction of the body, the target is walked
					// by recursion and this loop then stops.
					if (ins.Next == null)
					{
						if (customFollower(ins, operand))
							Follow(operand, tryBlocks, marked, customFollower, originalFollower);
						break;
					}
					if (customFollower(ins, operand))
						ins = operand;
				}
				else
				{
					// ret ends the path. Every other non-branch opcode continues to its
					// fall-through instruction if the follower allows it.
					if (ins.IsReturn())
						break;
					if (customFollower(ins, ins.Next))
						ins = ins.Next;
				}
			}
		}

		/// <summary>
		/// Expects the array in body order and groups runs where each element directly follows the
		/// previous one. For example, [a, b, d], where b follows a but d does not follow b, gives
		/// ranges [a..b] and [d..d]. Empty input gives an empty collection, and one element gives
		/// one single-instruction range.
		/// </summary>
		public static ReadOnlyCollection<InstructionRange> ToRanges(this Instruction[] instructions)
		{
			if (instructions.Length == 0)
				return new InstructionRange[0].AsReadOnlyPortable();
			if (instructions.Length == 1)
				return new InstructionRange[1]
				{
					new InstructionRange(instructions[0])
				}.AsReadOnlyPortable();
			List<InstructionRange> instructionRangeList = new List<InstructionRange>();
			Instruction rangeStart = instructions[0];
			Instruction rangeEnd = rangeStart;
			// The loop stops before the last element, which is handled after the loop so it can
			// either extend the open range or start its own.
			for (int index = 1; index < instructions.Length - 1; ++index)
			{
				if (instructions[index].Previous == rangeEnd)
				{
					rangeEnd = instructions[index];
				}
				else
				{
					instructionRangeList.Add(new InstructionRange(rangeStart, rangeEnd));
					rangeStart = rangeEnd = instructions[index];
				}
			}
			Instruction last = instructions[instructions.Length - 1];
			if (last.Previous == rangeEnd)
			{
				instructionRangeList.Add(new InstructionRange(rangeStart, last));
			}
			else
			{
				instructionRangeList.Add(new InstructionRange(rangeStart, rangeEnd));
				instructionRangeList.Add(new InstructionRange(last, last));
			}
			return instructionRangeList.AsReadOnly();
		}

		/// <summary>
		/// Keeps a walk inside one exception handler. Until its first exit decision it judges edges
		/// itself: a leave from inside the handler to outside is taken, and any other edge to
		/// outside is refused. Either case sets _done, and from then on, as for edges that stay
		/// inside, it defers to the wrapped follower.
		/// </summary>
		private class HandlerFollower
		{
			private readonly Func<Instruction, Instruction, bool> _customFollower;
			/// <summary>
			/// One instance is shared by all recursion from the handler's start, so only the first
			/// edge that leaves the handler is judged here.
			/// </summary>
			private bool _done;
			private readonly BetterExceptionHandler _handler;

			public HandlerFollower(Func<Instruction, Instruction, bool> customFollower, BetterExceptionHandler handler)
			{
				_customFollower = customFollower;
				_handler = handler;
			}

			public bool ShouldFollow(Instruction instruction, Instruction next)
			{
				if (!_done)
				{
					if (instruction.IsLeave() && _handler.Range.Contains(instruction) && !_handler.Range.Contains(next))
					{
						_done = true;
						return true;
					}
					// For example, fall-through past an endfinally at the handler's end reaches an
					// instruction outside the range, so it is refused.
					if (!_handler.Range.Contains(next))
					{
						_done = true;
						return false;
					}
				}
				return _customFollower(instruction, next);
			}
		}
	}
}
