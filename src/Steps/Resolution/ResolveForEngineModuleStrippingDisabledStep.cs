/*
 * Keeps the engine modules that the given UnityEngine assembly references, and the members in them
 * that carry RequiredByNative or UsedByNative attributes. EngineModules resolves each reference,
 * skips unresolved or non-engine-module assemblies, and sets the rest to Link. Process marks each
 * module's main module and then each attributed member, with methods also set to Parse. When
 * DisableRequiredByNativeForFieldsAndProperties is set, attributed fields and properties stay
 * unmarked while types and methods are still marked.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Resolution
{
    public class ResolveForEngineModuleStrippingDisabledStep : BaseResolveStep
    {
        protected readonly AssemblyDefinition _unityEngineAssembly;

        public ResolveForEngineModuleStrippingDisabledStep(AssemblyDefinition unityEngineAssembly) => _unityEngineAssembly = unityEngineAssembly;

        public override void Process(LinkContext context)
        {
            var unityContext = (UnityLinkContext)context;
            foreach (var module in EngineModules(context))
            {
                context.Annotations.Mark(module.MainModule);
                foreach (var provider in RequiredByNativeMembersOf(module))
                {
                    if (provider is MethodDefinition method)
                        MarkMethod(context, method);
                    else if (provider is PropertyDefinition property)
                    {
                        // With the option on, the property and its accessors are not marked here;
                        // an accessor carrying the attribute itself is still marked as a method.
                        if (!unityContext.DisableRequiredByNativeForFieldsAndProperties)
                            MarkProperties(context, new[] { property });
                    }
                    else if (!(provider is FieldDefinition) || !unityContext.DisableRequiredByNativeForFieldsAndProperties)
                        context.Annotations.Mark(provider);
                }
            }
        }

        protected IEnumerable<AssemblyDefinition> EngineModules(LinkContext context)
        {
            foreach (var reference in _unityEngineAssembly.MainModule.AssemblyReferences)
            {
                var module = context.Resolve(reference);
                if (module == null || !module.IsUnityEngineModule())
                    continue;

                // The Link action is set while enumerating, so it applies only to modules the
                // caller actually iterates to.
                context.Annotations.SetAction(module, AssemblyAction.Link);
                yield return module;
            }
        }

        protected static IEnumerable<ICustomAttributeProvider> RequiredByNativeMembersOf(AssemblyDefinition module)
        {
            foreach (var type in module.MainModule.AllDefinedTypes())
            {
                // The type itself is tested along with its methods, fields and properties, so one
                // type can yield several members.
                var members = new ICustomAttributeProvider[] { type }.Concat(type.Methods).Concat(type.Fields).Concat(type.Properties);
                foreach (var member in members.Where(m => Utilities.HasRequiredByNative(m) || Utilities.HasUsedByNative(m)))
                    yield return member;
            }
        }
    }
}
