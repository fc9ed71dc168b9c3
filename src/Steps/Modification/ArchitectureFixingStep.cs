/*
 * Rewrites a method body so that each sizeof of IntPtr, UIntPtr or void* becomes a constant,
 * ldc.i4.4 on a 32-bit target and ldc.i4.8 on a 64-bit one, collecting the replacements in a body
 * editor and applying them at the end.
 */
using System;
using Mono.Cecil;
using Mono.Cecil.Cil;
using AlreTro.Modification;
using AlreTro.Modification.Extensions;

namespace AlreTro.Steps.Modification
{
    public class ArchitectureFixingStep : BaseOneTimeMethodModificationStep
    {
        public override Feature AssociatedFeature => Feature.ArchitectureFixing;

        protected override PassResult ProcessOnce(MethodDefinition method)
        {
            if (Context.Architecture == null)
                throw new InvalidOperationException("This step should not be added to the pipeline when the architecture is not known");
            // Only these two bitnesses have a matching constant; for example, a 16-bit
            // architecture throws here before any instruction is edited.
            if (Context.Architecture.Bits is not (32 or 64))
                throw new NotSupportedException($"Architecture `{Context.Architecture}` is of a bitness that is not supported `{Context.Architecture.Bits}`");

            var replacementOpCode = Context.Architecture.Bits == 32 ? OpCodes.Ldc_I4_4 : OpCodes.Ldc_I4_8;

            using var editor = Edit();
            foreach (var i in method.Body.Instructions)
            {
                if (i.OpCode.Code != Code.Sizeof)
                    continue;

                // A sizeof operand is always a type token, so this cast holds for every sizeof
                // instruction.
                var operand = (TypeReference)i.Operand;
                if (!operand.IsIntPtr() && !operand.IsUIntPtr() && !operand.IsVoidStar())
                    continue;

                editor.Replace(i, replacementOpCode);
            }
            return editor.Apply();
        }
    }
}
