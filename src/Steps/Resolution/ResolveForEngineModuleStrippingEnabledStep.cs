/*
 * With engine-module stripping on, the same modules are set to Link, but their attributed members
 * are only recorded as required by native in the Unity annotation store; nothing is marked here.
 */
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps.Resolution
{
    public class ResolveForEngineModuleStrippingEnabledStep : ResolveForEngineModuleStrippingDisabledStep
    {
        public ResolveForEngineModuleStrippingEnabledStep(AssemblyDefinition unityEngineAssembly) : base(unityEngineAssembly)
        {
        }

        public override void Process(LinkContext context)
        {
            var annotations = ((UnityLinkContext)context).Annotations;
            foreach (var module in EngineModules(context))
            {
                foreach (var provider in RequiredByNativeMembersOf(module))
                    annotations.AddRequiredByNative(provider);
            }
        }
    }
}
