/*
 * Defines the outcomes a pass can report, and the queries a modification pass answers:
 * re-enqueuing a method after its dependencies, whether it can be processed further, and whether
 * it is linkable.
 */
using Mono.Cecil;
using System.Collections.Generic;

namespace AlreTro.Modification
{
    public enum PassResult
    {
        NoneAvailable,
        Modified,
        WaitingOnDependencies
    }

    public interface IModificationPass
    {
        void ReenqueueAfter(MethodDefinition method, IEnumerable<MethodDefinition> dependencies);
        bool CouldBeProcessedFurther(MethodDefinition method);
        bool IsLinkableMethod(MethodDefinition method);
    }
}
