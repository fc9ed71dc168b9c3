/*
 * Tests a Cecil type reference against specific metadata types by comparing its MetadataType, so
 * the type never has to be resolved.
 */
using System;
using Mono.Cecil;

namespace AlreTro.Modification.Extensions
{
    static class TypeReferenceExtensions
    {
        public static bool IsInt32(this TypeReference type)
        {
            return type.MetadataType == MetadataType.Int32;
        }

        public static bool IsIntPtr(this TypeReference type)
        {
            return type.MetadataType == MetadataType.IntPtr;
        }

        public static bool IsUIntPtr(this TypeReference type)
        {
            return type.MetadataType == MetadataType.UIntPtr;
        }

        public static bool IsBool(this TypeReference type)
        {
            return type.MetadataType == MetadataType.Boolean;
        }

        /// <summary>
        /// Matches only a pointer type whose element type reports Void, such as void*; the
        /// null-conditional makes a missing element type give false.
        /// </summary>
        public static bool IsVoidStar(this TypeReference type)
        {
            return type.MetadataType == MetadataType.Pointer
                && type.GetElementType()?.MetadataType == MetadataType.Void;
        }
    }
}
