/*
 * Pairs a Cecil exception handler with precomputed instruction ranges for its handler code and its
 * protected try region, and forwards the handler-kind checks to the wrapped handler.
 */
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.ExceptionHandlers
{
    [System.Diagnostics.DebuggerDisplay("{Range}")]
    public class BetterExceptionHandler
    {
        public readonly ExceptionHandler Handler;
        /// <summary>
        /// This is the handler code range, which begins at the filter when one exists, as built in
        /// ExceptionHandlerUtils.
        /// </summary>
        public readonly InstructionRange Range;
        /// <summary>
        /// This is the protected region. Handlers of one try share this range, and that shared
        /// range is what groups them into a TryBlock.
        /// </summary>
        public readonly InstructionRange TryRange;

        public BetterExceptionHandler(ExceptionHandler handler, InstructionRange handlerRange, InstructionRange tryRange)
        {
            Handler = handler;
            Range = handlerRange;
            TryRange = tryRange;
        }

        public bool IsRethrowOnlyCatch()
        {
            return Handler.IsRethrowOnlyCatch();
        }

        public bool IsCatch()
        {
            return Handler.IsCatch();
        }

        public bool IsFilter()
        {
            return Handler.IsFilter();
        }

        public bool IsFinally()
        {
            return Handler.IsFinally();
        }


        public ExceptionHandlerType HandlerType { get { return Handler.HandlerType; } }
    }
}
