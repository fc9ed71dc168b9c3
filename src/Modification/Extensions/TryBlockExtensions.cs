/*
 * Finds the exception handlers a leave instruction passes through. It scans the instructions the
 * leave spans and asks each TryBlock which handler, if any, holds each one.
 */
using System;
using System.Collections.Generic;
using AlreTro.Modification.ExceptionHandlers;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
    public static class TryBlockExtensions
    {
        public static IEnumerable<BetterExceptionHandler> HandlersImpactedByLeave(this IEnumerable<TryBlock> blocks, Instruction instruction)
        {
            if (!instruction.IsLeave())
                throw new ArgumentException($"Instruction was not a leave instruction : {instruction}");

            // The leave's operand is its destination; a forward leave scans from the leave to that
            // destination.
            Instruction leaveDestination = (Instruction) instruction.Operand;
            // a leave that goes back runs the handlers that follow it: scan to the end of the body
            InstructionRange leaveScanRange = new InstructionRange(instruction, leaveDestination.OccursBefore(instruction) ? instruction.EndOfBody() : leaveDestination);

            List<BetterExceptionHandler> impactedHandlers = new List<BetterExceptionHandler>();
            foreach (Instruction scannedInstruction in leaveScanRange.Sequence)
            {
                BetterExceptionHandler handler = blocks.HandlerContaining(scannedInstruction);

                // A handler found at several scanned instructions is added once, so the list keeps
                // first-seen order without duplicates.
                if (handler != null && !impactedHandlers.Contains(handler))
                    impactedHandlers.Add(handler);
            }

            return impactedHandlers;
        }

        /// <summary>
        /// Returns the first non-null handler from the blocks in enumeration order, or null when no
        /// block holds the instruction.
        /// </summary>
        public static BetterExceptionHandler HandlerContaining(this IEnumerable<TryBlock> blocks,
            Instruction instruction)
        {
            foreach (TryBlock block in blocks)
            {
                BetterExceptionHandler containingHandler = block.HandlerContaining(instruction);
                if (containingHandler != null)
                    return containingHandler;
            }

            return null;
        }
    }
}
