/*
 * Exceptions raised when a type reference cannot be resolved during stripping. Each constructor
 * builds its message in a static FormatMessage, which also logs the message at High importance
 * through the context, so creating the exception records the error even if nothing catches it.
 */
using System;

using Mono.Cecil;

namespace AlreTro
{
    public class StrippingResolutionException : Exception
    {
        public StrippingResolutionException(TypeReference type, UnityLinkContext context)
            : this(FormatMessage(type, context))
        {
        }

        protected StrippingResolutionException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// The message names the assembly by its full name, while the base-type variant uses the
        /// simple name followed by ".dll".
        /// </summary>
        private static string FormatMessage(TypeReference type, UnityLinkContext context)
        {
            var message = $"ERROR: Failed to resolve type {type} in assembly {type.Module.Assembly.FullName} when linking against the `{context.DotnetProfile}` profile";
            context.LogMessage(Mono.Linker.MessageImportance.High, message);
            return message;
        }
    }

    public class StrippingResolutionBaseTypeException : StrippingResolutionException
    {
        /// <summary>
        /// Chains to the protected string constructor so that only this class's message is built
        /// and logged, and the base's message is not.
        /// </summary>
        public StrippingResolutionBaseTypeException(TypeReference baseType, TypeReference type, UnityLinkContext context)
            : base(FormatMessage(baseType, type, context))
        {
        }

        private static string FormatMessage(TypeReference baseType, TypeReference type, UnityLinkContext context)
        {
            var message = $"ERROR: Failed to resolve base type {baseType} for type {type} in assembly {type.Module.Assembly.Name.Name}.dll when linking against the {context.DotnetProfile} profile";
            context.LogMessage(Mono.Linker.MessageImportance.High, message);
            return message;
        }
    }
}
