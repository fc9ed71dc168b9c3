/*
 * Makes the blacklist step handle each embedded descriptor resource with the Unity XML resolve
 * step, built from the resource's descriptor, its name and the assembly that holds it.
 */
using Mono.Cecil;
using Mono.Linker.Steps;
using Unity.Options;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps
{
    public class UnityBlacklistStep : BlacklistStep
    {
        protected override IStep GetExternalResolveStep(EmbeddedResource resource, AssemblyDefinition assembly)
        {
            return new UnityResolveFromXmlStep(GetExternalDescriptor(resource), resource.Name, assembly);
        }
    }
}
