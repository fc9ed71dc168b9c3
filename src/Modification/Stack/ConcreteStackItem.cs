/*
 * Represents a stack value produced by one instruction, together with the items that produced its
 * inputs and any prefix instructions found before it. LoadInstructions flattens the instructions
 * of every load item in order. NetStackCount sums the per-instruction net stack effect over
 * AllInstructions using StackCountUtils.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Mono.Cecil.Cil;
using System.Linq;
using Unity.IL2CPP.Portability;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stack
{
	[DebuggerDisplay("{Item}")]
	public class ConcreteStackItem : StackItem
	{
		readonly ReadOnlyCollection<StackItem> _loads;
		readonly Instruction _item;
		readonly ReadOnlyCollection<Instruction> _allLoadInstructions;
		readonly ReadOnlyCollection<Instruction> _metaInstructions;

		/// <summary>
		/// Built without loads, so Loads and LoadInstructions stay null and HasLoads is false.
		/// </summary>
		public ConcreteStackItem(MethodBody body, Instruction instruction, Instruction[] metaInstructions)
			: base(body)
		{
			_item = instruction;
			_metaInstructions = metaInstructions == null ? null : metaInstructions.AsReadOnlyPortable();
		}

		public ConcreteStackItem(MethodBody body, Instruction instruction, StackItem[] loads, Instruction[] metaInstructions)
			: base(body)
		{
			_item = instruction;
			_loads = loads == null ? null : loads.AsReadOnlyPortable();
			_metaInstructions = metaInstructions == null ? null : metaInstructions.AsReadOnlyPortable();
			_allLoadInstructions = loads == null ? null : CollectInstructionsForAllLoads(_loads);
		}

		public override ReadOnlyCollection<StackItem> Loads { get { return _loads; } }
		public override Instruction Item { get { return _item; } }
		public override ReadOnlyCollection<Instruction> LoadInstructions  { get { return _allLoadInstructions; } }
		public override ReadOnlyCollection<Instruction> MetaInstructions { get { return _metaInstructions; } }

		public override bool HasInstruction
		{
			get { return _item != null; }
		}

		public override bool HasLoads
		{
			// Tests the flattened list, so an empty loads array still counts as having loads.
			get { return LoadInstructions != null; }
		}

		public override bool HasMetaInstructions
		{
			get { return MetaInstructions != null; }
		}

		public override int NetStackCount
		{
			get { return AllInstructions.Sum(StackCountUtils.NetStackCountFor); }
		}

		static ReadOnlyCollection<Instruction> CollectInstructionsForAllLoads(ReadOnlyCollection<StackItem> loads)
		{
			// Keeps load order: loads [A, B] give A's instructions followed by B's.
			return loads.SelectMany(s => s.AllInstructions).ToArray().AsReadOnlyPortable();
		}
	}
}
