// Stand-in for Unity's Unity.IL2CPP.Common library (Cecil reference comparers): written from its callers in src/,
// with only the members they use, plus the IEqualityComparer side that UnityLinkContext's unresolved-member sets need.
using System;
using System.Collections.Generic;
using Mono.Cecil;

namespace Unity.IL2CPP.Common
{
    public enum TypeComparisonMode
    {
        // Same type: names, generic shape, and the same assembly (or, when the scopes differ, the same definition).
        Exact,
        // Same shape and names; the assembly a type comes from is not compared.
        SignatureOnly,
    }

    public class TypeReferenceEqualityComparer : IEqualityComparer<TypeReference>
    {
        readonly TypeComparisonMode _comparisonMode;

        public TypeReferenceEqualityComparer(TypeComparisonMode comparisonMode = TypeComparisonMode.Exact)
        {
            _comparisonMode = comparisonMode;
        }

        public bool Equals(TypeReference x, TypeReference y) => AreEqual(x, y, _comparisonMode);

        public int GetHashCode(TypeReference obj) => GetHashCodeFor(obj);

        public static bool AreEqual(TypeReference a, TypeReference b, TypeComparisonMode comparisonMode = TypeComparisonMode.Exact)
        {
            if (ReferenceEquals(a, b))
                return true;
            if (a == null || b == null)
                return false;

            switch (a)
            {
                case GenericParameter ga:
                    return b is GenericParameter gb && ga.Type == gb.Type && ga.Position == gb.Position;
                case ArrayType aa:
                    return b is ArrayType ab && aa.Rank == ab.Rank && AreEqual(aa.ElementType, ab.ElementType, comparisonMode);
                case GenericInstanceType ia:
                {
                    if (!(b is GenericInstanceType ib) || ia.GenericArguments.Count != ib.GenericArguments.Count)
                        return false;
                    if (!AreEqual(ia.ElementType, ib.ElementType, comparisonMode))
                        return false;
                    for (var i = 0; i < ia.GenericArguments.Count; i++)
                    {
                        if (!AreEqual(ia.GenericArguments[i], ib.GenericArguments[i], comparisonMode))
                            return false;
                    }
                    return true;
                }
                case RequiredModifierType ra:
                    return b is RequiredModifierType rb && AreEqual(ra.ModifierType, rb.ModifierType, comparisonMode) && AreEqual(ra.ElementType, rb.ElementType, comparisonMode);
                case OptionalModifierType oa:
                    return b is OptionalModifierType ob && AreEqual(oa.ModifierType, ob.ModifierType, comparisonMode) && AreEqual(oa.ElementType, ob.ElementType, comparisonMode);
                case FunctionPointerType fa:
                {
                    if (!(b is FunctionPointerType fb) || fa.HasThis != fb.HasThis || fa.Parameters.Count != fb.Parameters.Count)
                        return false;
                    if (!AreEqual(fa.ReturnType, fb.ReturnType, comparisonMode))
                        return false;
                    for (var i = 0; i < fa.Parameters.Count; i++)
                    {
                        if (!AreEqual(fa.Parameters[i].ParameterType, fb.Parameters[i].ParameterType, comparisonMode))
                            return false;
                    }
                    return true;
                }
                case TypeSpecification sa:
                    // ByReferenceType, PointerType, PinnedType, SentinelType
                    return b.GetType() == sa.GetType() && AreEqual(sa.ElementType, ((TypeSpecification)b).ElementType, comparisonMode);
            }

            if (b is TypeSpecification || b is GenericParameter)
                return false;
            if (a.Name != b.Name || a.Namespace != b.Namespace)
                return false;
            if (a.DeclaringType != null || b.DeclaringType != null)
                return a.DeclaringType != null && b.DeclaringType != null && AreEqual(a.DeclaringType, b.DeclaringType, comparisonMode);
            return comparisonMode == TypeComparisonMode.SignatureOnly || AreInSameAssembly(a, b);
        }

        public static int GetHashCodeFor(TypeReference type)
        {
            unchecked
            {
                switch (type)
                {
                    case null:
                        return 0;
                    case GenericParameter gp:
                        return (int)gp.Type * 7919 + gp.Position;
                    case GenericInstanceType git:
                    {
                        var hash = GetHashCodeFor(git.ElementType);
                        foreach (var argument in git.GenericArguments)
                            hash = hash * 31 + GetHashCodeFor(argument);
                        return hash;
                    }
                    case FunctionPointerType _:
                        return 17;
                    case TypeSpecification spec:
                        return GetHashCodeFor(spec.ElementType) * 31 + spec.GetType().Name.GetHashCode();
                    default:
                        return (type.Namespace + "." + type.Name).GetHashCode() * 31 + GetHashCodeFor(type.DeclaringType);
                }
            }
        }

        static bool AreInSameAssembly(TypeReference a, TypeReference b)
        {
            var nameA = AssemblyNameOf(a);
            if (nameA != null && string.Equals(nameA, AssemblyNameOf(b), StringComparison.OrdinalIgnoreCase))
                return true;

            // Forwarded or projected types name another assembly than the one that defines them.
            var definition = TryResolve(a);
            return definition != null && definition == TryResolve(b);
        }

        static string AssemblyNameOf(TypeReference type)
        {
            switch (type.Scope)
            {
                case AssemblyNameReference name:
                    return name.Name;
                case ModuleDefinition module:
                    return module.Assembly?.Name.Name;
                case ModuleReference _:
                    return type.Module?.Assembly?.Name.Name;
                default:
                    return null;
            }
        }

        internal static TypeDefinition TryResolve(TypeReference type)
        {
            try
            {
                return type.Resolve();
            }
            catch (AssemblyResolutionException)
            {
                return null;
            }
            catch (NotSupportedException)
            {
                return null;
            }
        }
    }

    public class MethodReferenceComparer : IEqualityComparer<MethodReference>
    {
        public bool Equals(MethodReference x, MethodReference y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null)
                return false;
            if (!TypeReferenceEqualityComparer.AreEqual(x.DeclaringType, y.DeclaringType) || !AreSignaturesEqual(x, y))
                return false;
            if (x is GenericInstanceMethod gx)
            {
                if (!(y is GenericInstanceMethod gy))
                    return false;
                for (var i = 0; i < gx.GenericArguments.Count; i++)
                {
                    if (!TypeReferenceEqualityComparer.AreEqual(gx.GenericArguments[i], gy.GenericArguments[i]))
                        return false;
                }
                return true;
            }
            return !(y is GenericInstanceMethod);
        }

        public int GetHashCode(MethodReference obj)
        {
            unchecked
            {
                return obj.Name.GetHashCode() * 31 + TypeReferenceEqualityComparer.GetHashCodeFor(obj.DeclaringType) * 7 + obj.Parameters.Count;
            }
        }

        // Same name, instance-ness, generic arity, return type and parameter types.
        public static bool AreSignaturesEqual(MethodReference x, MethodReference y, TypeComparisonMode comparisonMode = TypeComparisonMode.Exact)
        {
            if (x.Name != y.Name || x.HasThis != y.HasThis)
                return false;
            return SignaturesMatch(x, y, comparisonMode);
        }

        internal static bool SignaturesMatch(MethodReference x, MethodReference y, TypeComparisonMode comparisonMode)
        {
            if (GenericArity(x) != GenericArity(y) || x.Parameters.Count != y.Parameters.Count)
                return false;
            if (!TypeReferenceEqualityComparer.AreEqual(x.ReturnType, y.ReturnType, comparisonMode))
                return false;
            for (var i = 0; i < x.Parameters.Count; i++)
            {
                if (!TypeReferenceEqualityComparer.AreEqual(x.Parameters[i].ParameterType, y.Parameters[i].ParameterType, comparisonMode))
                    return false;
            }
            return true;
        }

        static int GenericArity(MethodReference method)
        {
            return method is GenericInstanceMethod instance ? instance.GenericArguments.Count : method.GenericParameters.Count;
        }
    }
}
