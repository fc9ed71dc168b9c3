/*
 * Extension methods over Mono.Cecil exception handlers. They wrap handlers in
 * StatsExceptionHandler objects, classify them by handler type, and turn a Cecil handler
 * collection into a BetterExceptionHandler array through ExceptionHandlerUtils.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;
using AlreTro.Modification.ExceptionHandlers;
using AlreTro.Modification.Stats;
using Mono.Collections.Generic;

namespace AlreTro.Modification.Extensions
{
    public static class ExceptionHandlerExtensions
    {
        public static StatsExceptionHandler ToStats(this ExceptionHandler handler)
        {
            return new StatsExceptionHandler(handler);
        }

        public static IEnumerable<StatsExceptionHandler> ToStats(this IEnumerable<ExceptionHandler> handlers)
        {
            // Select is deferred, so a new StatsExceptionHandler is built for each handler every
            // time the sequence is enumerated.
            return handlers.Select(ToStats);
        }

        public static bool IsRethrowOnlyCatch(this ExceptionHandler handler)
        {
            // Matches a catch whose body starts with pop, which discards the caught exception,
            // followed directly by rethrow. The Next null check stops a handler that starts with a
            // lone pop from dereferencing null.
            return handler.HandlerType == ExceptionHandlerType.Catch && handler.HandlerStart.OpCode.Code == Code.Pop && handler.HandlerStart.Next != null && handler.HandlerStart.Next.OpCode.Code == Code.Rethrow;
        }

        public static bool IsFinally(this ExceptionHandler handler)
        {
            return handler.HandlerType == ExceptionHandlerType.Finally;
        }

        public static bool IsCatch(this ExceptionHandler handler)
        {
            return handler.HandlerType == ExceptionHandlerType.Catch;
        }

        public static bool IsFilter(this ExceptionHandler handler)
        {
            return handler.HandlerType == ExceptionHandlerType.Filter;
        }

        public static BetterExceptionHandler[] ToBetterHandlers(this Collection<ExceptionHandler> handlers)
        {
            return ExceptionHandlerUtils.CreateBetterHandlers(handlers);
        }
    }
}
