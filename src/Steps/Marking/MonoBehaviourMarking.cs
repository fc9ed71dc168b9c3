/*
 * Marks members of MonoBehaviour-related types in two tiers. When the first utility check passes,
 * the type gets all its fields marked, plus each method that passes the per-method check.
 * Otherwise, if the type is a MonoBehaviour or ScriptableObject, only its fields are marked.
 */
using Mono.Cecil;
using Unity.IL2CPP;
using Unity.IL2CPP.Portability;

namespace AlreTro.Steps.Marking
{
    public class MonoBehaviourMarking : BaseMarkStepExtension
    {
        public MonoBehaviourMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // This check comes first, so a type that passes it never reaches the fields-only
            // branch.
            if (MonoBehaviorUtilities.IsMonoBehaviorTypeThatShouldHaveAllFieldsAndMethodsPreserved(Context, type))
            {
                MarkFields(type);
                foreach (var method in type.Methods)
                {
                    if (MonoBehaviorUtilities.IsMonoBehaviourMethodThatShouldBePreserved(Context, method))
                        MarkMethod(method);
                }
            }
            else if (MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(Context, type))
            {
                MarkFields(type);
            }
        }

        void MarkFields(TypeDefinition type)
        {
            foreach (FieldDefinition field in type.Fields)
            {
                MarkField(field);
                // After each field is marked, every field the utility returns for that field's
                // type is marked as well.
                foreach (var fieldDefinition in Utilities.AllFieldsOfPossibleNestedType(Context, field.FieldType))
                {
                    MarkField(fieldDefinition);
                }
            }
        }
    }
}
