// Stand-in for Unity's Unity.IL2CPP.Common library (Cecil and string extension methods, ReadOnlyHashSet): written
// from its callers in src/, with only the members they use.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace Unity.IL2CPP.Common
{
    public static class CecilExtensions
    {
        // Every type of the module, nested ones included (each after the type that holds it).
        public static IEnumerable<TypeDefinition> AllDefinedTypes(this ModuleDefinition module)
        {
            return module.Types.SelectMany(WithNestedTypes);
        }

        public static IEnumerable<TypeDefinition> AllDefinedTypes(this AssemblyDefinition assembly)
        {
            return assembly.Modules.SelectMany(AllDefinedTypes);
        }

        static IEnumerable<TypeDefinition> WithNestedTypes(TypeDefinition type)
        {
            yield return type;
            foreach (var nested in type.NestedTypes.SelectMany(WithNestedTypes))
                yield return nested;
        }

        // Prefixes every line of value with count spaces.
        public static string Indent(this string value, int count)
        {
            var padding = new string(' ', count);
            return padding + value.Replace("\n", "\n" + padding);
        }

        // The other methods of the declaring type with the same name.
        public static IEnumerable<MethodDefinition> Overloads(this MethodDefinition method)
        {
            return method.DeclaringType.Methods.Where(m => m != method && m.Name == method.Name);
        }

        // Like MethodReference.FullName, but also naming the generic parameters of a generic method definition.
        public static string GetFullName(this MethodReference method)
        {
            var genericPart = "";
            if (method is GenericInstanceMethod instance)
                genericPart = "<" + string.Join(",", instance.GenericArguments.Select(a => a.FullName)) + ">";
            else if (method.HasGenericParameters)
                genericPart = "<" + string.Join(",", method.GenericParameters.Select(p => p.Name)) + ">";
            var parameters = string.Join(",", method.Parameters.Select(p => p.ParameterType.FullName));
            return $"{method.ReturnType.FullName} {method.DeclaringType.FullName}::{method.Name}{genericPart}({parameters})";
        }
    }

    public class ReadOnlyHashSet<T> : IEnumerable<T>
    {
        readonly HashSet<T> _set;

        public ReadOnlyHashSet(HashSet<T> set)
        {
            _set = set;
        }

        public IEnumerator<T> GetEnumerator() => _set.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
