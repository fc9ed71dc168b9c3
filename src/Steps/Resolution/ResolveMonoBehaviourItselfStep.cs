/*
 * Runs the MonoBehaviour marking on the MonoBehaviour type alone: it finds that type through the
 * utilities, marks it with its constructor, preserved methods and fields, then drains the field
 * queue, and does nothing if the type is not found.
 */
using Mono.Cecil;
using Mono.Linker;

namespace AlreTro.Steps.Resolution
{
    public class ResolveMonoBehaviourItselfStep : ResolveFromMonoBehaviours
    {
        public override void Process(LinkContext context)
        {
            _context = (UnityLinkContext)context;
            TypeDefinition monoBehaviour = MonoBehaviorUtilities.FindMonoBehaviour(_context);
            if (monoBehaviour == null)
                return;

            ProcessType(monoBehaviour);
            ProcessQueuedFields();
        }
    }
}
