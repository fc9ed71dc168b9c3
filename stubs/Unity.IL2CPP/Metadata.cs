// Stand-in for Unity's Unity.IL2CPP library (Unity.IL2CPP.Metadata): written from its callers in src/,
// with only the members they use.
using Mono.Cecil;
using Unity.IL2CPP.Common;

namespace Unity.IL2CPP.Metadata
{
    public static class VirtualMethodResolution
    {
        // Return type, parameter types and generic arity agree; whether either method is static is not compared.
        public static bool MethodSignaturesMatchIgnoreStaticness(MethodReference candidate, MethodReference method)
        {
            return MethodReferenceComparer.SignaturesMatch(candidate, method, TypeComparisonMode.SignatureOnly);
        }
    }
}
