/*
 * For each processed type that is neither imported nor Windows Runtime and that declares methods,
 * this marks every method of each implemented interface that resolves to an imported or Windows
 * Runtime interface. Interfaces that cannot be resolved are skipped.
 */
using Mono.Cecil;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Portability;

namespace AlreTro.Steps.Marking
{
    public class ComMarking : BaseMarkStepExtension
    {
        public ComMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForOverridenInteropMethods(type);
        }

        void DoAdditionalTypeProcessingForOverridenInteropMethods(TypeDefinition type)
        {
            // Types that are themselves imported or Windows Runtime are left out of this pass.
            if (type.IsImport || type.IsWindowsRuntime)
                return;

            // A type without methods is skipped even when it lists interfaces.
            if (!type.HasMethods)
                return;

            if (type.HasInterfaces)
            {
                foreach (var @interface in type.Interfaces)
                {
                    var interfaceTypeDefinition = ResolveTypeDefinition(@interface.InterfaceType);
                    // An interface that cannot be resolved is skipped and does not stop the loop.
                    if (interfaceTypeDefinition != null)
                    {
                        if (interfaceTypeDefinition.IsImport || interfaceTypeDefinition.IsWindowsRuntime)
                        {
                            MarkMethods(interfaceTypeDefinition);
                        }
                    }
                }
            }
        }
    }
}
