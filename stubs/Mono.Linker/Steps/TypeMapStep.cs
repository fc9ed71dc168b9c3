// Stand-in for the old Mono linker library (Mono.Linker.Steps): written from its callers in src/, with only the members they use.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Mono.Cecil;

namespace Mono.Linker.Steps
{
    // Records, for every virtual method, the method it overrides in the nearest base class, the interface methods it
    // implements (implicitly, or explicitly through .override) and the methods named by its .override entries:
    // AddBaseMethod(method, base) and AddOverride(base, method).
    // Signatures are compared as text, with the generic parameters of the base classes and interfaces replaced by
    // the arguments the derived type gives them.
    public class TypeMapStep : BaseStep
    {
        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            foreach (var module in assembly.Modules)
            {
                foreach (var type in module.GetTypes())
                    MapType(type);
            }
        }

        void MapType(TypeDefinition type)
        {
            foreach (var method in type.Methods)
            {
                if (method.HasOverrides)
                    MapExplicitOverrides(method);
            }

            if (type.IsInterface)
                return;

            var hierarchy = GetHierarchy(type);
            foreach (var method in type.Methods)
            {
                if (!method.IsVirtual || method.IsNewSlot)
                    continue;

                var signature = Signature(method, null);
                foreach (var level in hierarchy.Skip(1))
                {
                    var baseMethod = level.Type.Methods.FirstOrDefault(m => m.IsVirtual && m.Name == method.Name && Signature(m, level.Map) == signature);
                    if (baseMethod != null)
                    {
                        Record(method, baseMethod);
                        break;
                    }
                }
            }

            foreach (var implementation in type.Interfaces)
            {
                var interfaceType = Context.Resolve(implementation.InterfaceType);
                if (interfaceType == null)
                    continue;

                var map = MapArguments(implementation.InterfaceType, null);
                foreach (var interfaceMethod in interfaceType.Methods)
                {
                    if (interfaceMethod.IsVirtual && !interfaceMethod.IsStatic)
                        MapInterfaceMethod(hierarchy, interfaceMethod, Signature(interfaceMethod, map));
                }
            }
        }

        void MapInterfaceMethod(List<Level> hierarchy, MethodDefinition interfaceMethod, string signature)
        {
            foreach (var level in hierarchy)
            {
                if (level.Type.Methods.Any(m => m.HasOverrides && m.Overrides.Any(o => o.Name == interfaceMethod.Name && Context.Resolve(o) == interfaceMethod)))
                    return;

                var implementation = level.Type.Methods.FirstOrDefault(m => m.IsVirtual && !m.IsStatic && m.Name == interfaceMethod.Name && Signature(m, level.Map) == signature);
                if (implementation != null)
                {
                    Record(implementation, interfaceMethod);
                    return;
                }
            }
        }

        void MapExplicitOverrides(MethodDefinition method)
        {
            foreach (var reference in method.Overrides)
            {
                var baseMethod = Context.Resolve(reference);
                if (baseMethod != null)
                    Record(method, baseMethod);
            }
        }

        void Record(MethodDefinition method, MethodDefinition baseMethod)
        {
            Annotations.AddBaseMethod(method, baseMethod);
            Annotations.AddOverride(baseMethod, method);
        }

        // The type and its base classes, each with the names its generic parameters (by position) have in the terms of the first type.
        List<Level> GetHierarchy(TypeDefinition type)
        {
            var hierarchy = new List<Level> { new Level(type, null) };
            var current = hierarchy[0];
            while (current.Type.BaseType != null)
            {
                var baseType = Context.Resolve(current.Type.BaseType);
                if (baseType == null)
                    break;
                current = new Level(baseType, MapArguments(current.Type.BaseType, current.Map));
                hierarchy.Add(current);
            }

            return hierarchy;
        }

        static string[] MapArguments(TypeReference reference, string[] map)
        {
            if (!(reference is GenericInstanceType instance))
                return null;

            return instance.GenericArguments.Select(a => TypeName(a, map)).ToArray();
        }

        static string Signature(MethodDefinition method, string[] map)
        {
            var builder = new StringBuilder();
            builder.Append(TypeName(method.ReturnType, map)).Append('(');
            foreach (var parameter in method.Parameters)
                builder.Append(TypeName(parameter.ParameterType, map)).Append(',');
            return builder.Append(')').Append(method.GenericParameters.Count).ToString();
        }

        static string TypeName(TypeReference type, string[] map)
        {
            switch (type)
            {
                case GenericParameter parameter:
                    if (parameter.Type == GenericParameterType.Method)
                        return "!!" + parameter.Position;
                    return map != null && parameter.Position < map.Length ? map[parameter.Position] : "!" + parameter.Position;
                case GenericInstanceType instance:
                    return TypeName(instance.ElementType, map) + "<" + string.Join(",", instance.GenericArguments.Select(a => TypeName(a, map))) + ">";
                case ArrayType array:
                    return TypeName(array.ElementType, map) + "[" + new string(',', array.Rank - 1) + "]";
                case ByReferenceType byReference:
                    return TypeName(byReference.ElementType, map) + "&";
                case PointerType pointer:
                    return TypeName(pointer.ElementType, map) + "*";
                case RequiredModifierType required:
                    return TypeName(required.ElementType, map) + " modreq(" + required.ModifierType.FullName + ")";
                case OptionalModifierType optional:
                    return TypeName(optional.ElementType, map) + " modopt(" + optional.ModifierType.FullName + ")";
                case PinnedType pinned:
                    return TypeName(pinned.ElementType, map);
                default:
                    return type.FullName;
            }
        }

        class Level
        {
            public Level(TypeDefinition type, string[] map)
            {
                Type = type;
                Map = map;
            }

            public TypeDefinition Type { get; }

            public string[] Map { get; }
        }
    }
}
