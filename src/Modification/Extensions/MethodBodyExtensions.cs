/*
 * Extension helpers over a Mono.Cecil method body: they resolve the local a load or store touches,
 * forward branch-target queries to the instruction collection, test whether an instruction sits in
 * a catch handler, and hand the body to ExceptionHandlerUtils to build TryBlock views.
 */
using System;
using System.Collections.Generic;
using AlreTro.Modification.ExceptionHandlers;
using Mono.Cecil.Cil;

namespace AlreTro.Modification.Extensions
{
    public static class MethodBodyExtensions
    {
        public static SmartILProcessor GetSmartILProcessor(this MethodBody body)
        {
            return new SmartILProcessor(body);
        }

        /// <summary>
        /// Forms with an operand carry the VariableDefinition directly. Short forms such as stloc.2
        /// carry none, so the slot comes from GetLoadOrStoreIndex and is looked up in
        /// body.Variables. Anything that is not a local load or store throws ArgumentException.
        /// </summary>
        public static VariableDefinition GetVariableDefinitionForLocal(this MethodBody body, Instruction ins)
        {
            if (!ins.IsLoadOrStoreLocal()) throw new ArgumentException($"Instruction is not a load or store local : {ins}");

            if (ins.Operand is VariableDefinition directDefinition)
                return directDefinition;

            return body.Variables[ins.GetLoadOrStoreIndex()];
        }

        public static IEnumerable<TargetedInstruction> TargetedInstructionsTo(this MethodBody body, Instruction target)
        {
            return body.Instructions.TargetedInstructionsTo(target);
        }

        public static IEnumerable<TargetedInstruction> TargetedInstructions(this MethodBody body)
        {
            return body.Instructions.TargetedInstructions();
        }

        public static IEnumerable<Instruction> BranchesTo(this MethodBody body, Instruction target)
        {
            return body.Instructions.BranchesTo(target);
        }

        public static bool IsInstructionInCatchBlock(this MethodBody body, Instruction ins)
        {
            if (!body.HasExceptionHandlers)
                return false;

            foreach (var handler in body.ExceptionHandlers)
            {
                // Only catch handlers count; filter, finally and fault handlers are skipped, so an
                // instruction inside a finally returns false.
                if (handler.HandlerType != ExceptionHandlerType.Catch)
                {
                    continue;
                }

                if (ins.IsInRange(handler.HandlerStart, handler.HandlerEnd))
                    return true;
            }

            return false;
        }

        public static TryBlock[] TryBlocks(this MethodBody body)
        {
            return ExceptionHandlerUtils.ParseBlocks(body);
        }
    }
}
