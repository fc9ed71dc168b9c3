/*
 * Adds marks for two class-library cases that a plain walk of the IL would not reach. When
 * CryptoConfig.CreateFromName is processed, it marks a fixed list of System.Security.Cryptography
 * types and their parameterless constructors. Each type is looked up by short name in mscorlib,
 * then in System.Core, and a name found in neither is skipped. When System.Net.WebRequest from the
 * System assembly is processed, a GetSection call in its static constructor selects one of two
 * dependency lists. Every type from that list that can be found is marked together with all of its
 * methods.
 */
using System;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;
using Unity.IL2CPP.Portability;

namespace AlreTro.Steps.Marking
{
    public class ClassLibraryMarking : BaseMarkStepExtension
    {
        /// <summary>
        /// One namespace serves three purposes: the method filter, the guard on Type arguments and
        /// the lookup inside the linked assemblies.
        /// </summary>
        const string s_CryptoNamespace = "System.Security.Cryptography";

        public ClassLibraryMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            DoAdditionalTypeProcessingForWebRequest(type);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            DoAdditionalMethodProcessingForCrypto(method);
        }

        void DoAdditionalMethodProcessingForCrypto(MethodDefinition method)
        {
            // The match uses namespace, type name and method name only, so every overload named
            // CreateFromName triggers the same marks.
            if (method.DeclaringType.Namespace != s_CryptoNamespace || method.DeclaringType.Name != "CryptoConfig" || method.Name != "CreateFromName")
                return;

            // While this scope is pushed, the tracer attributes the marks below to CreateFromName.
            // Disposing the scope pops it.
            using (Tracer.PushScoped(method))
            {
                // Only the host type's namespace and Name are used here. The definition that gets
                // marked comes from the assemblies being linked, so a type missing there is
                // skipped instead of causing a failure.
                MarkCryptoType(typeof(System.Security.Cryptography.DSACryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.DSASignatureDeformatter));
                MarkCryptoType(typeof(System.Security.Cryptography.DSASignatureFormatter));
                // Names given as strings go through the same name-based lookup, without a
                // compile-time type.
                MarkCryptoType("DSASignatureDescription");
                MarkCryptoType(typeof(System.Security.Cryptography.DESCryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACMD5));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACRIPEMD160));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA1));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA256));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA384));
                MarkCryptoType(typeof(System.Security.Cryptography.HMACSHA512));
                MarkCryptoType(typeof(System.Security.Cryptography.MACTripleDES));
                MarkCryptoType(typeof(System.Security.Cryptography.MD5CryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.RC2CryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.RijndaelManaged));
                MarkCryptoType(typeof(System.Security.Cryptography.RIPEMD160Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.RNGCryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.RSACryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.RSAPKCS1SignatureDeformatter));
                MarkCryptoType(typeof(System.Security.Cryptography.RSAPKCS1SignatureFormatter));
                MarkCryptoType("RSAPKCS1SHA1SignatureDescription");
                MarkCryptoType(typeof(System.Security.Cryptography.SHA1CryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA1Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA256Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA1Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA256Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA384Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.SHA512Managed));
                MarkCryptoType(typeof(System.Security.Cryptography.TripleDESCryptoServiceProvider));
                MarkCryptoType(typeof(System.Security.Cryptography.AesManaged));
                MarkCryptoType(typeof(System.Security.Cryptography.AesCryptoServiceProvider));
            }
        }

        void DoAdditionalTypeProcessingForWebRequest(TypeDefinition type)
        {
            if (type.FullName != "System.Net.WebRequest")
                return;
            // Both the full name and an assembly named System must match, so a same-named type in
            // another assembly is ignored.
            if (type.Module.Assembly.Name.Name != "System")
                return;

            // A type has at most one static constructor. If it has none, there is nothing to
            // inspect and nothing is marked.
            var cctor = type.Methods.SingleOrDefault(m => m.IsConstructor && m.IsStatic);
            if (cctor == null)
                return;

            // A single GetSection call anywhere in the body selects Net20Profile. Without one,
            // UnityProfile is used.
            var is20OrNewer = cctor.Body.Instructions.Any(IsGetSectionInvocation);
            var typeDependencies = is20OrNewer ? WebRequestDependencies.Net20Profile : WebRequestDependencies.UnityProfile;

            // Names that Context.GetType cannot find come back null and are dropped, so
            // dependencies that are absent are skipped.
            var types = typeDependencies.Select(t => Context.GetType(t)).Where(typeDefinition => typeDefinition != null);
            foreach (var t in types)
            {
                MarkType(t);
                // Each dependency keeps all of its methods, not just the type itself.
                MarkMethods(t);
            }
        }

        void MarkCryptoType(string typeName)
        {
            // mscorlib is tried first, and System.Core only when that lookup returns null. A name
            // found in neither leaves nothing marked.
            var type = FindCryptoTypeInAssembly(typeName, "mscorlib");
            if (type == null)
                type = FindCryptoTypeInAssembly(typeName, "System.Core");
            if (type == null)
                return;

            MarkType(type);
            // The parameterless constructor is marked along with each type that is found.
            MarkDefaultConstructor(type);
        }

        TypeDefinition FindCryptoTypeInAssembly(string typeName, string assemblyName)
        {
            // SingleOrDefault returns null when no assembly has this name, and it throws when more
            // than one does.
            var assembly = Context.GetAssemblies().SingleOrDefault(a => a.Name.Name == assemblyName);
            if (assembly == null)
                return null;

            return assembly.MainModule.GetType(s_CryptoNamespace, typeName);
        }

        void MarkCryptoType(Type type)
        {
            // A type from any other namespace throws here. Without this check, its short name
            // would be looked up under the crypto namespace.
            if (type.Namespace != s_CryptoNamespace)
                throw new Exception($"Unexpected security type: {type}");

            MarkCryptoType(type.Name);
        }

        static bool IsGetSectionInvocation(Instruction i)
        {
            // The as-cast rejects operands that are not method references, including instructions
            // that have no operand.
            var m = i.Operand as MethodReference;
            if (m == null)
                return false;
            if (m.Name != "GetSection")
                return false;
            // Any overload counts. Only the method name and the declaring type's full name are
            // compared.
            if (m.DeclaringType.FullName != "System.Configuration.ConfigurationManager")
                return false;
            return true;
        }
    }
}
