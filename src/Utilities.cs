/*
 * Classifies custom attributes by exact full type name and walks fields along a type's inheritance
 * chain. Name checks match only these exact names, not derived attribute types. The field walks
 * are lazy iterators: a type reference is resolved, then the type and its nested types each yield
 * their own fields followed by their base types' fields, and an optional processed set skips types
 * already visited.
 */
using Mono.Cecil;
using Mono.Linker;
using System.Collections.Generic;
using System.Linq;
using AlreTro.Steps;
using AlreTro.Steps.Resolution;

namespace AlreTro
{
    internal static partial class Utilities
    {
        public static bool IsWindowsRuntimeAttribute(CustomAttribute ca)
        {
            // keep attributes that can contain metadata names.
            switch (ca.AttributeType.FullName)
            {
                // Any attribute outside this list returns false.
                case "Windows.Foundation.Metadata.ActivatableAttribute":
                case "Windows.Foundation.Metadata.ComposableAttribute":
                case "Windows.Foundation.Metadata.DefaultAttribute":
                case "Windows.Foundation.Metadata.GuidAttribute":
                case "Windows.Foundation.Metadata.OverridableAttribute":
                case "Windows.Foundation.Metadata.StaticAttribute":
                    return true;
            }

            return false;
        }

        public static bool IsLinkTimeAttribute(CustomAttribute ca)
        {
            // True for RuntimeInitializeOnLoadMethod, preserve, preserve-body, and the two
            // native-code attributes; everything else is false.
            if (ResolveFromPreserveAttribute.IsRuntimeInitializeOnLoadMethodAttribute(ca.AttributeType))
                return true;

            if (ResolveFromPreserveAttribute.IsPreserveAttribute(ca.AttributeType) || ModificationStep.IsPreserveBodyAttribute(ca.AttributeType) ||
                IsRequiredByNativeAttribute(ca.AttributeType) || IsUsedByNativeAttribute(ca.AttributeType))
                return true;
            return false;
        }


        public static IEnumerable<T> WithRequiredByNative<T>(this IEnumerable<T> collection) where T : ICustomAttributeProvider
        {
            // Filters lazily, so HasRequiredByNative runs only while the result is enumerated.
            return collection.Where(item => HasRequiredByNative(item));
        }

        public static bool HasUsedByNative(ICustomAttributeProvider provider)
        {
            return provider.CustomAttributes.Any(attr => IsUsedByNativeAttribute(attr.AttributeType));
        }

        public static bool IsRequiredByNativeAttribute(TypeReference type)
        {
            return type.FullName == "UnityEngine.Scripting.RequiredByNativeCodeAttribute";
        }

        public static bool IsUsedByNativeAttribute(TypeReference type)
        {
            return type.FullName == "UnityEngine.Scripting.UsedByNativeCodeAttribute";
        }

        public static IEnumerable<FieldDefinition> AllFieldsOfPossibleNestedType(UnityLinkContext context, TypeReference fieldType, HashSet<TypeDefinition> processed = null)
        {
            var type = fieldType.Resolve();
            // An unresolvable reference yields no fields rather than throwing.
            if (type == null)
                yield break;

            // Only direct nested types are visited; a type nested two levels deep is not reached.
            foreach (var nested in new[] { type }.Concat(type.NestedTypes))
            {
                var fieldsOfNested = AllFieldsOf(context, nested, processed);
                foreach (var fieldOfNested in fieldsOfNested)
                    yield return fieldOfNested;
            }
        }

        public static IEnumerable<FieldDefinition> AllFieldsOf(UnityLinkContext context, TypeDefinition typeDefinition, HashSet<TypeDefinition> processed = null)
        {
            // Without a set, nothing is skipped; with one, a type already added contributes
            // nothing the second time. Base types are never added.
            if (processed != null && !processed.Add(typeDefinition))
                yield break;

            var typeDefinitionHierarchyChain = HierarchyChainFor(context, typeDefinition);
            foreach (var type in typeDefinitionHierarchyChain)
            {
                foreach (var field in type.Fields)
                    yield return field;
            }
        }

        private static IEnumerable<TypeDefinition> HierarchyChainFor(UnityLinkContext context, TypeDefinition typeDefinition)
        {
            yield return typeDefinition;

            // Resolves through the context; the walk stops at a type with no base or an
            // unresolvable base, so class B : A yields B, A, then System.Object.
            var baseType = typeDefinition.BaseType != null ? context.Resolve(typeDefinition.BaseType) : null;
            if (baseType == null)
                yield break;

            foreach (var typeDefinitionInHierarchy in HierarchyChainFor(context, baseType))
                yield return typeDefinitionInHierarchy;
        }
    }
}
