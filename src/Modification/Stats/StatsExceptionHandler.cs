/*
 * Keeps a snapshot of an exception handler's boundaries and type as StatsInstruction values, so
 * that a removed handler can still be described in logs. The second constructor converts an
 * existing handler with ToStats.
 */
using System.Text;
using Mono.Cecil.Cil;
using AlreTro.Modification.Extensions;

namespace AlreTro.Modification.Stats
{
    public class StatsExceptionHandler
    {
        public readonly StatsInstruction TryStart;
        public readonly StatsInstruction TryEnd;
        public readonly StatsInstruction HandlerStart;
        public readonly StatsInstruction HandlerEnd;
        public readonly StatsInstruction FilterStart;
        public readonly ExceptionHandlerType HandlerType;

        public StatsExceptionHandler(StatsInstruction tryStart, StatsInstruction tryEnd, StatsInstruction handlerStart, StatsInstruction handlerEnd, StatsInstruction filterStart, ExceptionHandlerType handlerType)
        {
            TryStart = tryStart;
            TryEnd = tryEnd;
            HandlerStart = handlerStart;
            HandlerEnd = handlerEnd;
            FilterStart = filterStart;
            HandlerType = handlerType;
        }

        public StatsExceptionHandler(ExceptionHandler existingHandler)
            : this(existingHandler.TryStart.ToStats(), existingHandler.TryEnd.ToStats(), existingHandler.HandlerStart.ToStats(), existingHandler.HandlerEnd.ToStats(), existingHandler.FilterStart.ToStats(), existingHandler.HandlerType)
        {
        }

        /// <summary>
        /// Produces text such as "Catch - Try: &lt;start&gt; - &lt;end&gt; - Handler: &lt;start&gt;
        /// - &lt;end&gt;". For Filter handlers the filter start is shown in place of the handler
        /// start.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append(HandlerType);
            builder.Append(" - Try: ");
            builder.Append(TryStart);
            builder.Append(" - ");
            builder.Append(TryEnd);
            builder.Append(" - Handler: ");
            if (HandlerType == ExceptionHandlerType.Filter)
                builder.Append(FilterStart);
            else
                builder.Append(HandlerStart);
            builder.Append(" - ");
            // A null HandlerEnd means the handler runs to the end of the method body. The
            // preceding " - " leaves two spaces before "End of Body".
            if (HandlerEnd == null)
                builder.Append(" End of Body");
            else
                builder.Append(HandlerEnd);
            return builder.ToString();
        }
    }
}
