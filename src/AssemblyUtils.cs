using System.Linq;
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro
{
    public static class AssemblyUtils
    {
        public static bool IsUnityEngineModuleAttributeType(TypeReference type) =>
            type.FullName == "UnityEngine.UnityEngineModuleAssembly";

        /// <summary>
        /// Is the assembly a user provided assembly - implies that it is not part of the runtime, and it is not part of Unity.
        /// </summary>
        public static bool IsUser(this AssemblyDefinition asm) => !IsUnity(asm) && !IsCore(asm);

        public static bool IsUnity(this AssemblyDefinition asm) => IsUnityEngineFacade(asm) || IsUnityEngineModule(asm) || IsUnityPackage(asm);

        /// <summary>
        /// The trailing dot keeps "UnityEngine" and names like "UnityFoo" out of this check. The
        /// bare "UnityEngine" facade is matched separately.
        /// </summary>
        public static bool IsUnityPackage(this AssemblyDefinition asm) => asm.Name.Name.StartsWith("Unity.");

        public static bool IsUnityEngineFacade(this AssemblyDefinition asm) => asm.Name.Name == "UnityEngine";

        /// <summary>
        /// Only the attribute's full type name is compared, so any attribute type with that name
        /// marks the assembly as a Unity engine module, whatever assembly defines it.
        /// </summary>
        public static bool IsUnityEngineModule(this AssemblyDefinition asm) => asm.CustomAttributes.Any(attr => IsUnityEngineModuleAttributeType(attr.AttributeType));

        public static bool IsCore(this AssemblyDefinition asm)
        {
            // Exclude XboxOne Sim assemblies from 'Core'
            if (asm.Name.Name.StartsWith("Microsoft.Xbox"))
                return false;

            // The Xbox check above runs first, so those assemblies stay out of Core even when
            // either of these tests would accept them.
            return LinkContext.IsCore(asm.Name) || asm.IsCoreToUs();
        }

        /// <summary>
        /// Assemblies, which are not part of the 'Core', they come with Mono itself, but Mono treats these as User-assemblies.
        /// Regardless, we treat them as 'Core'
        /// </summary>
        private static bool IsCoreToUs(this AssemblyDefinition asm)
        {
            if (asm.Name.Name.StartsWith("Mono."))
                return true;

            if (asm.Name.Name.StartsWith("I18N"))
                return true;

            if (asm.Name.Name == "netstandard")
                return true;

            return false;
        }

        public static bool IsDefinedInCore(this MethodDefinition method) => method.DeclaringType.Module.Assembly.IsCore();

        public static bool IsDefinedInUnity(this MethodDefinition method) => method.DeclaringType.Module.Assembly.IsUnity();

        public static bool IsDefinedInUser(this MethodDefinition method) => method.DeclaringType.Module.Assembly.IsUser();

        /// <summary>
        /// Only Link and the two bypass-NGen actions permit rewriting method bodies. Every other
        /// action, including unknown future ones, returns false.
        /// </summary>
        public static bool AllowBodyModificationForAssemblyAction(LinkContext context, AssemblyDefinition assembly)
        {
            switch (context.Annotations.GetAction(assembly))
            {
                case AssemblyAction.Link:
                case AssemblyAction.AddBypassNGen:
                case AssemblyAction.AddBypassNGenUsed:
                    return true;
                default:
                    return false;
            }
        }
    }
}
