/*
 * Decides, for the Unity-specific rooting logic, which types count as MonoBehaviour or
 * ScriptableObject derivatives and which of their members must be kept, using the linker's marking
 * annotations held in UnityLinkContext. It walks base types by resolving each one in turn, and an
 * unresolvable base stops the run with a StrippingResolutionBaseTypeException.
 */
using Mono.Cecil;
using System.Linq;
using AlreTro.Modification.Extensions;

namespace AlreTro
{
    internal static class MonoBehaviorUtilities
    {
        public const string MonoBehaviourFullName = "UnityEngine.MonoBehaviour";

        /// <summary>
        /// Walks the base chain recursively. A ScriptableObject counts only through its subclasses,
        /// because a type's own name is compared with MonoBehaviour alone.
        /// </summary>
        public static bool IsMonoBehaviourOrScriptableObject(UnityLinkContext context, TypeDefinition type)
        {
            if (type.FullName == MonoBehaviourFullName)
                return true;
            if (type.BaseType == null)
                return false;
            if (type.BaseType.FullName == MonoBehaviourFullName)
                return true;
            if (type.BaseType.FullName == "UnityEngine.ScriptableObject")
                return true;

            var baseDefinition = type.BaseType.Resolve();
            if (baseDefinition == null)
                throw new StrippingResolutionBaseTypeException(type.BaseType, type, context);

            return IsMonoBehaviourOrScriptableObject(context, baseDefinition);
        }

        /// <summary>
        /// Types that are not yet marked are always kept in full. Marked types are kept in full
        /// only when preserved with a level other than Nothing, or when any of their methods or
        /// fields is marked.
        /// </summary>
        public static bool IsMonoBehaviorTypeThatShouldHaveAllFieldsAndMethodsPreserved(UnityLinkContext context, TypeDefinition type)
        {
            if (!IsMonoBehaviourOrScriptableObject(context, type))
                return false;

            if (!context.Annotations.IsMarked(type))
                return true;

            if (context.Annotations.IsPreserved(type) && context.Annotations.GetPreserve(type) != Mono.Linker.TypePreserve.Nothing)
                return true;

            if (type.Methods.Any(m => context.Annotations.IsMarked(m)))
                return true;

            if (type.Fields.Any(f => context.Annotations.IsMarked(f)))
                return true;

            return false;
        }

        public static bool IsMonoBehaviourMethodThatShouldBePreserved(UnityLinkContext context, MethodDefinition method)
        {
            // Methods with real bodies are always kept. Empty or bodyless ones are kept only under
            // the UltraConservative root strategy.
            return method.HasNonEmptyBody() || (method.NoOrEmptyBody() && ShouldMarkEmptyMethods(context));
        }

        /// <summary>
        /// Returns the first MonoBehaviour found in the order of the context's assemblies, or null
        /// when no loaded assembly defines it.
        /// </summary>
        public static TypeDefinition FindMonoBehaviour(UnityLinkContext context)
        {
            foreach (var assemblyDef in context.GetAssemblies())
            {
                var monoBehaviorDef = assemblyDef.MainModule.Types.FirstOrDefault(t => t.FullName == MonoBehaviourFullName);
                if (monoBehaviorDef != null)
                    return monoBehaviorDef;
            }

            return null;
        }

        static bool ShouldMarkEmptyMethods(UnityLinkContext context)
        {
            return context.UnityRootStrategy == UnityRootResolutionStrategy.UltraConservative;
        }
    }
}
