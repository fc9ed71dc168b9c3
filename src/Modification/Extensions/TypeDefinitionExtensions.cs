/*
 * Walks a type's chain of enclosing types to test whether it is nested, at any depth, inside
 * another type.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace AlreTro.Modification.Extensions
{
    public static class TypeDefinitionExtensions
    {
        public static bool IsNestedTypeUnder(this TypeDefinition type, TypeDefinition possibleParentType)
        {
            return type.ParentTypes().Any(p => p == possibleParentType);
        }

        /// <summary>
        /// Yields the direct declaring type first, then each outer type recursively. The type
        /// itself is never yielded, so a type is not nested under itself.
        /// </summary>
        public static IEnumerable<TypeDefinition> ParentTypes(this TypeDefinition type)
        {
            TypeDefinition parent = type.DeclaringType?.Resolve();
            if (parent == null)
                yield break;

            yield return parent;

            foreach (TypeDefinition grandParent in parent.ParentTypes())
                yield return grandParent;
        }
    }
}
