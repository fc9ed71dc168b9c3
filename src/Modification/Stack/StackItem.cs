/*
 * The abstract node of a stack evaluation tree. Each item ties to one method body and records the
 * instruction producing a value, the items it consumed, their instructions, and any prefix meta
 * instructions.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	public abstract class StackItem
	{
		private readonly MethodBody _body;

		public MethodBody Body
		{
			get { return _body; }
		}

		protected StackItem(MethodBody body)
		{
			_body = body;
		}

		public abstract ReadOnlyCollection<StackItem> Loads { get; }
		public abstract Instruction Item { get; }
		public abstract ReadOnlyCollection<Instruction> LoadInstructions { get; }
		public abstract ReadOnlyCollection<Instruction> MetaInstructions { get; }

		/// <summary>
		/// Yields load instructions, then meta instructions, then the item's own instruction. Null
		/// parts are skipped, so an item without an instruction yields only its loads and meta.
		/// </summary>
		public IEnumerable<Instruction> AllInstructions
		{
			get
			{
				if (LoadInstructions != null)
					foreach (var ins in LoadInstructions)
						yield return ins;

				if (MetaInstructions != null)
					foreach (var ins in MetaInstructions)
						yield return ins;

				if (Item != null)
					yield return Item;
			}
		}


		public abstract bool HasInstruction { get; }
		public abstract bool HasLoads { get; }
		public abstract bool HasMetaInstructions { get; }
		public abstract int NetStackCount { get; }
	}
}
