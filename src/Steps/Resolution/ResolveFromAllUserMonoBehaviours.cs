/*
 * Processes each MonoBehaviour or ScriptableObject type in the user assemblies through the base
 * class, then runs ProcessQueuedFields once after every type.
 */
using System.Linq;
using Mono.Linker;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps.Resolution
{
    public class ResolveFromAllUserMonoBehaviours : ResolveFromMonoBehaviours
    {
        public override void Process(LinkContext context)
        {
            _context = (UnityLinkContext)context;

            foreach (var assembly in _context.GetAssemblies().Where(a => a.IsUser()))
            {
                foreach (var type in assembly.MainModule.AllDefinedTypes().Where(t => MonoBehaviorUtilities.IsMonoBehaviourOrScriptableObject(_context, t)))
                    ProcessType(type);
            }

            ProcessQueuedFields();
        }
    }
}
