// Stand-in for the old Mono linker library (Mono.Linker.Steps): written from its callers in src/, with only the members they use.
using System.Linq;
using Mono.Cecil;
using Mono.Collections.Generic;

namespace Mono.Linker.Steps
{
    // Linked assemblies lose their declarative security and their security attributes: those whose type derives
    // from System.Security.Permissions.SecurityAttribute, and the transparency/verification attributes named below.
    public class RemoveSecurityStep : BaseStep
    {
        static readonly string[] s_securityAttributes =
        {
            "System.Security.SecurityCriticalAttribute",
            "System.Security.SecuritySafeCriticalAttribute",
            "System.Security.SuppressUnmanagedCodeSecurityAttribute",
            "System.Security.UnverifiableCodeAttribute",
            "System.Security.AllowPartiallyTrustedCallersAttribute",
        };

        protected override void ProcessAssembly(AssemblyDefinition assembly)
        {
            if (Annotations.GetAction(assembly) != AssemblyAction.Link)
                return;

            assembly.SecurityDeclarations.Clear();
            RemoveAttributes(assembly);
            foreach (var module in assembly.Modules)
            {
                RemoveAttributes(module);
                foreach (var type in module.GetTypes())
                    ProcessType(type);
            }
        }

        void ProcessType(TypeDefinition type)
        {
            type.SecurityDeclarations.Clear();
            type.HasSecurity = false;
            RemoveAttributes(type);

            foreach (var method in type.Methods)
            {
                method.SecurityDeclarations.Clear();
                method.HasSecurity = false;
                RemoveAttributes(method);
                RemoveAttributes(method.MethodReturnType);
                foreach (var parameter in method.Parameters)
                    RemoveAttributes(parameter);
            }

            foreach (var field in type.Fields)
                RemoveAttributes(field);
            foreach (var property in type.Properties)
                RemoveAttributes(property);
            foreach (var @event in type.Events)
                RemoveAttributes(@event);
        }

        static void RemoveAttributes(ICustomAttributeProvider provider)
        {
            if (!provider.HasCustomAttributes)
                return;

            var attributes = provider.CustomAttributes;
            foreach (var attribute in attributes.Where(a => IsSecurityAttribute(a.AttributeType)).ToList())
                attributes.Remove(attribute);
        }

        static bool IsSecurityAttribute(TypeReference type)
        {
            if (s_securityAttributes.Contains(type.FullName))
                return true;

            try
            {
                for (var current = type.Resolve(); current != null; current = current.BaseType?.Resolve())
                {
                    if (current.FullName == "System.Security.Permissions.SecurityAttribute")
                        return true;
                }
            }
            catch (AssemblyResolutionException)
            {
            }

            return false;
        }
    }
}
