/*
 * Gathers stack items for one open collector on a CollectionStack, remembering its start
 * instruction, type and expected count, and pushing each recorded item.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
    [DebuggerDisplay("{CollectorType}({CurrentCount} of {TotalCount}): {Start}")]
    class CollectionStackCollector
    {
        public readonly int TotalCount;
        public readonly CollectorType CollectorType;
        public readonly Stack<StackItem> Items;
        public readonly Instruction Start;

        public CollectionStackCollector(Instruction start, int totalCount, CollectorType collectorType)
        {
            TotalCount = totalCount;
            Start = start;
            CollectorType = collectorType;
        	// A negative totalCount makes the Stack constructor throw ArgumentOutOfRangeException.
        	Items = new Stack<StackItem>(totalCount);
        }

        public int CurrentCount { get { return Items.Count; } }

        /// <summary>
        /// Uses &gt;=, so a total of 0 is complete at once and extra records leave it complete.
        /// </summary>
        public bool Complete { get { return CurrentCount >= TotalCount; } }

        public void Record(StackItem item)
        {
            Items.Push(item);
        }
    }
}
