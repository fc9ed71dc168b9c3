/*
 * Marks the primitive types implied by IL. A Boolean type also marks SByte. For each method body,
 * every instruction without an operand goes through TypeUsedInConvOpcode, which maps conversion,
 * indirect load/store and ldlen opcodes to a type from the module's type system and marks it.
 * Every other opcode maps to null and marks nothing.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.IL2CPP.Portability;

namespace AlreTro.Steps.Marking
{
    public class PrimitiveMarking : BaseMarkStepExtension
    {
        public PrimitiveMarking(IMarkStepCallbacks callbacks) : base(callbacks)
        {
        }

        public override void DoAdditionalTypeProcessing(TypeDefinition type)
        {
            // For example, processing System.Boolean marks SByte from the same module's type
            // system.
            if (type.MetadataType == MetadataType.Boolean)
                MarkType(type.Module.TypeSystem.SByte);
        }

        public override void DoAdditionalMethodProcessing(MethodDefinition method)
        {
            // Methods without a body, such as abstract or extern ones, have no instructions to
            // scan.
            if (!method.HasBody)
                return;

            // The declaring module's type system is used, so each marked reference belongs to that
            // module.
            var types = method.DeclaringType.Module.TypeSystem;
            foreach (var instruction in method.Body.Instructions)
            {
                // Every opcode in the switch takes no operand. This prefilter therefore skips only
                // instructions that would map to null anyway.
                if (instruction.OpCode.OperandType != OperandType.InlineNone)
                    continue;

                var opcodeType = TypeUsedInConvOpcode(types, instruction);
                if (opcodeType != null)
                    MarkType(opcodeType);
            }
        }

        TypeReference TypeUsedInConvOpcode(TypeSystem typeSystem, Instruction instruction)
        {
            var code = instruction.OpCode;

            // Each group of cases maps to the type that its load, store or conversion works on,
            // signed and unsigned kept apart.
            switch (code.Code)
            {
                case Code.Ldind_I1:
                case Code.Stind_I1:
                case Code.Conv_I1:
                case Code.Conv_Ovf_I1:
                case Code.Conv_Ovf_I1_Un:
                    return typeSystem.SByte;

                case Code.Ldind_U1:
                case Code.Conv_Ovf_U1:
                case Code.Conv_U1:
                case Code.Conv_Ovf_U1_Un:
                    return typeSystem.Byte;

                case Code.Ldind_I2:
                case Code.Stind_I2:
                case Code.Conv_I2:
                case Code.Conv_Ovf_I2:
                case Code.Conv_Ovf_I2_Un:
                    return typeSystem.Int16;

                case Code.Ldind_U2:
                case Code.Conv_Ovf_U2:
                case Code.Conv_U2:
                case Code.Conv_Ovf_U2_Un:
                    return typeSystem.UInt16;

                case Code.Ldind_I4:
                case Code.Stind_I4:
                case Code.Conv_I4:
                case Code.Conv_Ovf_I4:
                case Code.Conv_Ovf_I4_Un:
                    return typeSystem.Int32;

                case Code.Ldind_U4:
                case Code.Conv_U4:
                case Code.Conv_Ovf_U4:
                case Code.Conv_Ovf_U4_Un:
                // ldlen is grouped with the unsigned 32-bit opcodes, so reading an array length
                // marks UInt32.
                case Code.Ldlen:
                    return typeSystem.UInt32;

                case Code.Ldind_I8:
                case Code.Stind_I8:
                case Code.Conv_I8:
                case Code.Conv_Ovf_I8:
                case Code.Conv_Ovf_I8_Un:
                    return typeSystem.Int64;

                case Code.Conv_U8:
                case Code.Conv_Ovf_U8:
                case Code.Conv_Ovf_U8_Un:
                    return typeSystem.UInt64;

                case Code.Ldind_R4:
                case Code.Stind_R4:
                case Code.Conv_R4:
                    return typeSystem.Single;

                case Code.Ldind_R8:
                case Code.Stind_R8:
                case Code.Conv_R8:
                // Conv_R_Un is grouped with the 64-bit float opcodes, so it marks Double.
                case Code.Conv_R_Un:
                    return typeSystem.Double;

                // Native-size opcodes mark IntPtr, and their unsigned forms below mark UIntPtr.
                case Code.Ldind_I:
                case Code.Conv_I:
                case Code.Conv_Ovf_I:
                case Code.Conv_Ovf_I_Un:
                    return typeSystem.IntPtr;

                case Code.Conv_Ovf_U:
                case Code.Conv_U:
                case Code.Conv_Ovf_U_Un:
                    return typeSystem.UIntPtr;
            }

            // Any opcode not listed, such as add or ldarg.0, yields null, and the caller skips it.
            return null;
        }
    }
}
