/*
 * Reports whether any custom attribute on the provider has a type that IsRequiredByNativeAttribute
 * accepts, and false when it has none.
 */
using System.Linq;
using Mono.Cecil;

namespace AlreTro
{
    internal static partial class Utilities
    {
        public static bool HasRequiredByNative(ICustomAttributeProvider provider)
        {
            return provider.CustomAttributes.Any(attr => IsRequiredByNativeAttribute(attr.AttributeType));
        }
    }
}
