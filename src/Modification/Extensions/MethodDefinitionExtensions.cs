/*
 * Classifies a method's body as absent, empty or non-empty, where empty means every instruction is
 * nop or ret.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
    static class MethodDefinitionExtensions
    {
        public static bool NoOrEmptyBody(this MethodDefinition method)
        {
            return !method.HasBody || method.EmptyBody();
        }

        public static bool HasNonEmptyBody(this MethodDefinition method)
        {
            return !method.NoOrEmptyBody();
        }

        public static bool EmptyBody(this MethodDefinition method)
        {
            // A method without a body is reported as not empty here, and NoOrEmptyBody covers both
            // cases. A body with zero instructions runs no loop passes and counts as empty.
            if (!method.HasBody) return false;

            foreach (var ins in method.Body.Instructions)
            {
                switch (ins.OpCode.Code)
                {
                    case Code.Nop:
                    case Code.Ret:
                        break;
                    default:
                        return false;
                }
            }

            return true;
        }
    }
}
