// Stand-in for Unity's Unity.IL2CPP library (Unity.IL2CPP.Extensions and CompilerServicesSupport): written from
// its callers in src/, with only the members they use.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP
{
    public static class Extensions
    {
        public static bool IsAttribute(this TypeReference type)
        {
            var current = TypeReferenceEqualityComparer.TryResolve(type);
            while (current?.BaseType != null)
            {
                if (current.BaseType.FullName == "System.Attribute")
                    return true;
                current = TypeReferenceEqualityComparer.TryResolve(current.BaseType);
            }
            return false;
        }

        public static bool IsVoid(this TypeReference type)
        {
            return type.MetadataType == MetadataType.Void || type.FullName == "System.Void";
        }

        // Whether a base type (or, with checkInterfaces, an implemented interface) of type is potentialBaseType.
        // A generic instance base counts as its generic definition unless potentialBaseType is itself an instance.
        public static bool DerivesFrom(this TypeReference type, TypeReference potentialBaseType, bool checkInterfaces = true)
        {
            var current = TypeReferenceEqualityComparer.TryResolve(type);
            while (current != null)
            {
                if (checkInterfaces)
                {
                    foreach (var implementation in current.Interfaces)
                    {
                        if (IsSameType(implementation.InterfaceType, potentialBaseType) || implementation.InterfaceType.DerivesFrom(potentialBaseType))
                            return true;
                    }
                }

                if (current.BaseType == null)
                    return false;
                if (IsSameType(current.BaseType, potentialBaseType))
                    return true;
                current = TypeReferenceEqualityComparer.TryResolve(current.BaseType);
            }
            return false;
        }

        static bool IsSameType(TypeReference candidate, TypeReference potentialBaseType)
        {
            if (potentialBaseType is GenericInstanceType)
                return TypeReferenceEqualityComparer.AreEqual(candidate, potentialBaseType);
            return TypeReferenceEqualityComparer.AreEqual(candidate.GetElementType(), potentialBaseType.GetElementType());
        }

        public static ReadOnlyCollection<T> ToSortedCollection<T>(this IEnumerable<T> items)
        {
            return items.OrderBy(item => item?.ToString(), StringComparer.Ordinal).ToList().AsReadOnly();
        }

        public static ReadOnlyCollection<KeyValuePair<TKey, TValue>> ItemsSortedByKey<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> dict)
        {
            return dict.OrderBy(item => item.Key?.ToString(), StringComparer.Ordinal).ToList().AsReadOnly();
        }
    }

    public static class CompilerServicesSupport
    {
        public static bool IsSetOptionAttribute(CustomAttribute ca)
        {
            return ca.AttributeType.Name == "Il2CppSetOptionAttribute";
        }
    }
}
