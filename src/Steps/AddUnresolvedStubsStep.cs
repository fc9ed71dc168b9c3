/*
 * Linker step that adds stub bodies for methods and types the context could not resolve. Each stub
 * uses System.Exception and a message naming the missing method. It also offers a helper that
 * marks, in the annotations, the module a type is found in.
 */
using Mono.Cecil;
using Mono.Linker;
using Unity.IL2CPP;
using Unity.IL2CPP.Common;

namespace AlreTro.Steps
{
    internal class AddUnresolvedStubsStep : BaseUnityStep
    {
        protected override void Process()
        {
            // It passes every assembly in the context, not only the linked ones.
            new MissingMethodStubber().AddMethodStubs(Context.GetAssemblies(), Context.UnresolvedTypes, Context.UnresolvedMethods, "System.Exception", UnresolvedMethodExceptionMessageFor, true);
        }

        internal static void MarkAssemblyOfType(UnityLinkContext context, TypeReference type)
        {
            context.Annotations.Mark(MissingMethodStubber.GetTypeModule(type, context.GetAssemblies()));
        }

        string UnresolvedMethodExceptionMessageFor(MethodReference method)
        {
            // For example, a missing method yields "Error: called non-existent method " followed
            // by its full name.
            return $"Error: called non-existent method {method.FullName}";
        }
    }
}
