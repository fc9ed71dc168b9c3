/*
 * Records what one modification action did to a method body: the instructions it removed and added
 * and the exception handlers it removed, each kept as a snapshot. It feeds the add and remove
 * counts into the per-body totals and writes an indented, sectioned description for the log.
 */
using System.Text;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
    internal class AppliedAction : BaseAppliedAction
    {
        public readonly StatsInstruction[] Adds;
        public readonly StatsInstruction[] Removes;
        public readonly StatsExceptionHandler[] ExceptionHandlerRemoves;

        public AppliedAction(IModificationAction action, StatsInstruction[] removes, StatsInstruction[] adds, StatsExceptionHandler[] exceptionHandlerRemoves)
            : base(action)
        {
            Removes = removes;
            Adds = adds;
            ExceptionHandlerRemoves = exceptionHandlerRemoves;
        }

        public override int TotalAdds

        {
            // A null array counts as zero. Removed exception handlers are not counted in either
            // total.
            get { return Adds?.Length ?? 0; }
        }

        public override int TotalRemoves
        {
            get { return Removes?.Length ?? 0; }
        }

        public override void AppendForLogging(StringBuilder builder, int baseIdent)
        {
            // Each section is written only when its array is non-null and non-empty. The section
            // header sits at baseIdent and its entries are indented two more spaces.
            if (Removes?.Length > 0)
            {
                builder.AppendLine("Removed:".Indent(baseIdent));
                foreach (var r in Removes)
                    builder.AppendLine($"{r}".Indent(baseIdent + 2));
            }

            if (Adds?.Length > 0)
            {
                builder.AppendLine("Added:".Indent(baseIdent));
                foreach (var a in Adds)
                    builder.AppendLine($"{a}".Indent(baseIdent + 2));
            }

            if (ExceptionHandlerRemoves?.Length > 0)
            {
                builder.AppendLine("Exception Handler Removes:".Indent(baseIdent));
                foreach (var a in ExceptionHandlerRemoves)
                    builder.AppendLine($"{a}".Indent(baseIdent + 2));
            }
        }
    }
}
