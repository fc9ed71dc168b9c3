/*
 * Marks a dup instruction as a stack item and keeps the item whose value it copies.
 */
using System.Diagnostics;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	[DebuggerDisplay("{" + nameof(Item) + "} ({" + nameof(_duplicated) + "})")]
	public class DupStackItem : ConcreteStackItem
	{
		readonly StackItem _duplicated;

		public DupStackItem(MethodBody body, Instruction instruction, Instruction[] metaInstructions, StackItem duplicated)
			: base(body, instruction, metaInstructions)
		{
			_duplicated = duplicated;
		}
		public StackItem Duplicated { get { return _duplicated; } }
		public StackItem OriginalDuplicated
		{
			get
			{
				var duplicated = _duplicated;

				// Follows nested dups to the first non-dup, so a dup of a dup of an ldloc item
				// yields the ldloc item. A null Duplicated ends the walk with null.
				while (duplicated is DupStackItem)
					duplicated = ((DupStackItem)duplicated).Duplicated;

				return duplicated;
			}
		}
	}
}
