/*
 * Turns a method's exception handler table into TryBlock objects. It first checks the handlers for
 * missing boundaries. It then gives them inclusive handler ranges and try ranges in two
 * index-aligned lists and wraps each handler as a BetterExceptionHandler. Finally it groups the
 * handlers by equal try range, so each TryBlock holds every handler of one protected region in
 * table order. A TryBlock's entire range runs from its try start to the end of its last handler.
 */
using Mono.Cecil.Cil;
using System;
using Mono.Collections.Generic;
using System.Linq;
using System.Collections.Generic;
using AlreTro.Modification.Extensions;
using Unity.IL2CPP.Portability;

namespace AlreTro.Modification.ExceptionHandlers
{
    public static class ExceptionHandlerUtils
    {
        public static TryBlock[] ParseBlocks(MethodBody body)
        {
            if (!body.HasExceptionHandlers)
                return new TryBlock[0];

            var handlers = CreateBetterHandlers(body.ExceptionHandlers);

            var blocks = CreateBlocks(handlers);

            return blocks.ToArray();
        }

        /// <summary>
        /// Groups keep the order in which each try range is first seen. A handler joins the first
        /// group whose leading handler has an equal TryRange, even if other handlers came between
        /// them.
        /// </summary>
        private static List<TryBlock> CreateBlocks(BetterExceptionHandler[] handlers)
        {
            var groupedByPrimaryTry = new List<List<BetterExceptionHandler>>();
            foreach (var handler in handlers)
            {
                var matchingGrouping = groupedByPrimaryTry.FirstOrDefault(g => g[0].TryRange == handler.TryRange);
                if (matchingGrouping == null)
                {
                    matchingGrouping = new List<BetterExceptionHandler>();
                    groupedByPrimaryTry.Add(matchingGrouping);
                }

                matchingGrouping.Add(handler);
            }

            return groupedByPrimaryTry.Select(handlerGrouping => CreateBlock(handlerGrouping.ToArray())).ToList();
        }

        private static TryBlock CreateBlock(BetterExceptionHandler[] currentBlockHandlers)
        {
            return new TryBlock(currentBlockHandlers.AsReadOnlyPortable(), DetermineEntireRange(currentBlockHandlers));
        }

        private static InstructionRange DetermineEntireRange(BetterExceptionHandler[] handlers)
        {
            var first = handlers.First();
            var last = handlers.Last();

            // Example: a try over instructions 0–4, a catch over 5–8 and a finally over 9–12 give
            // an entire range of 0–12. The start comes from the first try start and the end from
            // the last handler end.
            var end = last.Range.End;
            if (end == null)
                throw new ArgumentNullException();

            return new InstructionRange(first.TryRange.Start, end);
        }

        public static BetterExceptionHandler[] CreateBetterHandlers(Collection<ExceptionHandler> handlers)
        {
            if (handlers.Count == 0)
                return new BetterExceptionHandler[0];

            // Validation has to come before the range builders, because they dereference TryEnd
            // and HandlerStart.
            ValidateHandlers(handlers);

            var handlerRanges = CreateHandlerRanges(handlers);
            var allTryRanges  = CreateTryRanges(handlers);

            return CreateBetterHandlers(handlers, handlerRanges, allTryRanges).ToArray();
        }

        private static List<BetterExceptionHandler> CreateBetterHandlers(Collection<ExceptionHandler> handlers, List<InstructionRange> handlerRanges, List<InstructionRange> allTryRanges)
        {
            var betterHandlers = new List<BetterExceptionHandler>();
            for (var i = 0; i < handlers.Count; ++i)
            {
                betterHandlers.Add(new BetterExceptionHandler(handlers[i], handlerRanges[i], allTryRanges[i]));
            }
            return betterHandlers;
        }

        private static List<InstructionRange> CreateTryRanges(Collection<ExceptionHandler> handlers)
        {
            var allTryRanges = new List<InstructionRange>();
            for (var i = 0; i < handlers.Count; ++i)
            {
                var handler = handlers[i];
                var previousHandler = i == 0?null:handlers[i - 1];
                // Consecutive handlers on the same try reuse the previous range object, so they
                // compare equal in CreateBlocks even under reference equality.
                if (previousHandler != null && handler.TryStart == previousHandler.TryStart && handler.TryEnd == previousHandler.TryEnd)
                    allTryRanges.Add(allTryRanges[i - 1]);
                else
                    allTryRanges.Add(new InstructionRange(handler.TryStart, handler.TryEnd.Previous));
            }
            return allTryRanges;
        }

        private static List<InstructionRange> CreateHandlerRanges(IEnumerable<ExceptionHandler> handlers)
        {
            var handlerRanges = new List<InstructionRange>();
            foreach (var handler in handlers)
            {
                // A filter handler's range starts at its filter code, so it covers both the filter
                // and the handler body.
                var start = (handler.FilterStart ?? handler.HandlerStart);
                // HandlerEnd is exclusive like TryEnd. A null HandlerEnd means the handler runs to
                // the end of the method, and that end is found from its start with EndOfBody.
                var end = (handler.HandlerEnd == null) ? handler.HandlerStart.EndOfBody() : handler.HandlerEnd.Previous;
                handlerRanges.Add(new InstructionRange(start, end));
            }
            return handlerRanges;
        }

        private static void ValidateHandlers(IEnumerable<ExceptionHandler> handlers)
        {
            foreach (var handler in handlers)
            {
                if (handler.TryStart == null || handler.TryEnd == null || handler.HandlerStart == null)
                    throw new AbortedEditException("A previous edit left the exception handlers in a bad state.  Will not be able process them properly");
            }
        }
    }
}
