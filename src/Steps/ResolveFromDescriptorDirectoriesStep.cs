/*
 * Adds one XML resolve step for each link XML file found in the descriptor directories, each
 * placed before ResolveFromPreserveAttribute.
 */
using AlreTro.Steps.Resolution;

namespace AlreTro.Steps
{
    public class ResolveFromDescriptorDirectoriesStep : BaseUnityStep
    {
        protected override void Process()
        {
            foreach (var file in Context.GetLinkXmlFilesFromDescriptorDirectory())
                Context.Pipeline.AddStepBefore(typeof(ResolveFromPreserveAttribute), new UnityResolveFromXmlStep(file));
        }
    }
}
