/*
 * For every assembly in the link context, marks types carrying a Preserve attribute, or every type
 * when the assembly itself carries one, together with their parameterless instance constructors
 * and all their nested types. Methods, fields and properties carrying the attribute are marked
 * separately, whether or not their type was. An attribute counts as Preserve when its type, or any
 * base type that resolves, is named PreserveAttribute in any namespace.
 */
using Mono.Cecil;
using System.Linq;
using Mono.Collections.Generic;
using Mono.Linker;

namespace AlreTro.Steps.Resolution
{
    internal class ResolveFromPreserveAttribute : BaseResolveStep
    {
        public override void Process(LinkContext context)
        {
            foreach (AssemblyDefinition assembly in context.GetAssemblies())
            {
                // An assembly-level attribute is passed down through the recursion, so nested
                // types are marked as well.
                bool markAllTypes = HasPreserveAttribute(assembly);

                foreach (TypeDefinition type in assembly.MainModule.Types)
                    ProcessType(type, context, markAllTypes);
            }
	    }
        private void ProcessType(TypeDefinition type, LinkContext context, bool assemblyHasPreserveAttribute)
        {
            if (HasPreserveAttribute(type) || assemblyHasPreserveAttribute)
                MarkTypeForPreserveAttribute(type, context);

            // Member-level attributes are checked on every type, even one that was not marked
            // itself.
            MarkMethods(context, type.Methods.Where(HasPreserveAttribute));
            MarkFields(context, type.Fields.Where(HasPreserveAttribute));
            MarkProperties (context, type.Properties.Where(HasPreserveAttribute));

            // Nested types also get their own attribute check, so a preserved nested type inside
            // an unmarked outer type is still marked.
            foreach (TypeDefinition nested in type.NestedTypes)
                ProcessType(nested, context, assemblyHasPreserveAttribute);
        }

        protected void MarkDefaultConstructor(TypeDefinition type, LinkContext context)
        {
            if  ((type == null) || !type.HasMethods)
                return;
            MarkMethodsIf(context, type.Methods, method => method.IsConstructor && !method.IsStatic && !method.HasParameters);
        }

        private void MarkTypeForPreserveAttribute(TypeDefinition type, LinkContext context)
        {
            context.Annotations.Mark(type);
            MarkDefaultConstructor(type, context);

            // Preserving a type preserves every nested type regardless of their own attributes.
            foreach (TypeDefinition nested in type.NestedTypes)
                MarkTypeForPreserveAttribute(nested, context);
        }

        static bool HasPreserveAttribute(ICustomAttributeProvider provider)
        {
            return provider.CustomAttributes.Any(c => IsPreserveAttribute(c.AttributeType));
        }

        public static bool IsPreserveAttribute (TypeReference arg)
        {
            // Matches on the short name alone; for a class Keep derived from PreserveAttribute,
            // the walk resolves Keep, reaches its base type and returns true.
            if (arg.Name == "PreserveAttribute")
                return true;

            // A type that cannot be resolved ends the walk with false.
            TypeDefinition type = arg.Resolve ();
            if (type == null)
                return false;

            TypeReference parent = type.BaseType;
            if (parent == null)
                return false;

            return IsPreserveAttribute(parent);
        }

        public static bool IsRuntimeInitializeOnLoadMethodAttribute(TypeReference arg)
        {
            // Requires an exact full-name match, so a subclass of this attribute does not count.
            return arg.FullName == "UnityEngine.RuntimeInitializeOnLoadMethodAttribute";
        }
    }
}
