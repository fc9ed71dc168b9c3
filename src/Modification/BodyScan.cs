/*
 * Indexes a method body in one pass: the constructor visits each instruction once and records four
 * things. It notes which argument, local or instance field each load or store touches, which
 * instructions are branches, which touch locals, and which instructions each instruction-valued
 * operand points at. The tables are filled only at construction, so they describe the body as it
 * was then. Try blocks are computed lazily on first request and cached. The lookup helpers return
 * the stored lists themselves, or a new empty list when nothing is recorded.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Portability;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification
{
	public class BodyScan
	{
		readonly MethodBody _body;
		/// <summary>
		/// Keyed by the object KeyForLoad returns (a parameter, variable or field reference) using
		/// the dictionary's default equality; each list holds the matching instructions in body
		/// order, and Reads follows the same scheme.
		/// </summary>
		public readonly Dictionary<object, List<Instruction>> Writes = new Dictionary<object, List<Instruction>>();
		public readonly Dictionary<object, List<Instruction>> Reads = new Dictionary<object, List<Instruction>>();
		/// <summary>
		/// Maps a target instruction to every instruction whose operand names it, including each
		/// entry of a switch target array; only operands are scanned, so exception-handler
		/// boundaries alone do not make an instruction targeted.
		/// </summary>
		public readonly Dictionary<Instruction, List<Instruction>> InstructionsTargetted = new Dictionary<Instruction, List<Instruction>>();
		public readonly List<Instruction> Branches = new List<Instruction>();
		public readonly List<Instruction> LocalsUsages = new List<Instruction>();
		ReadOnlyCollection<ExceptionHandlers.TryBlock> _tryBlocks;

		public BodyScan(MethodBody body)
		{
			_body = body;

			foreach (var ins in body.Instructions)
			{
				PopulateReadsAndWrites(ins);
				PopulateBranches(ins);
				PopulateBranchTargets(ins);
				PopulateLocalsUsages(ins);
			}
		}

		public ReadOnlyCollection<ExceptionHandlers.TryBlock> TryBlocks
		{
			get
			{
				// Built from the body on first access and then cached for the lifetime of this
				// scan.
				if (_tryBlocks == null)
					_tryBlocks = _body.TryBlocks().AsReadOnlyPortable();

				return _tryBlocks;
			}
		}

		public ReadOnlyCollection<Instruction> TargetedBy(Instruction ins)
		{
			if (InstructionsTargetted.TryGetValue(ins, out var targeting))
			{
				// The read-only view wraps the live list, so later additions to the table show
				// through it.
				return targeting.AsReadOnly();
			}

			return new Instruction[] {}.AsReadOnlyPortable();
		}

		public bool IsTargeted(Instruction ins)
		{
			return InstructionsTargetted.ContainsKey(ins);
		}

		public List<Instruction> WritesFor(Instruction ins)
		{
			// The stored list itself is returned, so changing it alters this scan; an instruction
			// without a key, or a key never written, gets a new empty list.
			var key = KeyForLoad(ins);
			return GetTableListValue(key, Writes);
		}

		public List<Instruction> ReadsFor(Instruction ins)
		{
			var key = KeyForLoad(ins);
			return GetTableListValue(key, Reads);
		}

		List<TValue> GetTableListValue<TKey, TValue>(TKey key, Dictionary<TKey, List<TValue>> table)
		{
			if (key == null || !table.TryGetValue(key, out var value))
				return new List<TValue>();

			return value;
		}

		void PopulateLocalsUsages(Instruction ins)
		{
			if (ins.IsLoadOrStoreLocal())
				LocalsUsages.Add(ins);
		}

		void PopulateBranches(Instruction ins)
		{
			if (ins.IsBranch())
				Branches.Add(ins);
		}

		void PopulateBranchTargets(Instruction ins)
		{
			if (ins.Operand is Instruction singleTarget)
			{
				AddInstructionsTargetted(ins, singleTarget);
			}
			else if (ins.Operand is Instruction[] multipleTargets)
			{
				foreach (var target in multipleTargets)
					AddInstructionsTargetted(ins, target);
			}
		}

		void AddInstructionsTargetted(Instruction ins, Instruction target)
		{
			if (!InstructionsTargetted.TryGetValue(target, out var value))
				InstructionsTargetted[target] = value = new List<Instruction>();

			value.Add(ins);
		}

		void PopulateReadsAndWrites(Instruction ins)
		{
			var key = KeyForLoad(ins);
			// Load and store are tested separately on the same key, and an instruction with no key
			// is recorded in neither table.
			if (key != null && ins.IsLoad())
			{
				List<Instruction> list;
				if (!Reads.TryGetValue(key, out list))
					Reads[key] = list = new List<Instruction>();
				list.Add(ins);
			}
			if (key != null && ins.IsStore())
			{
				List<Instruction> list;
				if (!Writes.TryGetValue(key, out list))
					Writes[key] = list = new List<Instruction>();
				list.Add(ins);
			}
		}

		/// <summary>
		/// Maps argument, local and instance-field opcodes to the object they refer to, and every
		/// other opcode to null. Short forms are resolved by index: in an instance method ldarg.0
		/// is ThisParameter and ldarg.2 gives Parameters[1], while in a static method ldarg.2 gives
		/// Parameters[2]; ldloc.N and stloc.N give Variables[N].
		/// </summary>
		object KeyForLoad(Instruction ins)
		{
			var opcode = ins.OpCode;

			switch (opcode.Code)
			{
				case Code.Ldarg:
				case Code.Ldarga:
				case Code.Ldarg_S:
				case Code.Ldarga_S:
				case Code.Stfld:
				case Code.Ldfld:
				case Code.Ldflda:
					return ins.Operand;
				case Code.Ldarg_0:
					if (_body.Method.HasThis)
						return _body.ThisParameter;
					return _body.Method.Parameters[0];
				case Code.Ldarg_1:
					if (_body.Method.HasThis)
						return _body.Method.Parameters[0];
					return _body.Method.Parameters[1];
				case Code.Ldarg_2:
					if (_body.Method.HasThis)
						return _body.Method.Parameters[1];
					return _body.Method.Parameters[2];
				case Code.Ldarg_3:
					if (_body.Method.HasThis)
						return _body.Method.Parameters[2];
					return _body.Method.Parameters[3];
				case Code.Ldloc:
				case Code.Ldloca:
				case Code.Stloc:
				case Code.Ldloc_S:
				case Code.Ldloca_S:
				case Code.Stloc_S:
					return ins.Operand;
				case Code.Ldloc_0:
					return _body.Variables[0];
				case Code.Ldloc_1:
					return _body.Variables[1];
				case Code.Ldloc_2:
					return _body.Variables[2];
				case Code.Ldloc_3:
					return _body.Variables[3];
				case Code.Starg:
				case Code.Starg_S:
					return ins.Operand;
				case Code.Stloc_0:
					return _body.Variables[0];
				case Code.Stloc_1:
					return _body.Variables[1];
				case Code.Stloc_2:
					return _body.Variables[2];
				case Code.Stloc_3:
					return _body.Variables[3];
			}

			return null;
		}
	}
}
