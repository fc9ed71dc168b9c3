/*
 * Turns a Cecil StackBehaviour into the number of stack items that side moves; a StackBehaviour
 * describes either the pop side or the push side of an opcode. Pop and push values share one
 * switch, so the caller must know which half of the opcode it passed.
 */
using System;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
    public static class StackBehaviourExtensions
    {
        public static int StackCount(this StackBehaviour behavior)
        {
            switch (behavior)
            {
                // PopAll returns int.MinValue as a marker rather than a count, so a caller adding
                // it to other counts gets a large negative number, not a real depth.
                case StackBehaviour.PopAll:
                    return int.MinValue;
                case StackBehaviour.Pop0:
                    return 0;
                // Varpop here, and Varpush below, are grouped with the single-item behaviours and
                // count as 1.
                case StackBehaviour.Pop1:
                case StackBehaviour.Popi:
                case StackBehaviour.Popref:
                case StackBehaviour.Varpop:
                    return 1;
                case StackBehaviour.Pop1_pop1:
                case StackBehaviour.Popi_pop1:
                case StackBehaviour.Popi_popi:
                case StackBehaviour.Popi_popi8:
                case StackBehaviour.Popi_popr4:
                case StackBehaviour.Popi_popr8:
                case StackBehaviour.Popref_pop1:
                case StackBehaviour.Popref_popi:
                    return 2;
                case StackBehaviour.Popi_popi_popi:
                case StackBehaviour.Popref_popi_popi:
                case StackBehaviour.Popref_popi_popi8:
                case StackBehaviour.Popref_popi_popr4:
                case StackBehaviour.Popref_popi_popr8:
                case StackBehaviour.Popref_popi_popref:
                    return 3;

                case StackBehaviour.Push0:
                    return 0;
                case StackBehaviour.Push1:
                case StackBehaviour.Pushi:
                case StackBehaviour.Pushi8:
                case StackBehaviour.Pushr4:
                case StackBehaviour.Pushr8:
                case StackBehaviour.Pushref:
                case StackBehaviour.Varpush:
                    return 1;
                case StackBehaviour.Push1_push1:
                    return 2;
                // well, it doesn't fit into any of the others
                default:
                    // Behaviours missing from both lists throw ArgumentException instead of
                    // returning a guess.
                    throw new ArgumentException($"Unhandled stack behaviour for {behavior}");
            }
        }
    }
}
