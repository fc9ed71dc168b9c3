/*
 * Groups the actions applied to one method body under the feature that caused them. It sums their
 * instruction counts into a net change and builds the log entry for the edit.
 */
using System;
using System.Linq;
using System.Text;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;

namespace AlreTro.Modification.Stats
{
    internal class AppliedBodyEdit
    {
        public readonly MethodBody Body;
        public readonly Feature AssociatedFeature;
        public readonly BaseAppliedAction[] AppliedActions;

        public AppliedBodyEdit(MethodBody body, Feature feature, BaseAppliedAction[] appliedActions)
        {
            Body = body;
            AssociatedFeature = feature;
            AppliedActions = appliedActions;
        }

        public MethodDefinition Method { get { return Body.Method; } }

        public int TotalAdds
        {
            // This assumes AppliedActions is non-null. Each action decides what it counts, so
            // actions that do not touch instructions add zero.
            get { return AppliedActions.Sum(a => a.TotalAdds); }
        }

        public int TotalRemoves
        {
            get { return AppliedActions.Sum(a => a.TotalRemoves); }
        }

        public int Net
        {
            // A negative value means instructions were removed. For example, 3 adds and 5 removes
            // give a net of -2.
            get { return TotalAdds - TotalRemoves; }
        }

        public string FormatForLogging(bool includeMethodName = true)
        {
            var builder = new StringBuilder();

            // The method header is optional so that callers can print it once above several edits.
            if (includeMethodName)
                builder.AppendLine($"Modified : {Method.FullName}");

            builder.AppendLine($"Feature : {AssociatedFeature}".Indent(2));
            builder.AppendLine($"Net Change in # of Instruction  : {Net}".Indent(2));

            foreach (var action in AppliedActions)
            {
                builder.AppendLine($"Action: {action.Action.Name}".Indent(2));
                // The action's own details are nested two spaces deeper than the "Action:" line.
                action.AppendForLogging(builder, 4);
            }
            return builder.ToString();
        }
    }
}
