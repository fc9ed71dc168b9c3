/*
 * Declares a class whose only member is an empty parameterless constructor.
 */
using Mono.Linker.Steps;

namespace AlreTro.Steps
{
    class ClearAnnotationStoreStep
    {
        public ClearAnnotationStoreStep()
        {
        }
    }
}
