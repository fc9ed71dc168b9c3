/*
 * Records that a local variable was removed from a method body, along with the index and type it
 * had. It adds nothing to instruction counts.
 */
using System.Text;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
    internal class RemoveLocalAppliedAction : BaseAppliedAction
    {
        readonly VariableDefinition _variable;
        readonly int _originalIndex;

        public RemoveLocalAppliedAction(IModificationAction action, VariableDefinition variable)
            : base(action)
        {
            _variable = variable;
            // The index is copied at construction, so the log shows the value Index had then
            // rather than any later value.
            _originalIndex = variable.Index;
        }

        public override int TotalAdds { get { return 0; } }
        public override int TotalRemoves { get { return 0; } }
        public override void AppendForLogging(StringBuilder builder, int baseIdent)
        {
            builder.AppendLine($"Removed Local [{_originalIndex}] of type {_variable.VariableType}".Indent(baseIdent));
        }
    }
}
