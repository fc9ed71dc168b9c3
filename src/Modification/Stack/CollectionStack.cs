/*
 * Tracks a nested evaluation of stack items over Mono.Cecil instructions. A needle marks the
 * current instruction, a stack of collectors holds items still gathering their expected count, and
 * a parallel stack holds the prefix instructions found for each item. ProcessMeta pushes one meta
 * entry, and every completion pops one, records the new item into the top collector if there is
 * one, and sets FinalResult. BeginCollector opens a collector at the needle, and
 * CompleteCurrentCollector closes the top one, building a dup, skip or collect result from its
 * items. CompleteAndRecord returns false once no collector remains.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Stack
{
	[DebuggerDisplay("{" + nameof(CurrentCollectorType) + "} ({" + nameof(StatusForDebugging) + "})" +
					 " (Collector Stack: {" + nameof(StackCount) + "}) ")]
	class CollectionStack
	{
		readonly Stack<CollectionStackCollector> _collectorStack = new Stack<CollectionStackCollector>();
		/// <summary>
		/// Holds one entry per item in progress: the prefix instructions found before it, or null
		/// when there were none.
		/// </summary>
		readonly Stack<Instruction[]> _metaStack = new Stack<Instruction[]>();
		readonly Instruction _originalStart;
		readonly CollectionNeedle _needle;
		readonly StackItemFactory _factory;
		/// <summary>
		/// Holds the last item completed; SkipAndContinue clears it to null.
		/// </summary>
		StackItem _finalResult;

		public CollectionStack(MethodBody body, Instruction originalStart)
		{
			_originalStart = originalStart;
			_needle = new CollectionNeedle(originalStart);
			_factory = new StackItemFactory(body, this);
		}

		public StackItemFactory Factory { get { return _factory; } }
		public Instruction OriginalStart { get { return _originalStart; } }
		public CollectionNeedle Needle { get { return _needle; } }

		bool CurrentCollectionComplete
		{
			get
			{
				if (_collectorStack.Count == 0)
					return false;

				return _collectorStack.Peek().Complete;
			}
		}

		CollectorType CurrentCollectorType
		{
			get
			{
				if (_collectorStack.Count == 0)
					return CollectorType.None;

				return _collectorStack.Peek().CollectorType;
			}
		}

		int StackCount { get { return _collectorStack.Count; } }

		/// <summary>
		/// Debugger text only: "Init/Done" with no collectors, "Ready" when the top collector has
		/// all its items, otherwise its progress, e.g. "Iterating 1 of 2".
		/// </summary>
		string StatusForDebugging
		{
			get
			{
				if (_collectorStack.Count == 0)
					return "Init/Done";

				if (CurrentCollectionComplete)
					return "Ready";

				var currentCollector = _collectorStack.Peek();

				return string.Format("Iterating {0} of {1}", currentCollector.CurrentCount, currentCollector.TotalCount);
			}
		}

		public StackItem FinalResult { get { return _finalResult; } }

		bool NeedToContinue { get { return _collectorStack.Count > 0; } }
		/// <summary>
		/// True only when a collector is open and already holds its full count of items; false when
		/// there are no collectors.
		/// </summary>
		public bool ReadyToComplete { get { return CurrentCollectionComplete; } }

		public Instruction[] PeekMeta()
		{
			// Stack<T>.Peek throws InvalidOperationException when no ProcessMeta entry is
			// outstanding, and the entry itself is null when no prefixes were found.
			return _metaStack.Peek();
		}

		public void ProcessMeta()
		{
			// While the top collector is full, no new entry is pushed, so the next completion pops
			// an entry that was pushed earlier.
			if (_collectorStack.Count > 0 && _collectorStack.Peek().Complete)
				return;

			Instruction[] metaInstructions;
			// Despite its name, firstNonMeta is the earliest prefix when prefixes exist, or
			// Needle.Current itself otherwise; see ShiftOverMetaInstructions.
			var firstNonMeta = ShiftOverMetaInstructions(Needle.Current, out metaInstructions);
			_metaStack.Push(metaInstructions);
			Needle.SetShifted(firstNonMeta);
		}

		public void SkipAndContinue()
		{
			Needle.Advance();
			_finalResult = null;
		}

		public bool CompleteConcrete()
		{
			return CompleteAndRecord(Factory.CreateConcrete(Needle.Current), true);
		}

		public bool CompleteException(ExceptionHandler matchingHandlerStart)
		{
			return CompleteAndRecord(Factory.CreateException(matchingHandlerStart), true);
		}

		public bool CompleteCurrentCollector()
		{
			// Assumes an open collector, because Peek throws InvalidOperationException on an empty
			// collector stack. Collector types other than these three end in ArgumentException.
			var collector = _collectorStack.Peek();

			switch (collector.CollectorType)
			{
			case CollectorType.Dup:
				return CompleteDupCollector(collector);
			case CollectorType.Skip:
				return CompleteSkipCollector(collector);
			case CollectorType.Collect:
				return CompleteCollectCollector(collector);
			}

			throw new ArgumentException(string.Format("Unhandled collector type : {0}", collector.CollectorType));
		}

		public void BeginCollector(CollectorType collectorType, int count)
		{
			// The collector starts at the current instruction and takes count items before it is
			// complete; with a count of 0 it is complete at once.
			_collectorStack.Push(new CollectionStackCollector(Needle.Current, count, collectorType));
			Needle.Advance();
		}

		bool CompleteAndRecord(StackItem stackItem, bool shouldRecord = true)
		{
			_finalResult = stackItem;

			if (shouldRecord)
			{
				// Adds the item to the top collector, which after CompleteCollector's pop is the
				// enclosing one. With no collectors left, the item is kept only in FinalResult.
				Record(stackItem);
			}

			// We've reached the all the loads for this item, so we have no more meta effects to process
			_metaStack.Pop();

			// Remaining collectors mean evaluation goes on. The needle moves only when the top
			// collector still wants items; a full one is left for CompleteCurrentCollector.
			if (NeedToContinue)
			{
				if (NeedToAdvance())
					Needle.Advance();

				return true;
			}

			return false;
		}

		bool NeedToAdvance()
		{
			if (_collectorStack.Count == 0)
				return false;
			if (CurrentCollectionComplete)
				return false;

			return true;
		}

		bool CompleteDupCollector(CollectionStackCollector collector)
		{
			// A dup collector must hold exactly one item, the value being duplicated; any other
			// count aborts the edit.
			if (collector.Items.Count != 1)
				throw new AbortedEditException("Something went wrong, expected only 1 item for dup");

			var result = Factory.CreateDup(collector.Start, collector.Items.Peek());
			// Moves the needle to the new dup item's instruction before the collector is closed.
			Needle.SetCurrent(result.Item);
			return CompleteCollector(result, true);
		}

		bool CompleteSkipCollector(CollectionStackCollector collector)
		{
			// Stack<T>.Peek gives the most recently recorded item in this collector.
			var precedingItem = collector.Items.Peek();

			var asDup = precedingItem as DupStackItem;

			if (asDup != null)
			{
				// If the last instruction was a dup, we are starting at the instruction that the dup began lookup
				return CompleteSkipCollectorEndingInDup(asDup);
			}

			// This if block, is handling this pattern:
			// dup
			// dup
			// <x>
			// dup
			// <x>
			if (precedingItem.HasLoads)
			{
				var firstLoad = precedingItem.Loads[0] as DupStackItem;

				if (firstLoad != null)
				{
					return CompleteSkipCollectorWhenFirstLoadOfFirstLoadIsADup(firstLoad);
				}
			}

			// Ending on a < cd >, so we continue where the dup lookup started, which matches with where the continuing is at this point
			if (!CompleteCollector(precedingItem, false))
				throw new AbortedEditException("Something went wrong in the stack evaluator.  Expect to always continue after collecting a skip");
			return true;
		}

		bool CompleteSkipCollectorEndingInDup(DupStackItem stackItem)
		{
			// OriginalDuplicated follows dup chains to the first non-dup item, and the needle
			// restarts at that item's first instruction; First throws if the item has no
			// instructions.
			var firstDupInstruction = stackItem.OriginalDuplicated.AllInstructions.First();
			Needle.SetCurrent(firstDupInstruction);
			return CompleteCollector(stackItem, true);
		}

		bool CompleteSkipCollectorWhenFirstLoadOfFirstLoadIsADup(DupStackItem stackItem)
		{
			// Moves the needle to the instruction after the dup and does not record the item into
			// the parent collector. The result of CompleteCollector is ignored, and true is
			// returned regardless.
			var lastAvailable = stackItem.Item.Next;
			Needle.SetCurrent(lastAvailable);
			CompleteCollector(stackItem, false);

			// No need to continue if we end with a < dup >, because the instruction that began the look up is not a dup
			if (_collectorStack.Count == 0)
			{
				Needle.Advance();
			}

			return true;
		}

		bool CompleteCollectCollector(CollectionStackCollector collector)
		{
			// Stack<T>.ToArray lists items most recent first, so items recorded A then B become
			// loads [B, A].
			return CompleteCollector(Factory.CreateConcrete(collector.Start, collector.Items.ToArray()), true);
		}

		bool CompleteCollector(StackItem stackItem, bool shouldRecord)
		{
			if (_collectorStack.Count == 0)
				throw new AbortedEditException("Something went wrong.  There is no collector to complete");

			// Popping before CompleteAndRecord makes the finished item land in the enclosing
			// collector rather than in the one being closed.
			_collectorStack.Pop();
			return CompleteAndRecord(stackItem, shouldRecord);
		}

		void Record(StackItem item)
		{
			if (_collectorStack.Count == 0)
				return;
			var currentCollector = _collectorStack.Peek();
			currentCollector.Record(item);
		}

		/// <summary>
		/// Walks backwards over the volatile, constrained and readonly prefixes directly before
		/// current, collecting them nearest first. Example: for "constrained.; callvirt", starting
		/// at callvirt it collects [constrained] and returns the constrained instruction. With no
		/// prefix it returns current and a null array.
		/// </summary>
		static Instruction ShiftOverMetaInstructions(Instruction current, out Instruction[] shiftedOver)
		{
			var delayedInstructions = new List<Instruction>();

			while (true)
			{
				if (current.Previous != null)
				{
					switch (current.Previous.OpCode.Code)
					{
					case Code.Volatile:
					case Code.Constrained:
					case Code.Readonly:
						delayedInstructions.Add(current.Previous);
						current = current.Previous;
						break;
					default:
						shiftedOver = delayedInstructions.Count == 0 ? null : delayedInstructions.ToArray();
						return current;
					}
				}
				else
				{
					shiftedOver = delayedInstructions.Count == 0 ? null : delayedInstructions.ToArray();
					return current;
				}
			}
		}
	}
}
