/*
 * Represents one protected region together with all its handlers. It exposes the try range, the
 * whole span of the try plus its handlers, the finally handler, and the catch and filter handlers.
 * It answers questions about empty regions and about nesting against other blocks, which it
 * settles by comparing entire ranges.
 */
using Mono.Cecil.Cil;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlreTro.Modification.Extensions;
using Unity.IL2CPP.Portability;

namespace AlreTro.Modification.ExceptionHandlers
{
    [System.Diagnostics.DebuggerDisplay("{EntireRange}")]
    public class TryBlock
    {
        public readonly InstructionRange TryRange;
        public readonly ReadOnlyCollection<BetterExceptionHandler> Handlers;
        public readonly InstructionRange EntireRange;
        public readonly BetterExceptionHandler Finally;
        public readonly ReadOnlyCollection<BetterExceptionHandler> Catches;

        public TryBlock(ReadOnlyCollection<BetterExceptionHandler> handlers, InstructionRange entireRange)
        {
            if (handlers == null)
                throw new ArgumentNullException("handlers");

            if (handlers.Count == 0)
                throw new ArgumentException();

            Handlers = handlers;
            // Every handler in the list is expected to share this try range, since
            // ExceptionHandlerUtils groups them that way.
            TryRange = handlers.First().TryRange;
            EntireRange = entireRange;
            // Only the first finally is kept. The field is null when there is none, which
            // HasFinally tests.
            Finally = handlers.FirstOrDefault(h => h.IsFinally());
            Catches = handlers.Where(h => h.IsCatch() || h.IsFilter()).ToArray().AsReadOnlyPortable();
        }

        public bool HasCatches
        {
            get { return Catches.Any(); }
        }

        public bool HasFinally
        {
            get { return Finally != null; }
        }

        public bool HasEmptyFinally
        {
            get
            {
                if (!HasFinally)
                    return false;

                // A finally counts as empty when it ends in endfinally and holds nothing but nops
                // and endfinally, e.g. nop followed by endfinally.
                if (Finally.Range.End.IsEndFinally())
                {
                    if (Finally.Range.Sequence.All(ins => ins.IsNoOp() || ins.IsEndFinally()))
                        return true;
                }


                return false;
            }
        }

        public bool HasEmptyTry
        {
            // A try that holds just one leave does nothing but exit, so it counts as empty too.
            get { return TryRange.Empty || (TryRange.Start == TryRange.End && TryRange.Start.IsLeave()); }
        }

        public bool TryEndsWithLeave
        {
            get { return TryRange.End.IsLeave(); }
        }

        public IEnumerable<BetterExceptionHandler> RethrownOnlyCatches
        {
            get { return Catches.Where(h => h.IsRethrowOnlyCatch()); }
        }

        public bool Contains(TryBlock other)
        {
            // A block never contains itself, so the inner and outer queries leave it out when it
            // appears in the others list.
            if (other == this)
                return false;
            return other.EntireRange.IsWithin(EntireRange);
        }

        public bool Contains(Instruction ins)
        {
            return EntireRange.Contains(ins);
        }

        public bool InnerOrOuter(TryBlock other)
        {
            return Contains(other) || other.Contains(this);
        }

        public IEnumerable<TryBlock> OuterBlocks(IEnumerable<TryBlock> others)
        {
            return others.Where(b => b.Contains(this));
        }

        public IEnumerable<TryBlock> InnerBlocks(IEnumerable<TryBlock> others)
        {
            return others.Where(Contains);
        }

        public IEnumerable<TryBlock> InnerOrOuterBlocks(IEnumerable<TryBlock> others)
        {
            return others.Where(InnerOrOuter);
        }

        public IEnumerable<Instruction> Leaves()
        {
            // Yields the last instruction of the try range first, then the last instruction of
            // each handler range in handler order.
            foreach (var range in LeavableRanges())
                yield return range.End;
        }

        public IEnumerable<InstructionRange> LeavableRanges()
        {
            yield return TryRange;
            foreach (var handler in Handlers)
                yield return handler.Range;
        }

        public BetterExceptionHandler HandlerContaining(Instruction instruction)
        {
            // Returns the first handler whose range holds the instruction, or null when no handler
            // range holds it.
            foreach (var handler in Handlers)
            {
                if (handler.Range.Contains(instruction))
                    return handler;
            }
            return null;
        }
    }
}
