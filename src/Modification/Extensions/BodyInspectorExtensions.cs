/*
 * Starts Follow from the first instruction of the inspector's body and passes any custom follower
 * through. LINQ First throws on an empty body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
    public static class BodyInspectorExtensions
    {
        public static HashSet<Instruction> Follow(this IBodyInspector inspector, Func<Instruction, Instruction, bool> customFollower = null)
        {
            return inspector.Body.Instructions.First().Follow(inspector, customFollower);
        }
    }
}
