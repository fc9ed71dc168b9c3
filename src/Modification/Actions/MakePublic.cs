/*
 * Wraps a pending edit that makes one field public, exposed as a modification action; the
 * constructor has no access modifier and so is private, which leaves Create as the way to build
 * it.
 */
using Mono.Cecil;
using AlreTro.Modification.Actions;
using AlreTro.Modification.Stats;

namespace AlreTro.Modification.Actions
{
    internal class MakePublic : IModificationAction
    {
        private readonly FieldDefinition _field;

        MakePublic(FieldDefinition field)
        {
            _field = field;
        }

        public string Name => "Make Public";

        /// <summary>
        /// The applied record carries the field itself rather than instruction stats.
        /// </summary>
        public BaseAppliedAction CaptureAction()
        {
            return new MakePublicAppliedAction(this, _field);
        }

        public void Apply(MethodDefinition method)
        {
            _field.IsPublic = true;
        }

        public static IModificationAction Create(FieldDefinition field)
        {
            return new MakePublic(field);
        }
    }
}
