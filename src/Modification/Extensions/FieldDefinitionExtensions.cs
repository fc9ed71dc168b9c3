using Mono.Cecil;
using Unity.IL2CPP;

namespace AlreTro.Modification.Extensions
{
    public static class FieldDefinitionExtensions
    {
        /// <summary>
        /// Private and other non-public fields pass only through the same-type, nesting,
        /// protected-derivation or same-module checks.
        /// </summary>
        public static bool IsVisibileTo(this FieldDefinition field, MethodDefinition caller)
        {
            return
                field.IsPublic
                || caller.DeclaringType == field.DeclaringType
                || caller.DeclaringType.IsNestedTypeUnder(field.DeclaringType)
                || (field.IsProtected() && caller.DeclaringType.DerivesFrom(field.DeclaringType, false))
                || (field.IsInternal() && field.DeclaringType.Module == caller.DeclaringType.Module);
        }

        public static bool IsProtected(this FieldDefinition field)
        {
            // HasFlag tests the Family bit, which the FamORAssem and Public access values also
            // contain, so those count as protected here.
            return field.Attributes.HasFlag(FieldAttributes.Family);
        }

        public static bool IsInternal(this FieldDefinition field)
        {
            return field.IsAssembly || field.IsFamilyOrAssembly;
        }
    }
}
