/*
 * Records that a field was made public. It reports zero added and removed instructions, so it
 * never changes an edit's net count and only adds one log line.
 */
using System.Text;
using Mono.Cecil;
using Unity.IL2CPP.Common;
using AlreTro.Modification.Actions;

namespace AlreTro.Modification.Stats
{
    internal class MakePublicAppliedAction : BaseAppliedAction
    {
        private readonly FieldDefinition _field;

        public MakePublicAppliedAction(IModificationAction action, FieldDefinition field)
            : base(action)
        {
            _field = field;
        }

        public override int TotalAdds { get { return 0; }}

        public override int TotalRemoves { get { return 0; }}

        public override void AppendForLogging(StringBuilder builder, int baseIdent)
        {
            builder.AppendLine($"Field Made Public {_field}".Indent(baseIdent));
        }
    }
}
