/*
 * Sets the given UnityEngine assembly to be linked, marks its main module, and sets each assembly
 * it references to be linked as well, except references that do not resolve and those the
 * utilities judge to be core.
 */
using Mono.Cecil;
using Mono.Linker;
using System;

namespace AlreTro.Steps.Resolution
{
    public class ResolveUnityEngine : BaseResolveStep
    {
        readonly AssemblyDefinition _unityEngineAssembly;

        public ResolveUnityEngine(AssemblyDefinition unityEngineAssembly)
        {
            // Rejecting null here makes a bad argument fail when the pipeline is built rather than
            // partway through linking.
            if (unityEngineAssembly == null)
                throw new ArgumentNullException("unityEngineAssembly");

            _unityEngineAssembly = unityEngineAssembly;
        }

        public override void Process(LinkContext context)
        {
            context.Annotations.SetAction (_unityEngineAssembly, AssemblyAction.Link);

            context.Annotations.Mark(_unityEngineAssembly.MainModule);

            foreach (var assemblyReference in _unityEngineAssembly.MainModule.AssemblyReferences)
            {
                var assemblyDefinition = context.Resolve(assemblyReference);
                // A referenced assembly that cannot be resolved is skipped without error.
                if (assemblyDefinition == null)
                {
                    continue;
                }
                if (AssemblyUtils.IsCore(assemblyDefinition))
                {
                    continue;
                }

                context.Annotations.SetAction(assemblyDefinition, AssemblyAction.Link);
            }
        }
    }
}
